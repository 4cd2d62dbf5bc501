// Stands in for what Windows' storage drivers report (controllers, SCSI addresses, disks): read from Linux sysfs,
// at $ESM_SYSFS (a folder laid out like /sys) or /sys; a disk's S.M.A.R.T. state comes from $EsmDir/smart/<disk>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Wmi.Win32
{
    /// <summary>
    /// The storage controllers (SCSI hosts, then the adapters of other disks such as virtio or NVMe) and the devices
    /// on them; a device's SCSIPort is its controller's position, as Windows numbers its adapters.
    /// </summary>
    internal static class StorageDevices
    {
        internal sealed class Controller
        {
            public string DeviceID, Name;
        }

        internal sealed class Device
        {
            public int Port, Bus, Target, Lun, Type;
            public string Vendor, Model, Revision, Serial, Disk, Path;
            public ulong Size;
            public bool Removable;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr realpath(string path, IntPtr resolved);

        [DllImport("libc")]
        private static extern void free(IntPtr ptr);

        private static string Root
        {
            get { return Environment.GetEnvironmentVariable("ESM_SYSFS") ?? "/sys"; }
        }

        /// <summary>The controllers and the devices; SCSI devices in H:C:T:L order, then the other disks by name.</summary>
        internal static List<Device> Scan(out List<Controller> controllers)
        {
            controllers = new List<Controller>();
            List<Device> devices = new List<Device>();
            Dictionary<int, int> ports = new Dictionary<int, int>();
            foreach (string host in Dirs(Path.Combine(Root, "class/scsi_host")).OrderBy(h => Number(h, "host")))
            {
                ports[Number(host, "host")] = controllers.Count;
                controllers.Add(new Controller { DeviceID = Path.GetFileName(host), Name = Read(host, "proc_name") });
            }
            foreach (string dir in Dirs(Path.Combine(Root, "bus/scsi/devices")).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d+:\d+:\d+:\d+$"))
                .OrderBy(d => Path.GetFileName(d).Split(':').Aggregate(0L, (a, n) => a * 256 + long.Parse(n))))
            {
                int[] hctl = Path.GetFileName(dir).Split(':').Select(int.Parse).ToArray();
                byte[] vpd = File.Exists(Path.Combine(dir, "vpd_pg80")) ? File.ReadAllBytes(Path.Combine(dir, "vpd_pg80")) : new byte[0];
                Device device = new Device { Port = ports.ContainsKey(hctl[0]) ? ports[hctl[0]] : hctl[0], Bus = hctl[1], Target = hctl[2], Lun = hctl[3],
                    Type = int.Parse("0" + Read(dir, "type")), Vendor = Read(dir, "vendor"), Model = Read(dir, "model"), Revision = Read(dir, "rev"),
                    Serial = vpd.Length > 4 ? System.Text.Encoding.ASCII.GetString(vpd, 4, vpd.Length - 4).Trim('\0', ' ') : "", Path = dir };
                device.Disk = Dirs(Path.Combine(dir, "block")).Select(Path.GetFileName).FirstOrDefault();
                AddBlock(device, device.Disk == null ? null : Path.Combine(dir, "block", device.Disk));
                devices.Add(device);
            }
            foreach (string block in Dirs(Path.Combine(Root, "block")).OrderBy(b => b))
            {
                string dir = Path.Combine(block, "device");
                if (!Directory.Exists(dir) || File.Exists(Path.Combine(dir, "type")))
                {
                    continue;   // no device (loop, zram, dm) or a SCSI disk, listed above
                }
                string adapter = Adapter(dir);
                int port = controllers.FindIndex(c => c.DeviceID == Path.GetFileName(adapter));
                if (port < 0)
                {
                    port = controllers.Count;
                    string driver = File.Exists(Path.Combine(adapter, "uevent")) ? File.ReadAllLines(Path.Combine(adapter, "uevent"))
                        .Where(l => l.StartsWith("DRIVER=")).Select(l => l.Substring(7)).FirstOrDefault() : null;
                    controllers.Add(new Controller { DeviceID = Path.GetFileName(adapter), Name = driver ?? Path.GetFileName(adapter) });
                }
                Device device = new Device { Port = port, Lun = devices.Count(d => d.Port == port), Vendor = Read(dir, "vendor"), Model = Read(dir, "model"),
                    Revision = Read(dir, "firmware_rev"), Serial = Read(block, "serial") + Read(dir, "serial"), Disk = Path.GetFileName(block), Path = block };
                AddBlock(device, block);
                devices.Add(device);
            }
            return devices;
        }

        /// <summary>The S.M.A.R.T. state of a disk: "PredictFailure=1" and "attribute-id=current value" lines.</summary>
        internal static Dictionary<string, int> Smart(string disk)
        {
            Dictionary<string, int> state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string file = Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("EsmDir") ?? ".", "smart"), disk);
            if (File.Exists(file))
            {
                foreach (string[] pair in File.ReadAllLines(file).Select(l => l.Split('=')).Where(p => p.Length == 2))
                {
                    state[pair[0].Trim()] = int.Parse(pair[1].Trim());
                }
            }
            return state;
        }

        /// <summary>The properties every device class has: maker, PNP device ID (its sysfs path) and SCSI address.</summary>
        internal static Dictionary<string, object> Address(Device device)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["Manufacturer"] = device.Vendor;
            values["PNPDeviceID"] = device.Path.Substring(Root.Length).TrimStart('/');
            values["SCSIPort"] = (ushort)device.Port;
            values["SCSIBus"] = (uint)device.Bus;
            values["SCSITargetId"] = (ushort)device.Target;
            values["SCSILogicalUnit"] = (ushort)device.Lun;
            return values;
        }

        private static void AddBlock(Device device, string block)
        {
            if (block != null)
            {
                device.Size = ulong.Parse("0" + Read(block, "size")) * 512;
                device.Removable = Read(block, "removable") == "1";
            }
        }

        /// <summary>The adapter of a non-SCSI disk: the nearest parent device of it that has a driver.</summary>
        private static string Adapter(string deviceDir)
        {
            IntPtr resolved = realpath(deviceDir, IntPtr.Zero);
            string path = Marshal.PtrToStringAnsi(resolved);
            free(resolved);
            do
            {
                path = Path.GetDirectoryName(path);
            }
            while (path != null && path.Length > 1 && !Directory.Exists(Path.Combine(path, "driver")));
            return path;
        }

        private static IEnumerable<string> Dirs(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetDirectories(dir) : new string[0];
        }

        private static int Number(string dir, string prefix)
        {
            return int.Parse(Path.GetFileName(dir).Substring(prefix.Length));
        }

        private static string Read(string dir, string name)
        {
            string file = Path.Combine(dir, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }
    }
}
