/*
 * Starts a separate helper executable and talks to it over a named pipe, using a binary
 * request–reply format. The constructor creates a uniquely named pipe server, starts the
 * executable with the pipe path as its argument, and blocks until it connects. Each public
 * operation writes a command id and its arguments and flushes. WaitReply then reads an echoed id
 * and a status before any result data, so calls must run one at a time. Integers travel as 4-byte
 * big-endian values and strings as a length-prefixed UTF-16 block. GetRowData needs the column
 * list from ExecuteSelectSQL to decode each field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;

namespace DataList.Odbc
{
    public class OdbcCommander : IDisposable
    {
        /// <summary>
        /// Status value that means success. Any other value makes WaitReply throw.
        /// </summary>
        private static readonly int ReturnStatusSuccess = 0;

        private static readonly Encoding Encoding = Encoding.Unicode;
        private static readonly string PipeName = "WADBConnect_wa2a";
        private static readonly string PipePath = "\\\\.\\pipe\\";

        /// <summary>
        /// Wire integers are big-endian, and this flag decides whether bytes must be swapped on
        /// this host.
        /// </summary>
        private static readonly bool IsLittleEndian = BitConverter.IsLittleEndian;

        private static readonly string ExePath = "wa_odbc32.exe";

        private Process process;
        private NamedPipeServerStream pipe;

        /// <summary>
        /// Local cursor position: set to 0 after ExecuteSelectSQL, increased by Next and set by
        /// Absolute. It only mirrors the commands that were sent and is never read from the helper.
        /// </summary>
        private int rowIndex = 0;

        public OdbcCommander()
        {
            try
            {
                // Adds a millisecond-resolution timestamp and the user name so that separate
                // instances do not pick the same pipe name.
                var pipeName = PipeName + "_" + DateTimeOffset.Now.ToString("yyyyMMddHHmmssfff") + "_" + Environment.UserName;
                var pipePath = PipePath + pipeName;

                //名前付きパイプ生成
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut);
                //C#Exe起動
                var startInfo = new ProcessStartInfo
                {
                    FileName = ExePath,
                    // ユーザー名に空白があっても一つの引数として渡す
                    Arguments = "\"" + pipePath + "\"",
                    UseShellExecute = false
                };
                process = Process.Start(startInfo);
                //Exe側から接続があるのを待つ
                pipe.WaitForConnection();
            }
            catch(Exception)
            {
                // On any failure, Dispose releases the pipe and the process handle, and the
                // original exception is rethrown.
                DataList.ErrorSave("OdbcCommander コンストラクタ :名前付きパイプ生成時～Cプロセス接続時にエラー");
                this.Dispose();
                throw;
            }
        }

        /**
         * プロセス生存判定処理
         */
        public virtual bool IsProcessAlive()
        {
            // Only checks that a Process object is held, not whether the helper is still running.
            return (process != null);
        }

        /**
         * データベースへの接続処理
         */
        public virtual void StartUpDBConnect(string dataSourceName, string user, string password)
        {
            // Request layout: the command id, then data source name, user and password as
            // length-prefixed strings, in that order.
            WriteInt(CommandEnum.SetConnectInfo.GetId());
            WriteString(dataSourceName);
            WriteString(user);
            WriteString(password);
            pipe.Flush();

            // Throws if the reply's id does not match or its status is not success.
            WaitReply(CommandEnum.SetConnectInfo.GetId());
        }

        /**
         * DBの指定テーブルを探査し、ヘッダ情報を返す
         */
        public virtual List<ColumnInfo> ExecuteSelectSQL(string selectSql)
        {
            WriteInt(CommandEnum.ExecuteSql.GetId());
            WriteString(selectSql);
            pipe.Flush();
            WaitReply(CommandEnum.ExecuteSql.GetId());
            // The cursor is reset only after a successful reply, because a failed WaitReply throws
            // first.
            rowIndex = 0;

            //レスポンスが返ってくるまでは待つ
            var colNum = ReadInt();

            var columnlist = new List<ColumnInfo>();
            // Each column arrives as a type integer followed by a name string. GetRowData later
            // uses the type to choose how to decode the field.
            for (int i = 0; i < colNum; i++)
            {
                var type = ReadInt();
                var name = ReadString();
                var column = new ColumnInfo(type, name);
                columnlist.Add(column);
            }

            return columnlist;
        }

        /**
         * ODBCから指定したカラム分データを取得する。
         */
        public virtual List<object> GetRowData(List<ColumnInfo> colInfo)
        {
            WriteInt(CommandEnum.GetRowData.GetId());
            pipe.Flush();

            WaitReply(CommandEnum.GetRowData.GetId());

            var list = new List<object>();
            // Fields are decoded in the order of colInfo, so it must match the executed query's
            // columns. A mismatch misreads the bytes and leaves the stream out of step for later
            // replies.
            foreach (var col in colInfo)
            {
                object data;
                if (col.IsTimestampType())
                {
                    // Timestamp fields start with a flag: 0 means null and nothing else follows,
                    // and any other value means seven integers follow.
                    var isNull = ReadInt();
                    if (isNull != 0)
                    {
                        data = ReadTimestampLong();
                    }
                    else
                    {
                        data = null;
                    }
                }
                else if (col.IsBinaryDataType())
                {
                    // Produces a zero-filled array of the announced length. No content bytes are
                    // read for binary fields.
                    data = ReadBinaryData();
                }
                else
                {
                    data = ReadString();
                }

                list.Add(data);
            }

            return list;
        }

        /**
         * 次の行へ
         */
        public virtual void Next()
        {
            WriteInt(CommandEnum.NextRow.GetId());
            pipe.Flush();

            WaitReply(CommandEnum.NextRow.GetId());
            // The cursor moves only after the helper confirms the command.
            rowIndex++;
        }

        /**
         * 指定した行へ
         */
        public virtual void Absolute(int rowIndex)
        {
            // Row numbers start at 1, and 0 or negative values are rejected before anything is
            // written to the pipe.
            if (rowIndex < 1)
            {
                throw new ArgumentException(string.Format("rowIndex is invalid : {0}", rowIndex));
            }

            WriteInt(CommandEnum.AbsoluteRow.GetId());
            WriteInt(rowIndex);
            pipe.Flush();

            WaitReply(CommandEnum.AbsoluteRow.GetId());
            this.rowIndex = rowIndex;
        }

        /** 
         * DBの指定行データを更新する処理
         */
        public virtual void UpdateData(List<object> datalist)
        {
            // Every value is sent with a flag, 0 for null and 1 otherwise. A long is sent as seven
            // timestamp integers, a byte array as a length plus its bytes, and anything else is
            // cast to string.
            WriteInt(CommandEnum.UpdateRowData.GetId());
            foreach (var item in datalist)
            {
                if (item == null)
                {
                    WriteInt(0);
                }
                else
                {
                    WriteInt(1);
                    if (item is long)
                    {
                        long data = (long)item;
                        WriteLongTimestamp(data);
                    }
                    else
                    {
                        if (item is byte[])
                        {
                            WriteBinaryData((byte[])item);
                        }
                        else
                        {
                            var data = (string)item;
                            WriteString(data);
                        }
                    }
                }
            }
            pipe.Flush();

            WaitReply(CommandEnum.UpdateRowData.GetId());
        }

        public virtual int GetRowIndex()
        {
            return rowIndex;
        }

        public void Dispose()
        {
            pipe?.Close();
            pipe = null;
            // Disposing the Process object releases its handle and does not end the helper
            // process.
            process?.Dispose();
            process = null;
        }

        private void WriteString(string target)
        {
            // The length prefix is the UTF-16 byte count, so "ab" is sent as 4 followed by 4
            // bytes.
            var bytes = Encoding.GetBytes(target);

            WriteInt(bytes.Length);
            pipe.Write(bytes, 0, bytes.Length);
        }

        private string ReadString()
        {
            int len = ReadInt();
            // Blocks until all len bytes have arrived.
            byte[] buf = ReadBytes(len);
            return Encoding.GetString(buf);
        }

        /// <summary>
        /// バイナリであることを表現するために、サイズのみのBinaryデータを作る
        /// <remarks>中身は0埋めの配列が返る</remarks>
        /// </summary>
        private byte[] ReadBinaryData()
        {
            int len = ReadInt();
            var buf = new byte[len];
            return buf;
        }

        /// <summary>
        /// バイナリデータをサイズ付きで送る
        /// </summary>
        private void WriteBinaryData(byte[] target)
        {
            WriteInt(target.Length);
            pipe.Write(target, 0, target.Length);
        }

        private int ReadInt()
        {
            byte[] buf = ReadBytes(4);

            // On little-endian hosts the big-endian wire value is swapped: the bytes 00 00 00 05
            // first read as 0x05000000, and NetworkToHostOrder turns that into 5.
            int output = BitConverter.ToInt32(buf, 0);
            if (!IsLittleEndian)
            {
                return output;
            }
            return IPAddress.NetworkToHostOrder(output);
        }

        /// <summary>
        /// 指定バイト数を読み切る(パイプは1回の読み込みで一部しか返さないことがある)
        /// </summary>
        private byte[] ReadBytes(int len)
        {
            byte[] buf = new byte[len];
            // A Read that returns 0 means the other end closed the pipe before len bytes arrived,
            // which raises EndOfStreamException.
            for (int read = 0, n; read < len; read += n)
            {
                if ((n = pipe.Read(buf, read, len - read)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buf;
        }

        private void WriteInt(int target)
        {
            // Sends the value big-endian: 5 goes out as the bytes 00 00 00 05.
            byte[] buf = BitConverter.GetBytes((IsLittleEndian? IPAddress.HostToNetworkOrder(target) : target));
            pipe.Write(buf, 0, buf.Length);
        }

        private long ReadTimestampLong()
        {
            // Fields arrive in the order year, month, day, hour, minute, second and fraction. A
            // negative year is rejected before the rest is read, which leaves the remaining six
            // integers unread.
            int year = ReadInt();
            if (year < 0)
            {
                DataList.ErrorSave("OdbcCommander ReadTimestampLong() :紀元前の日付をDBから読み出しエラー, year:{0}", new string[] { year.ToString()});
                throw new ArgumentOutOfRangeException(string.Format("Invalid Year :{0}. Can't handle the date of BC", year));
            }
            int month = ReadInt();
            int day = ReadInt();
            int hour = ReadInt();
            int minute = ReadInt();
            int second = ReadInt();
            // The last value is in nanoseconds, and dividing by 1,000,000 keeps whole
            // milliseconds, so 123456789 becomes 123. Out-of-range parts make the DateTime
            // constructor throw.
            int milli = ReadInt() / 1000000;

            var localTime = new DateTime(year, month, day, hour, minute, second, milli);
            // The values are taken as local time on this machine, given the local UTC offset for
            // that moment, and returned as milliseconds since the Unix epoch.
            var timestamp = new DateTimeOffset(localTime, TimeZoneInfo.Local.GetUtcOffset(localTime));

            return timestamp.ToUnixTimeMilliseconds();
        }

        private void WriteLongTimestamp(long timeInMillis)
        {
            // Reverses ReadTimestampLong: epoch milliseconds become local time, and milliseconds
            // are scaled to nanoseconds, so 123 ms is sent as 123000000.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(timeInMillis).LocalDateTime;
            int year = dt.Year;
            int month = dt.Month;
            int day = dt.Day;
            int hour = dt.Hour;
            int minute = dt.Minute;
            int second = dt.Second;
            int milli = dt.Millisecond * 1000000;

            WriteInt(year);
            WriteInt(month);
            WriteInt(day);
            WriteInt(hour);
            WriteInt(minute);
            WriteInt(second);
            WriteInt(milli);
        }

        private bool IsError(int retcode)
        {
            if (retcode != ReturnStatusSuccess)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the echoed command id and the status that start each reply. A different id raises
        /// IOException and a status other than success raises InvalidOperationException, so a
        /// normal return always yields 0.
        /// </summary>
        private int WaitReply(int commandId)
        {
            var res_commandId = ReadInt();
            if(commandId != res_commandId)
            {
                DataList.ErrorSave("Excepted CommandId :{0}, Actual CommandId{1}", new string[] { commandId.ToString("x8"), res_commandId.ToString("x8")});
                throw new IOException("Illegal reply was received : 0x" + res_commandId.ToString("x8"));
            }

            var retcode = ReadInt();
            if (IsError(retcode))
            {
                DataList.ErrorSave("Error ResposeCode :{0}", new string[] { retcode.ToString("x8")});
                throw new InvalidOperationException("Error Code was received : 0x" + retcode.ToString("x8"));
            }
            return retcode;
        }
    }

    public class TimeZoneFormat
    {
        public TimeZoneInfo TimeZoneInfo { get; set; }
        public string TimeFormat { get; set; }
    }

    /// <summary>
    /// These numeric values are written on the pipe as command ids and compared in replies, so
    /// changing one changes the wire format.
    /// </summary>
    public enum CommandEnum : int
    {
        SetConnectInfo   = 0x00,
        ExecuteSql       = 0x01,
        GetRowData       = 0x02,
        UpdateRowData    = 0x03,
        NextRow          = 0x04,
        AbsoluteRow      = 0x05,
        OdbcClose        = 0x06
    }
}
