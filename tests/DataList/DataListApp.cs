/*
 * Acts as the listening side for one child session. It starts a loopback listener, launches the
 * child with the mode and the listener's port, and waits for the child to print OK on standard
 * output. It then accepts the child's connection and exchanges UTF-8 lines and string arrays with
 * it over the socket. Every read and wait is bounded by Timeout milliseconds, and Dispose closes
 * the socket, stops the listener and kills the child if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VariableCommonLib;
using Xunit;

namespace DorbeTo.Tests.DataList
{
    /// <summary>
    /// デスクトップアプリの代わりに待ち受け、DorbeToDataList.exe を起動して接続を受ける。
    /// </summary>
    internal sealed class DataListApp : IDisposable
    {
        private const int Timeout = 60000;
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
        /// Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Process process;
        private readonly TcpClient client;
        /// <summary>
        /// Exposed so callers can serialize objects straight onto the socket. Send always flushes
        /// the writer, so those bytes arrive after the lines sent before them.
        /// </summary>
        internal readonly NetworkStream Stream;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>
        /// user: 子プロセスの利用者名(USER)。null なら試験のプロセスと同じ
        /// </summary>
        internal DataListApp(string mode, string user = null)
        {
            listener.Start();
            process = Programs.Start(ChildProcessConst.ExeName, mode + " " + ((IPEndPoint)listener.LocalEndpoint).Port, user: user);
            // The listener is already started, so the child can connect before
            // AcceptTcpClientAsync is called and the connection waits in the backlog.
            Assert.Equal(ChildProcessConst.MessageOk, StreamCommandUtil.ReadWithTimer(process.StandardOutput, Timeout));
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Timeout));
            client = accept.Result;
            Stream = client.GetStream();
            reader = new StreamReader(Stream, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte order mark in front of the first line.
            writer = new StreamWriter(Stream, new UTF8Encoding(false));
        }

        /// <summary>
        /// 行を送る
        /// </summary>
        internal void Send(params string[] lines)
        {
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }
            // Without the flush the lines would stay buffered and the child would keep waiting for
            // them.
            writer.Flush();
        }

        /// <summary>
        /// 指定行へ書き込み(setDataSync)、返った行を返す。続く OK/ERR は呼び出し側で読む
        /// </summary>
        internal string[] SetData(int row, params string[] values)
        {
            Send(StreamCommandUtil.SyncSetDataCommand, row.ToString());
            // Null entries are passed on as they are; the CSV tests use them to keep a column
            // unchanged.
            StreamCommandUtil.WriteStringArray(writer, values);
            writer.Flush();
            // The array read back is the row as stored; the OK or ERR that follows is left for the
            // caller to read.
            return Array();
        }

        internal string Line() => StreamCommandUtil.ReadWithTimer(reader, Timeout);

        internal string[] Array() => StreamCommandUtil.ReadStringArray(reader, Timeout);

        /// <summary>
        /// 指定行を読み出す(readRowValueSync)。OK まで確かめる
        /// </summary>
        internal string[] Read(int row)
        {
            Send(StreamCommandUtil.SyncReadRowValueCommand, row.ToString());
            string[] values = Array();
            Assert.Equal(ChildProcessConst.MessageOk, Line());
            return values;
        }

        /// <summary>
        /// removeSync を送り、OK とプロセスの終了を確かめる
        /// </summary>
        internal void Remove()
        {
            Send(StreamCommandUtil.SyncRemoveCommand);
            Assert.Equal(ChildProcessConst.MessageOk, Line());
            Assert.True(process.WaitForExit(Timeout));
        }

        /// <summary>
        /// Returns false if the child is still running when the timeout ends.
        /// </summary>
        internal bool Exited() => process.WaitForExit(Timeout);

        public void Dispose()
        {
            client?.Close();
            listener.Stop();
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.Dispose();
        }
    }
}
