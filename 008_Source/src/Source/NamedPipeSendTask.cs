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
                if (messageQueue.Count <= MAX_QUEUE_SIZE)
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
                        lock (locker)
                        {
                            while (messageQueue.Count > 0)
                            {
                                NamedPipeUtil.sendMessage(messageQueue.Dequeue());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // DO NOTHING
                        continue;
                    }
                }
            });
            processThread.Start();
        }

        public void CancelProcess()
        {
            if (processThread != null)
            {
                processThread.Abort();
            }
        }
    }
}
