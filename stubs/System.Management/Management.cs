/*
 * System.Management(WMI)の代替(stand-in)。
 * Mono では WMI の照会が実装されていないため、ChromeNativeMessagingHost と FirefoxNativeMessagingHost が呼ぶメンバーだけを持ち、
 * "SELECT <キー> FROM Win32_Process WHERE ProcessId=<n>" を Linux の /proc から答える。
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// WQL の照会(Win32_Process のプロセスID指定のみ)
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex WQL = new Regex(
            @"^\s*SELECT\s+(.+?)\s+FROM\s+Win32_Process\s+WHERE\s+ProcessId\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);

        private readonly string query;

        /// <summary>
        /// The scope is ignored here, while System.Management uses it to choose the WMI namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// 照会を実行する。プロセスが無ければ空のコレクション
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = WQL.Match(query);
            if (!match.Success)
            {
                // Any query not of the form SELECT … FROM Win32_Process WHERE ProcessId=n throws
                // here, unlike System.Management, which runs any WQL query.
                throw new NotSupportedException(query);
            }
            var keys = match.Groups[1].Value.Split(',').Select(key => key.Trim());
            var process = ManagementBaseObject.FromProc(int.Parse(match.Groups[2].Value), keys);
            return new ManagementObjectCollection(process == null ? new ManagementBaseObject[0] : new[] { process });
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 照会結果のコレクション
    /// </summary>
    public class ManagementObjectCollection : IDisposable
    {
        private readonly ManagementBaseObject[] items;

        internal ManagementObjectCollection(ManagementBaseObject[] items)
        {
            this.items = items;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(items);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// 照会結果の列挙子
        /// </summary>
        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly ManagementBaseObject[] items;
            private int index = -1;

            internal ManagementObjectEnumerator(ManagementBaseObject[] items)
            {
                this.items = items;
            }

            public ManagementBaseObject Current
            {
                get { return items[index]; }
            }

            public bool MoveNext()
            {
                return ++index < items.Length;
            }

            public void Dispose()
            {
            }
        }
    }

    /// <summary>
    /// Win32_Process の1件(照会されたプロパティのみ)
    /// </summary>
    public class ManagementBaseObject
    {
        /// <summary>
        /// /proc の時刻の単位(USER_HZ、Linux では常に100)
        /// </summary>
        private const long TICKS_PER_SECOND = 100;

        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            // A property that is not held gives null here, unlike System.Management, where reading
            // an unknown property throws ManagementException.
            return properties.TryGetValue(propertyName, out value) ? value : null;
        }

        /// <summary>
        /// /proc/&lt;pid&gt; から Name, ProcessId, ParentProcessId, CreationDate を読む。プロセスが無ければ null
        /// </summary>
        internal static ManagementBaseObject FromProc(int pid, IEnumerable<string> keys)
        {
            string name, stat, bootTime;
            try
            {
                // Linux keeps at most 15 characters in comm, so long process names come out cut
                // short, unlike the full name that WMI returns.
                name = File.ReadAllText("/proc/" + pid + "/comm").TrimEnd('\n');
                stat = File.ReadAllText("/proc/" + pid + "/stat");
                bootTime = File.ReadAllLines("/proc/stat").First(line => line.StartsWith("btime ")).Substring(6);
            }
            catch (IOException)
            {
                return null;
            }

            // プロセス名の括弧の後: 状態, 親プロセスID, ... 20番目が起動時刻(起動後の経過)
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            DateTimeOffset started = DateTimeOffset.FromUnixTimeSeconds(long.Parse(bootTime))
                .AddTicks(long.Parse(fields[19]) * (TimeSpan.TicksPerSecond / TICKS_PER_SECOND)).ToLocalTime();
            int offset = (int)started.Offset.TotalMinutes;

            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "Name", name },
                { "ProcessId", (uint)pid },
                { "ParentProcessId", uint.Parse(fields[1]) },
                // WMI の日時形式: yyyyMMddHHmmss.ffffff と UTC からの差(分)
                { "CreationDate", started.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
                    + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000") },
            };
            var process = new ManagementBaseObject();
            foreach (string key in keys)
            {
                if (values.ContainsKey(key))
                {
                    process.properties[key] = values[key];
                }
            }
            return process;
        }
    }
}
