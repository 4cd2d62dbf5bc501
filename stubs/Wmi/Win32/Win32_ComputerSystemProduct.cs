// Stands in for WMI's Win32_ComputerSystemProduct: UUID from the DMI product UUID, else from /etc/machine-id.
using System.Collections.Generic;
using System.IO;

namespace Wmi.Win32
{
    internal static class Win32_ComputerSystemProduct
    {
        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            string uuid = null;
            try
            {
                uuid = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim().ToUpperInvariant();
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            if (string.IsNullOrEmpty(uuid))
            {
                string id = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
                uuid = string.Format("{0}-{1}-{2}-{3}-{4}", id.Substring(0, 8), id.Substring(8, 4), id.Substring(12, 4), id.Substring(16, 4), id.Substring(20, 12));
            }
            Dictionary<string, object> product = new Dictionary<string, object>();
            // Only UUID is set and no Keys are declared; WMI's class also has IdentifyingNumber,
            // Name and Version, which are its key properties.
            product["UUID"] = uuid;
            yield return product;
        }
    }
}
