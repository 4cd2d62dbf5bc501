using System;

namespace ESM.AS.Provider.ESMStrgFsCommon
{
    /// <summary>
    /// Constants shared by the file-system and storage providers.
    /// </summary>
    public static class StrgFsConstant
    {
        /// <summary>
        /// Data file of the file-system provider (configuration, thresholds and last statuses).
        /// </summary>
        public static string ESM_FS_DATFILENAME
        {
            get { return Environment.ExpandEnvironmentVariables(@"%EsmDir%\bin\fs.dat"); }
        }

        /// <summary>
        /// Data file of the storage provider.
        /// </summary>
        public static string ESM_STRG_DATFILENAME
        {
            get { return Environment.ExpandEnvironmentVariables(@"%EsmDir%\bin\storage.dat"); }
        }
    }
}
