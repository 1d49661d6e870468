/*
 * Runs a named-pipe service process that exposes the native hook functions to other processes. It
 * reports its startup through three named events that another process must already have created.
 * Main opens the quit, initialized and error events. JavaHookAgentHost then builds a WCF
 * ServiceHost for JavaHookImpl, with one endpoint per IJavaHook operation name. On success Main
 * sets only the initialized event, blocks until quit is signalled and then closes the host.
 */
using System;
using System.ServiceModel;

namespace DorbeTo.Hook
{
    public class JavaHookAgent
    {
        public static void Main(string[] args)
        {
            // Each event is disposed, and its handle closed, when Main leaves these using blocks,
            // whichever branch ran.
            using (Win32Event quitRequ = new Win32Event())
            using (Win32Event init = new Win32Event())
            using (Win32Event err = new Win32Event())
            {
                // Open only opens existing events, so if any of the three is missing Main exits at
                // once without signalling anything; && stops at the first event that fails to
                // open.
                if (quitRequ.Open(Win32Event.QUIT_REQUEST_EVENT_NAME) &&
                    init.Open(Win32Event.INITIALIZED_EVENT_NAME) &&
                    err.Open(Win32Event.ERROR_SIGNAL_EVENT_NAME)   )
                {
                    JavaHookAgentHost host = new JavaHookAgentHost();

                    // Initialized is set only once ServiceHost.Open has returned and the listeners
                    // are open, so a caller waiting on it can connect as soon as it wakes.
                    if (host.Open())
                    {
                        init.Set();

                        // Quit 指示を受け取るまで待つ
                        quitRequ.Wait(unchecked((uint)-1));

                        host.Close();
                    }
                    else
                    {
                        // Error is set before initialized, so a process woken by initialized can
                        // already see the failure on the error event.
                        err.Set();
                        init.Set();
                    }

                    // Both branches end here, blocking with no time limit: unchecked((uint)-1) is
                    // 0xFFFFFFFF, the Win32 INFINITE timeout. On the success path quit has already
                    // been waited on once, so whether this returns at once depends on the reset
                    // mode the creating process gave the event.
                    quitRequ.Wait(unchecked((uint)-1));
                }
            }
        }
    }

    /// <summary>
    /// Owns at most one ServiceHost. serviceHost is null until Open succeeds and null again after
    /// Close succeeds, and Close uses that to decide whether there is anything to close.
    /// </summary>
    public class JavaHookAgentHost
    {
        private ServiceHost serviceHost;

        private Uri baseUri;


        #region
        // Uri 的には パイプの名前と Uri は同じほうが良い…
        // http://msdn.microsoft.com/ja-jp/library/ms731758.aspx
        private readonly string SERVICE_URI  = "net.pipe://localhost/JavaHookAgentService";
        #endregion

        public JavaHookAgentHost()
        {
            this.serviceHost = null;
            this.baseUri = new Uri(SERVICE_URI);
        }

        public bool Open()
        {
            bool ret = false;
            // サービスのホストの開始
            try
            {
                // The host is kept in a local and stored in serviceHost only after host.Open
                // succeeds. Any exception in construction, endpoint setup or opening is swallowed
                // and reported as false.
                ServiceHost host = new ServiceHost(typeof(JavaHookImpl), new[] { baseUri });

                AddAllSerivceEndpoint(host);

                host.Open();
                this.serviceHost = host;

                ret = true;
            } catch (Exception) {
            }
            return ret;
        }

        public bool Close()
        {
            bool ret = false;
            if (serviceHost != null)
            {
                try
                {
                    // サービスのホストの終了
                    this.serviceHost.Close();
                    // Cleared only after Close returns; if Close throws, the field keeps the host
                    // and the method returns false.
                    this.serviceHost = null;
                    ret = true;
                }
                catch (Exception) {
                }
            }
            return ret;
        }

        private static void AddAllSerivceEndpoint(ServiceHost host) {
            // One NetNamedPipeBinding instance is shared by every endpoint. Each endpoint exposes
            // the whole IJavaHook contract, so the name changes only the address, not which
            // operations are reachable there.
            var binding = new NetNamedPipeBinding();

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "Start");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "Stop");

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "WaitForHello");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "RestartAccessBridge");

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleContextFromHWND");

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleContextInfo");

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "ReleaseJavaObject");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleChildFromContext");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "IsJavaWindow");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "Click");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "SetTextContents");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetText");

            // 行選択
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "AddAccessibleSelectionFromContext");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "RemoveAccessibleSelectionFromContext");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleSelectionCountFromContext");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "ClearAccessibleSelectionFromContext");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleSelectionFromContext");

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleTableRowCount");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleTableColumnCount");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetAccessibleTableCellInfo");

            host.AddServiceEndpoint(typeof(IJavaHook), binding, "GetVersion");
            host.AddServiceEndpoint(typeof(IJavaHook), binding, "Hello");
        }

    }
}
