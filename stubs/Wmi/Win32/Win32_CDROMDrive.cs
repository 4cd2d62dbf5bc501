// Stands in for WMI's Win32_CDROMDrive: the SCSI devices of peripheral type 5 (CD/DVD) and 4 (WORM) in sysfs.
using System.Collections.Generic;

namespace Wmi.Win32
{
    internal static class Win32_CDROMDrive
    {
        public static readonly string[] Keys = { "DeviceID" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            List<StorageDevices.Controller> controllers;
            foreach (StorageDevices.Device device in StorageDevices.Scan(out controllers))
            {
                if (device.Type == 5 || device.Type == 4)
                {
                    Dictionary<string, object> values = StorageDevices.Address(device);
                    // Unlike WMI, where DeviceID is a Windows PnP device ID, here it is the
                    // device's sysfs path relative to the sysfs root.
                    values["DeviceID"] = values["PNPDeviceID"];
                    values["Name"] = device.Model;
                    values["MfrAssignedRevisionLevel"] = device.Revision;
                    values["SerialNumber"] = device.Serial;
                    yield return values;
                }
            }
        }
    }
}
