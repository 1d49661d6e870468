/*
 * Writes one native-messaging reply to stdout: a 4-byte length in the machine's byte order, which
 * the browser reads as native order, then the UTF-8 JSON bytes.
 */
using System;
using System.IO;
using System.Text;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public static class NativeMessageUtil
    {
        /// <summary>
        /// NativeMessageReceiver also uses this for the incoming length prefix.
        /// </summary>
        public static int HEADER_LENGTH = 4;

        public static void SendNativeMessage(string jsonMessage)
        {
            // ネイティブメッセージ
            Stream standardOut = Console.OpenStandardOutput();
            // バイナリに変換
            byte[] message = Encoding.UTF8.GetBytes(jsonMessage);

            // ネイティブメッセージ仕様のヘッダーサイズを示す4byteのデータを作る
            byte[] sendLength = BitConverter.GetBytes(message.Length);
            // ヘッダーを書き込む
            standardOut.Write(sendLength, 0, HEADER_LENGTH);
            // ボディを書き込む
            standardOut.Write(message, 0, message.Length);
        }
    }
}
