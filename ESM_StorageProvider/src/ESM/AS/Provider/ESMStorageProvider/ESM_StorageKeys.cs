namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// Sections of the storage shared memory; each carries the 0x8000 STRG marker, all of them together are 0x87FF.
    /// </summary>
    public enum ProviderFunctionTypes : ushort
    {
        ESM_STRG_SETCNF = 0x8001,
        ESM_STRG_SETTOT = 0x8002,
        ESM_STRG_SETCTRLIST = 0x8004,
        ESM_STRG_SETSCSILIST = 0x8008,
        ESM_STRG_SETIDELIST = 0x8010,
        ESM_STRG_SETHDDLIST = 0x8020,
        ESM_STRG_SETCDLIST = 0x8040,
        ESM_STRG_SETTAPELIST = 0x8080,
        ESM_STRG_SETOPTICALLIST = 0x8100,
        ESM_STRG_SETMISCLIST = 0x8200,
        ESM_STRG_SETLIFELIST = 0x8400
    }

    /// <summary>
    /// Interface of a controller or device (InterfaceType).
    /// </summary>
    public enum InterfaceTypeKeys : short
    {
        SCSI = 1,
        IDE = 2
    }

    /// <summary>
    /// Device type of a SCSI or IDE device, as the SCSI peripheral device type codes.
    /// </summary>
    public enum IDEDeviceKeys : ushort
    {
        DISK = 0,
        TAPE = 1,
        CDROM = 5,
        OPTICAL = 7,
        MISC = 31
    }

    /// <summary>
    /// Endurance level of an SSD (ESM_StorageLifeSpan.EnduranceRemaining).
    /// </summary>
    public enum LifeSpanKeys : byte
    {
        END = 1,
        LESS = 2,
        RUNOUT = 3,
        REDUCING = 4,
        SAFE = 5
    }
}

// Imported by the storage provider's files; nothing of them is used.
namespace ESM.AS.Utility.ESMLogSetup
{
}

namespace ESM.RSGeneralInformation
{
}
