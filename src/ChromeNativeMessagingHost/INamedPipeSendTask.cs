/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    /// <summary>
    /// Queues JSON messages and sends them to the pipe on a separate thread.
    /// </summary>
    public interface INamedPipeSendTask
    {
        /*
         * 送信キューにデータメッセージを追加する
         */
        void AddMessageQueue(string jsonMessage);

        /*
         * 送信キューに送信スレッド開始
         */
        void StartProcessAsync();
    }
}
