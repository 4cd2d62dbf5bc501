namespace ESM.AS.Provider.ESMFileSystemProvider
{
    using System.ComponentModel;
    using System.Management.Instrumentation;

    /// <summary>
    /// Registers this assembly's WMI classes when installutil runs on it.
    /// </summary>
    [RunInstaller(true)]
    public class TheInstaller : DefaultManagementInstaller
    {
    }
}
