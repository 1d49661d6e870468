/*
 * Wraps a handle to an existing named Win32 event, opened only for signalling and waiting, and
 * closes it on Dispose. Open never creates the event, so another process must create it first.
 * Every other method returns false or does nothing while Handle is zero. The three name constants
 * are the events JavaHookAgent opens to coordinate with whichever process created them.
 */
using System;
using System.Runtime.InteropServices;

namespace DorbeTo.Hook
{
    public class Win32Event : IDisposable
    {
        // winnt.h
        // Standard access types 
        private const UInt32 DELETE = (0x00010000);
        private const UInt32 READ_CONTROL = (0x00020000);
        private const UInt32 WRITE_DAC = (0x00040000);
        private const UInt32 WRITE_OWNER = (0x00080000);
        private const UInt32 SYNCHRONIZE = (0x00100000);
        // winbase.h
        // Event Access Rights
        private const uint EVENT_ALL_ACCESS = (DELETE | READ_CONTROL | WRITE_DAC | WRITE_OWNER | SYNCHRONIZE | 0x3);
        /// <summary>
        /// EVENT_ALL_ACCESS above ORs to 0x1F0003. Open asks only for EVENT_MODIFY_STATE |
        /// SYNCHRONIZE = 0x100002: SetEvent and ResetEvent need the modify right, and
        /// WaitForSingleObject needs synchronize.
        /// </summary>
        private const uint EVENT_MODIFY_STATE = 0x0002;


        // pinvoke
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenEvent(
            UInt32 dwDesiredAccess,
            [MarshalAs(UnmanagedType.Bool)]
        Boolean bInheritHandle,
        [MarshalAs(UnmanagedType.LPWStr)] string lpName
        );

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 WaitForSingleObject(
            IntPtr hHandle,
            UInt32 dwMilliseconds);

        /// <summary>
        /// Names without a Global\ or Local\ prefix are looked up in the caller's session
        /// namespace, so the creating process and the agent find the same event only within one
        /// session.
        /// </summary>
        public static readonly string QUIT_REQUEST_EVENT_NAME = "WA7JavaHookAgentQuitRequest";

        public static readonly string INITIALIZED_EVENT_NAME = "WA7JavaHookAgentInitialized";

        public static readonly string ERROR_SIGNAL_EVENT_NAME = "WA7JavaHookAgentErrorSignal";

        public IntPtr Handle
        {

            private set;
            get;
        } = IntPtr.Zero;

        public Win32Event() : base()
        {
        }

        // イベントを開く。存在しないときは何もしない。
        public bool Open(string name)
        {
            bool res = false;

            // bInheritHandle is false, so child processes do not inherit the handle. A failed open
            // leaves Handle unchanged and returns false.
            IntPtr h = OpenEvent(EVENT_MODIFY_STATE | SYNCHRONIZE, false, name);
            if ( h != IntPtr.Zero )
            {
                res = true;
                Handle = h;
            }

            return res;
        }

        // イベントを閉じる。開いていない時は何もしない
        public void Close()
        {
            if (Handle != IntPtr.Zero)
            {
                CloseHandle(Handle);
                // Zeroing Handle makes a second Close, or Dispose after Close, do nothing.
                Handle = IntPtr.Zero;
            }
        }

        public bool Set()
        {
            bool ret = false;
            if (Handle != IntPtr.Zero)
            {
                ret = SetEvent(Handle);
            }
            return ret;
        }

        public bool Reset()
        {
            bool ret = false;
            if (Handle != IntPtr.Zero)
            {
                ret = ResetEvent(Handle);
            }
            return ret;
        }

        public bool Wait(uint timeoutMs)
        {
            bool ret = false;

            // Only a return of 0 (WAIT_OBJECT_0) counts as signalled. A timeout (0x102,
            // WAIT_TIMEOUT) or a failure (0xFFFFFFFF, WAIT_FAILED) gives false.
            if (Handle != IntPtr.Zero && WaitForSingleObject(Handle, timeoutMs) == 0)
            {
                ret = true;
            }

            return ret;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
