/*
 * Callback through which the pipe server gives the stdin receiver a newly targeted page title.
 */
namespace FirefoxNativeMessagingHost
{
    public interface INativeMessageReceiver
    {
        void NotifyTargetDocumentTitle(string targetDocumentTitle);
    }
}
