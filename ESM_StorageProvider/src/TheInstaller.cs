/*
 * Lets installer tools such as InstallUtil register this assembly's WMI instrumentation schema.
 */
using System.ComponentModel;
using System.Management.Instrumentation;

// Installerクラスの作成
[RunInstaller(true)]
public class TheInstaller : DefaultManagementInstaller

{

   /// <summary>
   /// The install work is inherited from DefaultManagementInstaller.
   /// </summary>
   public TheInstaller()

   {

   }

}
