using System.Management.Instrumentation;

namespace ESM.AS.Provider.GeneralInformation
{
    /// <summary>
    /// Root class of the ESM device classes (ESM_Memory, ESM_ReportSetting derive from it).
    /// It has no key and no members of its own.
    /// </summary>
    [ManagementEntity]
    public class ESM_Device
    {
    }
}
