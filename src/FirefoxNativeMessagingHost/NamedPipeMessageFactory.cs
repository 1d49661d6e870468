/*
 * Holds the command identifiers carried in bytes 4 to 7 of pipe frames, and maps outgoing JSON to
 * one of them. The public START, STOP, GET_VALUE and BROWSER values are the ones the server side
 * compares against incoming frames. The DETECT values are written by NamedPipeUtil.sendMessage,
 * and STOPPED_RECORD goes into the body-less quit frame. ParseCommandId recognizes a message only
 * by its leading key, after stripping spaces.
 */
namespace FirefoxNativeMessagingHost
{
    public class NamedPipeMessageFactory
    {
        public const uint START_RECORD = 0x00010000;
        public const uint STOP_RECORD = 0x00020000;
        public const uint START_GET_VALUE = 0x00030000;
        public const uint CANCEL_GET_VALUE = 0x00040000;
        public const uint BROWSER_OPERATION = 0x00050000;

        private const uint DETECT_ACTION_ID = 0x00000001;
        private const uint DETECT_GET_VALUE_ID = 0x00000002;
        private const uint DETECT_GET_TABLE_VALUE_ID = 0x00000003;
        private const uint DETECT_BROWSER_ID = 0x00000004;

        public const uint STOPPED_RECORD = 0x00000009;

        private const string DETECT_ACTION_COMMAND_JSON_PREFIX = "{\"command\":\"detect_action\"";
        private const string DETECT_GET_VALUE_COMMAND_JSON_PREFIX = "{\"command\":\"detect_get_value\"";
        private const string DETECT_GET_TABLE_VALUE_COMMAND_JSON_PREFIX = "{\"command\":\"detect_get_table_value\"";
        private const string DETECT_BROWSER_COMMAND_JSON_PREFIX = "{\"browserOperation\":";

        private NamedPipeMessageFactory()
        {
        }

        /// <summary>
        /// Every space is removed, including those inside values, so '{ "command" :
        /// "detect_action", ...' matches the compact prefix and yields 1. The prefix tests run in
        /// order, and anything else throws with the original, unstripped text.
        /// </summary>
        public static uint ParseCommandId(string nativeMessage)
        {
            var target = nativeMessage.Replace(" ", "");
            if (target.StartsWith(DETECT_ACTION_COMMAND_JSON_PREFIX))
            {
                return DETECT_ACTION_ID;
            }
            else if (target.StartsWith(DETECT_GET_VALUE_COMMAND_JSON_PREFIX))
            {
                return DETECT_GET_VALUE_ID;
            }
            else if (target.StartsWith(DETECT_GET_TABLE_VALUE_COMMAND_JSON_PREFIX))
            {
                return DETECT_GET_TABLE_VALUE_ID;
            }
            else if (target.StartsWith(DETECT_BROWSER_COMMAND_JSON_PREFIX))
            {
                return DETECT_BROWSER_ID;
            }
            else
            {
                throw new IllegalNativeMessageException(nativeMessage);
            }
        }
    }
}
