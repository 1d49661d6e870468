// 代替: Windows ランタイムの Windows.Graphics.Imaging (ImageExporter の OcrPipeline が使う分のみ)。画像は System.Drawing で読む
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging {
    /// <summary> 画素形式 </summary>
    public enum BitmapPixelFormat {
        Bgra8,
    }

    /// <summary> アルファの扱い </summary>
    public enum BitmapAlphaMode {
        Premultiplied,
    }

    /// <summary> 画像のデコーダ </summary>
    public sealed class BitmapDecoder {
        readonly byte[] data;

        BitmapDecoder(byte[] data) {
            this.data = data;
        }

        /// <summary> ストリームの内容から作成する </summary>
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) {
            var storage = ((InMemoryRandomAccessStream)stream).Storage;
            lock (storage) {
                return Task.FromResult(new BitmapDecoder(storage.ToArray()));
            }
        }

        /// <summary> 画像をデコードする(32ビット BGRA) </summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode) {
            // format and alphaMode are ignored, and the bitmap comes back as System.Drawing
            // decodes it, while the Windows Runtime decoder converts it to the requested pixel
            // format and alpha mode.
            return Task.Run(() => {
                using (var stream = new MemoryStream(data))
                using (var image = Image.FromStream(stream)) {
                    return new SoftwareBitmap(new Bitmap(image));
                }
            });
        }
    }

    /// <summary> デコード済みの画像 </summary>
    public sealed class SoftwareBitmap {
        internal SoftwareBitmap(Bitmap bitmap) {
            Bitmap = bitmap;
        }

        internal Bitmap Bitmap { get; private set; }

        public int PixelWidth {
            get { return Bitmap.Width; }
        }

        public int PixelHeight {
            get { return Bitmap.Height; }
        }
    }
}
