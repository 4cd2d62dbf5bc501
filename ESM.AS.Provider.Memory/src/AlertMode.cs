/*
 * Lists the alert output modes that MemoryStatus passes through to MemoryAlert.SendUsageAlert.
 */
using System;

namespace ESM.AS.Provider.Memory
{
    /// <summary>
    /// イベントログに出力するイベントの種類
    /// </summary>
    enum AlertMode
    {
        None,
        EventLogOnly,
        All,
    }
}
