using System.ComponentModel;
using System.Management.Instrumentation;

namespace ESM.AS.Provider.GeneralInformation
{
    // Installs and registers the WMI instrumentation of this assembly.
    [RunInstaller(true)]
    public class MyInstaller : DefaultManagementInstaller
    {
        public MyInstaller()
            : base()
        {
        }
    }
}
