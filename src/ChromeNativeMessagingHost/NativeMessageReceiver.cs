/*
 * Reads native-messaging requests from the browser on stdin, filters and annotates them, and
 * queues the resulting JSON for the pipe send task. One thread loops on ReceiveData, which reads a
 * 4-byte length and a UTF-8 body, and then on DoProcess. Browser operations pass through
 * unchanged, and frame notices fill two url-keyed maps. Activate-tab requests pass through with
 * frame data added. All other messages pass only if they come from a known frame or carry the
 * recorded page title. The title and maps are reset through NotifyTargetDocumentTitle when the
 * pipe server reports that recording has started.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    public class NativeMessageReceiver : INativeMessageReceiver
    {
        private static readonly int HEADER_LENGTH = NativeMessageUtil.HEADER_LENGTH;

        private const String OperationActivateTab = "activate_tab";
        private readonly INamedPipeSendTask sendTask;
        private Stream stdin;

        /**
         * 対象ドキュメントのタイトル
         * キャプチャが開始されたドキュメントのタイトル
         */
        private string targetDocumentTitle;

        /** フレームマップ[url, xpath] */
        private Dictionary<string, string> frameXPathMap = new Dictionary<string, string>();

        /** フレーム初期マップ[url, 実際のリクエストURL] */
        private Dictionary<string, string> frameRootUrlMap = new Dictionary<string, string>();


        public NativeMessageReceiver(INamedPipeSendTask sendTask, Stream stdin)
        {
            this.sendTask = sendTask;
            this.stdin = stdin;
        }

        /** 記録開始時の通知 */
        public void NotifyTargetDocumentTitle(string targetDocumentTitle)
        {
            this.targetDocumentTitle = targetDocumentTitle;
            this.frameXPathMap.Clear();
            this.frameRootUrlMap.Clear();
        }

        /** 受信スレッド開始 */
        public void ReceiveDataAsync()
        {
            new Thread(() =>
            {
                // 無限ループ
                while (true)
                {
                    // 受信データを取得
                    String message = ReceiveData();
                    // 受信データから処理を実行する
                    DoProcess(message);
                }
            }).Start();
        }

        /**
         * 受信データから処理を実行する
         */
        public virtual void DoProcess(String message)
        {
            // Every value is read as a string, so frame_map arrives as JSON text and is parsed
            // again below.
            var dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(message);

            // ブラウザ操作の場合はそのまま送信
            if (dictionary.ContainsKey("browserOperation"))
            {
                // Re-serialized unchanged. ParseCommandId recognises it only when browserOperation
                // is the first key of the resulting text.
                var json = JsonConvert.SerializeObject(dictionary);
                sendTask.AddMessageQueue(json);
                return;
            }
            else if (dictionary["command"] == "notify_frame_info")
            {
                var frameMapJson = dictionary["frame_map"];
                var frameMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(frameMapJson);
                foreach (var item in frameMap)
                {
                    // The first xpath and root url seen for a url are kept until the next
                    // recording start; later notices for the same url are ignored.
                    if (!this.frameXPathMap.ContainsKey(item.Key))
                    {
                        this.frameXPathMap.Add(item.Key, item.Value);
                    }
                    if (!this.frameRootUrlMap.ContainsKey(item.Key))
                    {
                        this.frameRootUrlMap.Add(item.Key, dictionary["root_url"]);
                    }
                }

                return;
            }

            var url = dictionary["url"];
            string frameXPath = null;
            if (this.frameXPathMap.ContainsKey(url))
            {
                frameXPath = this.frameXPathMap[url];
            }
            // Adds null when the url is not a known frame, so every message forwarded below
            // carries frame_xpath.
            dictionary.Add("frame_xpath", frameXPath);
            if (!string.IsNullOrEmpty(frameXPath) && this.frameRootUrlMap.ContainsKey(url))
            {
                // Frame messages are reported under the root url recorded with the frame notice,
                // not under the frame's own url.
                dictionary["url"] = this.frameRootUrlMap[url];
            }

            var jsonMsg = JsonConvert.SerializeObject(dictionary);

            // タブアクティブ化はブラウザ側でのみ使用するためnative側ではタイトル比較を行わない
            if (dictionary.TryGetValue("operation", out var operation) && OperationActivateTab.Equals(operation))
            {
                sendTask.AddMessageQueue(jsonMsg);
                return;
            }

            // タイトルが異なる場合は処理しない
            var pageTitle = dictionary["pagetitle"];
            // Example: before any recording start the target title is null, so a top-level message
            // with a non-null page title is dropped. A message from a known frame passes whatever
            // its title.
            if (targetDocumentTitle != pageTitle && string.IsNullOrEmpty(frameXPath))
            {
                return;
            }

            sendTask.AddMessageQueue(jsonMsg);
        }

        /*
         * ブラウザから受信したメッセージを読み込む
         */
        public virtual String ReceiveData()
        {
            // stdinをからメッセージのヘッダー部分を取得
            byte[] header = new byte[HEADER_LENGTH];
            stdin.Read(header, 0, HEADER_LENGTH);

            // ヘッダー部分より、データ部分のサイズを取得
            int bodyLength = BitConverter.ToInt32(header, 0);
            // bodyLengthが０更新系の場合は処理終了
            // ブラウザ側との暗黙の了解で、サイズ０を終了通知とする
            if (bodyLength == 0)
            {
                try
                {
                    // Length zero is the end signal: the stop notice is attempted, and the process
                    // exits with code 0 even if that attempt fails.
                    NamedPipeUtil.sendQuitMessage();
                }
                catch
                {
                }
                finally
                {
                    Environment.Exit(0);
                }
            }

            // ヘッダー部分より、データ部分を取得
            byte[] body = new byte[bodyLength];
            int offset = 0;
            while (offset < bodyLength)
            {
                // Reads may return less than asked, so this loops until the body is complete or
                // the stream ends.
                int read = stdin.Read(body, offset, bodyLength - offset);
                if (read <= 0)
                {
                    break;
                }
                offset += read;
            }
            // データ部分のバイナリデータをStringに変更
            return Encoding.UTF8.GetString(body);
        }
    }
}
