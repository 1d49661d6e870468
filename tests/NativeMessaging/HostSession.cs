/*
 * Plays both parties around a native messaging host. It starts the host as a browser would and
 * talks to it over stdin/stdout in length-prefixed JSON. As the app it uses two named pipes: wa2a,
 * which it joins as a client to send commands, and a2wa, which it serves so the host can connect
 * and send JSON back. Pipe names come from the browser kind and the user name. Every blocking
 * write or read runs in a task bounded by Timeout, so a silent host fails the test instead of
 * hanging it. Dispose ends the host as a browser does and kills what remains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DorbeTo.Tests.NativeMessaging
{
    /// <summary>
    /// ブラウザと同じくホストを起動し、標準入出力でブラウザ、2本の名前付きパイプでアプリを演じる。
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Milliseconds; bounds the wa2a connect, the a2wa connection, each stdin write and each
        /// framed read.
        /// </summary>
        private const int Timeout = 20000;

        internal readonly Process Process;
        private readonly string browserDir;
        private readonly string a2waName;
        private readonly string wa2aName;
        private NamedPipeServerStream a2wa;
        private Task a2waConnected;
        private NamedPipeClientStream wa2a;

        /// <summary>
        /// browser: chrome.exe / msedge.exe(その名の sh が mono でホストを起動して待つ)、firefox。
        /// appListening: false ならアプリは AppListen まで a2wa を待ち受けない
        /// </summary>
        internal HostSession(string browser, bool appListening = true)
        {
            // Any name other than chrome.exe or msedge.exe is treated as Firefox.
            string kind = browser == "chrome.exe" ? "Chrome" : browser == "msedge.exe" ? "Edge" : "Firefox";
            // {0} becomes wa2a or a2wa; e.g. Chrome gives DorbeToChromeMessagePipe_wa2a_ followed
            // by the user name.
            string pipeName = "DorbeTo" + kind + "MessagePipe_{0}_" + Environment.UserName;
            wa2aName = string.Format(pipeName, "wa2a");
            a2waName = string.Format(pipeName, "a2wa");
            // Listening before the host starts lets the host find the a2wa server as soon as it
            // tries to connect.
            if (appListening)
            {
                AppListen();
            }
            if (kind == "Firefox")
            {
                Process = Programs.Start("FirefoxNativeMessagingHost.exe");
                return;
            }
            // For Chrome and Edge, a copy of /bin/sh named after the browser runs mono on the
            // host, so the host's parent process carries that browser's name; the trailing ";
            // exit" keeps sh from replacing itself with mono.
            browserDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string shell = Path.Combine(browserDir, browser);
            File.Copy("/bin/sh", shell);
            string host = Path.Combine(Programs.BinDir, "ChromeNativeMessagingHost.exe");
            Process = Process.Start(new ProcessStartInfo(shell, "-c \"mono '" + host + "'; exit\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Programs.BinDir,
            });
        }

        /// <summary>
        /// ブラウザ → ホスト: 4バイト(リトルエンディアン)の長さと UTF-8 の JSON
        /// </summary>
        internal void Send(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            Stream stdin = Process.StandardInput.BaseStream;
            // ホストが読むのをやめれば、パイプに収まらないメッセージの書き込みは終わらない
            var write = Task.Run(() =>
            {
                stdin.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stdin.Write(body, 0, body.Length);
                stdin.Flush();
            });
            Assert.True(write.Wait(Timeout), "message not read");
        }

        /// <summary>
        /// ホスト → ブラウザ
        /// </summary>
        internal string Receive()
        {
            Stream stdout = Process.StandardOutput.BaseStream;
            // Reads the 4-byte length first, then exactly that many bytes of UTF-8.
            return Encoding.UTF8.GetString(Read(stdout, BitConverter.ToInt32(Read(stdout, 4), 0)));
        }

        /// <summary>
        /// アプリ → ホスト(wa2a): ビッグエンディアンの長さとコマンド、ページタイトル
        /// </summary>
        internal void AppSend(uint command, string title)
        {
            // Connects on first use and again after AppDisconnect has cleared the stream.
            if (wa2a == null)
            {
                wa2a = new NamedPipeClientStream(".", wa2aName, PipeDirection.InOut);
                wa2a.Connect(Timeout);
            }
            byte[] body = Encoding.UTF8.GetBytes(title);
            // Frame layout: 4-byte big-endian body length, 4-byte big-endian command, then the
            // title bytes; e.g. StartRecord with a 3-byte title begins 00 00 00 03 00 01 00 00.
            byte[] message = BigEndian((uint)body.Length).Concat(BigEndian(command)).Concat(body).ToArray();
            wa2a.Write(message, 0, message.Length);
            wa2a.Flush();
        }

        /// <summary>
        /// アプリが a2wa を待ち受け始める
        /// </summary>
        internal void AppListen()
        {
            a2wa = new NamedPipeServerStream(a2waName, PipeDirection.InOut);
            // The connection completes in the background; AppReceive waits for it before reading.
            a2waConnected = a2wa.WaitForConnectionAsync();
        }

        /// <summary>
        /// アプリが wa2a を切断する(次の AppSend で接続し直す)
        /// </summary>
        internal void AppDisconnect()
        {
            wa2a.Dispose();
            wa2a = null;
        }

        /// <summary>
        /// ホスト → アプリ(a2wa): ビッグエンディアンの長さとコマンド、JSON
        /// </summary>
        internal string AppReceive(out uint command)
        {
            Assert.True(a2waConnected.Wait(Timeout), "no connection on a2wa");
            byte[] header = Read(a2wa, 8);
            // Bytes 4 to 7 hold the command and bytes 0 to 3 the length, both big-endian;
            // reversing them suits BitConverter on a little-endian machine, as BigEndian below
            // does.
            command = BitConverter.ToUInt32(header.Skip(4).Reverse().ToArray(), 0);
            return Encoding.UTF8.GetString(Read(a2wa, (int)BitConverter.ToUInt32(header.Take(4).Reverse().ToArray(), 0)));
        }

        /// <summary>
        /// Errors are ignored because the process may already have exited.
        /// </summary>
        private static void Kill(Func<Process> process)
        {
            try
            {
                process().Kill();
            }
            catch (Exception) { }
        }

        private static byte[] BigEndian(uint value)
        {
            return BitConverter.GetBytes(value).Reverse().ToArray();
        }

        private static byte[] Read(Stream stream, int length)
        {
            var read = Task.Run(() =>
            {
                var buffer = new byte[length];
                // Loops because a stream read may return fewer bytes than asked for; a return of 0
                // means the other end closed before the message was complete.
                for (int total = 0, n; total < length; total += n)
                {
                    if ((n = stream.Read(buffer, total, length - total)) <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                }
                return buffer;
            });
            Assert.True(read.Wait(Timeout), "no message");
            return read.Result;
        }

        /// <summary>
        /// ブラウザと同じく標準入力を閉じて終わらせ、残れば sh の子(ホスト)ごと終了させる
        /// </summary>
        public void Dispose()
        {
            try
            {
                Process.StandardInput.Close();
            }
            catch (IOException) { }
            // Lists the sh process's children from /proc so the host it started is killed along
            // with it.
            if (!Process.WaitForExit(5000))
            {
                string children = $"/proc/{Process.Id}/task/{Process.Id}/children";
                string pids = File.Exists(children) ? File.ReadAllText(children) : "";
                foreach (string pid in pids.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Kill(() => Process.GetProcessById(int.Parse(pid)));
                }
                Kill(() => Process);
            }
            Process.Dispose();
            wa2a?.Dispose();
            a2wa?.Dispose();
            // browserDir stays null for Firefox, which needs no sh copy.
            if (browserDir != null)
            {
                Directory.Delete(browserDir, true);
            }
        }
    }
}
