/*
 * Keeps an ordered list of SMBIOS Type 4 processor records and reduces each record's status byte
 * to a fallback flag. Add seeds an entry with its type and an offset, and GetSmbiosData passes
 * this object and the index on to the inherited overload. GetStructurePtr copies an entry into
 * newly allocated unmanaged memory, and SetStructurePtr overwrites an entry from a filled block;
 * both refuse any index at or past Count. Afterwards GetStatus and IsFallback read the Status
 * field by index without their own bounds check, so the index must have been added before they are
 * called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESM.AS.Common;
using TraceLog = ESM.AS.Common.TraceLog;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
    /// <summary>
    /// クラスはTypeData4SMBIOSdef Processor infotmation定義しwmiを呼びだす。(MS用。OSに標準で格納してあるので、依存します)
    /// </summary>
    public class SmbiosType4 : SmbiosBase, ISmbiosStructure
    {
        //CPU情報を示す
        const byte SMBIOS_PROCESSOR_INFORMATION_TYPE = 4;
        //CPUヘルス値
        const byte CPU_FALLBACK_STATUS = 0x43;

        /// <summary>
        /// SMBIOSCPU情報リスト
        /// </summary>
        List<SMBIOS_PROCESSOR_INFORMATION> smbiostypelist = null;
        /// <summary>
        /// SMBIOSCPU情報。_DEVICE
        /// 指数
        /// </summary>
        public int Count
        {
            // Grows by one with each Add call and never shrinks, so an added index stays valid for
            // the object's lifetime.
            get { return smbiostypelist.Count; }
        }
        /// <summary>
        /// SMBIOSCPU情報。_DEVICE
        /// </summary>
        public int Size
        {
            get
            {
                // Pack = 1 leaves no padding: 4 header bytes, three 80-byte strings, the 8-byte ID
                // and the single-byte and word fields reach 263 through processorUpgrade; three
                // cache handles and offset add 8, three reserved arrays add 240 and
                // processorFamily2 adds 2, giving 513.
                return Marshal.SizeOf(typeof(SMBIOS_PROCESSOR_INFORMATION));
            }
        }
        /// <summary>
        /// SMBIOS構造体 (Type 4)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SMBIOS_PROCESSOR_INFORMATION                    
        {
            byte type;           /* [00h] Type	byte  */
            byte length;         /* [01h] length 	byte */
            ushort handle;       /* [02h] handle 	word */
            /// <summary>
            /// Strings sit inline as 80-byte arrays, so after this field the marshaled offsets move
            /// away from the bracketed ones: processorType is at byte 84 and status at byte 261.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] socketDesignation;//[04h] Socket Designation stringFF
            byte processorType;	//[05h] Processor Type byte
            byte processorFamily;	//[06h] Processor Family byte
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] processorManufacturer;//[07h] Processor Manufacturer stringFF
            /// <summary>
            /// Eight raw ID bytes, at marshaled byte 166.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            byte[] processorID;//[08h] Processor ID byte × 8
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] processorVersion;//[10h] Processor Version 	stringFF
            byte voltage;//[11h] Voltage	byte
            ushort externalClock;//[12h] External Clock (MHz) word
            ushort maxSpeed;//[14h] Max Speed (MHz) 	word
            ushort currentSpeed;//[16h] Current Speed (MHz) 	word
            byte status;	//[18h] Status 	byte
            byte processorUpgrade;	//[19h] Processor Upgrade 	byte
            ushort l1CacheHandle;//[1Ah] L1 Cache Handle 	word
            ushort l2CacheHandle;	//[1Ch] L2 Cache Handle 	word
            ushort l3CacheHandle;//[1Eh] L3 Cache Handle 	word
            /// <summary>
            /// Holds the offset given to Add, at marshaled byte 269, and it travels with the entry
            /// through GetStructurePtr.
            /// </summary>
            ushort offset;//offset
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved1;//offset
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved2;//offset
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            byte[] reserved3;//offset
            ushort processorFamily2;//[28h] Processor Family 2 (see 7.5.2) 	word           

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
            public byte Status
            {
                get { return this.status; }
                set { this.status = value; }
            }
        };

        /// <summary>
        /// ctor
        /// </summary>
        public SmbiosType4()
        {
            // Created here so that Count and the index checks never meet a null list; it starts
            // empty, so every index is refused until Add has been called.
            smbiostypelist = new List<SMBIOS_PROCESSOR_INFORMATION>();            
        }


        /// <summary>
        /// 指定のインデックスに格納されているCPU情報へのポインタを返却
        /// SMBIOSCPU情報。_DEVICE
        /// 指数
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public IntPtr GetStructurePtr(int index)
        {
            // Stays IntPtr.Zero when the index is out of range, which is the only failure signal
            // the caller gets.
            IntPtr ptrsmbios = IntPtr.Zero;
            if (smbiostypelist.Count > index)
            {
                // Allocates Size bytes (513) on each call; nothing in this class frees the block,
                // so whoever receives the pointer owns it.
                ptrsmbios = Marshal.AllocHGlobal(Size);
                // false for fDeleteOld because the block is fresh and holds no earlier structure
                // to release.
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
        /// 指定のインデックスに格納されているCPU情報へのポインタを設定
        /// SMBIOSCPU情報。_DEVICE
        /// 指数
        /// </summary>
        /// <param name="stp"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool SetStructurePtr(IntPtr stp, int index)
        {
            bool ret = false;
            // An index equal to Count, such as 2 with two entries, skips the read and returns
            // false.
            if (smbiostypelist.Count > index)
            {
                
                // Replaces the whole entry, including the Type and Offset written by Add, with the
                // bytes at stp; stp must point to at least Size bytes.
                smbiostypelist[index] = (SMBIOS_PROCESSOR_INFORMATION)Marshal.PtrToStructure(stp, typeof(SMBIOS_PROCESSOR_INFORMATION));
                ret = true;

                // Logs only the four fields that have accessors; the remaining fields are copied
                // in but not shown.
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Debug,
                    "SMBIOS Type4 Data index[{0}]\r\n    Type->[{1}]\r\n    Length->[{2}]\r\n    Status->[{3}]\r\n    offset->[{4}]\r\n", index
                    , smbiostypelist[index].Type
                    , smbiostypelist[index].Length
                    , smbiostypelist[index].Status
                    , smbiostypelist[index].Offset);

            }
            else
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Error, "An index is outside the reach of the boundary.");
            }
            return ret;
        }
        /// <summary>
        /// SMBIOSCPU情報リストにオフセットをメモしておく
        /// 指数
        /// </summary>
        /// <param name="offset"></param>
        public void Add(ushort offset)
        {
            // A new struct leaves every other field zero and each array field null until
            // SetStructurePtr overwrites the entry.
            SMBIOS_PROCESSOR_INFORMATION processorInfo = new SMBIOS_PROCESSOR_INFORMATION();
            processorInfo.Type = SMBIOS_PROCESSOR_INFORMATION_TYPE;
            processorInfo.Offset = offset;
            smbiostypelist.Add(processorInfo);
        }
        /// <summary>
        /// SMBIOS値取得の数
        /// </summary>
        /// <returns></returns>
        public ushort GetSmbiosCount()
        {
            // Passes type code 4 to the inherited count method and returns its result unchanged.
            return base.GetSmbiosCount(SMBIOS_PROCESSOR_INFORMATION_TYPE);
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
            // index; the result is only logged and then returned.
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
        /// ステータスを返却
        /// </summary>
        /// <param name="index"></param>
        public byte GetStatus(int index)
        {
            // Indexes the list directly, so an index at or past Count throws instead of returning
            // a default value.
            return smbiostypelist[index].Status;
        }

        /// <summary>
        /// CPUの正常状態かを返却
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool IsFallback(int index)
        {
            bool ret = false;
            // Only an exact match with 0x43 counts as fallback; a status of 0x41, 0 or any other
            // byte is treated as normal and returns false.
            if (CPU_FALLBACK_STATUS == smbiostypelist[index].Status)
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "CPU Status is fallback index=[{0}] data=[{1}]", index, smbiostypelist[index].Status);
                                
                ret = true;
            }
            else
            {
                Logs.LogInstance.OutputLog(TraceLog.TraceLog.Information, "CPU Status is normal index=[{0}] data=[{1}]", index, smbiostypelist[index].Status);
                
            }
            return ret;
        }

    }
}
