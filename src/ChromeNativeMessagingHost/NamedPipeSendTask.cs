/*
 * Separates browser message handling from pipe writes with a bounded producer-consumer queue. The
 * stdin receive thread calls AddMessageQueue, which stores the JSON under a lock and sets an
 * auto-reset event. The single thread started by StartProcessAsync wakes on that event, drains the
 * queue one item at a time and passes each message to NamedPipeUtil.sendMessage. StartProcessAsync
 * must run before queued messages can leave.
 */
using System;
using System.Collections.Generic;
using System.Threading;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public class NamedPipeSendTask : INamedPipeSendTask
    {
        /** 送信キュー最大サイズ */
        private const int MAX_QUEUE_SIZE = 100;

        /** 送信キュー */
        private readonly Queue<String> messageQueue = new Queue<String>(MAX_QUEUE_SIZE);

        /** スレッド制御用ロックオブジェクト */
        private AutoResetEvent notifyEvent = new AutoResetEvent(false);

        /** 送信スレッド */
        private Thread processThread;

        /** 排他制御用ロックオブジェクト */
        private readonly object locker = new object();

        /*
         * 送信キューにデータメッセージを追加する
         */
        public void AddMessageQueue(string jsonMessage)
        {
            lock (locker)
            {
                // キューの上限より少なければ、追加する
                if (messageQueue.Count < MAX_QUEUE_SIZE)
                {
                    // When 100 messages are already waiting, the new one is dropped without
                    // notice, yet the event below is still set.
                    messageQueue.Enqueue(jsonMessage);
                }
            }
            // メッセージを追加したのでシグナル状態に
            notifyEvent.Set();
        }

        /*
         * 送信キューに送信スレッド開始
         */
        public void StartProcessAsync()
        {

            processThread = new Thread(() =>
            {
                // 無限ループ
                while (true)
                {
                    try
                    {
                        // メッセージがキューにはいるまでは実行しない
                        notifyEvent.WaitOne();
                        // 送信するキューがある場合は送信する
                        while (true)
                        {
                            // 送信中もキューに追加できるよう、ロックは取り出す間だけにする
                            String message;
                            lock (locker)
                            {
                                // Many Set calls leave an auto-reset event signalled only once, so
                                // the whole queue is drained on each wake-up instead of one item.
                                if (messageQueue.Count == 0)
                                {
                                    break;
                                }
                                message = messageQueue.Dequeue();
                            }
                            // A failure here, including text that ParseCommandId does not
                            // recognise, loses this message because it was already dequeued.
                            NamedPipeUtil.sendMessage(message);
                        }
                    }
                    catch (Exception)
                    {
                        // 送れなかったメッセージの後に残っているメッセージも送る
                        notifyEvent.Set();
                    }
                }
            });

            processThread.Start();
        }

        /*
         * processThreadスレッドが生存している場合スレッドの回収、利用リソースを開放する
         */
        public void CancelProcess()
        {
            // Does nothing if StartProcessAsync was never called.
            if (processThread != null)
            {
                processThread.Abort();
            }
        }
    }
}
