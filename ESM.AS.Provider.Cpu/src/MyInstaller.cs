using System.ComponentModel;
using System.Management.Instrumentation;

namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// Registers this assembly's WMI classes when installutil runs it.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstaller : DefaultManagementInstaller
    {
        public MyInstaller() {}
    }
}
