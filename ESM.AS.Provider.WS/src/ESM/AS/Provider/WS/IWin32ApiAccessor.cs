using System;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Access to the sensor devices. Win32ApiAccessor.GetInstace returns the implementation; the
    /// sensor classes' test constructors take another.
    /// </summary>
    public interface IWin32ApiAccessor
    {
        void InitDLLDirectory();
        IntPtr CreateHandleFile(string deviceName);
        void CloseHandleFile(IntPtr handleFile);
        RasValue GetRasValues(IntPtr handleFile, uint ioControlCode, int sensorID);
        int GetCurrentReading(IntPtr handleFile, uint ioControlCode, int sensorID);
    }
}
