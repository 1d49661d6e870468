/*
 * Contract for queuing JSON messages that a background worker later writes to the outgoing pipe.
 */
namespace FirefoxNativeMessagingHost
{
    public interface INamedPipeSendTask
    {
        void AddMessageQueue(string jsonMessage);
        void StartProcessAsync();
    }
}
