// Stands in for WMI's Win32_SCSIController: the storage controllers found in sysfs (see StorageDevices), in port order.
using System.Collections.Generic;

namespace Wmi.Win32
{
    internal static class Win32_SCSIController
    {
        public static readonly string[] Keys = { "DeviceID" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            List<StorageDevices.Controller> controllers;
            StorageDevices.Scan(out controllers);
            foreach (StorageDevices.Controller controller in controllers)
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                // DeviceID is the Linux SCSI host or adapter folder name, not a Windows PnP device
                // ID as in WMI.
                values["DeviceID"] = controller.DeviceID;
                values["Name"] = controller.Name;
                values["DriverName"] = controller.Name;
                yield return values;
            }
        }
    }
}
