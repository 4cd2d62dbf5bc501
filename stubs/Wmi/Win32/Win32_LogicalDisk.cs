// Stands in for WMI's Win32_LogicalDisk: one instance per mounted disk file system (DeviceID = its mount point).
using System.Collections.Generic;
using System.IO;

namespace Wmi.Win32
{
    internal static class Win32_LogicalDisk
    {
        public static readonly string[] Keys = { "DeviceID" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            // Mono reads /proc/mounts for the drives and statvfs for the sizes.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Win32 DriveType: 2 removable, 3 local disk, 4 network, 5 CD; RAM and pseudo file systems are left out.
                uint driveType = drive.DriveType == DriveType.Removable ? 2u : drive.DriveType == DriveType.Fixed ? 3u
                    : drive.DriveType == DriveType.Network ? 4u : drive.DriveType == DriveType.CDRom ? 5u : 0u;
                if (driveType == 0 || !drive.IsReady)
                {
                    continue;
                }
                Dictionary<string, object> disk = new Dictionary<string, object>();
                disk["DeviceID"] = drive.Name;
                disk["DriveType"] = driveType;
                disk["FileSystem"] = drive.DriveFormat;
                disk["Size"] = (ulong)drive.TotalSize;
                disk["FreeSpace"] = (ulong)drive.TotalFreeSpace;
                yield return disk;
            }
        }
    }
}
