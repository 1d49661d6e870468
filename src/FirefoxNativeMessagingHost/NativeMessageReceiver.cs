/*
 * Reads native messages from the browser on stdin in its own thread, filters and enriches them,
 * and queues the rest for the pipe send task. Frame info messages fill two maps keyed by frame
 * URL, one to the frame's XPath and one to its root URL. These maps let events from inside frames
 * pass the title filter and carry their XPath. NotifyTargetDocumentTitle is called from the pipe
 * server thread when recording starts; it sets the target title and clears both maps.
 */
namespace FirefoxNativeMessagingHost
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Threading;
    using Newtonsoft.Json;

    public class NativeMessageReceiver : INativeMessageReceiver
    {
        private const string OperationActivateTab = "activate_tab";

        private Stream stdin;
        private static readonly int HEADER_LENGTH = NativeMessageUtil.HEADER_LENGTH;
        private readonly INamedPipeSendTask sendTask;
        private string targetDocumentTitle;
        private Dictionary<string, string> frameXPathMap = new Dictionary<string, string>();
        private Dictionary<string, string> frameRootUrlMap = new Dictionary<string, string>();

        public NativeMessageReceiver(INamedPipeSendTask sendTask, Stream stdin)
        {
            this.sendTask = sendTask;
            this.stdin = stdin;
        }

        public void NotifyTargetDocumentTitle(string targetDocumentTitle)
        {
            this.targetDocumentTitle = targetDocumentTitle;
            this.frameXPathMap.Clear();
            this.frameRootUrlMap.Clear();
        }

        /// <summary>
        /// Each RecieveData call blocks for one message; the loop ends only when RecieveData exits
        /// the process.
        /// </summary>
        public void RecieveDataAsync()
        {
            new Thread(() =>
            {
                while (true)
                {
                    var nativeMessage = this.RecieveData();
                    this.DoProcess(nativeMessage);
                }
            }).Start();
        }

        public virtual void DoProcess(string message)
        {
            // Values are read as strings, so frame_map arrives as a string holding JSON and is
            // decoded a second time below.
            var keyValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(message);

            // ブラウザプロファイルのディレクトリパス取得
            if (keyValues.ContainsKey("browserOperation"))
            {
                // This message is forwarded as is after re-serializing, without frame or title
                // checks.
                var browserProfileDirectory = JsonConvert.SerializeObject(keyValues);
                sendTask.AddMessageQueue(browserProfileDirectory);
                return;
            }

            if (keyValues["command"] == "notify_frame_info")
            {
                var frames = JsonConvert.DeserializeObject<Dictionary<string, string>>(keyValues["frame_map"]);
                // Only the first value seen for a frame URL is kept until the maps are cleared;
                // every frame in one message gets that message's root_url.
                foreach (KeyValuePair<string, string> entry in frames)
                {
                    if (!this.frameXPathMap.ContainsKey(entry.Key))
                    {
                        this.frameXPathMap.Add(entry.Key, entry.Value);
                    }
                    if (!this.frameRootUrlMap.ContainsKey(entry.Key))
                    {
                        this.frameRootUrlMap.Add(entry.Key, keyValues["root_url"]);
                    }
                }
            }
            else
            {
                var url = keyValues["url"];
                string xPath = null;
                if (frameXPathMap.ContainsKey(url))
                {
                    xPath = frameXPathMap[url];
                }
                // frame_xpath is null for a URL that is no known frame.
                keyValues.Add("frame_xpath", xPath);
                if (!string.IsNullOrEmpty(xPath) && this.frameRootUrlMap.ContainsKey(url))
                {
                    // An event from a known frame is reported under the URL of the page that holds
                    // the frame.
                    keyValues["url"] = this.frameRootUrlMap[url];
                }

                var pipeMessage = JsonConvert.SerializeObject(keyValues);
                string operation;
                if (keyValues.TryGetValue("operation", out operation) && OperationActivateTab.Equals(operation))
                {
                    sendTask.AddMessageQueue(pipeMessage);
                    return;
                }

                var pageTitle = keyValues["pagetitle"];
                // Example: with target "Orders", an event from page "Orders" is sent, while one
                // from "Help" is dropped unless its URL is a known frame. Before any start_record
                // the target is null, so only frame events pass.
                if (this.targetDocumentTitle != pageTitle && String.IsNullOrEmpty(xPath))
                {
                    return;
                }
                sendTask.AddMessageQueue(pipeMessage);
            }
        }

        /// <summary>
        /// Reads a 4-byte length in machine byte order, then loops until that many body bytes
        /// arrive or the stream ends, and decodes them as UTF-8.
        /// </summary>
        public virtual string RecieveData()
        {
            var bytes = new byte[HEADER_LENGTH];
            stdin.Read(bytes, 0, HEADER_LENGTH);

            var len = BitConverter.ToInt32(bytes, 0);

            // A zero length also results when stdin is closed, since the header buffer starts
            // zeroed. The host then reports a stopped recording on the pipe and exits.
            if (len == 0)
            {
                try
                {
                    NamedPipeUtil.sendQuitMessage();
                }
                catch
                {
                    ;
                }
                finally
                {
                    // 親プロセスがERROR(タイムアウト)になった場合、プログラムを終了する
                    Environment.Exit(0);
                }
            }

            var messageBytes = new byte[len];
            var offset = 0;
            while (offset < len)
            {
                var read = stdin.Read(messageBytes, offset, len - offset);
                if (read <= 0)
                {
                    break;
                }
                offset += read;
            }

            return System.Text.Encoding.UTF8.GetString(messageBytes);
        }
    }
}
