using System.Reflection;
using System.Management.Instrumentation;
using ESM.AS.Provider.WS;

// The WMI namespace of the sensor classes, and the version ESM_SensorConfig.Version reports.
[assembly: WmiConfiguration(SoftWareInfomation.ESM_NAME_SPACE, HostingModel = ManagementHostingModel.LocalSystem)]
[assembly: AssemblyVersion("1.0.0.0")]
