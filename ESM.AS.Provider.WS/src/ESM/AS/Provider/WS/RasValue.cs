using System.Runtime.InteropServices;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// The output buffer of a sensor device's DeviceIoControl: the raw reading and its limits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RasValue
    {
        public int Current_Value;
        public int Limit_low;
        public int Limit_high;
    }
}
