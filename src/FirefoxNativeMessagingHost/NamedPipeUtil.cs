/*
 * Writes frames to the per-user client pipe served by the other process, in the same layout the
 * server side reads: 4-byte big-endian length, 4-byte big-endian command ID, then the UTF-8 body.
 * One static client stream is shared by the send task thread and by sendQuitMessage, which runs on
 * the pipe server and stdin threads. The stream connects on first use.
 */
namespace FirefoxNativeMessagingHost
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Text;

    public class NamedPipeUtil
    {
        /// <summary>
        /// The user name suffix gives each signed-in user separate pipes.
        /// </summary>
        public static string CLIENT_PIPE_NAME = "DorbeToFirefoxMessagePipe_a2wa_" + Environment.UserName;
        public static string SERVER_PIPE_NAME = "DorbeToFirefoxMessagePipe_wa2a_" + Environment.UserName;
        private static NamedPipeClientStream stream = new NamedPipeClientStream(".", CLIENT_PIPE_NAME, PipeDirection.InOut);
        // 送信スレッドと終了通知の書き込みを排他する
        private static readonly object locker = new object();

        private NamedPipeUtil()
        {
        }

        public static void sendMessage(string jsonMessage)
        {
            // Connect without a timeout blocks until the other process has created the pipe.
            if (!stream.IsConnected)
            {
                stream.Connect();
            }

            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
            // The length counts UTF-8 bytes, not characters: "é" is one character but is sent as 2
            // bytes.
            var byteCount = Encoding.UTF8.GetByteCount(jsonMessage);
            // Throws IllegalNativeMessageException for an unrecognized message before anything is
            // written.
            var commandId = NamedPipeMessageFactory.ParseCommandId(jsonMessage);

            // On a little-endian machine, reversing the GetBytes output gives big-endian order:
            // 300 is sent as 00 00 01 2C.
            var lengthBytes = BitConverter.GetBytes(((UInt32)byteCount)).Reverse().ToArray();
            var commandBytes = BitConverter.GetBytes(commandId).Reverse().ToArray();
            var messageBytes = Encoding.UTF8.GetBytes(jsonMessage);
            var bytes = new byte[8 + messageBytes.Length];
            Array.Copy(lengthBytes, 0, bytes, 0, 4);
            Array.Copy(commandBytes, 0, bytes, 4, 4);
            Array.Copy(messageBytes, 0, bytes, 8, messageBytes.Length);
            try
            {
                lock (locker)
                {
                    writer.Write(bytes);
                    writer.Flush();
                }
            }
            catch (System.IO.IOException)
            {
                // After an IO error the frame is written once more, reconnecting first if needed;
                // a second failure propagates to the caller.
                if (!stream.IsConnected)
                {
                    stream.Connect();
                }
                writer.Write(bytes);
                writer.Flush();
            }
        }

        /// <summary>
        /// Sends the 8-byte STOPPED_RECORD frame with length 0. If no connection can be made within
        /// 100 ms, it returns without sending.
        /// </summary>
        public static void sendQuitMessage()
        {
            try
            {
                if (!stream.IsConnected)
                {
                    stream.Connect(100);
                }
            }
            catch (TimeoutException)
            {
                return;
            }

            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
            var byteCount = 0;
            var commandId = NamedPipeMessageFactory.STOPPED_RECORD;

            var lengthBytes = BitConverter.GetBytes(((UInt32)byteCount)).Reverse().ToArray();
            var commandBytes = BitConverter.GetBytes(commandId).Reverse().ToArray();
            var bytes = new byte[8];
            Array.Copy(lengthBytes, 0, bytes, 0, 4);
            Array.Copy(commandBytes, 0, bytes, 4, 4);
            try
            {
                lock (locker)
                {
                    writer.Write(bytes);
                    writer.Flush();
                }
            }
            catch (System.Exception)
            {
                if (!stream.IsConnected)
                {
                    stream.Connect(100);
                }
                writer.Write(bytes);
                writer.Flush();
            }
        }
    }
}
