/*
 * Checks that InstalledServiceMode on ESM_GeneralInformation follows whether ProjectInstaller is
 * installed, read through a running WMI host. It also checks that the value holds under many
 * concurrent reads.
 */
using System.Collections;
using System.Linq;
using System.Management;
using ESM.AS.Provider.GeneralInformation;
using ESM.AS.Service.ESMCommonService.ServiceMain;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class GeneralInformationTests
    {
        public GeneralInformationTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void InstalledServiceModeFollowsTheServiceInstaller()
        {
            ProjectInstaller installer = new ProjectInstaller();
            using (Host.Start(0, typeof(ESM_GeneralInformation).Assembly))
            {
                // The host starts before Install, so the value must be read per query rather than
                // fixed when the host started.
                installer.Install(new Hashtable());
                Assert.Equal(true, new ManagementObject("ESM_GeneralInformation=@")["InstalledServiceMode"]);

                installer.Uninstall(new Hashtable());
                Assert.Equal(false, new ManagementObject("ESM_GeneralInformation=@")["InstalledServiceMode"]);
            }
        }

        [Fact]
        public void ConcurrentReadsAllSeeTheServiceMode()
        {
            ProjectInstaller installer = new ProjectInstaller();
            using (Host.Start(0, typeof(ESM_GeneralInformation).Assembly))
            {
                installer.Install(new Hashtable());
                // The host answers each request on its own thread, as it does for the monitors that start together.
                bool[] answers = Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(8)
                    .SelectMany(i => Enumerable.Range(0, 50).Select(j => (bool)new ManagementObject("ESM_GeneralInformation=@")["InstalledServiceMode"]))
                    .ToArray();
                // Uninstall runs before the count check, so a wrong count still leaves the service
                // uninstalled.
                installer.Uninstall(new Hashtable());
                Assert.Equal(400, answers.Count(a => a));
            }
        }
    }
}
