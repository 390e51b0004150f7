/*
 * Declares kernel32 entry points for loading and freeing native modules, allocating and freeing
 * virtual memory, changing page protection, and resolving exports. Every import sets SetLastError
 * to false, so failures show only through the return value: a zero IntPtr or false.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WinAny {
    internal static class WinBase {
        /// <summary>
        /// With no CharSet given, the path is marshalled as an ANSI string.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public static extern IntPtr VirtualAlloc(IntPtr lpAddress, uint dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public static extern bool VirtualFree(IntPtr lpAddress, uint dwSize, uint dwFreeType);

        /// <summary>
        /// The previous protection is written through lpflOldProtect, which must point at writable
        /// storage.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public unsafe static extern bool VirtualProtect(IntPtr lpAddress, uint dwSize, uint flNewProtect, uint* lpflOldProtect);

        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// Takes a pointer to null-terminated ANSI bytes, for callers that already hold the name as
        /// raw bytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false, CallingConvention = CallingConvention.Winapi)]
        public unsafe static extern IntPtr GetProcAddress(IntPtr hModule, byte* lpProcName);
    }
}
