/*
 * Writes framed messages to the pipe peer through one lazily created client pipe that all callers
 * share. Each frame is a 4-byte big-endian payload length, a 4-byte big-endian command id and the
 * UTF-8 payload. sendMessage derives the id from the JSON text, while sendQuitMessage sends an
 * empty payload with STOPPED_RECORD. Writes from the send thread and the stop notices take the
 * same lock, so their frames do not interleave.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public static class NamedPipeUtil
    {
        /// <summary>
        /// Appending the Windows user name gives each user separate pipes. This process serves the
        /// wa2a names and connects to the a2wa names.
        /// </summary>
        public static string CHROME_CLIENT_PIPE_NAME = "DorbeToChromeMessagePipe_a2wa_" + Environment.UserName;
        public static string CHROME_SERVER_PIPE_NAME = "DorbeToChromeMessagePipe_wa2a_" + Environment.UserName;
        public static string EDGE_CLIENT_PIPE_NAME = "DorbeToEdgeMessagePipe_a2wa_" + Environment.UserName;
        public static string EDGE_SERVER_PIPE_NAME = "DorbeToEdgeMessagePipe_wa2a_" + Environment.UserName;

        private static NamedPipeClientStream stream = null;

        /** 送信スレッドと終了通知の書き込みを排他するロックオブジェクト */
        private static readonly object locker = new object();

        static private void CreateNamedPipe()
        {
            if (stream == null)
            {
                var pipeName = Program.IsChrome ? CHROME_CLIENT_PIPE_NAME : EDGE_CLIENT_PIPE_NAME;
                stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            }
        }

        public static void sendMessage(String jsonMessage)
        {
            // 初回接続時はクライアントのnamed pipeを作る
            CreateNamedPipe();

            // Connect without a timeout blocks the caller, normally the send thread, until the
            // peer has created its server pipe.
            if (!stream.IsConnected)
            {
                stream.Connect();
            }

            BinaryWriter bw = new BinaryWriter(stream, Encoding.UTF8);

            // ペイロード部分
            // アプリ開発言語のWin32APIのwcslenメソッドとのやりとりが必要なためバイト配列にする
            var binaryValue = Encoding.UTF8.GetBytes(jsonMessage);

            // ペイロードサイズ
            var payloadsize = Encoding.UTF8.GetByteCount(jsonMessage);
            // コマンド
            var command = NamedPipeMessageFactory.ParseCommandId(jsonMessage);

            // ヘッダー部分(4byte)
            // ・ビッグエンディアンのバイト配列に変更
            // ・ヘッダーとボディを結合したバイト配列を作る
            var sizebyte = BitConverter.GetBytes((uint)payloadsize).Reverse().ToArray();
            // Example: a 3-byte payload with command 1 gives the header bytes 00 00 00 03 00 00 00
            // 01 before the payload. GetBytes yields little-endian bytes on a little-endian
            // machine, and Reverse flips them.
            var commandbyte = BitConverter.GetBytes(command).Reverse().ToArray();

            var headerValue = new byte[4 + 4 + binaryValue.Length];
            Array.Copy(sizebyte, 0, headerValue, 0, 4);
            Array.Copy(commandbyte, 0, headerValue, 4, 4);
            Array.Copy(binaryValue, 0, headerValue, 8, binaryValue.Length);

            try
            {
                lock (locker)
                {
                    bw.Write(headerValue);
                    bw.Flush();
                }
            }
            catch (IOException)
            {
                // One retry, reconnecting first if needed. A second failure propagates to the send
                // thread, which drops the message and continues.
                if (!stream.IsConnected)
                {
                    stream.Connect();
                }
                // リトライ
                bw.Write(headerValue);
                bw.Flush();
            }
        }

        public static void sendQuitMessage()
        {
            CreateNamedPipe();

            try
            {
                // The 100 ms timeout keeps shutdown from blocking when no peer is listening; in
                // that case the notice is skipped silently.
                if (!stream.IsConnected)
                {
                    stream.Connect(100);
                }
            }
            catch (System.TimeoutException)
            {
                return;
            }

            BinaryWriter bw = new BinaryWriter(stream, Encoding.UTF8);

            // ペイロードサイズ
            var payloadsize = 0;
            // コマンド
            var command = NamedPipeMessageFactory.STOPPED_RECORD;

            // ヘッダー部分(4byte)
            // ・ビッグエンディアンのバイト配列に変更
            // ・ヘッダーとボディを結合したバイト配列を作る
            var sizebyte = BitConverter.GetBytes((uint)payloadsize).Reverse().ToArray();
            var commandbyte = BitConverter.GetBytes(command).Reverse().ToArray();

            var headerValue = new byte[4 + 4];
            Array.Copy(sizebyte, 0, headerValue, 0, 4);
            Array.Copy(commandbyte, 0, headerValue, 4, 4);

            try
            {
                lock (locker)
                {
                    bw.Write(headerValue);
                    bw.Flush();
                }
            }
            catch (Exception)
            {
                // Write errors are swallowed, with one reconnect and retry only when the pipe is
                // no longer connected.
                if (!stream.IsConnected)
                {
                    try
                    {
                        stream.Connect(100);
                        // リトライ
                        bw.Write(headerValue);
                        bw.Flush();
                    }
                    catch
                    {
                    }
                }
            }
        }

    }
}
