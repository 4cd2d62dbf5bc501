/*
 * Exposes a singleton WMI class in root\cimv2, hosted as the network service, whose Alive probe
 * always reports true; the static constructor builds the one instance that the bind method
 * returns.
 */
using System.Management.Instrumentation;

[assembly: WmiConfiguration(@"root\cimv2",
    HostingModel=ManagementHostingModel.NetworkService)]

namespace TALBEZO.AS.Provider.Alive
{
    [ManagementEntity(Singleton = true)]
    public class TALBEZO_Alive
    {
        static TALBEZO_Alive instance;
        static TALBEZO_Alive()
        {
            instance = new TALBEZO_Alive();
        }

        [ManagementProbe]
        public bool Alive
        {
            get
            {

                return true;
            }
        }

        /// <summary>
        /// With no key members, every bind returns that same shared instance.
        /// </summary>
        [ManagementBind]
        public static TALBEZO_Alive GetInstance()
        {
            return instance;
        }
    }
}
