// Stands in for WMI's root\WMI MSStorageDriver_FailurePredictData: one instance per disk, VendorSpecific the 512-byte
// S.M.A.R.T. data (revision, then 30 attributes of 12 bytes: id, flags, current value, worst, raw) built from the
// "attribute-id=current value" lines of the disk's state file $EsmDir/smart/<disk>; no file, no attributes.
using System.Collections.Generic;

namespace Wmi.Win32
{
    internal static class MSStorageDriver_FailurePredictData
    {
        public static readonly string[] Keys = { "InstanceName" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            List<StorageDevices.Controller> controllers;
            foreach (StorageDevices.Device device in StorageDevices.Scan(out controllers))
            {
                if (device.Disk != null)
                {
                    byte[] data = new byte[512];
                    data[0] = 0x10;
                    int offset = 2;
                    foreach (KeyValuePair<string, int> attribute in StorageDevices.Smart(device.Disk))
                    {
                        byte id;
                        if (byte.TryParse(attribute.Key, out id) && offset < 362)
                        {
                            data[offset] = id;
                            data[offset + 3] = (byte)attribute.Value;
                            data[offset + 4] = (byte)attribute.Value;
                            offset += 12;
                        }
                    }
                    Dictionary<string, object> values = new Dictionary<string, object>();
                    values["InstanceName"] = StorageDevices.Address(device)["PNPDeviceID"] + "_0";
                    values["VendorSpecific"] = data;
                    yield return values;
                }
            }
        }
    }
}
