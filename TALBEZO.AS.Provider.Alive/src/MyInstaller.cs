using System.ComponentModel;
using System.Management.Instrumentation;

namespace TALBEZO.AS.Provider.Alive
{
    // Installs and registers the WMI instrumentation of this assembly.
    [RunInstaller(true)]
    public class MyInstaller : DefaultManagementInstaller
    {
        /// <summary>
        /// Adds nothing; the base installer registers this assembly's WMI classes when run.
        /// </summary>
        public MyInstaller()
            : base()
        {

        }
    }
}
