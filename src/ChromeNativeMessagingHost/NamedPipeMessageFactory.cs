/*
 * Holds the command numbers used in both pipe directions and sorts outgoing JSON text into the
 * small ids sent with each framed pipe message. The 0x000N0000 values arrive in pipe headers and
 * are decoded by NativeMessageFactory and NamedPipeServer. The ids 1 to 4 from ParseCommandId, and
 * STOPPED_RECORD, are written by NamedPipeUtil.
 */
using System;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public class NamedPipeMessageFactory
    {
        /** JSONメッセージコマンド：記録開始 */
        public const uint START_RECORD = 0x00010000;
        /** JSONメッセージコマンド：記録停止 */
        public const uint STOP_RECORD = 0x00020000;
        /** JSONメッセージコマンド：取得開始 */
        public const uint START_GET_VALUE = 0x00030000;
        /** JSONメッセージコマンド：取得キャンセル */
        public const uint CANCEL_GET_VALUE = 0x00040000;
        /** JSONメッセージコマンド：ブラウザ操作 */
        public const uint BROWSER_OPERATION = 0x00050000;

        private const uint DETECT_ACTION_ID = 1; // 動作検出
        private const uint DETECT_GET_VALUE_ID = 2; // 取得検出
        private const uint DETECT_GET_TABLE_VALUE_ID = 3; // 表行取得検出
        private const uint DETECT_BROWSER_ID = 4; // ブラウザ操作検出

        /// <summary>
        /// Sent by NamedPipeUtil.sendQuitMessage with an empty payload.
        /// </summary>
        public const uint STOPPED_RECORD = 9; // 記録停止(dllから発生するコマンドIDではないが、ブラウザ側に通知する)

        private const String DETECT_ACTION_COMMAND_JSON_PREFIX = "{\"command\":\"detect_action\"";
        private const String DETECT_GET_VALUE_COMMAND_JSON_PREFIX = "{\"command\":\"detect_get_value\"";
        private const String DETECT_GET_TABLE_VALUE_COMMAND_JSON_PREFIX = "{\"command\":\"detect_get_table_value\"";
        private const String DETECT_BROWSER_COMMAND_JSON_PREFIX = "{\"browserOperation\":";

        private NamedPipeMessageFactory() { }

        /*
         * JSONメッセージからdllにわたすコマンドIDを取得する
         */
        public static uint ParseCommandId(string nativeMessage)
        {
            // Spaces are removed only for matching, so { "command" : "detect_action", ... }
            // becomes {"command":"detect_action",... and yields 1. The command key must come
            // first. Spaces inside values are dropped as well, but the caller still sends the
            // original text.
            String work = nativeMessage.Replace(" ", ""); // スペースを除去

            if (work.StartsWith(DETECT_ACTION_COMMAND_JSON_PREFIX))
            {
                return DETECT_ACTION_ID;
            }
            else if (work.StartsWith(DETECT_GET_VALUE_COMMAND_JSON_PREFIX))
            {
                return DETECT_GET_VALUE_ID;
            }
            else if (work.StartsWith(DETECT_GET_TABLE_VALUE_COMMAND_JSON_PREFIX))
            {
                return DETECT_GET_TABLE_VALUE_ID;
            }
            else if (work.StartsWith(DETECT_BROWSER_COMMAND_JSON_PREFIX))
            {
                return DETECT_BROWSER_ID;
            }
            else
            {
                // Any other leading text, such as keys in another order, lands here; a null
                // message throws earlier at Replace.
                throw new IllegalNativeMessageException(nativeMessage);
            }
        }
    }
}
