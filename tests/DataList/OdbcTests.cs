/*
 * Each test writes an odbc.ini that defines the dltest data source on a SQLite file in its own
 * temporary folder, points ODBCINI at it, and fills an items table with three rows. Start launches
 * the child in database mode. It first serializes a DbTimeZoneInfo onto the socket, then sends the
 * data source, an empty user and password, and the table name. Opened then consumes the header,
 * row count and OK. Sql goes through the test process's own ODBC connection, so tests can prepare
 * rows and check what the child wrote without relying on the child.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using VariableCommonLib;
using Xunit;

namespace DorbeTo.Tests.DataList
{
    /// <summary>
    /// DorbeToDataList.exe ODBC:wa_odbc32.exe を通して SQLite のデータソース(試験専用の odbc.ini)の表を読み書きする。
    /// </summary>
    public class OdbcTests : IDisposable
    {
        /// <summary>
        /// Format matches the text the child returns for times, e.g. "2024/02/02 04:05:06".
        /// </summary>
        private const string Dsn = "dltest", Format = "yyyy/MM/dd HH:mm:ss";
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public OdbcTests()
        {
            string ini = Path.Combine(dir, "odbc.ini");
            File.WriteAllText(ini, "[" + Dsn + "]\nDriver=SQLite3\nDatabase=" + Path.Combine(dir, "test.db") + "\n");
            // 子プロセス(DataList、wa_odbc32)も引き継ぐ
            Environment.SetEnvironmentVariable("ODBCINI", ini);
            Sql("CREATE TABLE items (id INTEGER, name VARCHAR(50), at TIMESTAMP, price REAL)");
            for (int i = 1; i <= 3; i++)
            {
                // Row i holds id i, "name" + i, Db(i) and i + 0.5, so the second row is 2, name2,
                // 2.5.
                Sql("INSERT INTO items VALUES (?, ?, ?, ?)", i, "name" + i, Db(i), i + 0.5);
            }
        }

        /// <summary>
        /// DataList が UTC で "2024/0i/0i 04:05:06" と表す DB の値(ローカル時刻)
        /// </summary>
        private static DateTime Db(int i) => new DateTime(2024, i, i, 4, 5, 6) + TimeZoneInfo.Local.BaseUtcOffset;

        /// <summary>
        /// Parameters bind by position to the ? markers, so the repeated name "p" does not matter.
        /// Returns the first row's values, or null when the statement yields no row, as CREATE and
        /// INSERT do.
        /// </summary>
        private static object[] Sql(string sql, params object[] values)
        {
            using (var connection = new OdbcConnection("DSN=" + Dsn))
            using (var command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                foreach (var value in values)
                {
                    command.Parameters.AddWithValue("p", value);
                }
                using (var reader = command.ExecuteReader())
                {
                    var row = new object[reader.FieldCount];
                    return reader.Read() && reader.GetValues(row) > 0 ? row : null;
                }
            }
        }

        private static void SendTimeZone(DataListApp app, string format, TimeZoneInfo zone = null)
        {
            // With no zone given, UTC is sent, so the child shows the Db values at their UTC clock
            // time.
            new BinaryFormatter().Serialize(app.Stream, new DbTimeZoneInfo(zone ?? TimeZoneInfo.Utc, format));
        }

        /// <summary>
        /// 起動し、タイムゾーン情報、データソース名、ユーザー、パスワード、表名を送る
        /// </summary>
        private static DataListApp Start(string dsn = Dsn, string table = "items", TimeZoneInfo zone = null, string user = null)
        {
            var app = new DataListApp(ChildProcessConst.StartDbConnect, user);
            // The serialized time zone info must come before the four lines.
            SendTimeZone(app, Format, zone);
            app.Send(dsn, "", "", table);
            return app;
        }

        private static void Opened(DataListApp app)
        {
            Assert.Equal(new[] { "id", "name", "at", "price" }, app.Array());
            Assert.Equal("3", app.Line());
            Assert.Equal("OK", app.Line());
        }

        [Fact]
        public void ServesTableRows()
        {
            using (var app = Start())
            {
                Opened(app);
                Assert.Equal(new[] { "2", "name2", "2024/02/02 04:05:06", "2.5" }, app.Read(1));
                string[] row = { "2", "changed", "2024/05/06 07:08:09", "2.5" };
                Assert.Equal(row, app.SetData(1, row));
                Assert.Equal("OK", app.Line());
                // The child takes the sent time as UTC and the database holds its local
                // equivalent, which the test process computes with LocalDateTime.
                Assert.Equal(new object[] { "changed", new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero).LocalDateTime },
                    Sql("SELECT name, at FROM items WHERE id = 2"));
                app.Remove();
            }
        }

        /// <summary>
        /// 夏時間のあるゾーン(UTC-5、米国の夏時間)で書いた夏の値は同じ値で読め、
        /// DB には子のローカル(America/New_York)の同じ時刻が入る
        /// </summary>
        [Fact]
        public void SummerTimeValueReadsBackAsSet()
        {
            var twoAm = new DateTime(1, 1, 1, 2, 0, 0);
            // Daylight time adds one hour from 2:00 on the second Sunday of March to 2:00 on the
            // first Sunday of November.
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(twoAm, 3, 2, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(twoAm, 11, 1, DayOfWeek.Sunday));
            var zone = TimeZoneInfo.CreateCustomTimeZone("US-5", TimeSpan.FromHours(-5), "US-5", "EST", "EDT", new[] { rule });
            // Set before Start so the child inherits it, and cleared right after so later children
            // do not.
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            using (var app = Start(zone: zone))
            {
                Environment.SetEnvironmentVariable("TZ", null);
                Opened(app);
                // July 4 falls in daylight time, so 12:00 at UTC-4 is 16:00 UTC, which is 12:00
                // again in the child's local zone. A conversion at the base UTC-5 would give 17:00
                // UTC and store 13:00.
                string[] row = { "1", "name1", "2023/07/04 12:00:00", "1.5" };
                Assert.Equal(row, app.SetData(0, row));
                Assert.Equal("OK", app.Line());
                Assert.Equal(row, app.Read(0));
                // Read straight from the database with no conversion.
                Assert.Equal(new DateTime(2023, 7, 4, 12, 0, 0), Sql("SELECT at FROM items WHERE id = 1")[0]);
            }
        }

        /// <summary>
        /// パイプの1回の読み込みに収まらない長い値も、後の列とともにそのまま読める
        /// </summary>
        [Fact]
        public void LongValueReadsBackAsSet()
        {
            using (var app = Start())
            {
                Opened(app);
                string[] row = { "3", new string('x', 300000), "2024/03/03 04:05:06", "3.5" };
                Assert.Equal(row, app.SetData(2, row));
                Assert.Equal("OK", app.Line());
                Assert.Equal(row, app.Read(2));
            }
        }

        /// <summary>
        /// 空白を含むユーザー名でも wa_odbc32 は同じパイプに接続する
        /// </summary>
        [Fact]
        public void ServesRowsForUserNameWithSpace()
        {
            using (var app = Start(user: "data list"))
            {
                Opened(app);
            }
        }

        [Fact]
        public void RefusesBadValuesAndNamesAndChangesFormat()
        {
            using (var app = Start())
            {
                Opened(app);
                // 整数列に整数でない値:ERR で、続くコマンドは処理される
                Assert.Empty(app.SetData(0, "x", "name1", "2024/01/01 04:05:06", "1.5"));
                Assert.StartsWith("ERR", app.Line());
                // The name is unchanged, so nothing of the refused row was written.
                Assert.Equal("name1", app.Read(0)[1]);
                // 時刻のフォーマットを変更
                // 子はコマンド行を読んでから続く直列化データをソケットから直に読むので、間を置いて送る
                app.Send(StreamCommandUtil.SyncUpdateTimeZoneOrTimeFormatCommand);
                Thread.Sleep(1000);
                SendTimeZone(app, "yyyy-MM-dd HH:mm");
                Assert.Equal("OK", app.Line());
                // Row index 2 (id 3) holds 04:05:06 on 2024/03/03 in UTC; the new format shows it
                // without seconds. The zone is UTC again because SendTimeZone was given none.
                Assert.Equal("2024-03-03 04:05", app.Read(2)[2]);
                // 時刻情報でないものは ERR だけで、フォーマットはそのまま
                app.Send(StreamCommandUtil.SyncUpdateTimeZoneOrTimeFormatCommand);
                Thread.Sleep(1000);
                // A plain string is sent in place of a DbTimeZoneInfo.
                new BinaryFormatter().Serialize(app.Stream, "UTC");
                Assert.StartsWith("ERR", app.Line());
                Assert.Equal("2024-03-03 04:05", app.Read(2)[2]);
            }
            // 表名に ; 、存在しないデータソース:コマンドループの前に ERR
            foreach (var args in new[] { new[] { Dsn, "items; DROP TABLE items" }, new[] { "nosuch", "items" } })
            {
                using (var app = Start(args[0], args[1]))
                {
                    // No header or OK arrives: the first reply is ERR and the child ends.
                    Assert.StartsWith("ERR", app.Line());
                    Assert.True(app.Exited());
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }
    }
}
