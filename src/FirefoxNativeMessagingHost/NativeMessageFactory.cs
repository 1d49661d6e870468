/*
 * Builds the JSON native message for the browser from a frame received on the server pipe. The
 * command ID is read from bytes 4 to 7 in big-endian order and selects the command name, and the
 * title is embedded as a JSON string literal. The exact spacing of the produced text matters,
 * because NamedPipeServer.doProcess tests it with StartsWith.
 */
namespace FirefoxNativeMessagingHost
{
    using System;
    using System.Linq;
    using Newtonsoft.Json;

    public class NativeMessageFactory
    {
        private const UInt32 START_RECORD_ID = NamedPipeMessageFactory.START_RECORD;
        private const UInt32 STOP_RECORD_ID = NamedPipeMessageFactory.STOP_RECORD;
        private const UInt32 START_GET_VALUE = NamedPipeMessageFactory.START_GET_VALUE;
        private const UInt32 CANCEL_GET_VALUE = NamedPipeMessageFactory.CANCEL_GET_VALUE;
        private const UInt32 OPERATE_BROWSER = NamedPipeMessageFactory.BROWSER_OPERATION;

        private NativeMessageFactory()
        {
        }

        public static string CreateJsonMessage(byte[] messageBytes, string documentTitle)
        {
            // 取得対象コマンドのJSON文字列組み立て
            var jsonMessage = "";
            var commandIdBytes = new byte[4];
            Array.Copy(messageBytes, 4, commandIdBytes, 0, 4);
            var commandId = BitConverter.ToUInt32(commandIdBytes.Reverse().ToArray(), 0);
            // ToString quotes and escapes the title, so the title a"b appears in the output as
            // "a\"b".
            var quotedTitle = JsonConvert.ToString(documentTitle);
            switch (commandId)
            {
                case START_RECORD_ID:
                    jsonMessage = "{ \"command\" : \"start_record\", \"target_title\" : " + quotedTitle + " }";
                    break;
                case STOP_RECORD_ID:
                    jsonMessage = "{ \"command\" : \"stop_record\", \"target_title\" : " + quotedTitle + " }";
                    break;
                case START_GET_VALUE:
                    jsonMessage = "{ \"command\" : \"start_get_value\", \"target_title\" : " + quotedTitle + " }";
                    break;
                case CANCEL_GET_VALUE:
                    jsonMessage = "{ \"command\" : \"cancel_get_value\", \"target_title\" : " + quotedTitle + " }";
                    break;
                case OPERATE_BROWSER:
                    // For this command the body goes under a message key instead of target_title.
                    jsonMessage = "{ \"command\" : \"operate_browser\", \"message\" : " + quotedTitle + " }";
                    break;
                // Any other ID returns the empty string, which the caller treats as nothing to
                // send.
                default:
                    break;
            }
            return jsonMessage;
        }
    }
}
