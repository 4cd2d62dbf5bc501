/*
 * Lets installation tools register the assembly's WMI schema via the default management installer.
 */
using System;
using System.Management.Instrumentation;
using System.ComponentModel;

namespace ESM.AS.Provider.Memory {
    [RunInstaller(true)]
    public class MyInstaller : DefaultManagementInstaller {
        public MyInstaller() {}
    }
}
