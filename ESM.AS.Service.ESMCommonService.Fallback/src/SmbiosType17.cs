/*
 * Keeps an ordered list of SMBIOS Type 17 memory device records and judges each record's memory
 * error handle. Add seeds an entry with only its type and an offset, and GetSmbiosData hands this
 * object and the index to the inherited two-argument overload. GetStructurePtr copies an entry out
 * to newly allocated unmanaged memory, and SetStructurePtr copies a filled block back over it;
 * both refuse any index at or past Count. GetBankLocator, GetMemoryErrorInformationHandle and
 * IsFallback then read entries by index with no bounds check of their own, so the index must have
 * been added first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;
using ESM.AS.Common;
using TraceLog = ESM.AS.Common.TraceLog;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
    /// <summary>
    /// クラスはTypeData17SMBIOS メモリデバイスを定義しwmiを呼びだす。(MS用。OSに標準で格納してあるので、依存します)
    /// </summary>
    public class SmbiosType17 : SmbiosBase, ISmbiosStructure
    {
        //メモリデバイスを示す
        const byte SMBIOS_MEMORY_DEVICE_TYPE = 17;
        /// <summary>
        /// SMBIOSメモリデバイス情報リスト
        /// </summary>
        List<SMBIOS_MEMORY_DEVICE> smbiostypelist = null;
        /// <summary>
        /// SMBIOSメモリデバイス情報。_DEVICE
        /// 指数
        /// </summary>
        public int Count
        {
            // Grows by one with each Add call; nothing in this class removes entries, so an index
            // stays valid once added.
            get { return smbiostypelist.Count; }
        }
        /// <summary>
        /// SMBIOSメモリデバイス情報。_DEVICE
        /// </summary>
        public int Size
        {
            get
            {
                // Pack = 1 leaves no padding, so this is the plain field sum: 16 bytes through
                // deviceSet, 160 for the two locator arrays, 7 through offset, 320 for the four
                // reserved arrays and 4 for extendedSize, giving 507.
                return Marshal.SizeOf(typeof(SMBIOS_MEMORY_DEVICE));
            }
        }
        /// <summary>
        /// SMBIOS構造体 (Type 17)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SMBIOS_MEMORY_DEVICE
        {
            byte type;                          /* [00h] Type	byte  */
            byte length;                        /* [01h] length 	byte */
            ushort handle;                      /* [02h] handle 	word */
            ushort memoryArrayHandle;           /* [04h] Memory Array Handle  word */
            ushort memoryErrorInformationHandle;/* [06h] Memory Error Information Handle 	word */
            ushort totalWidth;                  /* [08h] Total Width bits	word */
            ushort dataWidth;                   /* [0Ah] Data Width bits 	word */
            ushort size;                        /* [0Ch] Size (KB or MB) bits 	word */
            byte formFactor;                    /* [0Eh] Form Factor 	byte */
            byte deviceSet;                     /* [0Fh] Device Set 	byte */
            /// <summary>
            /// Each string is held inline as an 80-byte array, so marshaled offsets match the
            /// bracketed ones only through this field at byte 16; bankLocator starts at byte 96 and
            /// memoryType at byte 176.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] deviceLocator;               /* [10h] Device Locator String 	stringFF */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] bankLocator;                 /* [11h] Bank Locator String 	stringFF */
            byte memoryType;                    /* [12h] Memory Type byte */
            ushort typeDetail;                  /* [13h] Type Detail 	word */
            ushort speed;                       /* [15h] Speed (MHz) 	word*/
            /// <summary>
            /// Not among the bracketed record fields; Add stores the caller's offset here, at
            /// marshaled byte 181, and it travels with the entry through GetStructurePtr.
            /// </summary>
            ushort offset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved4;
            uint extendedSize;//Optional (If present, Size = 7FFFh) bits 

            public byte Type
            {
                get { return this.type; }
                set { this.type = value; }
            }
            public byte Length
            {
                get { return this.length; }
                set { this.length = value; }
            }
            public ushort Offset
            {
                get { return this.offset; }
                set { this.offset = value; }
            }
            public ushort MemoryErrorInformationHandle
            {
                get { return this.memoryErrorInformationHandle; }
                set { this.memoryErrorInformationHandle = value; }
            }
            public byte DeviceSet
            {
                get { return this.deviceSet; }
                set { this.deviceSet = value; }
            }
            public byte[] DeviceLocator
            {
                get { return this.deviceLocator; }
                set { this.deviceLocator = value; }
            }
            public byte[] BankLocator
            {
                get { return this.bankLocator; }
                set { this.bankLocator = value; }
            }
        };
        /// <summary>
        /// ctor
        /// </summary>
        public SmbiosType17()
        {
            // Created here so that Count and the index checks never meet a null list; it starts
            // empty, so every index is out of range until Add has been called.
            smbiostypelist = new List<SMBIOS_MEMORY_DEVICE>();            
        }

        /// <summary>
        /// 指定のインデックスに格納されているメモリデバイス情報へのポインタを返却
        /// SMBIOSメモリデバイス情報。_DEVICE
        /// 指数
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public IntPtr GetStructurePtr(int index)
        {
            // Stays IntPtr.Zero when the index is out of range, which is the only sign of failure
            // the caller receives.
            IntPtr ptrsmbios = IntPtr.Zero;
            // An index equal to Count, such as 3 with three entries, fails this test and leads to
            // the error log and a zero pointer.
            if (smbiostypelist.Count > index)
            {
                // Allocates Size bytes (507) on each call; nothing in this class frees the block,
                // so whoever receives the pointer owns it.
                ptrsmbios = Marshal.AllocHGlobal(Size);
                // false for fDeleteOld because the block was just allocated and holds no earlier
                // structure whose arrays would need releasing.
                Marshal.StructureToPtr(smbiostypelist[index], ptrsmbios, false);

                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Trace, "An index is in the reach of the boundary.index=[{0}] pointer=[{1}]", index, ptrsmbios.ToString());
            }
            else
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Error, "An index is outside the reach of the boundary.index=[{0}] count=[{1}]", index, smbiostypelist.Count);
            }

            return ptrsmbios;

        }
        /// <summary>
        /// 指定のインデックスに格納されているメモリデバイス情報へのポインタを設定
        /// SMBIOSメモリデバイス情報。_DEVICE
        /// 指数
        /// </summary>
        /// <param name="stp"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool SetStructurePtr(IntPtr stp, int index)
        {
            bool ret = false;
            if (smbiostypelist.Count > index)
            {
                
                // Replaces the whole entry with what lies at stp, so the Type and Offset set by
                // Add survive only if that block still holds them; stp must point to at least Size
                // bytes.
                smbiostypelist[index] = (SMBIOS_MEMORY_DEVICE)Marshal.PtrToStructure(stp, typeof(SMBIOS_MEMORY_DEVICE));
                ret = true;

                // The locators are decoded across all 80 bytes, so trailing NUL bytes are written
                // into the log text as they are.
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Debug,
                    "SMBIOS Type17 Data index[{0}]\r\n    Type->[{1}]\r\n    Length->[{2}]\r\n    MemoryErrorInformationHandle->[{3}]\r\n    DeviceSet->[{4}]\r\n    DeviceLocator->[{5}]\r\n    BankLocator->[{6}]\r\n    offset->[{7}]\r\n", index
                    , smbiostypelist[index].Type
                    , smbiostypelist[index].Length
                    , smbiostypelist[index].MemoryErrorInformationHandle
                    , smbiostypelist[index].DeviceSet
                    , Encoding.ASCII.GetString(smbiostypelist[index].DeviceLocator)
                    , Encoding.ASCII.GetString(smbiostypelist[index].BankLocator)
                    , smbiostypelist[index].Offset);

            }
            else
            {
                // stp is not read on this path and false is returned.
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Error, "An index is outside the reach of the boundary.");
            }
            return ret;
        }
        /// <summary>
        /// SMBIOSメモリデバイス情報リストにオフセットをメモしておく
        /// 指数
        /// </summary>
        /// <param name="offset"></param>
        public void Add(ushort offset)
        {
            // A new struct leaves every other field zero and each array field null until
            // SetStructurePtr overwrites the entry.
            SMBIOS_MEMORY_DEVICE memoryDevice = new SMBIOS_MEMORY_DEVICE();
            memoryDevice.Type = SMBIOS_MEMORY_DEVICE_TYPE;
            memoryDevice.Offset = offset;
            smbiostypelist.Add(memoryDevice);
        }
        /// <summary>
        /// SMBIOS値取得の数
        /// </summary>
        /// <returns></returns>
        public ushort GetSmbiosCount()
        {
            return base.GetSmbiosCount(SMBIOS_MEMORY_DEVICE_TYPE);
        }
        /// <summary>
        /// SMBIOSデータ取得
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool GetSmbiosData(int index)
        {
            bool ret = true;

            // Resolves to the inherited two-argument overload, passing this object along with the
            // index; its boolean result is only logged and then returned unchanged.
            if (false == GetSmbiosData(this, index))
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Error, "I failed in the merit of the SMBIOS data.index=[{0}]", index);
                ret = false;
            }
            else
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "I successed in the merit of the SMBIOS data. index=[{0}]", index);
            }
            return ret;
        }


        /// <summary>
        /// Memory Error Information Handle 指定のインデックスでエラー状態の値を返却
        /// </summary>
        /// <param name="index"></param>
        public ushort GetMemoryErrorInformationHandle(int index)
        {
            // Indexes the list directly, so an index at or past Count throws instead of returning
            // a default value.
            return smbiostypelist[index].MemoryErrorInformationHandle;
        }

        /// <summary>
        /// DeviceSet ValueからBankLocatorを取得
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string GetBankLocator(int index)
        {
            string bankdevicestr = string.Empty;

            // NUL bytes become spaces before trimming, so "A\0B" followed by zeros yields "A B",
            // while an all-zero buffer yields an empty string that selects the fallbacks below.
            string BankStr = Encoding.ASCII.GetString(smbiostypelist[index].BankLocator).Replace('\0', ' ').Trim();

            uint deviceset = 0;

            if(BankStr.Length > 0)
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "Get BankLocator index {0}.", index);

                bankdevicestr = BankStr;
            }
            else
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "Get DeviceSet index {0}.", index);

                // Reached only when the bank locator is blank; DeviceSet is a byte, so the value
                // lies between 0 and 255.
                deviceset = Convert.ToUInt32(smbiostypelist[index].DeviceSet);
                if (deviceset > 0)
                {
                    // A nonzero set number such as 2 is returned as the text "2".
                    bankdevicestr = deviceset.ToString(CultureInfo.CurrentCulture);
                }
                else
                {
                    Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "Get DeviceSet value 0.");

                    // With neither a locator nor a set number, the 1-based position is returned
                    // instead: index 2 gives "3".
                    bankdevicestr = (index + 1).ToString(CultureInfo.CurrentCulture);
                }                
            }
            return bankdevicestr;
        }
        /// <summary>
        /// Type17 MemoryでのmemoryErrorInformationHandleで判断する
        /// 0xFFFF または 0xFFFE の場合は正常、それ以外はエラー検出あり
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool IsFallback(int index)
        {
            bool ret = false;
            int nomal = 0xFFFF;
            int notProvided = 0xFFFE;
            // The ushort handle widens to int before comparing, so 0xFFFF matches 65535 exactly; a
            // handle such as 0x0020 matches neither value and makes the method return true.
            if (nomal == smbiostypelist[index].MemoryErrorInformationHandle
                || notProvided == smbiostypelist[index].MemoryErrorInformationHandle)
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "Memory Status is normal index=[{0}] data=[{1}]",
                    index,
                    smbiostypelist[index].MemoryErrorInformationHandle);

                ret = false;
            }
            else
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "Memory Status is fallback index=[{0}] data=[{1}]",
                    index,
                    smbiostypelist[index].MemoryErrorInformationHandle);

                ret = true;
            }
            return ret;
        }
    }
}
