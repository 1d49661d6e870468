/*
 * Drives a native messaging host through HostSession for each browser kind and checks what it
 * relays. App commands turn into start_record and stop_record messages to the browser. Browser
 * actions reach the app as DetectAction messages, and a zero-length browser message makes the host
 * send Quit to the app and exit. Further tests cover wa2a reconnection, reading on while the app
 * is not listening, the size limit of the queue to the app, and exiting at once when the host's
 * parent is neither browser. Recording hands tests a host that has already started recording.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace DorbeTo.Tests.NativeMessaging
{
    /// <summary>
    /// ネイティブメッセージングホスト(Chrome/Edge、Firefox)を、ブラウザが起動するとおりに起動し、
    /// ブラウザとアプリの間の中継を確かめる。
    /// </summary>
    public class NativeMessagingHostTests
    {
        /// <summary>
        /// Command codes on the app pipes, which HostSession sends and reads big-endian.
        /// </summary>
        private const uint StartRecord = 0x00010000, StopRecord = 0x00020000, DetectAction = 1, Quit = 9;

        private const string Title = "記録するページ";

        private static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Builds the JSON by concatenation, so pageTitle and url must not contain characters that
        /// need escaping.
        /// </summary>
        private static string Action(string pageTitle, string url)
        {
            return "{\"command\":\"detect_action\",\"pagetitle\":\"" + pageTitle + "\",\"url\":\"" + url + "\"}";
        }

        /// <summary>
        /// アプリが記録を始め、ブラウザが start_record を受け取ったホスト
        /// </summary>
        private static HostSession Recording(string browser)
        {
            // The app sends StartRecord with Title, and the start_record message the browser
            // receives shows recording has begun; the caller disposes the returned session.
            var host = new HostSession(browser);
            host.AppSend(StartRecord, Title);
            Assert.Equal("start_record", Parse(host.Receive())["command"]);
            return host;
        }

        /// <summary>
        /// " と \ を含むタイトルも JSON の文字列としてそのまま届く
        /// </summary>
        [Theory, InlineData("chrome.exe", " - Google Chrome"), InlineData("msedge.exe", ""), InlineData("firefox", " — Mozilla Firefox")]
        public void AppToBrowser(string browser, string titleSuffix)
        {
            const string title = "検索結果 \"注文\" C:\\work";
            using (var host = new HostSession(browser))
            {
                // Each browser's window-title suffix is appended, and the host must strip it so
                // target_title is the bare title; Edge's suffix is empty.
                host.AppSend(StartRecord, title + titleSuffix);
                var message = Parse(host.Receive());
                Assert.Equal("start_record", message["command"]);
                Assert.Equal(title, message["target_title"]);
            }
        }

        /// <summary>
        /// パイプの1回の読み込みに収まらない長いメッセージも全部届く
        /// </summary>
        [Theory, InlineData("chrome.exe"), InlineData("msedge.exe"), InlineData("firefox")]
        public void BrowserToApp(string browser)
        {
            // The 300,000-character query makes the stdin write larger than a pipe holds, which is
            // why Send writes from a task.
            string url = "http://example.test/?q=" + new string('x', 300000);
            using (var host = Recording(browser))
            {
                host.Send(Action(Title, url));
                var message = Parse(host.AppReceive(out uint command));
                Assert.Equal(DetectAction, command);
                Assert.Equal("detect_action", message["command"]);
                Assert.Equal(Title, message["pagetitle"]);
                Assert.Equal(url, message["url"]);
                // The indexer throws on a missing key, so frame_xpath must be present, with a null
                // value when no frame is known.
                Assert.Null(message["frame_xpath"]);
            }
        }

        [Theory, InlineData("chrome.exe"), InlineData("firefox")]
        public void ZeroLengthMessageEndsHost(string browser)
        {
            using (var host = new HostSession(browser))
            {
                // An empty message is only a zero length prefix.
                host.Send("");
                // Quit carries an empty body.
                Assert.Equal("", host.AppReceive(out uint command));
                Assert.Equal(Quit, command);
                Assert.True(host.Process.WaitForExit(20000));
            }
        }

        /// <summary>
        /// 別ページのメッセージは捨て、既知のフレームのメッセージは XPath とルート URL を付けて送り、
        /// 記録停止ではアプリに終了通知を送る。
        /// </summary>
        [Theory, InlineData("chrome.exe"), InlineData("firefox")]
        public void RelayRules(string browser)
        {
            using (var host = Recording(browser))
            {
                // Its title differs from the recorded page, so the host drops it, and the next
                // AppReceive gets the frame message instead.
                host.Send(Action("別のページ", "http://other.test/"));
                // frame_map is itself a JSON string, mapping a frame URL to its iframe XPath,
                // escaped once more inside the outer message.
                host.Send("{\"command\":\"notify_frame_info\",\"root_url\":\"http://example.test/\","
                    + "\"frame_map\":\"{\\\"http://frame.test/\\\":\\\"/html/body/iframe[1]\\\"}\"}");
                host.Send(Action("フレーム", "http://frame.test/"));
                var message = Parse(host.AppReceive(out uint command));
                Assert.Equal("フレーム", message["pagetitle"]);
                Assert.Equal("/html/body/iframe[1]", message["frame_xpath"]);
                // The frame's own URL is replaced by root_url from notify_frame_info.
                Assert.Equal("http://example.test/", message["url"]);

                // Stopping sends stop_record to the browser and Quit to the app.
                host.AppSend(StopRecord, Title);
                Assert.Equal("stop_record", Parse(host.Receive())["command"]);
                Assert.Equal("", host.AppReceive(out command));
                Assert.Equal(Quit, command);

                // 終了通知の後のメッセージも区切りどおりに届く
                host.Send("{\"command\":\"detect_action\",\"operation\":\"activate_tab\",\"pagetitle\":\"別のページ\",\"url\":\"http://other.test/\"}");
                Assert.Equal("activate_tab", Parse(host.AppReceive(out command))["operation"]);
                Assert.Equal(DetectAction, command);
            }
        }

        /// <summary>
        /// アプリが wa2a を切断しても、ホストは次の接続を受け付ける
        /// </summary>
        [Theory, InlineData("chrome.exe"), InlineData("firefox")]
        public void AppReconnects(string browser)
        {
            using (var host = Recording(browser))
            {
                host.AppDisconnect();
                // Mono では、ホストが前の待ち受けを閉じる前の接続は失われるので、間を置いて接続し直す
                Thread.Sleep(1000);
                host.AppSend(StartRecord, Title);
                Assert.Equal("start_record", Parse(host.Receive())["command"]);
            }
        }

        /// <summary>
        /// アプリが待ち受けていない間もブラウザからのメッセージを読み続け、長さ0で終わる
        /// </summary>
        [Theory, InlineData("chrome.exe"), InlineData("firefox")]
        public void HostEndsWhileAppIsNotListening(string browser)
        {
            // The app never listens on a2wa, so nothing can be delivered, yet the host must still
            // exit on the zero-length message.
            using (var host = new HostSession(browser, appListening: false))
            {
                host.Send("{\"browserOperation\":\"1\"}");
                // 送信スレッドがアプリへの接続を待ち始めてから次を送る
                Thread.Sleep(1000);
                host.Send("{\"browserOperation\":\"2\"}");
                host.Send("");
                Assert.True(host.Process.WaitForExit(20000));
            }
        }

        /// <summary>
        /// アプリが待ち受けるまで送信キューは 100 件まで溜め、アプリに送れないメッセージは飛ばして残りを送る
        /// </summary>
        [Theory, InlineData("chrome.exe"), InlineData("firefox")]
        public void QueueHoldsAHundredAndSkipsUnsendableMessage(string browser)
        {
            using (var host = new HostSession(browser, appListening: false))
            {
                // Only a2wa is missing; wa2a still works, so recording can start while the app is
                // not listening.
                host.AppSend(StartRecord, Title);
                Assert.Equal("start_record", Parse(host.Receive())["command"]);
                host.Send(Action(Title, "http://example.test/0"));
                // 送信スレッドが 0 を取り出して接続を待ち始めてから、送れない 2 件と 150 件を溜める
                Thread.Sleep(1000);
                string unsendable = "{\"command\":\"unknown\",\"pagetitle\":\"" + Title + "\",\"url\":\"http://example.test/\"}";
                // Two messages with a command the host cannot send to the app.
                host.Send(unsendable);
                host.Send(unsendable);
                for (int i = 1; i <= 150; i++)
                {
                    host.Send(Action(Title, "http://example.test/" + i));
                }
                // Lets the host finish reading and queueing before the app starts listening.
                Thread.Sleep(1000);
                host.AppListen();
                // Expects 0 to 98: 0 was taken out before the rest arrived, the queue of 100 held
                // the two unsendable messages plus 1 to 98, and the two unsendable ones are
                // skipped.
                for (int i = 0; i < 99; i++)
                {
                    Assert.Equal("http://example.test/" + i, Parse(host.AppReceive(out _))["url"]);
                }
                // The message after 98 is this new one, which shows 99 to 150 were not kept.
                host.Send(Action(Title, "http://example.test/last"));
                Assert.Equal("http://example.test/last", Parse(host.AppReceive(out _))["url"]);
            }
        }

        /// <summary>
        /// Chrome にも Edge にも起動されていない Chrome ホストは、自分の名前が chrome.exe でもすぐ終わり、何も書かない
        /// </summary>
        [Fact]
        public void ChromeHostStartedByNeitherBrowserEnds()
        {
            // A copy of mono named chrome.exe runs the host in the second pass, so the host itself
            // is called chrome.exe while its parent is the test process.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string asChrome = Path.Combine(dir, "chrome.exe");
            File.Copy("/usr/bin/mono", asChrome);
            foreach (var mono in new[] { "mono", asChrome })
            using (var process = Programs.Start("ChromeNativeMessagingHost.exe", mono: mono))
            {
                try
                {
                    Assert.True(process.WaitForExit(20000));
                    // The host must write nothing to stdout before it exits.
                    Assert.Equal("", process.StandardOutput.ReadToEnd());
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            Directory.Delete(dir, true);
        }
    }
}
