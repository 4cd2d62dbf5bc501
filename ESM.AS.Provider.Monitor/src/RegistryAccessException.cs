using System;

namespace ESM.AS.Provider.Monitor
{
    /// <summary>
    /// Thrown when a monitor setting cannot be read from or written to the registry.
    /// InnerException always holds the original failure.
    /// </summary>
    [Serializable]
    public class RegistryAccessException : Exception
    {
        /// <summary>
        /// Initializes a new instance with the failure that caused it.
        /// </summary>
        /// <param name="message">What was being accessed.</param>
        /// <param name="inner">The original failure.</param>
        public RegistryAccessException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
