/*
 * Lets the pipe server hand the captured title over when recording starts.
 */
namespace ChromeNativeMessagingHost
{
    public interface INativeMessageReceiver
    {
        /** 記録開始時の通知 */
        void NotifyTargetDocumentTitle(string targetDocumentTitle);
    }
}
