/*
 * Writes one native message to stdout: a 4-byte length in machine byte order, then the UTF-8
 * bytes. For example, "{}" goes out as 02 00 00 00 followed by its 2 bytes.
 */
namespace FirefoxNativeMessagingHost
{
    using System;
    using System.IO;

    public class NativeMessageUtil
    {
        public static int HEADER_LENGTH = 4;

        private NativeMessageUtil()
        {
        }

        public static void SendNativeMessage(string jsonMessage)
        {
            Stream stdout = Console.OpenStandardOutput();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(jsonMessage);
            byte[] header = BitConverter.GetBytes(bytes.Length);

            stdout.Write(header, 0, HEADER_LENGTH);
            stdout.Write(bytes, 0, bytes.Length);
        }
    }
}
