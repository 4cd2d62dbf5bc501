using System;
using System.Runtime.InteropServices;

namespace ESM.AS.Provider.ESMStrgFsCommon
{
    /// <summary>
    /// kernel32 functions used by the file-system and storage providers.
    /// </summary>
    public static class StrgFsWin32
    {
        /// <summary>Handle value that selects a mapping backed by the paging file.</summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>Page protection of a read/write mapping.</summary>
        public const uint PAGE_READWRITE = 0x04;
        /// <summary>Access of a read/write view.</summary>
        public const uint FILE_MAP_ALL_ACCESS = 0xF001F;

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect,
            uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess,
            uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();
    }
}
