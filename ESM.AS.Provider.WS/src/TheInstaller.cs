/*
 * Registers this assembly's WMI instrumentation at install time through the default management
 * installer.
 */
using System.ComponentModel;
using System.Management;
using System.Management.Instrumentation;


/// <summary>
/// RunInstaller(true) makes installer tools such as InstallUtil run this class.
/// </summary>
[RunInstaller(true)]
public class TheInstaller : DefaultManagementInstaller
{
    /// <summary>
    /// TheInstaller initialization
    /// </summary>
    public TheInstaller()
        : base()
    {
    }
}
