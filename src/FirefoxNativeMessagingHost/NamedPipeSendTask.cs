/*
 * Decouples the stdin reader from pipe writes. Producers enqueue JSON under a lock and signal an
 * AutoResetEvent. A single worker thread started by StartProcessAsync wakes, drains the queue and
 * sends each message through NamedPipeUtil.sendMessage. The drain loop runs until the queue is
 * empty, so several Set calls that merge into one wake-up lose no message.
 */
namespace FirefoxNativeMessagingHost
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class NamedPipeSendTask : INamedPipeSendTask
    {
        private const int MAX_QUEUE_SIZE = 100;
        private readonly Queue<string> messageQueue = new Queue<string>(MAX_QUEUE_SIZE);
        private AutoResetEvent notifyEvent = new AutoResetEvent(false);
        private Thread processThread;
        private readonly object locker = new object();

        public void AddMessageQueue(string jsonMessage)
        {
            lock (locker)
            {
                // When 100 messages are already waiting, the new one is dropped without notice,
                // but the event is still set.
                if (messageQueue.Count < MAX_QUEUE_SIZE)
                {
                    messageQueue.Enqueue(jsonMessage);
                }
            }
            notifyEvent.Set();
        }

        public void StartProcessAsync()
        {
            processThread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        notifyEvent.WaitOne();
                        while (true)
                        {
                            // 送信中もキューに追加できるよう、ロックは取り出す間だけにする
                            string message;
                            lock (locker)
                            {
                                if (messageQueue.Count == 0)
                                {
                                    break;
                                }
                                message = messageQueue.Dequeue();
                            }
                            NamedPipeUtil.sendMessage(message);
                        }
                    }
                    catch (Exception)
                    {
                        // 送れなかったメッセージの後に残っているメッセージも送る
                        notifyEvent.Set();
                        // The message that failed was already dequeued and is not sent again; the
                        // loop then waits on the event that was just set, so it drains the rest at
                        // once.
                        continue;
                    }
                }
            });
            processThread.Start();
        }

        /// <summary>
        /// Does nothing if StartProcessAsync has not run.
        /// </summary>
        public void CancelProcess()
        {
            if (processThread != null)
            {
                processThread.Abort();
            }
        }
    }
}
