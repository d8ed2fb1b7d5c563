/*
 * Declares Win32 entry points from kernel32, user32, psapi and dwmapi for other code to call
 * directly, with marshaling that must match the native signatures. BroadcastSettingChange is the
 * only member with logic of its own.
 */
using System;
using System.Runtime.InteropServices;

namespace Cylelix.Core
{
    /// <summary>Chamadas diretas às DLLs do Windows.</summary>
    public static class Native
    {
        /// <summary>
        /// A class rather than a struct, so it is passed by reference and filled in place; dwLength
        /// is preset to the marshaled size because GlobalMemoryStatusEx requires it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        /// <summary>
        /// Two overloads of the same export: one takes a raw pointer, the other an int array
        /// marshaled as the buffer, for actions that read or write integers.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint winIni);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, int[] pv, uint winIni);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

        /// <summary>Avisa as janelas abertas que o registro mudou (WM_SETTINGCHANGE).</summary>
        public static void BroadcastSettingChange()
        {
            UIntPtr r;
            // The call waits up to 1000 ms, its result is ignored, and any exception is swallowed,
            // so a failed broadcast never reaches the caller.
            try { SendMessageTimeout(new IntPtr(0xFFFF), 0x001A, UIntPtr.Zero, "Environment", 0x0002, 1000, out r); }
            catch { }
        }

        [DllImport("psapi.dll")]
        public static extern bool EmptyWorkingSet(IntPtr hProcess);

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }
}
