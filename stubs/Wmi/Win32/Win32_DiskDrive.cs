// Stands in for WMI's Win32_DiskDrive: the disks found in sysfs (see StorageDevices); SCSI devices of vendor "ATA"
// (libata) have the interface "IDE", all others "SCSI".
using System.Collections.Generic;

namespace Wmi.Win32
{
    internal static class Win32_DiskDrive
    {
        public static readonly string[] Keys = { "DeviceID" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            List<StorageDevices.Controller> controllers;
            uint index = 0;
            foreach (StorageDevices.Device device in StorageDevices.Scan(out controllers))
            {
                // SCSI peripheral types 0 (disk), 7 (optical memory) and 14 (simplified disk) with a block device
                if (device.Disk == null || (device.Type != 0 && device.Type != 7 && device.Type != 14))
                {
                    continue;
                }
                Dictionary<string, object> values = StorageDevices.Address(device);
                values["DeviceID"] = @"\\.\PHYSICALDRIVE" + index;
                values["Index"] = index++;
                values["Model"] = device.Model;
                values["SerialNumber"] = device.Serial;
                values["FirmwareRevision"] = device.Revision;
                values["InterfaceType"] = device.Vendor == "ATA" ? "IDE" : "SCSI";
                values["MediaType"] = device.Type == 14 ? "Format is unknown"
                    : device.Type == 7 || device.Removable ? "Removable Media" : "Fixed hard disk media";
                values["Size"] = device.Size;
                yield return values;
            }
        }
    }
}
