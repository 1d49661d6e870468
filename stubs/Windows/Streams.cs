// 代替: Windows ランタイムの Windows.Storage.Streams (ImageExporter の OcrPipeline が使う分のみ)
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage.Streams {
    /// <summary> 書き込み用ストリーム </summary>
    public interface IOutputStream {
        /// <summary>
        /// Writes take a byte array and return Task, whereas the Windows Runtime interface takes an
        /// IBuffer and returns an IAsyncOperationWithProgress.
        /// </summary>
        Task<uint> WriteAsync(byte[] buffer);
        Task<bool> FlushAsync();
    }

    /// <summary> 任意位置を読み書きできるストリーム </summary>
    public interface IRandomAccessStream {
        IOutputStream GetOutputStreamAt(ulong position);
    }

    /// <summary> メモリ上のランダムアクセスストリーム </summary>
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream {
        internal readonly MemoryStream Storage = new MemoryStream();

        public IOutputStream GetOutputStreamAt(ulong position) {
            return new OutputStreamAt(this, (long)position);
        }

        /// <summary> 指定位置から書き込む出力ストリーム </summary>
        sealed class OutputStreamAt : IOutputStream {
            readonly InMemoryRandomAccessStream owner;
            long position;

            internal OutputStreamAt(InMemoryRandomAccessStream owner, long position) {
                this.owner = owner;
                this.position = position;
            }

            public Task<uint> WriteAsync(byte[] buffer) {
                lock (owner.Storage) {
                    owner.Storage.Position = position;
                    owner.Storage.Write(buffer, 0, buffer.Length);
                    position += buffer.Length;
                }
                return Task.FromResult((uint)buffer.Length);
            }

            public Task<bool> FlushAsync() {
                return Task.FromResult(true);
            }
        }
    }

    /// <summary> 出力ストリームへデータを書き込む(StoreAsync で確定する) </summary>
    public sealed class DataWriter {
        readonly IOutputStream stream;
        readonly MemoryStream buffer = new MemoryStream();

        public DataWriter(IOutputStream outputStream) {
            stream = outputStream;
        }

        public void WriteBytes(byte[] value) {
            lock (buffer) {
                buffer.Write(value, 0, value.Length);
            }
        }

        /// <summary> バッファの内容を出力ストリームへ書き込み、書いたバイト数を返す </summary>
        public Task<uint> StoreAsync() {
            byte[] bytes;
            lock (buffer) {
                bytes = buffer.ToArray();
                buffer.SetLength(0);
            }
            return stream.WriteAsync(bytes);
        }
    }
}
