/*
 * Declares two entry points in esmsswmi.dll for reading SMBIOS data and its version. Security
 * stack walks are suppressed for these calls, and each native bool result is marshaled as a single
 * byte.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
    /// <summary>
    /// DLL呼出し用
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class SafeNativeMethods
    {
        [DllImport("esmsswmi.dll")]
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        internal static extern bool ESMGetSmbiosByMs(IntPtr hDevice, uint dwIoControlCode,
            IntPtr lpInBuffer, Int32 nInBufferSize, IntPtr lpOutBuffer, Int32 nOutBufferSize,
            ref uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("esmsswmi.dll")]
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        internal static extern bool ESMGetSmbiosVerbyMs(ref uint dwVersion);
    }
}
