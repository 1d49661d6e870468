/*
 * Serves one CSV file to the connected parent over the socket that SubBase opens. Main first runs
 * Initialize, which reads five setting lines and opens a RandomAccessCSV, and then sends a fixed
 * startup reply. It then answers set-data and read-row commands until some other command arrives.
 * A remove command releases the header and count, and anything else is logged and answered as an
 * unknown command. Any exception is logged in the child's error queue, sent back as an error line
 * and rethrown so that DataList.Main ends the process.
 */
using System;
using System.Net.Sockets;
using VariableCommonLib;
using DataList.Csv;

namespace DataList {

    /// <summary>
    /// CSVファイルのデータを通信で読み書きする
    /// </summary>
    public class CsvSub : SubBase {

        /// <summary>
        /// このコンストラクタがChildProcess起点の制御の始まりです
        /// </summary>
        /// <param name="port">子プロセスが起動している間に使用するポート番号</param>
        public CsvSub(int port) : base(port) {
        }

        /// <summary>
        /// <see cref="DataList.DataList.Main(string[])"/>
        /// 初期化後、終了コマンドを受信するまでコマンドを処理する。
        /// ここまでにエラーが発生していた場合は後続の処理は実行されない。
        /// </summary>
        public override void Main() {
            try {
                Initialize();
                // 起動成功の通信
                ClientWriter.WriteLine(isVariableLimitOver);
                ClientWriter.Flush();
                StreamCommandUtil.WriteStringArray(ClientWriter, headers);
                ClientWriter.WriteLine(rowsCount);
                ClientWriter.Flush();
                // ここまで通信：起動OKの通信、をします
                WriteOK();
            } catch (Exception e) {
                // このeの情報は子プロセス側にしか残らないので、子プロセス側のログにきちんと残しておきます
                DataList.ErrorSave("CsvSub Main() :コマンドループ前でエラー発生");
                DataList.ErrorSave(DataList.GetProcessInfo());
                // The error line reaches the parent before the rethrow. The rethrow goes up to
                // DataList.Main, whose catch and finally blocks end the process.
                WriteError(e);
                throw;
            }
            string cmd = string.Empty;
            try {
                // コマンドを繰り返し処理するループ
                // 変数：データの変更
                while(true) {
                    // ReadLine returns null once the connection is closed from the other side; the
                    // Equals call then throws NullReferenceException, which the outer catch
                    // handles like any other failure.
                    cmd = ClientReader.ReadLine();
                    if (cmd.Equals(StreamCommandUtil.SyncSetDataCommand)) {
                        // The set-data payload is the row position as one line, then a string
                        // array. The position is 0-based, and int.Parse throws FormatException on
                        // non-numeric text. There is no catch for a single command here, so a
                        // failed set ends the loop through the outer catch instead of continuing.
                        string pos = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                        string[] data = StreamCommandUtil.ReadStringArray(ClientReader, ChildProcessConst.Timer);

                        string[] result = this.SetDataSync(int.Parse(pos), data);

                        // The array returned by RandomAccessCSV.SetData goes out ahead of the OK
                        // line.
                        StreamCommandUtil.WriteStringArray(ClientWriter, result);
                        WriteOK();

                        // 変数：データの読み出し
                    } else if (cmd.Equals(StreamCommandUtil.SyncReadRowValueCommand)) {
                        string pos = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                        string[] data = ReadRowValueSync(int.Parse(pos));
                        StreamCommandUtil.WriteStringArray(ClientWriter, data);
                        WriteOK();

                        // 終了系の処理
                    } else {
                        // while(true){}を抜ける
                        break;
                    }
                }

                // The loop exits on any command other than set and read. Only the remove command
                // counts as a normal end, so the time-zone update command that OdbcSub handles
                // falls into the unknown-command branch here.
                if (cmd.Equals(StreamCommandUtil.SyncRemoveCommand)) {
                    RemoveSync();
                    // OK is sent before the error-queue check. If ErrorSave recorded anything
                    // earlier, the parent receives OK followed by the error line written by the
                    // outer catch.
                    WriteOK();
                    // DataList.ErrorSaveで記録したログが登録されているか
                    if (DataList.IsError()) {
                        // 異常終了扱い
                        throw new Exception("コマンド処理中にエラーあり");
                    }
                } else {
                    // After an unknown command, an error line is sent but Main returns normally;
                    // DataList.Main still exits the process through its finally block.
                    DataList.ErrorSave("unknown command :{0}", cmd);
                    WriteError(new Exception("unknown command"));
                }
            } catch (Exception e) {
                // unknown command でエラー発生、
                // または、コマンドループ内でエラー発生
                // このeの情報は子プロセス側にしか残らないので、子プロセス側のログにきちんと残しておきます
                DataList.ErrorSave("OdbcSub Main() :コマンドループ内でエラー発生, command :{0}", cmd);
                DataList.ErrorSave(DataList.GetProcessInfo());
                WriteError(e);
                throw;
            }
        }

        /// <summary>
        /// <see cref="DataList.SubBase.Dispose"/>
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            // The reader is released after the base class has closed the socket and streams. The
            // null check lets Dispose run twice, and also before Initialize has created a reader.
            if (randomReader != null) {
                randomReader.Dispose();
                randomReader = null;
            }

        }

        /// <summary>
        /// <see cref="SubBase.ReadRowValueSync"/>
        /// </summary>
        /// <param name="rowIndex">0~であるかに注意</param>
        /// <returns>読み込んだレコードのデータ</returns>
        protected override string[] ReadRowValueSync(int rowIndex) {
            // rowIndex is passed straight to RandomAccessCSV, with no range check in this class.
            return randomReader.GetData(rowIndex);
        }

        /// <summary>
        /// <see cref="SubBase.SetDataSync"/>
        /// </summary>
        /// <param name="rowIndex">0~であるかに注意</param>
        /// <param name="data">書き込むデータ</param>
        /// <returns>書き込む前のレコードのデータ</returns>
        protected override string[] SetDataSync(int rowIndex, string[] data) {
            return randomReader.SetData(rowIndex, data);
        }

        /// <summary>
        /// <see cref="SubBase.RemoveSync"/>
        /// nullが上がっていればinitializeされていないことが分かるので、isInitializedみたいなフラグは存在していない
        /// </summary>
        protected override void RemoveSync() {
            // Only the header and count are cleared; the RandomAccessCSV stays open until Dispose.
            headers = null;
            rowsCount = 0;
        }

        /// <summary>
        /// 初期化処理：接続元から設定を受信してCSVを読み込む
        /// </summary>
        private void Initialize() {
            // Five setting lines are read in this fixed order, each through ReadWithTimer with
            // ChildProcessConst.Timer: variable-limit flag, CSV path, encoding name, work
            // directory and escape flag.
            string variableLimit = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
            string csvFilePath = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
            string encoding = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
            string csvWorkDirPath = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
            bool isEscape;
            // bool.TryParse ignores letter case, so "False" gives false. Text such as "yes" or an
            // empty line fails to parse and makes isEscape true.
            if (!bool.TryParse(StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer), out isEscape)) {
                // 解析できない場合は既定でエスケープする
                isEscape = true;
            }
            this.randomReader = new RandomAccessCSV(csvFilePath, encoding, csvWorkDirPath, isEscape);

            // The variable-limit line goes through bool.Parse, so text other than true/false
            // throws FormatException and aborts startup in Main's first catch. The flag returned
            // by RandomAccessCSV.Initialize is the first item of the startup reply.
            this.isVariableLimitOver = this.randomReader.Initialize(bool.Parse(variableLimit));

            // Size and header are read after Initialize, since they come from the loaded file.
            this.rowsCount = this.randomReader.GetSize();
            this.headers = this.randomReader.GetHeader();
        }

        /// <summary>
        /// Set by Initialize; RemoveSync resets headers to null and rowsCount to 0.
        /// </summary>
        private string[] headers;
        private int rowsCount;
        private RandomAccessCSV randomReader;
        private bool isVariableLimitOver;
    }

}
