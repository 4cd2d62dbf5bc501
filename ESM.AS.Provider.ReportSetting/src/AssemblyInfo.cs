using System.Management.Instrumentation;

// ESM_ReportSetting lives in the namespace of its base class ESM_Device; it writes HKLM.
[assembly: WmiConfiguration(@"root\ESMPRO\AS", HostingModel = ManagementHostingModel.LocalSystem)]
