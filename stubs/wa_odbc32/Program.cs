// 製品の ODBC 中継プロセス wa_odbc32.exe の代役(スタンドイン)。
// 引数の名前付きパイプへ接続し、OdbcCommander の要求(整数は4バイトのビッグエンディアン、文字列はバイト長と
// UTF-16LE)を System.Data.Odbc(Linux では unixODBC)でデータソースに対して処理する。
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace WaOdbc32
{
    /// <summary>
    /// ODBC 中継プロセスの本体
    /// </summary>
    public class Program
    {
        private const int SetConnectInfo = 257, ExecuteSql = 513, GetRowData = 514, UpdateRowData = 515, NextRow = 516, AbsoluteRow = 517;
        private const int SqlError = -1, SqlNoData = 100;
        private const int SqlTimestamp = 11, SqlLongVarBinary = -4;

        /// <summary>
        /// OdbcType の値(添え字)に対応する ODBC の SQL 型番号(ColumnInfo の番号付け)
        /// </summary>
        private static readonly int[] SqlTypes = { 0, -5, -2, -7, 1, 11, 3, 2, 8, -4, 4, -8, -10, -9, 7, -11, 11, 5, -1, -2, -6, -3, 12, 9, 10 };

        private Stream pipe;
        private OdbcConnection connection;
        private string table;
        private string[] names;
        private int[] types;
        private List<object[]> rows = new List<object[]>();
        private int current = -1;

        /// <summary>
        /// 引数:パイプのパス(\\.\pipe\名前。Mono では \.pipe名前 で届く)
        /// </summary>
        public static void Main(string[] args)
        {
            string name = Regex.Replace(args[0], @"^\\{0,2}\.\\?pipe\\?", "");
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                client.Connect(60000);
                new Program { pipe = client }.Serve();
            }
        }

        /// <summary>
        /// パイプが閉じられるまで要求を処理する。応答はコマンドID、戻り値(0 が成功)、成功時のデータ
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                int command;
                try
                {
                    command = ReadInt();
                }
                catch (IOException)
                {
                    connection?.Dispose();
                    return;
                }
                var reply = new MemoryStream();
                int status;
                try
                {
                    status = Handle(command, reply);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    status = SqlError;
                }
                var output = new MemoryStream();
                WriteInt(output, command);
                WriteInt(output, status);
                if (status == 0)
                {
                    reply.WriteTo(output);
                }
                output.WriteTo(pipe);
                pipe.Flush();
            }
        }

        /// <summary>
        /// 1件の要求を読み、処理して応答データを reply へ書く
        /// </summary>
        private int Handle(int command, Stream reply)
        {
            switch (command)
            {
                case SetConnectInfo:
                    string dsn = ReadString(), user = ReadString(), password = ReadString();
                    connection?.Dispose();
                    connection = new OdbcConnection("DSN=" + dsn + ";UID=" + user + ";PWD=" + password);
                    connection.Open();
                    return 0;
                case ExecuteSql:
                    return Execute(ReadString(), reply);
                case NextRow:
                    return MoveTo(current + 1);
                case AbsoluteRow:
                    return MoveTo(ReadInt() - 1);
                case GetRowData:
                    return WriteRow(reply);
                case UpdateRowData:
                    return Update();
                default:
                    return SqlError;
            }
        }

        /// <summary>
        /// SELECT 文を実行して結果を保持し、列数と各列の型番号・列名を返す。カーソルは先頭行の前
        /// </summary>
        private int Execute(string sql, Stream reply)
        {
            using (var command = new OdbcCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                var schema = reader.GetSchemaTable();
                names = new string[reader.FieldCount];
                types = new int[reader.FieldCount];
                WriteInt(reply, names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = reader.GetName(i);
                    types[i] = SqlTypes[(int)schema.Rows[i]["ProviderType"]];
                    WriteInt(reply, types[i]);
                    WriteString(reply, names[i]);
                }
                rows.Clear();
                while (reader.Read())
                {
                    var row = new object[names.Length];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            table = Regex.Match(sql, @"\sFROM\s+(.+?)\s*$", RegexOptions.IgnoreCase).Groups[1].Value;
            current = -1;
            return 0;
        }

        /// <summary>
        /// カーソルを移動する(0 始まり)。行がなければ SQL_NO_DATA
        /// </summary>
        private int MoveTo(int index)
        {
            if (index < 0 || index >= rows.Count)
            {
                return SqlNoData;
            }
            current = index;
            return 0;
        }

        /// <summary>
        /// 現在行を返す。タイムスタンプは非NULLフラグと年月日時分秒・ナノ秒、長いバイナリはサイズのみ、他は文字列
        /// </summary>
        private int WriteRow(Stream reply)
        {
            if (current < 0 || current >= rows.Count)
            {
                return SqlNoData;
            }
            object[] row = rows[current];
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                if (types[i] == SqlTimestamp)
                {
                    WriteInt(reply, value is DateTime ? 1 : 0);
                    if (value is DateTime)
                    {
                        var t = (DateTime)value;
                        foreach (int n in new[] { t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, (int)(t.Ticks % TimeSpan.TicksPerSecond) * 100 })
                        {
                            WriteInt(reply, n);
                        }
                    }
                }
                else if (types[i] == SqlLongVarBinary)
                {
                    WriteInt(reply, value is byte[] ? ((byte[])value).Length : 0);
                }
                else if (value is byte[])
                {
                    WriteString(reply, BitConverter.ToString((byte[])value).Replace("-", ""));
                }
                else if (value is DateTime)
                {
                    WriteString(reply, ((DateTime)value).ToString("yyyy-MM-dd"));
                }
                else
                {
                    WriteString(reply, Convert.ToString(value is DBNull ? "" : value, CultureInfo.InvariantCulture));
                }
            }
            return 0;
        }

        /// <summary>
        /// 列ごとに 0(変更なし)か 1 と値を読み、現在行を読んだときの値で一致させる UPDATE 文で書き込む
        /// </summary>
        private int Update()
        {
            var values = new object[names.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if (ReadInt() == 0)
                {
                    continue;
                }
                if (types[i] == SqlTimestamp)
                {
                    int[] t = new int[7];
                    for (int n = 0; n < t.Length; n++)
                    {
                        t[n] = ReadInt();
                    }
                    values[i] = new DateTime(t[0], t[1], t[2], t[3], t[4], t[5]).AddTicks(t[6] / 100);
                }
                else if (types[i] == SqlLongVarBinary)
                {
                    values[i] = ReadBytes(ReadInt());
                }
                else
                {
                    values[i] = ReadString();
                }
            }
            if (current < 0 || current >= rows.Count)
            {
                return SqlNoData;
            }
            object[] row = rows[current];
            var builder = new OdbcCommandBuilder();
            var sets = new List<string>();
            var wheres = new List<string>();
            using (var command = new OdbcCommand { Connection = connection })
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] != null)
                    {
                        sets.Add(builder.QuoteIdentifier(names[i], connection) + " = ?");
                        command.Parameters.AddWithValue("s" + i, values[i]);
                    }
                }
                for (int i = 0; i < row.Length; i++)
                {
                    string column = builder.QuoteIdentifier(names[i], connection);
                    wheres.Add(column + (row[i] is DBNull ? " IS NULL" : " = ?"));
                    if (!(row[i] is DBNull))
                    {
                        command.Parameters.AddWithValue("w" + i, row[i]);
                    }
                }
                if (sets.Count == 0)
                {
                    return 0;
                }
                command.CommandText = "UPDATE " + table + " SET " + string.Join(", ", sets) + " WHERE " + string.Join(" AND ", wheres);
                if (command.ExecuteNonQuery() == 0)
                {
                    return SqlNoData;
                }
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != null)
                {
                    row[i] = values[i];
                }
            }
            return 0;
        }

        private byte[] ReadBytes(int length)
        {
            var buf = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                if ((n = pipe.Read(buf, read, length - read)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buf;
        }

        private int ReadInt()
        {
            byte[] b = ReadBytes(4);
            return b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
        }

        private string ReadString()
        {
            return Encoding.Unicode.GetString(ReadBytes(ReadInt()));
        }

        private static void WriteInt(Stream stream, int value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        private static void WriteString(Stream stream, string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value);
            WriteInt(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
