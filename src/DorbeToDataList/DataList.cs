/*
 * Entry point of the child process, plus its shared error log. Main picks the ODBC or CSV worker
 * from the first argument, parses the port from the second, prints the OK message on standard
 * output and runs the worker inside a using block. Workers record failures with ErrorSave into a
 * static queue of at most ten messages. IsError tells whether anything was recorded, and GetError
 * drains the queue into one text. Whatever happens, the finally block ends the process with exit
 * code 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using VariableCommonLib;

namespace DataList {

    /// <summary>
    /// MAIN処理の実装
    /// </summary>
    public class DataList {

        /// <summary>
        /// ChildProcess起動時のmainです。
        /// </summary>
        /// <param name="args">プロセス起動時に付け足したパラメーター、1単語ごと</param>
        public static void Main(string[] args) {
            // A missing argument or a non-numeric port throws, and the exception is swallowed
            // below. A first argument matching neither constant simply falls through. In every
            // case the process exits.
            try {
                // Clears messages left in the static queue, so IsError reflects only this run.
                errorQueue.Clear();
                // DB接続
                if (args[0].Equals(ChildProcessConst.StartDbConnect)) {
                    // 引数に含まれる省略できないパラメーター
                    port = int.Parse(args[1]);
                    // 起動時通信
                    Console.Out.WriteLine(ChildProcessConst.MessageOk);
                    Console.Out.Flush();
                    // The using block disposes the worker, closing its socket and database or file
                    // resources, even when sub.Main throws.
                    using (OdbcSub sub = new OdbcSub(port)) {
                        sub.Main();
                    }

                } else if(args[0].Equals(ChildProcessConst.StartCsvConnect)) {
                    // 引数に含まれる省略できないパラメーター
                    port = int.Parse(args[1]);
                    // 起動時通信
                    Console.Out.WriteLine(ChildProcessConst.MessageOk);
                    Console.Out.Flush();
                    using (CsvSub sub = new CsvSub(port)) {
                        sub.Main();
                    }
                }
            } catch (Exception) {
                // プロセスを終了させる目的だけにある
                return;
            } finally {
                // This runs after success, after a swallowed exception and after the early return,
                // so the exit code is 0 in every case.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// エラーログを直近10件まで保持する
        /// </summary>
        /// <param name="format">文字列の書式</param>
        /// <param name="args">書式に埋め込む値</param>
        public static void ErrorSave(string format, params string[] args) {
            // string.Format throws FormatException out of ErrorSave itself when the braces in
            // format do not match args.
            string message = string.Format(format, args: args);
            // With ten messages held, the oldest is dropped first. After an 11th call, the queue
            // holds calls 2 through 11.
            if (errorQueue.Count == 10) {
                errorQueue.Dequeue();       //10個超えたのでとりあえず1つ取り出す
            }
            errorQueue.Enqueue(message);
        }

        /// <summary>
        /// エラーログを出力します!
        /// </summary>
        /// <returns></returns>
        public static string GetError() {
            // Every message is dequeued, so after one call the queue is empty and IsError returns
            // false.
            StringBuilder sb = new StringBuilder("[Error Info]\n");
            while(errorQueue.Count > 0) {
                string str = errorQueue.Dequeue();
                sb.AppendLine(str);
            }
            return sb.ToString();
        }

        /// <summary>
        /// プロセス情報を文字列で返します。
        /// </summary>
        /// <returns></returns>
        public static string GetProcessInfo() {
            StringBuilder sb = new StringBuilder();
            // 現在のプロセスを取得
            Process currentProcess = Process.GetCurrentProcess();

            // プロセスの各プロパティを表示
            sb.AppendLine(string.Format("プロセス名: {0}", currentProcess.ProcessName));
            sb.AppendLine(string.Format("プロセスID: {0}", currentProcess.Id));
            sb.AppendLine(string.Format("ファイル名: {0}", currentProcess.MainModule.FileName));
            sb.AppendLine(string.Format("合計プロセッサ時間: {0}", currentProcess.TotalProcessorTime));
            sb.AppendLine(string.Format("物理メモリ使用量: {0}", currentProcess.WorkingSet64));

            return sb.ToString();

        }

        /// <summary>
        /// エラーログに値が入っているか判定し返却します。
        /// </summary>
        public static bool IsError() {
            // True once any ErrorSave call has happened since Main cleared the queue, until
            // GetError drains it.
            if (errorQueue.Count > 0) {
                return true;
            }
            return false;
        }

        // Queue<T> に格納されているFIFO対象の件数は10
        private static Queue<string> errorQueue = new Queue<string>();

        // port引数
        private static int port;
    }
}
