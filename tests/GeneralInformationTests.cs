using System.Collections;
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
                installer.Install(new Hashtable());
                Assert.Equal(true, new ManagementObject("ESM_GeneralInformation=@")["InstalledServiceMode"]);

                installer.Uninstall(new Hashtable());
                Assert.Equal(false, new ManagementObject("ESM_GeneralInformation=@")["InstalledServiceMode"]);
            }
        }
    }
}
