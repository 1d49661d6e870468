/*
 * Stores string rows in an append-only temporary file and keeps an in-memory map from row index to
 * where each row's fields lie. Every write appends at lastSeekPoint, so rewriting a row leaves its
 * previous bytes unused, and their total is tracked as fragmentation. Once that total passes 128
 * MiB, Defragment copies every current row into a fresh manager's file and switches to it. Both
 * public methods take a shared lock, so writes, reads and compaction do not interleave.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace DataList.Csv
{
    /// <summary>
    /// Location of one stored row. Seek is the file offset of its first field and Size holds each
    /// field's byte count, with the fields stored back to back. Seek 100 with Size {3,0,5} puts the
    /// fields at 100, 103 and 103.
    /// </summary>
    public class AllocatePos : ICloneable
    {
        /// 読み出し用ファイルのシーク位置
        public long Seek { get; set; }
        /// 各データのサイズ配列
        public int[] Size { get; set; }

        public object Clone()
        {
            // A shallow copy, so the clone shares the Size array with the original.
            return MemberwiseClone();
        }
    }

    public class AllocateMap<Tkey, TValue> : Dictionary<Tkey, TValue> where TValue : ICloneable
    {
        public AllocateMap() : base()
        {
        }
        /// <summary>
        /// Copies every entry, cloning each value, so giving an entry a new Seek in one map leaves
        /// the other map unchanged.
        /// </summary>
        public AllocateMap(AllocateMap<Tkey, TValue> copyMap)
        {
            this.Clear();
            foreach (var k in copyMap.Keys)
            {
                var d = copyMap[k];
                this.Add(k, (TValue)d.Clone());
            }
        }
    }

    public class UpdateManager :IDisposable
    {
        /// <summary>
        /// Fragmentation threshold in bytes: 128 * 1024 * 1024 = 134,217,728.
        /// </summary>
        private static readonly long FlagmentLimit = 128 * 1024 * 1024;

        private static readonly System.Text.Encoding Encoding = System.Text.Encoding.UTF8;

        private string csvWorkDirPath;
        private string tempFile;

        /// <summary>
        /// Offset where the next write starts. Because writes only append, it equals the number of
        /// bytes written so far.
        /// </summary>
        private long lastSeekPoint;
        /// <summary>
        /// Total bytes in the file held by superseded versions of rows.
        /// </summary>
        private long flagment;
        private FileStream fileStream;
        private readonly object lockObj = new object();

        private AllocateMap<int, AllocatePos> allocateMap = new AllocateMap<int, AllocatePos>();

        public UpdateManager(string csvWorkDirPath)
        {
            this.csvWorkDirPath = csvWorkDirPath;
            System.IO.Directory.CreateDirectory(this.csvWorkDirPath);
            // GetRandomFileName gives each instance its own file, so several managers can share
            // one directory.
            tempFile = Path.Combine(csvWorkDirPath, "update_" + Path.GetRandomFileName());
            fileStream = File.Create(tempFile);
        }

        public void Dispose()
        {
            fileStream?.Close();
            fileStream = null;
        }

        public void RegistUpdateItem(int rowIndex, string[] data)
        {
            lock (lockObj)
            {
                // The new copy is written before the map is consulted, so the sizes summed next
                // are those of the previous version. Rewriting a row first stored with fields of 3
                // and 4 bytes adds 7 to flagment.
                var aloc = WriteData(rowIndex, data, (d)=>{ return Encoding.GetBytes(d); } );
                if (allocateMap.ContainsKey(rowIndex))
                {
                    foreach (var d in allocateMap[rowIndex].Size)
                    {
                        flagment += d;
                    }
                }

                AddMap(rowIndex, aloc);
                // Compaction runs only after the map points at the new copy, so it keeps the
                // latest version of the row.
                if (flagment > FlagmentLimit)
                {
                    Defragment();
                }
            }

        }

        public string[] PeekUpdateItem(int rowIndex)
        {
            lock (lockObj)
            {
                if (!allocateMap.ContainsKey(rowIndex))
                {
                    return null;
                }

                // Decodes each field's bytes as UTF-8. An empty string was written as zero bytes
                // and comes back as "".
                return ReadData(rowIndex, (d) => new string[d.Size.Length], (d) => Encoding.GetString(d));
            }
        }

        /// 指定データ行のデータが移住する
        private void Emigrate(int rowIndex, byte[][] bufs)
        {
            // Stores already-encoded bytes unchanged, which skips a decode and re-encode during
            // compaction.
            var aloc = WriteData(rowIndex, bufs, (d) => d);
            AddMap(rowIndex, aloc);
        }

        private void Defragment()
        {
            // Copies the rows in map order into a new file so that only current versions remain.
            // This manager then takes over that file and its map.
            using(var tmpManager = new UpdateManager(csvWorkDirPath))
            {
                //データ再配置
                foreach (var rowIndex in allocateMap.Keys)
                {
                    var d = ReadData(rowIndex, (a) => new byte[a.Size.Length][], (a)=>a);
                    tmpManager.Emigrate(rowIndex, d);
                }

                //ファイル入れ替え
                try
                {
                    // Errors while closing or deleting the old file are swallowed. Compaction
                    // still completes, but the old file may stay on disk.
                    fileStream.Close();
                    File.Delete(tempFile);
                }
                catch (Exception)
                {
                }

                //データリロケーション
                this.allocateMap = new AllocateMap<int, AllocatePos>(tmpManager.allocateMap);
                // Takes over the temporary manager's file name. Its stream is closed so the file
                // can be reopened here for reading and writing.
                this.tempFile = tmpManager.tempFile;
                tmpManager.fileStream.Close();

                fileStream = File.Open(tempFile, FileMode.Open, FileAccess.ReadWrite);
                //シークポイントを最後に書き込んだ位置へ補正する
                lastSeekPoint = tmpManager.lastSeekPoint;
                flagment = 0;
            }
        }

        /// <summary>
        /// Converts each element and appends it at lastSeekPoint, recording its byte length. The
        /// returned position is not yet in the map, so callers must pass it to AddMap.
        /// </summary>
        private AllocatePos WriteData<T>(int rowIndex, T[] data, Func<T, byte[]> toWriteData)
        {
            AllocatePos aloc = new AllocatePos();
            aloc.Seek = this.lastSeekPoint;
            aloc.Size = new int[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                var d = toWriteData(data[i]);
                fileStream.Seek(this.lastSeekPoint, SeekOrigin.Begin);
                fileStream.Write(d, 0, d.Length);
                aloc.Size[i] = d.Length;
                this.lastSeekPoint += d.Length;
            }
            return aloc;
        }

        /// <summary>
        /// createBuf receives the stored position, so the result array gets one slot per stored
        /// field. Fields are read back to back starting at Seek.
        /// </summary>
        private TResult[] ReadData<TResult>(int rowIndex, Func<AllocatePos, TResult[]> createBuf, Func<byte[], TResult> toReadData)
        {
            //書き込み前にバッファを用意する際にデタラメな値が渡される
            //ことを防止するためにここまで待つ
            var aloc = this.allocateMap[rowIndex];
            TResult[] readData = createBuf(aloc);

            var seek = aloc.Seek;
            for (int i = 0; i < aloc.Size.Length; i++)
            {
                fileStream.Seek(seek, SeekOrigin.Begin);
                var buf = new byte[aloc.Size[i]];
                fileStream.Read(buf, 0, buf.Length);

                readData[i] = toReadData(buf);
                seek = seek + aloc.Size[i];
            }

            return readData;
        }

        /// データ行列を更新する
        private void AddMap(int rowIndex, AllocatePos aloc)
        {
            // Replacing an entry drops the old position, but its bytes stay in the file until the
            // next compaction.
            if (allocateMap.ContainsKey(rowIndex))
            {
                allocateMap[rowIndex] = aloc;
            }
            else
            {
                allocateMap.Add(rowIndex, aloc);
            }
        }
    }
}
