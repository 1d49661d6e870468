/*
 * Runs OkDialog on its own STA thread under Application.Run and drives it from the test thread
 * through Invoke, so every check touches the real controls on the thread that owns them. Show
 * starts that thread, waits for the Shown event, runs the test's action on the UI thread, and then
 * waits for the thread to end. The thread ends only after the action's click closes the dialog.
 * Both tests put their clicks through Show, and the first also copies the header, message and
 * image out before clicking so they can be asserted afterwards.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using JPathCapture;
using Xunit;

namespace DorbeTo.Tests.JPathCapture
{
    /// <summary>
    /// OkDialog を専用の UI スレッドで表示し、ダイアログ自身のコントロールで操作する。
    /// </summary>
    public class OkDialogTests
    {
        /// <summary>
        /// Bounds each of the two waits in Show: the dialog being shown, and the thread ending
        /// after the action.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Application.Run で表示し、表示後に UI スレッドで action を実行して、閉じるまで待つ。
        /// </summary>
        private static void Show(string message, Action<OkDialog> action)
        {
            OkDialog dialog = null;
            Exception error = null;
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    dialog = new OkDialog(message);
                    dialog.Shown += (s, e) => shown.Set();
                    Application.Run(dialog);
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    // Also set in finally, so a failing constructor or Run wakes the test at once
                    // instead of letting it sit out the timeout; the IsAlive check below then
                    // separates an early close from a real show.
                    shown.Set();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            try
            {
                Assert.True(shown.Wait(Timeout), "not shown");
                Assert.Null(error);
                Assert.True(thread.IsAlive, "closed before shown");
                // Invoke runs the action synchronously on the dialog's thread; the action must
                // close the dialog, or the Join below times out.
                dialog.Invoke(action, dialog);
                Assert.True(thread.Join(Timeout), "not closed");
                Assert.Null(error);
                // Closing through the action must also leave the form disposed.
                Assert.True(dialog.IsDisposed);
            }
            finally
            {
                // Closes a dialog left open by a failed assertion so the background thread can
                // finish; BeginInvoke does not wait on the UI thread.
                if (thread.IsAlive && dialog != null && dialog.IsHandleCreated)
                {
                    dialog.BeginInvoke(new Action(dialog.Close));
                }
            }
        }

        /// <summary>
        /// Searches all nested controls by Name and fails unless exactly one matches.
        /// </summary>
        private static T Find<T>(Form dialog, string name) where T : Control
            => (T)Assert.Single(dialog.Controls.Find(name, true));

        [Fact]
        public void ShowsTitleMessageAndImage_OkButtonCloses()
        {
            string header = null, label = null;
            Size? image = null;
            // Kept outside the lambda so the image can still be checked after the dialog is gone.
            Image picture = null;
            Show("ファイルが見つかりません。", dialog =>
            {
                header = Find<Label>(dialog, "HeaderName").Text;
                label = Find<Label>(dialog, "MessageLabel").Text;
                picture = Find<PictureBox>(dialog, "DialogImage").Image;
                image = picture?.Size;
                Find<Button>(dialog, "OkButton").PerformClick();
            });
            Assert.Equal("エラー", header);
            Assert.Equal("ファイルが見つかりません。", label);
            Assert.Equal(new Size(32, 32), image);
            // 閉じたダイアログの画像は解放されている
            Assert.Throws<ArgumentException>(() => picture.Width);
        }

        [Fact]
        public void CloseButtonCloses()
        {
            Show("閉じる", dialog => Find<Button>(dialog, "CloseButton").PerformClick());
        }
    }
}
