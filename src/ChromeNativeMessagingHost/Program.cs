/*
 * Starts the host for whichever browser launched it and keeps one instance per browser. Main walks
 * the process ancestry to tell Chrome from Edge and takes a named per-browser mutex. It then
 * starts the pipe send thread, the stdin receive thread and the pipe server thread, in that order
 * because each later part calls into an earlier one, and parks the main thread in a message loop.
 * A second instance waits for the mutex, may kill stale instances whose launching processes are
 * gone, and gives up by signalling a named event. Errors are logged to a file beside the
 * executable and shown in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public static class Program
    {
        static readonly string CHROME_MUTEX_NAME = "dorbeto_chrome_native_messaging_host_mv3";
        static readonly string EDGE_MUTEX_NAME = "dorbeto_edge_native_messaging_host_mv3";
        static readonly string CHROME_EVENT_NAME = "dorbeto_chrome_native_messaging_host_race_event_mv3";
        static readonly string EDGE_EVENT_NAME = "dorbeto_edge_native_messaging_host_race_event_mv3";

        public static bool IsChrome { get; private set; }
        public static bool IsEdge { get; private set; }

        /*
         * プロセスエントリポイント(デフォルト設定はC＃プログラムの先頭で実行されるメソッド)
         * ChromeまたはEdgeの多重起動を防ぐ
         */
        [STAThread]
        public static void Main()
        {
            try
            {
                // ここでのイベントハンドラ登録は効くかも
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
                Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(Program_UnhandledException);

                // Both flags come from scanning the ancestors for chrome.exe and msedge.exe. The
                // host runs only when exactly one matches; with neither or both, Main returns at
                // once.
                IsChrome = WmiWin32Process.CheckParent("chrome.exe");
                IsEdge = WmiWin32Process.CheckParent("msedge.exe");
                // chrome/edgeいずれか同時に立ち上がってない場合のみ実行
                if (IsChrome != IsEdge)
                {
                    using (var mutex = CreateMutexForWait(IsChrome ? CHROME_MUTEX_NAME : EDGE_MUTEX_NAME))
                    {
                        try
                        {
                            // 終了抑止解除のイベントオブジェクトのシグナルをリセット
                            var waitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, IsChrome ? CHROME_EVENT_NAME : EDGE_EVENT_NAME);
                            waitEvent.Reset();

                            NamedPipeSendTask sendTask = new NamedPipeSendTask();

                            sendTask.StartProcessAsync();

                            // The receiver reads stdin and queues into sendTask, which is why the
                            // send thread starts first.
                            NativeMessageReceiver nativeMessageReceiver = new NativeMessageReceiver(sendTask, Console.OpenStandardInput());
                            nativeMessageReceiver.ReceiveDataAsync();

                            // The server gets the receiver so that a start_record frame can reset
                            // the receiver's title and frame maps.
                            NamedPipeServer namedPipeServer = new NamedPipeServer(nativeMessageReceiver);
                            // class構造したがこのくらいなら統合してもよかった。
                            namedPipeServer.StartServerWA2AAsync();
                            // Runs a message loop with no form, which blocks the main thread and
                            // holds the mutex while the worker threads run. ReceiveData ends the
                            // process with Environment.Exit on a zero-length message.
                            Application.Run();
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                            mutex.Dispose();
                        }
                    }
                }
                return;
            }
            catch (TimeoutException)
            {
                // 終了抑止解除イベントオブジェクトのシグナルをオンにし終了
                using (var waitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, IsChrome ? CHROME_EVENT_NAME : EDGE_EVENT_NAME))
                {
                    // Reached when CreateMutexForWait gives up after both rounds; the named event
                    // is opened or created and signalled before this instance returns.
                    waitEvent.Set();
                }
                return;
            }
            catch (Exception ex)
            {
                ShowError(ex, $"DorbeTo {(IsChrome ? "Chrome" : "Edge")} Native Messaging Host Error");
                return;
            }
            finally{ }
        }

        private static uint GetParentProcessId(int pid)
        {
            // Asks WMI for the parent id of one process. When no process matches, for example one
            // that has already exited, it throws.
            string query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", pid);

            using (var searcher = new ManagementObjectSearcher("root\\CIMV2", query))
            using (var results = searcher.Get().GetEnumerator())
            {
                if (!results.MoveNext())
                {
                    throw new Exception("GetParentProcessId error");
                }

                return (uint)results.Current.GetPropertyValue("ParentProcessId");
            }
        }

        private static Mutex CreateMutexForWait(string mutexName)
        {
            // Each round makes 50 attempts 100 ms apart, about 5 seconds, so two rounds wait about
            // 10 seconds before the TimeoutException.
            for (int retry = 0; retry < 2; retry++)
            {
                for (int i = 0; i < 50; i++)
                {
                    bool createdNew;
                    var mutex = new Mutex(true, mutexName, out createdNew);
                    if (createdNew)
                    {
                        return mutex;
                    }
                    mutex.Dispose();
                    Thread.Sleep(100);
                }

                // 起動中のインスタンスのどちらのプロセスもkillされていなかったら、起動中のインスタンスのプロセスをkillしてから再試行する
                if (retry == 0)
                {

                    // Between the rounds, other processes with this executable name are checked.
                    // One whose parent has exited is killed; one whose grandparent has exited is
                    // killed together with its parent. The scan stops after the first such kill.
                    var currentProcess = Process.GetCurrentProcess();
                    var currentProcessId = currentProcess.Id;
                    foreach (var process in Process.GetProcessesByName(currentProcess.ProcessName))
                    {
                        if (process.Id != currentProcessId)
                        {
                            Process parentProcess;
                            // If the instance has exited by now, GetParentProcessId throws and
                            // Main logs it as an error. An exited parent shows up as
                            // ArgumentException from GetProcessById.
                            int parentProcessId = (int)GetParentProcessId(process.Id);
                            try
                            {
                                parentProcess = Process.GetProcessById(parentProcessId);
                            }
                            catch (ArgumentException)
                            {
                                // 親プロセスが終わっていたらprocessをkillする
                                try
                                {
                                    process.Kill();
                                }
                                catch (Exception) { }
                                break;
                            }

                            parentProcessId = (int)GetParentProcessId(parentProcess.Id);
                            try
                            {
                                Process.GetProcessById(parentProcessId);
                            }
                            catch (ArgumentException)
                            {
                                // 祖父プロセスが終わっていたらprocess、parentProcessをkillする
                                try
                                {
                                    process.Kill();
                                }
                                catch (Exception) { }
                                try
                                {
                                    parentProcess.Kill();
                                }
                                catch (Exception) { }
                                break;
                            }
                        }
                    }
                }
            }
            throw new TimeoutException("Double startup error");
        }

        private static void Program_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only Exception objects are logged; any other thrown object is ignored here.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
                ShowError(ex, $"DorbeTo {(IsChrome ? "Chrome" : "Edge")} Native Messaging Host Error");
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowError(e.Exception, $"DorbeTo {(IsChrome ? "Chrome" : "Edge")} Native Messaging Host Thread Error");
        }

        private static void ShowError(Exception ex, string title)
        {
            // The log goes beside the executable and is named by the current time to the second.
            // It opens in append mode, so two errors within the same second share one file.
            string outputpath = Directory.GetParent(Assembly.GetExecutingAssembly().Location)?.ToString() + "\\";
            string errorFilename = "error_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            StreamWriter file = new StreamWriter(outputpath + errorFilename, true);

            file.WriteLine("[" + title + "]");
            file.WriteLine("[message]");
            file.WriteLine(ex.Message);
            file.WriteLine("[source]");
            file.WriteLine(ex.Source);
            file.WriteLine("[stacktrace]");
            file.WriteLine(ex.StackTrace);
            file.WriteLine("");
            file.Close();

            // The message box blocks the calling thread until the user closes it.
            MessageBox.Show("An error occurred. Please check the error log for details." + Environment.NewLine + Environment.NewLine + outputpath + Environment.NewLine + errorFilename, title);
        }
    }
}
