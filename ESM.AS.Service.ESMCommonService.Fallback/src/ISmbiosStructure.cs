using System;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
    /// <summary>
    /// SMBIOS 構造体共通IF
    /// </summary>
    public interface ISmbiosStructure
    {
        /// <summary>
        /// SMBIOS_MEMORY_DEVICE or SMBIOS_PROCESSOR_INFORMATION
        /// のサイズ
        /// </summary>
        int Size { get; }
        /// <summary>
        /// リストの数
        /// </summary>
        int Count { get; }

        /// <summary>
        /// SMBIOS_MEMORY_DEVICE or SMBIOS_PROCESSOR_INFORMATION のリストから
        /// 指定のインデックスのポインタを返却
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        IntPtr GetStructurePtr(int index);
        /// <summary>
        /// SMBIOS_MEMORY_DEVICE or SMBIOS_PROCESSOR_INFORMATION 
        /// のリストに指定構造S示すインデックスのポインタを格納
        /// </summary>
        /// <param name="stp"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        bool SetStructurePtr(IntPtr stp, int index);
    }
}
