// Stands in for System.Management.Instrumentation (WMI provider attributes and installer), which Mono's runtime lacks.
using System.Collections;
using System.Configuration.Install;

namespace System.Management.Instrumentation
{
    /// <summary>Marks a class as a WMI class; Name defaults to the class name.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    public sealed class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Singleton { get; set; }
    }

    public abstract class ManagementMemberAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>A key property of the WMI class.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ManagementKeyAttribute : ManagementMemberAttribute { }

    /// <summary>A read-only property of the WMI class.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ManagementProbeAttribute : ManagementMemberAttribute { }

    /// <summary>A writable property of the WMI class, set by Put.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ManagementConfigurationAttribute : ManagementMemberAttribute { }

    /// <summary>A method of the WMI class.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ManagementTaskAttribute : ManagementMemberAttribute { }

    /// <summary>The static method that returns the instance for the key values of an object path.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class ManagementBindAttribute : ManagementMemberAttribute { }

    /// <summary>The static method that returns every instance of the WMI class.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ManagementEnumeratorAttribute : ManagementMemberAttribute { }

    public enum ManagementHostingModel
    {
        Decoupled,
        NetworkService,
        LocalService,
        LocalSystem
    }

    /// <summary>The WMI namespace and hosting model of an assembly's classes.</summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = false)]
    public sealed class WmiConfigurationAttribute : Attribute
    {
        public WmiConfigurationAttribute(string scope)
        {
            Scope = scope;
        }

        public string Scope { get; private set; }
        public ManagementHostingModel HostingModel { get; set; }
    }

    /// <summary>The WMI namespace of an assembly's instrumentation.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class InstrumentedAttribute : Attribute
    {
        public InstrumentedAttribute(string namespaceName)
        {
            NamespaceName = namespaceName;
        }

        public string NamespaceName { get; private set; }
    }

    /// <summary>An error raised by provider code; the client receives it as a ManagementException.</summary>
    public class InstrumentationException : Exception
    {
        public InstrumentationException() : base("Instrumentation failure.") { }
        public InstrumentationException(string message) : base(message) { }
    }

    /// <summary>
    /// Registers the assembly being installed with the WMI stand-in's host (installutil), and unregisters it on /u.
    /// </summary>
    public class DefaultManagementInstaller : Installer
    {
        private bool uninstalling;

        public override void Install(IDictionary savedState)
        {
            // Mono's installutil runs Install for /u too, after OnBeforeUninstall, and sets no Context.
            if (uninstalling)
            {
                Uninstall(savedState);
                return;
            }
            base.Install(savedState);
            Wmi.Registration.Add(AssemblyPath);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Wmi.Registration.Remove(AssemblyPath);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            uninstalling = true;
            base.OnBeforeUninstall(savedState);
        }

        private string AssemblyPath
        {
            get
            {
                return Context != null && Context.Parameters["assemblypath"] != null
                    ? Context.Parameters["assemblypath"] : GetType().Assembly.Location;
            }
        }
    }
}
