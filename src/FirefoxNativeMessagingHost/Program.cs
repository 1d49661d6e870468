/*
 * Entry point of the host. It first ensures only one instance holds the named mutex, then starts
 * three worker threads and parks the main thread in a Windows Forms message loop. The send task
 * drains queued JSON to the client pipe, the receiver reads stdin and feeds that queue, and the
 * pipe server relays pipe frames to stdout and tells the receiver the target title. If
 * CreateMutexForWait gives up, Main only signals a named event. Other errors are logged to a file
 * beside the executable and shown in a message box.
 */
namespace FirefoxNativeMessagingHost
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;

    public static class Program
    {
        private static string MUTEX_NAME = "dorbeto_firefox_native_messaging_host_mv2";

        /// <summary>
        /// A host that cannot get the mutex sets this manual-reset event, and a host that starts
        /// resets it.
        /// </summary>
        private static readonly string EVENT_NAME = "dorbeto_firefox_native_messaging_host_race_event_mv2";

        [STAThread]
        public static void Main()
        {
            try
            {
                // for Debug
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                // This handler covers exceptions on the worker threads, which
                // Application.ThreadException does not receive.
                Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(Program_UnhandledException);

                // プロセスとして一意に識別するために名前付きMutexを取得する
                // 効率よく待つことが不可能なため、ポーリングにて時間をかけて取得する

                using (Mutex mutex = CreateMutexForWait(MUTEX_NAME))
                {
                    try
                    {
                        // 他のプロセスからの終了要求を受け付けるイベントを作成する
                        // 同時に、前回のHostで終了イベントがSetされていても
                        // 処理を行わないようにリセットも行う
                        EventWaitHandle myEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EVENT_NAME);
                        myEvent.Reset();

                        // スレッドでメッセージを処理
                        INamedPipeSendTask sendTask = new NamedPipeSendTask();
                        // The receiver needs the send task and the server needs the receiver, so
                        // this creation order must stay.
                        sendTask.StartProcessAsync();

                        // スレッドで受信メッセージを取得
                        NativeMessageReceiver receiver = new NativeMessageReceiver(sendTask, Console.OpenStandardInput());
                        receiver.RecieveDataAsync();

                        // スレッドでサーバを待ち受け状態にする(wa2a)
                        var server = new NamedPipeServer(receiver);
                        server.StartServerWA2AAsync();

                        // イベントハンドラ登録用
                        Application.Run();
                    }
                    finally
                    {
                        // The mutex was created with initial ownership, so this thread releases it
                        // before closing the handle.
                        mutex.ReleaseMutex();
                        mutex.Close();
                    }
                }
            }
            catch (TimeoutException)
            {
                // 接続待ち時間が長いことはホストの多重起動とみなして処理を終了する
                using (EventWaitHandle myEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EVENT_NAME))
                {
                    // Setting the event is all a host that gave up does before returning.
                    myEvent.Set();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex, "DorbeTo Firefox Native Messaging Host Error");
                return;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Queries WMI for the parent ID of pid. It throws when no process matches, for example
        /// when that process exited between listing and query.
        /// </summary>
        private static uint GetParentProcessId(int pid)
        {
            string wql = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}",
                                        pid);
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\CIMV2", wql))
            using (ManagementObjectCollection.ManagementObjectEnumerator iter = s.Get().GetEnumerator())
            {
                if (!iter.MoveNext())
                {
                    throw new Exception("GetParentProcessId error");
                }
                return (uint)iter.Current.GetPropertyValue("ParentProcessId");
            }
        }

        /// <summary>
        /// Returns a newly created mutex only when no other handle to that name exists, polling 50
        /// times per round at 100 ms intervals. Between the two rounds it scans same-named
        /// processes, kills the first whose parent is gone and stops the scan. If the second round
        /// fails too, a TimeoutException tells Main to give up.
        /// </summary>
        private static Mutex CreateMutexForWait(string mutexName)
        {
            // ２回だけ取得を試みる
            for (var i = 0; i < 2; i++)
            {
                bool isCreateNew = false;

                // 1回の呼び出しで終了確定。接続が残っていた場合は5秒程度待ち続ける。
                for (var j = 0; j < 50; j++)
                {
                    // createdNew is false while another process still holds a handle, and the call
                    // then owns nothing. The handle is closed and the call retried, so a holder
                    // that exits after 1.2 s is taken over on about the 13th try.
                    Mutex mutex = new Mutex(true, mutexName, out isCreateNew);
                    if (isCreateNew == true)
                    {
                        return mutex;
                    }

                    // 作れなかった場合はHandleを解放する
                    mutex.Close();
                    Thread.Sleep(100);
                }

                // 2回目に同様の呼び出しの場合は、古いプロセスを殺す
                if (i == 0)
                {
                    // 自分自身のプロセスID
                    Process currentProc = Process.GetCurrentProcess();
                    var currentPid = currentProc.Id;

                    // 同名のプロセスを走査
                    foreach (Process proc in Process.GetProcessesByName(currentProc.ProcessName))
                    {
                        // 同名プロセスが自分自身であるなら処理を行わない
                        if (proc.Id == currentPid)
                        {
                            continue;
                        }

                        // 親プロセスが見つからないものはエラーであり、強制終了する
                        int parentPid = (int)GetParentProcessId(proc.Id);
                        try
                        {
                            // GetProcessById throws ArgumentException when no process has that ID,
                            // which marks the parent as gone.
                            Process.GetProcessById(parentPid);
                        }
                        catch (ArgumentException)
                        {
                            try
                            {
                                proc.Kill();
                            }
                            catch (Exception)
                            {
                                // NOP
                            }
                            // 親プロセス参照エラー時のみ、タイムアウトをリトライし、強制終了対象も見つけた時点で切り上げる
                            break;
                        }
                    }
                }
            }
            throw new TimeoutException("Double startup error");
        }

        // for Debug
        static void Program_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An exception object that is not an Exception is ignored.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                ShowError(ex, "DorbeTo Firefox Native Messaging Host Error");
            }
        }

        // for Debug
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowError(e.Exception, "DorbeTo Firefox Native Messaging Host Thread Error");
        }

        private static void ShowError(Exception ex, string title)
        {
            string dirName = Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location)?.ToString()+"\\";
            // The file name has a one-second timestamp and writes append, so two errors within the
            // same second land in one file.
            string fileName = "error_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            StreamWriter writer = new StreamWriter(dirName + fileName, true);
            writer.WriteLine("[" + title + "]");
            writer.WriteLine("[message]\r\n" + ex.Message);
            writer.WriteLine("[source]\r\n" + ex.Source);
            writer.WriteLine("[stacktrace]\r\n" + ex.StackTrace);
            writer.WriteLine();
            writer.Close();
            MessageBox.Show("An error occurred. Please check the error log for details."+Environment.NewLine + Environment.NewLine + dirName + Environment.NewLine + fileName, title);
        }
    }
}
