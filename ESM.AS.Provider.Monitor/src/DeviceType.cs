using System;

namespace ESM.AS.Provider.Monitor
{
    /// <summary>
    /// The kind of device a monitor watches. It selects where the monitor settings are kept.
    /// </summary>
    /// <remarks>
    /// The memory kinds are 1, 2 and 3 because the memory provider indexes its caches with
    /// the value minus 1.
    /// </remarks>
    public enum DeviceType
    {
        /// <summary>Physical memory.</summary>
        Physical = 1,
        /// <summary>Virtual memory.</summary>
        Virtual = 2,
        /// <summary>Page file.</summary>
        PageFile = 3,
        /// <summary>Processor.</summary>
        Cpu = 4,
    }
}
