/*
 * Listens on the per-user server pipe for framed commands and relays them to the browser over
 * stdout. A frame is a 4-byte big-endian length, a 4-byte big-endian command ID, then that many
 * UTF-8 body bytes. StartServerWA2A reads frames in a loop on its own thread, and doProcess turns
 * each one into a JSON native message through NativeMessageFactory. On a negative length, a stop
 * or browser-operation frame, or end of stream, the pipe instance is disposed and a fresh one
 * waits for the next client, so one client is served at a time.
 */
namespace FirefoxNativeMessagingHost
{
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using System.Net.Sockets;
    using System;
    using System.IO;

    public class NamedPipeServer
    {
        private readonly INativeMessageReceiver nativeMessageReceiver;
        private Thread serverThread;

        // Constructor
        public NamedPipeServer(INativeMessageReceiver nativeMessageReceiver)
        {
            this.nativeMessageReceiver = nativeMessageReceiver;
        }

        // Start server(wa2a)
        public void StartServerWA2AAsync()
        {
            serverThread = new Thread(() =>
            {
                this.StartServerWA2A();
            });
            serverThread.Start();
        }

        private void StartServerWA2A()
        {
            while (true)
            {
                using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(NamedPipeUtil.SERVER_PIPE_NAME, PipeDirection.InOut))
                {
                    pipeServer.WaitForConnection();
                    try
                    {
                        while (true)
                        {
                            // 長さ取得
                            using (var ms = new MemoryStream())
                            {
                                ms.Write(readPipe(pipeServer, 4),0, 4);
                                // ToInt32 reads in machine order, so on a little-endian machine
                                // the swap restores the big-endian value: bytes 00 00 00 05 read
                                // as 0x05000000 and become 5.
                                int msgLength = LE2BEint(BitConverter.ToInt32(ms.ToArray(), 0));
                                // Ending the connection on a negative length also keeps copyPipe
                                // from ever getting a negative count.
                                if (msgLength < 0)
                                {
                                    break;
                                }
                                // The stream now holds header and body together, so doProcess and
                                // NativeMessageFactory can both read the command from bytes 4 to
                                // 7.
                                ms.Write(readPipe(pipeServer, 4), 0, 4);
                                copyPipe(pipeServer, ms, msgLength);
                                int commandId = LE2BEint(BitConverter.ToInt32(ms.ToArray(), 4));
                                ms.Flush();
                                doProcess(ms.ToArray());
                                // These commands end the connection after one frame; the client's
                                // next frame needs a new connection.
                                if (commandId == NamedPipeMessageFactory.STOP_RECORD || commandId == NamedPipeMessageFactory.BROWSER_OPERATION)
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

        /// <summary>
        /// Reverses the byte order of a 32-bit value, e.g. 0x11223344 becomes 0x44332211. Each
        /// shifted byte is masked, so the sign bit of a negative input does not spread.
        /// </summary>
        private int LE2BEint(int leInt)
        {
            return ((leInt & 0xFF) << 24) |
                    (((leInt>>8) & 0xFF) << 16) |
                    (((leInt>>16) & 0xFF) << 8) |
                    ((leInt>>24) & 0xFF);
        }

        /// <summary>
        /// Reads exactly len bytes, looping because a pipe read may return fewer. A zero-length
        /// read means the client closed, and the EndOfStreamException it raises makes the caller
        /// wait for a new connection.
        /// </summary>
        private byte[] readPipe(NamedPipeServerStream pipeStream, int len) {
            byte[] buffer = new byte[len];
            int offset = 0;
            while (offset < len)
            {
                int readLen = pipeStream.Read(buffer, offset, buffer.Length - offset);
                if (readLen <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += readLen;
            }
            return buffer;
        }

        /// <summary>
        /// Copies exactly len bytes in chunks of at most 4096; with len 0 nothing is read.
        /// </summary>
        private void copyPipe(NamedPipeServerStream pipeStream, Stream destination, int len)
        {
            byte[] buffer = new byte[Math.Min(len, 4096)];
            int remaining = len;
            while (remaining > 0)
            {
                int readLen = pipeStream.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                if (readLen <= 0)
                {
                    throw new EndOfStreamException();
                }
                destination.Write(buffer, 0, readLen);
                remaining -= readLen;
            }
        }

        public void Cancel()
        {
            serverThread.Abort();
        }

        private void doProcess(byte[] messageBytes)
        {
            // コマンド識別子を切り捨て
            var contentsBytes = new byte[messageBytes.Length - 8];
            Array.Copy(messageBytes, 8, contentsBytes, 0, contentsBytes.Length);

            // The body is taken as the page title, minus any of the four window-title suffixes the
            // browser appends in hyphen or em-dash form.
            string documentTitle = Encoding.UTF8.GetString(contentsBytes).Replace(" - Firefox Developer Edition", "").Replace(" - Mozilla Firefox", "").Replace(" — Firefox Developer Edition", "").Replace(" — Mozilla Firefox", "");
            var message = NativeMessageFactory.CreateJsonMessage(messageBytes, documentTitle);

            // An unknown command ID yields an empty string, and such a frame is dropped.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // The receiver gets the new target title, which also clears its frame maps, before the
            // command reaches stdout.
            if (message.StartsWith("{ \"command\" : \"start_record\""))
            {
                this.nativeMessageReceiver.NotifyTargetDocumentTitle(documentTitle);
            }
            NativeMessageUtil.SendNativeMessage(message);

            // The body-less STOPPED_RECORD frame goes to the client pipe only after stop_record
            // has been forwarded.
            if (message.StartsWith("{ \"command\" : \"stop_record\""))
            {
                NamedPipeUtil.sendQuitMessage();
            }
        }
    }
}
