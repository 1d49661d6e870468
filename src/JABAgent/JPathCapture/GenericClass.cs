/*
 * Collects the Win32 declarations and constants the agent calls: cursor and mouse input from
 * user32, the thread id from kernel32, token queries from advapi32, and the hook functions Main
 * uses to filter messages. The nested NativeMethods class is brought in with using static, so
 * callers name these methods directly. HookProc is the callback shape that SetWindowsHookEx
 * receives and CallNextHookEx forwards.
 */
using System;
using System.Runtime.InteropServices;

namespace JPathCapture
{
    class GenericClass
    {
        /// <summary>
        /// Flags for mouse_event; StartHoldingMouseImage and ReleaseHoldingMouseImage send them as
        /// a press and release pair of the left button.
        /// </summary>
        public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const int MOUSEEVENTF_LEFTUP = 0x0004;
        public const int IDC_ARROW = 32512;
        /// <summary>
        /// Values of the Windows token elevation type, as GetTokenInformation reports it.
        /// </summary>
        public const UInt32 TokenElevationTypeDefault = 1;
        public const UInt32 TokenElevationTypeFull = 2;
        public const UInt32 TokenElevationTypeLimited = 3;

        public static class NativeMethods
        {
            [DllImport("USER32.dll")]
            public static extern IntPtr CopyIcon(IntPtr pcur);

            [DllImport("user32.dll")]
            public static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

            [DllImport("user32.dll")]
            public static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, UIntPtr dwExtraInfo);

            [DllImport("user32.dll")]
            public static extern int SetSystemCursor(IntPtr hcur, uint id);

            /// <summary>
            /// System.Drawing.Point holds two ints in the same order as the native point structure,
            /// so it can be passed by value here.
            /// </summary>
            [DllImport("user32", CallingConvention = CallingConvention.StdCall)]
            public static extern IntPtr WindowFromPoint(System.Drawing.Point point);

            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            [DllImport("user32.dll")]
            public static extern UIntPtr GetMessageExtraInfo();

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool GetTokenInformation(
                IntPtr TokenHandle,
                uint TokenInformationClass,
                IntPtr TokenInformation,
                uint TokenInformationLength,
                out uint ReturnLength);

            [DllImport("Kernel32.dll")]
            public static extern uint GetCurrentThreadId();

            public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// SetLastError lets the failure code be read with Marshal.GetLastWin32Error right
            /// after a zero handle comes back.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SetWindowsHookEx(int hookType, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// Every process that registers the same string gets the same message number, which is
            /// how the hook in Main recognizes the Java hello.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern UInt32 RegisterWindowMessage(string lpString);
        }
    }
}
