/*
 * Turns a framed pipe message into the JSON text sent to the browser. The command id is read
 * big-endian from bytes 4 to 7 of the frame. The decoded payload becomes a JSON string value:
 * under target_title for the recording and value commands, or under message for browser
 * operations.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public static class NativeMessageFactory
    {
        private const uint START_RECORD_ID = NamedPipeMessageFactory.START_RECORD;
        private const uint STOP_RECORD_ID = NamedPipeMessageFactory.STOP_RECORD;
        private const uint START_GET_VALUE = NamedPipeMessageFactory.START_GET_VALUE;
        private const uint CANCEL_GET_VALUE = NamedPipeMessageFactory.CANCEL_GET_VALUE;
        private const uint OPERATE_BROWSER = NamedPipeMessageFactory.BROWSER_OPERATION;

        /**
         * dllから連携された通知を解析しJSON形式のデータを作成する
         */
        public static String CreateJsonMessage(byte[] messageBytes, string commandValue)
        {

            string nativeMessages = "";

            // コマンドIDの解析
            // 配列コピー4byte
            byte[] commandheader = new byte[4];
            Array.Copy(messageBytes, 4, commandheader, 0, 4);
            // Reverse before ToUInt32 undoes the big-endian order on a little-endian machine, so
            // the bytes 00 01 00 00 give 0x00010000, which is start_record.
            uint commandId = BitConverter.ToUInt32(commandheader.Reverse().ToArray(), 0);
            // JsonConvert.ToString adds the quotes and escapes, so a title containing a quote
            // still yields valid JSON.
            string quotedValue = JsonConvert.ToString(commandValue);

            // JSON種別毎にネイティブメッセージのフォーマットに変換する
            switch (commandId)
            {
                // 記録開始
                case START_RECORD_ID:
                    nativeMessages = "{ \"command\" : \"start_record\", \"target_title\" : " + quotedValue + " }";
                    break;

                // 記録終了
                case STOP_RECORD_ID:
                    nativeMessages = "{ \"command\" : \"stop_record\", \"target_title\" : " + quotedValue + " }";
                    break;

                // 値の取得開始
                case START_GET_VALUE:
                    nativeMessages = "{ \"command\" : \"start_get_value\", \"target_title\" : " + quotedValue + " }";
                    break;

                // 値の取得終了
                case CANCEL_GET_VALUE:
                    nativeMessages = "{ \"command\" : \"cancel_get_value\", \"target_title\" : " + quotedValue + " }";
                    break;

                // ブラウザ操作
                case OPERATE_BROWSER:
                    nativeMessages = $"{{ \"command\" : \"operate_browser\", \"message\" : {quotedValue} }}";
                    break;
            }
            // Unknown ids leave the empty string, which NamedPipeServer treats as nothing to send.
            return nativeMessages;
        }
    }
}
