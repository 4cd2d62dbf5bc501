// Stands in for WMI's Win32_TapeDrive: the SCSI devices of peripheral type 1 in sysfs; it also gives their SCSI
// address, which Windows answers through IOCTL_SCSI_GET_ADDRESS on the tape device instead.
using System.Collections.Generic;

namespace Wmi.Win32
{
    internal static class Win32_TapeDrive
    {
        public static readonly string[] Keys = { "DeviceID" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            List<StorageDevices.Controller> controllers;
            foreach (StorageDevices.Device device in StorageDevices.Scan(out controllers))
            {
                if (device.Type == 1)
                {
                    Dictionary<string, object> values = StorageDevices.Address(device);
                    values["DeviceID"] = values["PNPDeviceID"];
                    values["Name"] = device.Model;
                    yield return values;
                }
            }
        }
    }
}
