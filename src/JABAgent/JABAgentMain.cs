/*
 * Runs a hidden agent that answers Java Access Bridge queries from other processes over a local
 * IPC remoting channel. Main installs a message hook on its own thread that blanks the Access
 * Bridge hello for windows of one excluded process. It then publishes a JabObject and starts a
 * once-a-second check that ends the agent when no JPathCapture process is left. Ex runs the
 * message loop: a remote Init sets ExFlg and leaves the loop so the bridge is restarted and the
 * loop runs again, while End clears ExFlg so the loop and the process finish.
 */
using System;
using JPathCapture;
using System.Windows.Forms;
using DorbeTo.Hook;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Diagnostics;
using static JPathCapture.GenericClass;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters;

namespace JABAgent
{
    public static class JABAgentMain
    {
        /// <summary>
        /// True asks Ex to restart the bridge and re-enter the message loop once the current loop
        /// exits; Ex clears it before each loop, so only an Init call made in the meantime sets it
        /// back.
        /// </summary>
        public static bool ExFlg { get; set; } = true;
        private static bool isAccessBridgeInitialized = false;
        private static JabObject jabobject;
        private static Timer timer;
        private static IntPtr hookHdl;
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// collected while the hook is installed.
        /// </summary>
        private static NativeMethods.HookProc proc;
        private static uint javaHelloId;

        [STAThread]
        public static void Main()
        {
            javaHelloId = NativeMethods.RegisterWindowMessage("AccessBridge-FromJava-Hello");
            proc = (code, wParam, lParam)
            =>
            {

                // A negative code must be passed straight on to the next hook without reading
                // lParam.
                if (code >= 0)
                {
                    Message m = (Message)Marshal.PtrToStructure(lParam, typeof(Message));
                    if (m.Msg == javaHelloId)
                    {
                        // Setting the message number to 0 and writing the copy back into lParam
                        // changes what the thread receives, so this window's hello is not handled
                        // as a hello.
                        if (IsExclusionJava(m.WParam))
                        {
                            m.Msg = 0;
                        }
                        Marshal.StructureToPtr(m, lParam, false);
                        return NativeMethods.CallNextHookEx(hookHdl, code, wParam, lParam);
                    }
                    return NativeMethods.CallNextHookEx(hookHdl, code, wParam, lParam);
                }

                return NativeMethods.CallNextHookEx(hookHdl, code, wParam, lParam);
            };
            // The hook covers only the calling thread, which is the same thread that later runs
            // the message loop.
            hookHdl = NativeMethods.SetWindowsHookEx(3, proc, IntPtr.Zero, NativeMethods.GetCurrentThreadId());
            if (hookHdl == IntPtr.Zero)
            {
                Environment.ExitCode=(-1);
                return;
            }

            IDictionary channelProperties = new Hashtable();
            channelProperties["portName"] = "JABAgent";
            // The authorized group is set to the current account's name, which opens the channel
            // to that account; TypeFilterLevel.Low limits which types the binary formatter will
            // deserialize.
            channelProperties["exclusiveAddressUse"] = true;
            using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
            {
                channelProperties["authorizedGroup"] = currentIdentity.Name;
            }
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;
            ChannelServices.RegisterChannel(new IpcChannel(channelProperties, null, serverProvider), true);
            jabobject = new JabObject();

            // Clients reach this object under the URI "jab" on the JABAgent port, and this one
            // instance serves all of their calls.
            RemotingServices.Marshal(jabobject, "jab", typeof(JabObject));
            timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += CheckAliveJpathTool;
            timer.Start();
            Ex();
        }
        public static void Ex()
        {
            Application.ApplicationExit += new EventHandler(ExitHandler);
            // On the first pass ExFlg is cleared and the loop runs with no bridge started. If Init
            // later sets ExFlg and exits the loop, the bridge is stopped if running and started
            // again before the loop re-enters. If starting fails, the hook is removed and the
            // method returns.
            while (ExFlg)
            {
                ExFlg = false;
                Application.Run();
                if (ExFlg)
                {
                    if (isAccessBridgeInitialized)
                    {
                        JabShutDown();
                    }
                    isAccessBridgeInitialized = JavaHook.Start();
                    if (!isAccessBridgeInitialized)
                    {
                        NativeMethods.UnhookWindowsHookEx(hookHdl);
                        ExFlg = false;
                    }
                }
            }
        }
        public static void CheckAliveJpathTool(object sender, EventArgs e)
        {
            if (Process.GetProcessesByName("JPathCapture").Length == 0)
            {
                // Stopping the timer first keeps later ticks from requesting the exit again.
                timer.Stop();
                using (timer)
                {
                    // nop
                }
                End();
            }
        }
        public static bool JabInit()
        {
            return isAccessBridgeInitialized = JavaHook.Start();
        }
        public static void JabShutDown()
        {
            if (isAccessBridgeInitialized)
            {
                JavaHook.Stop();
                isAccessBridgeInitialized = false;
            }
        }

        public static void ExitHandler(object sender, EventArgs e)
        {
            // Only a final exit, with ExFlg false, tears down the bridge and the hook; an exit
            // caused by Init leaves them for Ex to stop and restart.
            if (!ExFlg)
            {
                JabShutDown();
                NativeMethods.UnhookWindowsHookEx(hookHdl);
            }
        }

        public static void End()
        {
            ExFlg = false;
            Environment.ExitCode = 0;
            Application.Exit();
        }

        private static bool IsExclusionJava(IntPtr hwnd)
        {
            // Maps the window handle carried by the hello message to its owning process and checks
            // that process's name for the excluded name.
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            Process process = Process.GetProcessById((int)pid);

            if (process != null && process.ProcessName.Contains("ProjectLibre"))
            {
                return true;
            }
            return false;
        }
    }

    class JabObject : MarshalByRefObject
    {

        public bool IsJava(IntPtr hWnd)
        {
            return DorbeTo.Hook.JavaHook.IsJavaWindow(hWnd);
        }

        public bool WaitForHello(uint timeoutMs)
        {
            return DorbeTo.Hook.JavaHook.WaitForHello(timeoutMs);
        }

        public string DisplayIdentificationInformationAt(int x, int y, bool f)
        {
            return JABAccessClass.DisplayIdentificationInformationAt(x, y, f);
        }

        public void WriteDumpFile(string fileName)
        {
            JABAccessClass.WriteDumpFile(fileName);
        }

        public IntPtr GetwHnd()
        {
            return JABAccessClass.TargetWnd;
        }

        public void ClearwHnd()
        {
            JABAccessClass.TargetWnd = IntPtr.Zero;
        }

        public void End()
        {
            // The remote call returns at once, and the agent's exit runs about 100 ms later on a
            // separate thread.
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(100);
                JABAgentMain.End();
            });
            thread.Start();
        }

        public bool Init()
        {
            // Setting ExFlg before leaving the message loop makes Ex restart the bridge instead of
            // ending the process.
            JABAgentMain.ExFlg = true;
            Application.Exit();
            return true;
        }

        public bool IsAlive()
        {
            return true;
        }


        /// <summary>
        /// Returning null gives this remoted object no lease, so it stays reachable for the life of
        /// the agent.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

    }
}
