/*
 * Listens on the per-user server pipe for framed messages, turns each one into browser
 * native-messaging JSON and writes it to stdout. One thread serves one client at a time. It reads
 * an 8-byte big-endian header (payload length, then command) plus the payload and hands the whole
 * frame to doProcess. A start_record message passes the target title to the receiver, and a
 * stop_record message also sends the stop notice back over the client pipe. After a stop-record or
 * browser-operation frame, or a disconnect, the pipe is disposed and a fresh one waits for the
 * next client.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public class NamedPipeServer
    {
        private readonly INativeMessageReceiver nativeMessageReceiver;
        private Thread serverThread;

        public NamedPipeServer(INativeMessageReceiver nativeMessageReceiver)
        {
            this.nativeMessageReceiver = nativeMessageReceiver;
        }

        public void StartServerWA2AAsync()
        {
            serverThread = new Thread(() => StartServerWA2A());

            serverThread.Start();
        }

        private void StartServerWA2A()
        {
            // Program sets IsChrome before this thread starts, which selects one of the two
            // per-user pipe names.
            String pipeName = Program.IsChrome ? NamedPipeUtil.CHROME_SERVER_PIPE_NAME : NamedPipeUtil.EDGE_SERVER_PIPE_NAME;

            while (true)
            {
                using (var pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut))
                {
                    pipeStream.WaitForConnection();
                    try
                    {
                        while (true)
                        {
                            using (var ms = new MemoryStream())
                            {
                                // ネイティブメッセージのヘッダー部分(4byte)
                                // ※不可逆変換に注意(NG: BitConverter.ToInt32(stdin,0) )
                                ms.Write(readPipe(pipeStream, 4), 0, 4);

                                // BitConverter reads the bytes in little-endian order on a
                                // little-endian machine, and LE2BEint swaps them, so the bytes 00
                                // 00 00 2A give a length of 42.
                                int headerLength = LE2BEint(BitConverter.ToInt32(ms.ToArray(), 0));

                                ms.Write(readPipe(pipeStream, 4), 0, 4);
                                // The stream keeps the header with the payload because
                                // NativeMessageFactory reads the command again from bytes 4 to 7.
                                ms.Write(readPipe(pipeStream, headerLength), 0, headerLength);

                                int command = LE2BEint(BitConverter.ToInt32(ms.ToArray(), 4));
                                ms.Flush();

                                doProcess(ms.ToArray());

                                // The int is widened for the comparison, so 0x00020000 and
                                // 0x00050000 end this connection.
                                if (command == NamedPipeMessageFactory.STOP_RECORD ||
                                    command == NamedPipeMessageFactory.BROWSER_OPERATION)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        // 接続が切断された場合は再度待ち受ける
                    }
                }
            }
        }

        private int LE2BEint(int leInt)
        {
            return ((leInt & 0xff) << 24) |
                ((leInt >> 8 & 0xff) << 16) |
                ((leInt >> 16 & 0xff) << 8) |
                (leInt >> 24 & 0xff);
        }

        /// <summary>
        /// Loops because one pipe read may return fewer bytes than asked. A zero read means the
        /// client closed, and the EndOfStreamException sends the listen loop back to waiting.
        /// </summary>
        private byte[] readPipe(NamedPipeServerStream pipeStream, int len)
        {
            var buffer = new byte[len];
            var totalRead = 0;
            while (totalRead < len)
            {
                var read = pipeStream.Read(buffer, totalRead, buffer.Length - totalRead);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }

                totalRead += read;
            }
            return buffer;
        }

        public void Cancel()
        {
            serverThread.Abort();
        }

        private void doProcess(byte[] messageBytes)
        {
            // ペイロード部分
            byte[] payloadBytes = new byte[messageBytes.Length - 8];
            Array.Copy(messageBytes, 8, payloadBytes, 0, payloadBytes.Length);

            // Every occurrence of the fixed suffix is removed before the payload serves as the
            // title or message value.
            string payloadValue = Encoding.UTF8.GetString(payloadBytes).Replace(" - Google Chrome", "");

            // JSON形式のデータをデータからJSONクラスオブジェクトを生成し、ネイティブメッセージのフォーマットに変換する
            string nativeMessages = NativeMessageFactory.CreateJsonMessage(messageBytes, payloadValue);

            if (string.IsNullOrEmpty(nativeMessages))
            {
                return;
            }
            else if (nativeMessages.StartsWith("{ \"command\" : \"start_record\""))
            {
                nativeMessageReceiver.NotifyTargetDocumentTitle(payloadValue);
            }

            // ネイティブメッセージをブラウザに送信する
            // ※ブラウザ側のjsコードの互換性のためにnativeMessageReceiver経由で送信しているが、
            // 　nativeMessageReceiverのメソッドとして定義するのは違和感がるためstaticメソッドを呼び出している。
            NativeMessageUtil.SendNativeMessage(nativeMessages);

            // サーバーの終了
            if (nativeMessages.StartsWith("{ \"command\" : \"stop_record\""))
            {
                NamedPipeUtil.sendQuitMessage();
            }
        }
    }
}
