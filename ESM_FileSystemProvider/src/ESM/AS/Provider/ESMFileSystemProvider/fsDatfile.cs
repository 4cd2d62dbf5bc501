using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ESM.AS.Provider.ESMFileSystemProvider
{
    /// <summary>
    /// Bundles the config singleton, the total-number singleton and the per-file-system list so
    /// they can be serialized together as one unit.
    /// </summary>
    [Serializable()]
    public class fsDatfile {
        private ESM_FileSystemConfig _fsConfig;
        private List<ESM_FileSystem> _fsList;
        private ESM_FileSystemTotalNumber _fsTotNum;

        public ESM_FileSystemConfig fsConfig {
            get { return _fsConfig; }
            set { _fsConfig = value; }
        }

        public List<ESM_FileSystem> fsList {
            get { return _fsList; }
            set { _fsList = value; }
        }

        public ESM_FileSystemTotalNumber fsTotNum {
            get { return _fsTotNum; }
            set { _fsTotNum = value; }
        }

        /// <summary>
        /// Keeps the passed references as they are; any of them may be null, and the getters return
        /// exactly what was given here.
        /// </summary>
        public fsDatfile(ESM_FileSystemConfig con, ESM_FileSystemTotalNumber num, List<ESM_FileSystem> list) {

            _fsList = list;
            _fsConfig = con;
            _fsTotNum = num;
        }
    }
}
