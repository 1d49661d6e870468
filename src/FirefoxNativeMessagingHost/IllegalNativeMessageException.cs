/*
 * Thrown when an outgoing JSON message starts with no recognized command prefix. It keeps the
 * unmodified message text for whoever handles it.
 */
namespace FirefoxNativeMessagingHost
{
    // 受信JSシンタックスエラー
    public class IllegalNativeMessageException : System.Exception
    {
        private readonly string nativeMessage;

        public IllegalNativeMessageException(string nativeMessage)
        {
            this.nativeMessage = nativeMessage;
        }

        public string NativeMessage
        {
            get
            {
                return this.nativeMessage;
            }
        }
    }
}
