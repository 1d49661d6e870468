/*
 * Base for the child's workers. The constructor connects to the parent on the given port and wraps
 * the socket in a UTF-8 line reader and writer, which subclasses use for their command protocol.
 * Subclasses implement Main, row read, row write and remove. WriteOK, WriteError and
 * WriteCriticalError each send one flushed status line. Dispose closes and nulls the client,
 * reader, writer and stream, so it may be called more than once.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using VariableCommonLib;

namespace DataList {

    /// <summary>
    /// 子プロセスの通信処理の基底クラス
    /// </summary>
    public abstract class SubBase : IDisposable {

        /// <summary>
        /// public インターフェース
        /// 受信したコマンドを処理する。
        /// </summary>
        public abstract void Main();

        /// <summary>
        /// 指定行のデータを返却する
        /// nullが返った場合の本クラスの処理は未定義
        /// </summary>
        /// <param name="rowIndex">取得するデータの添え字</param>
        /// <returns></returns>
        protected abstract string[] ReadRowValueSync(int rowIndex);
        /// <summary>
        /// 指定行にデータを書き込む
        /// </summary>
        /// <param name="index">0 based index</param>
        /// <param name="data"></param>
        /// <returns>書き込み前のデータ</returns>
        protected abstract string[] SetDataSync(int index, string[] data);
        /// <summary>
        /// 終了処理
        /// </summary>
        protected abstract void RemoveSync();


        /// <summary>
        /// コンストラクタ:ここで接続元へ接続する
        /// </summary>
        /// <param name="port">接続ポート</param>
        public SubBase(int port) {
            // IPv4 is tried first. Its failure is swallowed and leaves Client null, which triggers
            // the IPv6 attempt.
            try {
                this.Client = new TcpClient(ChildProcessConst.ListenIPv4, port);
            } catch (Exception) {
                // nop
            }
            if (this.Client == null) {
                try {
                    // If IPv6 fails too, the exception leaves the constructor and no worker
                    // exists; DataList.Main's catch then ends the process.
                    this.Client = new TcpClient(ChildProcessConst.ListenIPv6, port);
                } catch (Exception) {
                    throw;
                }
            }
            // Reader and writer share one NetworkStream, both with UTF-8.
            this.NetworkStream = Client.GetStream();
            this.ClientReader = new StreamReader(NetworkStream, Encoding.UTF8);
            this.ClientWriter = new StreamWriter(NetworkStream, Encoding.UTF8);
        }

        /// <summary>
        /// 利用TcpClient
        /// </summary>
        protected TcpClient Client { get; private set; }
        /// <summary>
        /// Client.GetStream()の戻り値
        /// </summary>
        protected NetworkStream NetworkStream { get; private set; }
        /// <summary>
        ///  受信処理用ストリーム
        /// </summary>
        protected StreamReader ClientReader { get; private set; }
        /// <summary>
        ///  送信処理用ストリーム
        /// </summary>
        protected StreamWriter ClientWriter { get; private set; }

        /// <summary>
        /// 終了時の処理
        /// </summary>
        public virtual void Dispose() {
            // Each member is nulled after closing, so a second call does nothing.
            if (Client != null) {
                Client.Close();
                Client = null;
            }
            if (ClientReader != null) {
                ClientReader.Close();
                ClientReader = null;
            }
            if(ClientWriter != null) {
                ClientWriter.Close();
                ClientWriter = null;
            }
            if(NetworkStream != null) {
                NetworkStream.Close();
                NetworkStream = null;
            }
        }

        /// <summary>
        /// 正常終了を呼び出し元に送信する
        /// </summary>
        protected virtual void WriteOK() {
            // Without Flush, the line would stay in the StreamWriter buffer and never reach the
            // socket.
            ClientWriter.WriteLine(ChildProcessConst.MessageOk);
            ClientWriter.Flush();
        }

        /// <summary>
        /// エラーを呼び出し元に送信する
        /// </summary>
        /// <param name="e">エラー発生時のException</param>
        protected virtual void WriteError(Exception e) {
            // The status marker and the exception message go on one line, separated by " : ".
            ClientWriter.WriteLine(ChildProcessConst.MessageError + " : " + e.Message);
            ClientWriter.Flush();
        }

        /// <summary>
        /// 重大なエラーを呼び出し元に送信する
        /// </summary>
        /// <param name="e">エラー発生時のException</param>
        protected virtual void WriteCriticalError(Exception e) {
            // Same form with the critical marker; OdbcSub uses it for write failures of unexpected
            // exception types.
            ClientWriter.WriteLine(ChildProcessConst.MessageCriticalError + " : " + e.Message);
            ClientWriter.Flush();
        }

    }
}
