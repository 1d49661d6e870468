/*
 * Writes a CSV file into a per-test temporary folder, starts the child through DataListApp in CSV
 * mode and sends it the five start lines, then checks the replies and the answers to row reads and
 * writes over the socket. Each session opens with the limit result, the header array, the data row
 * count and OK, in that order, before any command is sent.
 */
using System;
using System.IO;
using System.Text;
using VariableCommonLib;
using Xunit;

namespace DorbeTo.Tests.DataList
{
    /// <summary>
    /// DorbeToDataList.exe CSV:デスクトップアプリと同じく起動し、CSV の行を読み書きする。
    /// </summary>
    public class CsvTests : IDisposable
    {
        /// <summary>
        /// There are two data rows even though the text has four line breaks. The first row's name
        /// holds a comma, and its quoted note holds doubled quotes and a CRLF.
        /// </summary>
        private const string Text = "id,name,note\r\n1,\"Smith, J\",\"say \"\"hi\"\"\r\nbye\"\r\n2,b,c\r\n";
        private static readonly string[] Row0 = { "1", "Smith, J", "say \"hi\"\r\nbye" };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder,
        /// which Dispose removes with everything in it.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// CSV ファイルを書き、起動して5行(上限フラグ、パス、文字コード名、作業フォルダ、エスケープ)を送る
        /// </summary>
        private DataListApp Start(string text, string encoding, bool limit = false, bool escape = true)
        {
            string path = Path.Combine(dir, "data.csv");
            File.WriteAllText(path, text, Encoding.GetEncoding(encoding));
            var app = new DataListApp(ChildProcessConst.StartCsvConnect);
            // The five values must go in this order, and the bools travel as "True" or "False".
            app.Send(limit.ToString(), path, encoding, Path.Combine(dir, "work"), escape.ToString());
            return app;
        }

        [Fact]
        public void ServesRows()
        {
            using (var app = Start(Text, "UTF-8"))
            {
                Assert.Equal("False", app.Line());
                Assert.Equal(new[] { "id", "name", "note" }, app.Array());
                // "2" counts data rows, not physical lines.
                Assert.Equal("2", app.Line());
                Assert.Equal("OK", app.Line());
                Assert.Equal(Row0, app.Read(0));
                // A null leaves that column as it is, so row 1 goes from 2,b,c to 9,b,new.
                Assert.Equal(new[] { "9", "b", "new" }, app.SetData(1, "9", null, "new"));
                Assert.Equal("OK", app.Line());
                Assert.Equal(new[] { "9", "b", "new" }, app.Read(1));
                // 改行とともに \n の文字(Windows のパス)を含む値もそのまま
                string[] path = { "1", "Smith, J", "C:\\new\r\nnote" };
                // "C:\\new" is a backslash followed by n, and it must come back as those two
                // characters, not as a line break.
                Assert.Equal(path, app.SetData(0, null, null, path[2]));
                Assert.Equal("OK", app.Line());
                Assert.Equal(path, app.Read(0));
                app.Remove();
            }
        }

        [Fact]
        public void ReadsOtherFormsAndRefusesUnknownCommand()
        {
            // エスケープなし(独自の解析)でも同じ行
            using (var app = Start(Text, "UTF-8", escape: false))
            {
                // Array elements are evaluated left to right, so the four replies are read in
                // protocol order.
                Assert.Equal(new[] { "False", "3", "2", "OK" }, new[] { app.Line(), app.Array().Length.ToString(), app.Line(), app.Line() });
                Assert.Equal(Row0, app.Read(0));
                Assert.Equal(new[] { "2", "b", "c" }, app.Read(1));
            }
            // Shift_JIS のファイルを文字コード名で読む
            using (var app = Start("番号,名前\r\n1,日本語\r\n", "Shift_JIS"))
            {
                Assert.Equal("False", app.Line());
                Assert.Equal(new[] { "番号", "名前" }, app.Array());
                Assert.Equal(new[] { "1", "OK" }, new[] { app.Line(), app.Line() });
                Assert.Equal(new[] { "1", "日本語" }, app.Read(0));
            }
            // 上限フラグありで 1024 文字を超える値
            using (var app = Start("a,b\r\n1," + new string('x', 1025) + "\r\n", "UTF-8", limit: true))
            {
                Assert.Equal("True", app.Line());
            }
            // 不明なコマンドは ERR で終了
            using (var app = Start(Text, "UTF-8"))
            {
                Assert.Equal(new[] { "False", "3", "2", "OK" }, new[] { app.Line(), app.Array().Length.ToString(), app.Line(), app.Line() });
                app.Send("unknown");
                Assert.StartsWith("ERR", app.Line());
                // Exited waits for the child to end after it reports ERR.
                Assert.True(app.Exited());
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }
    }
}
