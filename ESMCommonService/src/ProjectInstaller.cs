namespace ESM.AS.Service.ESMCommonService.ServiceMain
{
    using Microsoft.Win32;
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;

    /// <summary>
    /// Installer of the service: marks the agent as installed in service mode (read by ESM_GeneralInformation's
    /// InstalledServiceMode), and clears the mark on uninstall.
    /// </summary>
    [RunInstaller( true )]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Registry key of the agent
        /// </summary>
        private const string regKeyName = @"SOFTWARE\CALTETIX\ESMAgent";

        /// <summary>
        /// Service mode mark
        /// </summary>
        private const string regValueServiceMode = "InstalledServiceMode";

        /// <summary>
        /// Set by OnBeforeUninstall
        /// </summary>
        private bool uninstalling;

        /// <summary>
        /// Sets the service mode mark.
        /// </summary>
        /// <param name="stateSaver">State of the installation</param>
        public override void Install( IDictionary stateSaver )
        {
            // Mono's installutil runs Install for /u too, after OnBeforeUninstall.
            if ( this.uninstalling )
            {
                this.Uninstall( stateSaver );
                return;
            }
            base.Install( stateSaver );
            using ( RegistryKey key = Registry.LocalMachine.CreateSubKey( regKeyName ) )
            {
                key.SetValue( regValueServiceMode, 1, RegistryValueKind.DWord );
            }
        }

        /// <summary>
        /// Clears the service mode mark.
        /// </summary>
        /// <param name="savedState">State of the installation</param>
        public override void Uninstall( IDictionary savedState )
        {
            base.Uninstall( savedState );
            using ( RegistryKey key = Registry.LocalMachine.OpenSubKey( regKeyName, true ) )
            {
                if ( key != null )
                {
                    key.DeleteValue( regValueServiceMode, false );
                }
            }
        }

        /// <summary>
        /// Notes that an uninstall runs.
        /// </summary>
        /// <param name="savedState">State of the installation</param>
        protected override void OnBeforeUninstall( IDictionary savedState )
        {
            this.uninstalling = true;
            base.OnBeforeUninstall( savedState );
        }
    }
}
