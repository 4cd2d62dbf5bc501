/*
 * Checks that the WMI host serves the Alive class only while its installer's registration is in
 * place. After Install, a new host returns Alive as true, and after Uninstall, a new host reports
 * the class as invalid.
 */
using System.Collections;
using System.Management;
using TALBEZO.AS.Provider.Alive;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class WmiAliveTests
    {
        public WmiAliveTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void AliveIsServedWhileTheInstallerHasRegisteredIt()
        {
            MyInstaller installer = new MyInstaller();
            installer.Install(new Hashtable());
            using (Host host = Host.Start(0))
            {
                host.RegisterInstalled();
                Assert.Equal(true, new ManagementObject(@"root\cimv2:TALBEZO_Alive=@")["Alive"]);
            }

            installer.Uninstall(new Hashtable());
            using (Host host = Host.Start(0))
            {
                host.RegisterInstalled();
                // Get forces the lookup, and the unregistered class surfaces as InvalidClass.
                ManagementException e = Assert.Throws<ManagementException>(() => new ManagementObject("TALBEZO_Alive=@").Get());
                Assert.Equal(ManagementStatus.InvalidClass, e.ErrorCode);
            }
        }
    }
}
