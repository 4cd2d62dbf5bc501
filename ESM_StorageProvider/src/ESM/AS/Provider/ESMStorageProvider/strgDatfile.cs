/*
 * Holds one snapshot of storage data for the DAT file: the configuration, the totals, and one list
 * per device category, the same set that ESMStorageInstanceDebugOutput logs. Every part is a
 * public read-write property over a private backing field, and the constructor fills all of them
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// Formatters that honour [Serializable] write the private fields, including the backing field
    /// behind each property.
    /// </summary>
    [Serializable]
    public class strgDatfile 
    {
        private ESM_StorageConfig _strgConfig;
        /// <summary>
        /// Each property is a plain get/set over its backing field with no checks, so a null or
        /// replaced value is stored as given.
        /// </summary>
        public ESM_StorageConfig strgConfig
        {
            get
            {
                return _strgConfig;
            }
            set
            {
                _strgConfig = value;
            }
        }

        private ESM_StorageTotalNumber _strgTotNum;
        public ESM_StorageTotalNumber strgTotNum
        {
            get
            {
                return _strgTotNum;
            }
            set
            {
                _strgTotNum = value;
            }
        }

        private List<ESM_StorageController> _strgCtrlList;
        public List<ESM_StorageController>strgCtrlList
        {
            get
            {
                return _strgCtrlList;
            }
            set
            {
                _strgCtrlList = value;
            }
        }

        private List<ESM_StorageSCSIDevice> _strgScsiList;
        public List<ESM_StorageSCSIDevice>strgScsiList
        {
            get
            {
                return _strgScsiList;
            }
            set
            {
                _strgScsiList = value;
            }
        }

        private List<ESM_StorageIDEDevice> _strgIdeList;
        public List<ESM_StorageIDEDevice>strgIdeList
        {
            get
            {
                return _strgIdeList;
            }
            set
            {
                _strgIdeList = value;
            }
        }

        private List<ESM_StorageHardDisk> _strgHddList;
        public List<ESM_StorageHardDisk> strgHddList
        {
            get
            {
                return _strgHddList;
            }
            set
            {
                _strgHddList = value;
            }
        }

        private List<ESM_StorageCDROM> _strgCdList;
        public List<ESM_StorageCDROM> strgCdList
        {
            get
            {
                return _strgCdList;
            }
            set
            {
                _strgCdList = value;
            }
        }

        private List<ESM_StorageTape> _strgTapeList;
        public List<ESM_StorageTape> strgTapeList
        {
            get
            {
                return _strgTapeList;
            }
            set
            {
                _strgTapeList = value;
            }
        }

        private List<ESM_StorageOpticalMemory> _strgOptList;
        public List<ESM_StorageOpticalMemory> strgOptList
        {
            get
            {
                return _strgOptList;
            }
            set
            {
                _strgOptList = value;
            }
        }

        private List<ESM_StorageMisc> _strgMiscList;
        public List<ESM_StorageMisc> strgMiscList
        {
            get
            {
                return _strgMiscList;
            }
            set
            {
                _strgMiscList = value;
            }
        }

        private List<ESM_StorageLifeSpan> _strgLifeList;
        public List<ESM_StorageLifeSpan> strgLifeList
        {
            get
            {
                return _strgLifeList;
            }
            set
            {
                _strgLifeList = value;
            }
        }
        /// <summary>
        /// Stores the given references without copying them, so changes made to those lists after
        /// construction show through this object. Null arguments stay null.
        /// </summary>
        public strgDatfile(
            ESM_StorageConfig conf, ESM_StorageTotalNumber num,
            List<ESM_StorageController> ctrl, List<ESM_StorageSCSIDevice> scsi, List<ESM_StorageIDEDevice> ide,
            List<ESM_StorageHardDisk> hdd, List<ESM_StorageCDROM> cd, List<ESM_StorageTape> tape, List<ESM_StorageOpticalMemory> opt,
            List<ESM_StorageMisc> misc, List<ESM_StorageLifeSpan> life)
        {
            this._strgConfig = conf;
            this._strgTotNum = num;
            this._strgCtrlList = ctrl;
            this._strgScsiList = scsi;
            this._strgIdeList = ide;
            this._strgHddList = hdd;
            this._strgCdList = cd;
            this._strgTapeList = tape;
            this._strgOptList = opt;
            this._strgMiscList = misc;
            this._strgLifeList = life;
        }
    }

}
