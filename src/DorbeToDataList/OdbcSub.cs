/*
 * Serves one database table to the parent over the socket opened by SubBase. Main receives a
 * time-zone object, connection settings and a table name, connects through OdbcCommander, counts
 * rows, selects the whole table and replies with column names, row count and OK. The loop then
 * serves row reads, row writes and time-zone updates. Reads and writes move the dbCmndr cursor to
 * the 0-based row plus one, and writes convert only changed columns. Failures outside the write
 * and update handlers are logged, sent as an error line and rethrown, which ends the process.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using DataList.Odbc;
using VariableCommonLib;
using System.Runtime.Serialization.Formatters.Binary;

namespace DataList {
    /// <summary>
    /// Odbc接続を実現する
    /// </summary>
    public class OdbcSub : SubBase {
        /// <summary>
        /// Set in Main and nulled by RemoveSync. colInfoList is the list passed to GetRowData and
        /// indexed by ToDbData, so its order is the column order of every row array.
        /// </summary>
        private int rowsCount;
        private List<ColumnInfo> colInfoList;
        private OdbcCommander dbCmndr;
        /// <summary>
        /// One lock shared by read, write and remove, all of which move or release dbCmndr.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// OdbcのSELECT文
        /// </summary>
        private static readonly string SelectSql = "SELECT * FROM ";
        /// <summary>
        /// 行数取得のSELECT文
        /// </summary>
        private static readonly string RowcountSql = "SELECT count(*) FROM ";
        /// <summary>
        /// 行数取得のSELECT文、別名付き
        /// </summary>
        private static readonly string RowcountSqlAs = "SELECT count(*) AS cnt FROM ";

        // タイムゾーンと時刻のフォーマットのリスト
        private List<TimeZoneFormat> timeZoneFormats = new List<TimeZoneFormat>();

        /// <summary>
        /// このコンストラクタがChildProcess起点の制御の始まりです
        /// </summary>
        /// <param name="port">子プロセスが起動している間に使用するポート番号</param>
        public OdbcSub(int port) : base(port) {
        }

        /// <summary>
        /// <see cref="DataList.DataList.Main(string[])"/>
        /// 初期化後、終了コマンドを受信するまでコマンドを処理する。
        /// ここまでにエラーが発生していた場合は後続の処理は実行されない。
        /// </summary>
        public override void Main() {
            // Startup order: the time-zone object is deserialized first, straight from
            // NetworkStream. Four text lines follow: database name, user, password and table name.
            // The binder limits which types that object graph may contain.
            try {
                // タイムゾーンと時刻のフォーマットを受信
                var tzfInfo = (DbTimeZoneInfo) new BinaryFormatter() { Binder = new TimeZoneInfoBinder() }.Deserialize(NetworkStream);
                // Appends one entry per received format; the list is empty before this call.
                HoldTimeZoneandTimeFormat(tzfInfo);
                string dbName = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                string dbUser = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                string dbPassword = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                // WAから渡したテーブル名
                string dbTable = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                // The table name is checked before any connection is made, so a rejected name ends
                // startup in the catch without touching the database.
                CheckTableName(dbTable);

                Initialize(dbName, dbUser, dbPassword);

                // 起動成功の通信
                rowsCount = GetRowsCount(dbTable);
                // Counting has already run through dbCmndr. This full-table SELECT is issued last,
                // so later Next, Absolute and GetRowData calls move over its result.
                colInfoList = SelectTable(dbTable);
                List<string> columnNameList = new List<string>();
                // Column names are sent in colInfoList order.
                foreach (ColumnInfo columnInfo in this.colInfoList) {
                    columnNameList.Add(columnInfo.GetColName());
                }
                string[] columNameArray = columnNameList.ToArray();
                StreamCommandUtil.WriteStringArray(ClientWriter, columNameArray);
                ClientWriter.WriteLine(rowsCount);
                ClientWriter.Flush();
                // 起動成功の通信はここまででおわる。
                WriteOK();
            } catch (Exception e) {
                // このeの情報は子プロセス側にしか残らないので、子プロセス側のログにきちんと残しておきます
                DataList.ErrorSave("OdbcSub Main() :コマンドループ前でエラー発生");
                DataList.ErrorSave(DataList.GetProcessInfo());
                WriteError(e);
                throw;
            }
            string cmd = string.Empty;
            try {
                // コマンドを繰り返し処理するループ
                // 変数：データの変更
                while(true) {
                    // A null line at the end of the stream makes Equals throw, ending the loop in
                    // the outer catch.
                    cmd = ClientReader.ReadLine();
                    if (cmd.Equals(StreamCommandUtil.SyncSetDataCommand)) {
                        string pos = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                        string[] data = StreamCommandUtil.ReadStringArray(ClientReader, ChildProcessConst.Timer);
                        // Unlike reads, a failed write does not end the loop. Each handler below
                        // logs a timestamped entry, sends an empty array in place of the result,
                        // then an error line, and waits for the next command. int.Parse is inside
                        // the try, so a bad position is handled as FormatException.
                        string[] result = null;
                        try {
                            result = SetDataSync(int.Parse(pos), data);
                            // 範囲外
                        } catch (ArgumentOutOfRangeException e) {
                            string dateTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz");
                            // Logging here makes IsError true, which later turns a remove command
                            // into an abnormal end.
                            DataList.ErrorSave("{0}\n[Message]\n{1}\n\n[StackTrace]\n{2}\n\n", dateTimeString, e.ToString(), e.StackTrace);
                            StreamCommandUtil.WriteStringArray(ClientWriter, new string[] { });
                            WriteError(e);
                            continue;
                       } catch (ArgumentException e) {
                            string dateTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz");
                            DataList.ErrorSave("{0}\n[Message]\n{1}\n\n[StackTrace]\n{2}\n\n", dateTimeString, e.ToString(), e.StackTrace);
                            StreamCommandUtil.WriteStringArray(ClientWriter, new string[] { });
                            WriteError(e);
                            continue;
                        } catch (InvalidOperationException e) {
                            string dateTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz");
                            DataList.ErrorSave("{0}\n[Message]\n{1}\n\n[StackTrace]\n{2}\n\n", dateTimeString, e.ToString(), e.StackTrace);
                            StreamCommandUtil.WriteStringArray(ClientWriter, new string[] { });
                            WriteError(e);
                            continue;

                        } catch (FormatException e) {
                            string dateTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz");
                            DataList.ErrorSave("{0}\n[Message]\n{1}\n\n[StackTrace]\n{2}\n\n", dateTimeString, e.ToString(), e.StackTrace);
                            StreamCommandUtil.WriteStringArray(ClientWriter, new string[] { });
                            WriteError(e);
                            continue;
                        } catch (Exception e) {
                            string dateTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz");
                            DataList.ErrorSave("{0}\n[Message]\n{1}\n\n[StackTrace]\n{2}\n\n", dateTimeString, e.ToString(), e.StackTrace);
                            StreamCommandUtil.WriteStringArray(ClientWriter, new string[] { });
                            // Any other exception type is reported with the critical-error marker
                            // instead of the normal one; the loop still continues.
                            WriteCriticalError(e);
                            continue;
                        }
                        StreamCommandUtil.WriteStringArray(ClientWriter, result);
                        WriteOK();

                        // 変数：データの読み出し
                    } else if (cmd.Equals(StreamCommandUtil.SyncReadRowValueCommand)) {
                        string pos = StreamCommandUtil.ReadWithTimer(ClientReader, ChildProcessConst.Timer);
                        // Reads have no handler of their own: an exception from ReadRowValueSync,
                        // or a non-numeric position, ends the loop through the outer catch.
                        string[] data = ReadRowValueSync(int.Parse(pos));
                        StreamCommandUtil.WriteStringArray(ClientWriter, data);
                        WriteOK();

                        // タイムゾーンと時刻のフォーマットの変更
                    } else if (cmd.Equals(StreamCommandUtil.SyncUpdateTimeZoneOrTimeFormatCommand)) {
                        try {
                            // The new object is read before the old formats are cleared, so a
                            // failed read keeps the previous formats. The failure is answered with
                            // an error line, not recorded by ErrorSave, and the loop goes on.
                            var timeZoneInfo = StreamCommandUtil.ReadTimeZoneInfo(NetworkStream, ChildProcessConst.Timer);
                            timeZoneFormats.Clear();
                            HoldTimeZoneandTimeFormat(timeZoneInfo);
                        } catch (Exception e) {
                            WriteError(e);
                            continue;
                        }
                        WriteOK();
                    } else {
                        // while(true){}を抜ける
                        break;
                    }
                }

                // Only remove is a normal end. OK is sent before the IsError check, so write
                // failures logged earlier cause a second reply: the error line from the outer
                // catch.
                if (cmd.Equals(StreamCommandUtil.SyncRemoveCommand)) {
                    RemoveSync();
                    WriteOK();
                    // DataList.ErrorSaveで記録したログが登録されているか
                    if (DataList.IsError()) {
                        // 異常終了扱い
                        throw new Exception("コマンド処理中にエラーあり");
                    }
                } else {
                    DataList.ErrorSave("unknown command :{0}", cmd);
                    // After an unknown command, the error line is sent and Main returns without
                    // throwing.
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
            // The base class closes the socket first; dbCmndr may already be null after
            // RemoveSync.
            base.Dispose();
            if (dbCmndr != null) {
                dbCmndr.Dispose();
                dbCmndr = null;
            }
        }

        /// <summary>
        /// テーブルから特定行を読み込んで返す
        /// </summary>
        /// <param name="rowIndex">0~であるかに注意</param>
        /// <returns>読み込んだレコードのデータ</returns>
        protected override string[] ReadRowValueSync(int rowIndex) {
            lock (lockObj) {
                // dbCmndr's row index is 1-based. Example: for rowIndex 4 the target is 5. At 5
                // nothing moves, at 4 a single Next() reaches it, and from anywhere else
                // Absolute(5) jumps there.
                int getRowIndex = this.dbCmndr.GetRowIndex();
                // 初期位置の補正
                if (getRowIndex != rowIndex + 1) {
                    // 直前の行にいる場合は次の行へ、それ以外は指定行へ移動
                    if (getRowIndex == rowIndex) {
                        this.dbCmndr.Next();
                    } else {
                        this.dbCmndr.Absolute(rowIndex + 1);
                    }
                }
                // The first failure jumps to the target with Absolute, raises retryCount to 2 and
                // continues. The while check then allows a second pass, and a second failure is
                // logged and rethrown. ArgumentOutOfRangeException is never retried.
                int retryCount = 0;
                do {
                    retryCount++;
                    List<object> data;
                    try {
                        // The values read are turned into strings by ToWaData before returning.
                        data = dbCmndr.GetRowData(colInfoList);
                    } catch (ArgumentOutOfRangeException) {
                        DataList.ErrorSave("ReadRowValueSync() rowIndex:{0}", rowIndex.ToString());
                        throw;
                    } catch (Exception) {
                        // 初回の失敗時のみ指定行へ移動してリトライ
                        if (retryCount == 1) {
                            this.dbCmndr.Absolute((rowIndex + 1));
                            retryCount++;
                            continue;
                        } else {
                            DataList.ErrorSave("ReadRowValueSync() rowIndex:{0}", rowIndex.ToString());
                            throw;
                        }
                    }
                    // DB結果をWS側に返すように変換した結果を返却する
                    return ToWaData(data);
                } while (retryCount == 2);
                throw new Exception();
            }

        }

        /// <summary>
        /// 書き込み
        /// </summary>
        /// <param name="rowIndex">0~であるかに注意</param>
        /// <param name="data">書き込むデータ</param>
        /// <returns>書き込む前のレコードのデータ</returns>
        protected override string[] SetDataSync(int rowIndex, string[] data) {
            lock (lockObj) {
                // The lock is re-entrant for the same thread, so this nested call does not block.
                // The row read here is both the comparison base for ToDbData and the array
                // returned to the parent.
                string[] currentData = ReadRowValueSync(rowIndex);
                // Reading may have moved the cursor, so the same 1-based positioning as in
                // ReadRowValueSync is repeated before updating.
                int getRowIndex = this.dbCmndr.GetRowIndex();
                // 初期位置の補正
                if (getRowIndex != rowIndex + 1) {
                    // 直前の行にいる場合は次の行へ、それ以外は指定行へ移動
                    if (getRowIndex == rowIndex) {
                        this.dbCmndr.Next();
                    } else {
                        this.dbCmndr.Absolute(rowIndex + 1);
                    }
                }

                // ToDbData copies changed values into currentData, so the returned array holds the
                // new text for changed columns and the old text for the rest.
                List<object> updateData = ToDbData(data, currentData);
                // Null means no column differs, and then no update is issued.
                if (updateData != null) {
                    dbCmndr.UpdateData(updateData);
                }
                return currentData;
            }
        }

        /// <summary>
        /// <see cref="SubBase.RemoveSync"/>
        /// nullが上がっていればinitializeされていないことが分かるので、isInitializedみたいなフラグは存在していない
        /// </summary>
        protected override void RemoveSync() {
            lock (lockObj) {
                // Cleared under the lock so no read or write uses the commander while it is being
                // disposed; Dispose later finds dbCmndr null and skips it.
                colInfoList = null;
                rowsCount = 0;
                if (dbCmndr != null) {
                    dbCmndr.Dispose();
                    dbCmndr = null;
                }
            }
        }

        /// <summary>
        /// テーブル全体をSELECTし、列の情報を返却します
        /// </summary>
        /// <param name="dbTable"></param>
        /// <returns></returns>
        private List<ColumnInfo> SelectTable(string dbTable) {
            //データ全体を取得するselect
            string query = SelectSql + dbTable;
            return dbCmndr.ExecuteSelectSQL(query);
        }

        /// <summary>
        /// テーブルの行数を取得する
        /// </summary>
        /// <param name="dbTable">対象のテーブル</param>
        /// <returns></returns>
        private int GetRowsCount(string dbTable) {
            List<ColumnInfo> infoList = null;
            try {
                string query = RowcountSql + dbTable;

                // The first attempt uses no alias. On ArgumentException the query is rerun with
                // the count column named cnt; ColumnInfo's constructor throws this exception type
                // for an empty column name.
                infoList = dbCmndr.ExecuteSelectSQL(query);
            } catch (ArgumentException) {
                // 別名を付けて再実行
                string query = RowcountSqlAs + dbTable;
                infoList = dbCmndr.ExecuteSelectSQL(query);
            }
            // INDEX0＝カウント
            if(infoList.Count > 0) {
                // Next moves to the single result row, and its first value is the count, read
                // through ToString and int.Parse. An empty column list gives 0.
                dbCmndr.Next();
                return int.Parse(dbCmndr.GetRowData(infoList)[0].ToString());
            } else {
                return 0;
            }
        }

        /// <summary>
        /// SQLに埋め込むテーブル名に文の区切りやコメントが含まれていないか確認する
        /// </summary>
        /// <param name="dbTable"></param>
        private static void CheckTableName(string dbTable) {
            if (dbTable != null && (dbTable.Contains(";") || dbTable.Contains("--") || dbTable.Contains("/*"))) {
                throw new ArgumentException("invalid table name :" + dbTable);
            }
        }

        /// <summary>
        /// 元データと現在のデータを比較、変更されていたら更新用の値に変換する。同じなら更新対象外
        /// </summary>
        /// <param name="coltype"></param>
        /// <param name="orgValue"></param>
        /// <param name="currentValue"></param>
        /// <returns></returns>
        private object CreateUpdateData(int coltype, string orgValue, string currentValue) {
            // A null entry from the parent means leave this column alone, the same as an unchanged
            // value; both return null. Example: "5" against a current "5" gives null, while "6"
            // against "5" gives the converted "6".
            if (orgValue == null) {
                return null;
            }
            if (orgValue.Equals(currentValue)) {
                return null;
            }
            return ColumnInfo.OdbcTypeChange(coltype, orgValue, timeZoneFormats);
        }

        /// <summary>
        /// rowDataをstring配列にして返却する
        /// </summary>
        /// <param name="rowData"></param>
        /// <returns></returns>
        private string[] ToWaData(List<object> rowData) {
            // One string per value; null becomes empty text, so an empty string sent back later
            // compares as unchanged against it.
            List<string> waData = new List<string>();
            foreach (object o in rowData) {
                if (o == null) {
                    waData.Add(string.Empty);
                } else { 
                    // A long is treated as Unix milliseconds and shown in the first held format's
                    // zone and format. With no formats held, timeZoneFormats[0] throws
                    // ArgumentOutOfRangeException.
                    if (o is long) {
                        // long型の場合、Unix時間と判断　タイムゾーン変換
                        TimeZoneFormat firstFormat = timeZoneFormats[0];
                        // 保持しているタイムゾーンに変換
                        var dto = DateTimeOffset.FromUnixTimeMilliseconds((long)o);
                        dto = TimeZoneInfo.ConvertTime(dto, firstFormat.TimeZoneInfo);
                        // 指定された形式に変更
                        string dbDateStr = dto.ToString(firstFormat.TimeFormat);
                        waData.Add(dbDateStr);
                    } else if (o is byte[]) {
                        // Binary values are decoded as UTF-8 text.
                        string str = Encoding.UTF8.GetString((byte[])o);
                        waData.Add(str);
                    } else {
                        // Any other value must already be a string; other types make the cast
                        // throw InvalidCastException.
                        string str = (string)o;
                        waData.Add(str);
                    }
                }
            }
            return waData.ToArray();
        }

        /// <summary>
        /// waDataからレコードをDB更新用のオブジェクトに変換
        /// </summary>
        /// <param name="waData"></param>
        /// <returns></returns>
        private List<object> ToDbData(string[] waData, string[] currentData) {
            // The result has one entry per sent value, null for unchanged columns, so positions
            // line up with colInfoList for UpdateData.
            List<object> updateData = new List<object>();
            bool dataChanged = false; 
            // The loop follows waData's length. More values than columns makes colInfoList[index]
            // throw ArgumentOutOfRangeException, which Main reports as a write error; fewer values
            // leave the remaining columns out of the list.
            for (int index = 0; index < waData.Length; index++) {
                int coltype = colInfoList[index].GetColType();
                string orgValue = waData[index];
                string currentValue = currentData[index];
                // 変更前と変更対象を比較して更新用の値に変換する
                object data = CreateUpdateData(coltype, orgValue, currentValue);
                updateData.Add(data);
                if (data != null) {
                    currentData[index]= waData[index];
                    dataChanged = true;
                }
               
            }
            // Returns null when every entry was null or unchanged.
            if(dataChanged == false) {
                return null;
            }
            return updateData;
        }

        /// <summary>
        /// 取得開始時点でのタイムゾーンと時刻のフォーマットを保持
        /// </summary>
        private void HoldTimeZoneandTimeFormat(DbTimeZoneInfo dbTimeZoneInfo) {
            // Every format is paired with the same zone, in received order, so ToDateLong tries
            // them in that order and ToWaData uses the first. Entries are appended, so replacing
            // the set needs a Clear first, as the update command does.
            for (int i = 0; i < dbTimeZoneInfo.Formats.Length; i++) {
                TimeZoneFormat timeZoneFormat = new TimeZoneFormat() {
                    TimeZoneInfo = dbTimeZoneInfo.TimeZoneInfo,
                    TimeFormat = dbTimeZoneInfo.Formats[i]
                };
                this.timeZoneFormats.Add(timeZoneFormat);
            }
        }

        /// <summary>
        /// 初期化時処理
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="dbUser"></param>
        /// <param name="dbPassword"></param>
        private void Initialize(string dbName, string dbUser, string dbPassword) {
            // The connection is created here and kept for the life of the worker; RemoveSync or
            // Dispose releases it.
            dbCmndr = new OdbcCommander();
            dbCmndr.StartUpDBConnect(dbName, dbUser, dbPassword);
        }

        /// <summary>
        /// タイムゾーン情報の受信で復元できる型を制限する
        /// </summary>
        private sealed class TimeZoneInfoBinder : SerializationBinder {
            /// <summary>
            /// Called for each type name in the incoming stream. Allowed are types from
            /// DbTimeZoneInfo's assembly, System.Core types whose name starts with
            /// System.TimeZoneInfo, and core-library types outside the System.Security,
            /// System.Runtime, System.Reflection and System.Delegate prefixes.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) {
                string name = new AssemblyName(assemblyName).Name;
                bool allowed = name == typeof(DbTimeZoneInfo).Assembly.GetName().Name
                    // TimeZoneInfo は TypeForwardedFrom により System.Core(3.5)の名前で直列化される
                    || (name == "System.Core" && typeName.StartsWith("System.TimeZoneInfo"))
                    || (name == typeof(object).Assembly.GetName().Name
                        && !typeName.StartsWith("System.Security.")
                        && !typeName.StartsWith("System.Runtime.")
                        && !typeName.StartsWith("System.Reflection.")
                        && !typeName.StartsWith("System.Delegate"));
                // Any other type stops deserialization with SerializationException, which Main
                // treats as a startup failure.
                if (!allowed) {
                    throw new SerializationException("Type not allowed: " + typeName);
                }
                // The type is resolved by the assembly-qualified name exactly as written in the
                // stream.
                return Type.GetType(typeName + ", " + assemblyName);
            }
        }
    }
}
