using System.Management.Instrumentation;
using System.Management;

namespace ESM.AS.Provider.ESMStorageProvider
{
    // SCSI 장치 정보 벤더 명칭, 모델명 비교 구조체
    public struct devicesDataStruct
    {
        public string vendor;
        public string model;
    }

    // M.2 SSD 속성정보 구조체
    public struct m2ssdStruct
    {
        public string model;
        /// <summary>
        /// All threshold fields are signed 16-bit. Values must stay within -32768 to 32767, and an
        /// unset instance reads zero everywhere.
        /// </summary>
        public short attrId;
        public short max;
        public short lv5;
        public short lv4;
        public short lv3;
        public short lv2;
        public short min;
    }

    // SCSI Address 비트필드 구조체
    public struct scsiAddressStruct
    {
        /// <summary>
        /// A default instance has every address field at zero. Zero is also a legal port, path,
        /// target and LUN, so it cannot signal "unset".
        /// </summary>
        public short portNumber;
        public short pathId;
        public short targetId;
        public short lun;
        public string dosDeviceName;
    }
}
