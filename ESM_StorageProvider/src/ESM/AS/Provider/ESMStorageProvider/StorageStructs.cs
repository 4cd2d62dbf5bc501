using System.Management.Instrumentation;
using System.Management;

// 네임스페이스는 컬렉션 인스턴스, 메서드 호출에 대한 인스턴스, 이벤트 집합 인스턴스에 대한 InstanceName입니다.
// 하나의 네임스페이스는 여러 개의 클래스를 포함할 수 있습니다.
// 클래스는 대한 인스턴스, 메서드 호출에 대한 인스턴스, 이벤트 집합 인스턴스에 대한 InstanceName입니다.
[assembly: Instrumented(@"root\cimv2\Security\MicrosoftESM")]

namespace ESM.AS.Provider.ESMStorageProvider
{
    // 스토리지매체 정보 종합
    public struct StorageMiscStruct
    {
        /// <summary>
        /// Each wrapper holds exactly one record. A default instance leaves this field at its
        /// default value, so readers must not assume a record is present.
        /// </summary>
        public ESM_StorageMisc strgMisc;
    }

    // 스토리지매체의 자가진단 이력 종합
    public struct StorageTotalNumberStruct
    {
        public ESM_StorageTotalNumber strgTotNum;
        /// <summary>
        /// This count is unsigned 16-bit, so it is never negative and cannot exceed 65535. It
        /// travels alongside strgTotNum in the same struct.
        /// </summary>
        public ushort lifeTotNum;
    }

    // 스토리지매체의 자가진단 이력
    public struct StorageLifeStruct
    {
        public ESM_StorageLifeSpan strgLife;
    }

    // 스토리지매체의 설정
    public struct StorageConfigStruct
    {
        public ESM_StorageConfig strgConf;
    }

    // 스토리지매체의 IDE장치 정보
    public struct StorageIDEDeviceStruct
    {
        public ESM_StorageIDEDevice strgIde;
    }

    // 스토리지매체의 SCSI장치 정보
    public struct StorageSCSIDeviceStruct
    {
        public ESM_StorageSCSIDevice strgScsi;
    }

    // 스토리지매체의 하드드라이브 정보
    public struct StorageHardDiskStruct
    {
        /// <summary>
        /// The hard-disk record is kept apart from the controller record. Disk and controller data
        /// are therefore reported as separate entries.
        /// </summary>
        public ESM_StorageHardDisk strgHdd;
    }

    // 스토리지매체의 컨트롤러 정보
    public struct StorageControllerStruct
    {
        public ESM_StorageController strgCtrl;
    }

    // 스토리지매체의 CD-ROM 정보
    public struct StorageCDROMStruct
    {
        public ESM_StorageCDROM strgCd;
    }

    // 스토리지매체의 광 저장매체 정보
    public struct StorageOpticalMemoryStruct
    {
        public ESM_StorageOpticalMemory strgOptMem;
    }

    // 스토리지매체의 테이프
    public struct StorageTapeStruct
    {
        public ESM_StorageTape strgTape;
    }
}
