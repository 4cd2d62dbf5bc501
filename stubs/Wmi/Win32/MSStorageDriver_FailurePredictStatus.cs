// Stands in for WMI's root\WMI MSStorageDriver_FailurePredictStatus: one instance per disk, PredictFailure from the
// disk's S.M.A.R.T. state file $EsmDir/smart/<disk> ("PredictFailure=1"); a disk without that file is healthy.
using System.Collections.Generic;

namespace Wmi.Win32
{
    internal static class MSStorageDriver_FailurePredictStatus
    {
        public static readonly string[] Keys = { "InstanceName" };

        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            List<StorageDevices.Controller> controllers;
            foreach (StorageDevices.Device device in StorageDevices.Scan(out controllers))
            {
                if (device.Disk != null)
                {
                    Dictionary<string, int> smart = StorageDevices.Smart(device.Disk);
                    Dictionary<string, object> values = new Dictionary<string, object>();
                    values["InstanceName"] = StorageDevices.Address(device)["PNPDeviceID"] + "_0";
                    values["PredictFailure"] = smart.ContainsKey("PredictFailure") && smart["PredictFailure"] != 0;
                    yield return values;
                }
            }
        }
    }
}
