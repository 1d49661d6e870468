using System;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    /// <summary>
    /// 不正なネイティブメッセージの場合の例外クラス
    /// </summary>
    public class IllegalNativeMessageException : Exception
    {
        private readonly string nativeMessage;

        /// <summary>
        /// Keeps the raw message text; the base Exception message is left at its default.
        /// </summary>
        public IllegalNativeMessageException(String nativeMessage)
        {
            this.nativeMessage = nativeMessage;
        }

        public string NativeMessage
        {
            get { return nativeMessage; }
        }
    }
}
