/*
 * Holds when a rate-limited log message was last written and how long must pass before the next
 * one. LastUpdate starts at DateTime.MinValue, so the first message is written at its own level.
 */
using System;

namespace ESM.AS.Provider.WS
{
    public struct LogLimit
    {
        public DateTime LastUpdate;
        public TimeSpan NextUpdateCount;

        public LogLimit(TimeSpan nextUpdateCount)
        {
            NextUpdateCount = nextUpdateCount;
            LastUpdate = DateTime.MinValue;
        }
    }
}
