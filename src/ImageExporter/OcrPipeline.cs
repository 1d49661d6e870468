/*
 * Runs text recognition on one image and prints or saves the found text boxes as JSON.
 * ProcessAsync gets image bytes from the file named by ImageExporter.SourceName or, when that is
 * null, from ImageExporter.ImageStream. It wraps them as a WinRT random-access stream and decodes
 * them into the shared bitmap field, which RecognizeAsync then reads, so decoding has to finish
 * first. CreateWordResult rotates each word or line box back against the reported text skew, and
 * the results are collected into a WordResult list. Failures print a message to standard error and
 * set ImageExporter.ExitCode: 1 for loading, 2 for the OCR engine and 3 for writing the output
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.Foundation;
using Resources;

namespace Exporting {
    class OcrPipeline {
        SoftwareBitmap bitmap;

        public async Task ProcessAsync() {
            // FileStreamの取得
            if (ImageExporter.SourceName != null) {
                try {
                    // Any exception while reading or decoding the file ends the run with exit code
                    // 1, and nothing is recognized.
                    bitmap = await LoadBitmapAsync(ImageExporter.SourceName);
                } catch (Exception) {
                    Console.Error.WriteLine(StringTable.GetString10());
                    ImageExporter.ExitCode = 1;
                    return;
                }
            } else {
                // ToArray copies the stream's whole buffer, whatever its current Position.
                IRandomAccessStream byteStream = await ToRandomAccessStreamAsync(ImageExporter.ImageStream);
                // OCR画像を取得
                await DecodeBitmapAsync(byteStream);
            }
            // OCRを実行
            var ocr = await RecognizeAsync();
            // OCR結果を出力
            if (ocr != null) {
                // TextAngle is the text skew in degrees and is null when none was found; null is
                // treated as 0, which makes CreateWordResult skip rotation.
                double rad = 0.0;
                if (ocr.TextAngle != null) {
                    rad = (double)ocr.TextAngle;
                }
                // Degrees become radians with the sign flipped, so boxes are turned back against
                // the skew; for example 10 degrees gives about -0.1745.
                rad = Math.PI * -rad / 180.0;
                // The rotation pivot is the image centre, computed with integer division: a width
                // of 1001 pixels gives 500.
                var center = new Point2D(bitmap.PixelWidth / 2, bitmap.PixelHeight / 2);
                var total = new List<WordResult>();
                foreach (var line in ocr.Lines) {
                    // Rect is a struct, so Union grows this local in place; starting from
                    // Rect.Empty, the first word sets the box and later words widen it.
                    var lineRect = Rect.Empty;
                    foreach (var word in line.Words) {
                        lineRect.Union(word.BoundingRect);
                    }

                    // PerLine gives one result per line, with the line text and the union box;
                    // otherwise there is one result per word.
                    if (ImageExporter.PerLine) {
                        total.Add(CreateWordResult(lineRect, center, line.Text, rad));
                    } else {
                        foreach (var word in line.Words) {
                            total.Add(CreateWordResult(word.BoundingRect, center, word.Text, rad));
                        }
                    }
                }

                if (ImageExporter.HasOutputPath) {
                    try {
                        // FileMode.Create creates or truncates the file, and a failure either
                        // opening it or serializing into it gives exit code 3.
                        using (var cstream = new FileStream(ImageExporter.OutputPath, FileMode.Create, FileAccess.Write)) {
                            JsonSerializers.CreateListSerializer<WordResult>().WriteObject(cstream, total);
                        }
                    } catch (Exception) {
                        Console.Error.WriteLine(StringTable.GetString11());
                        ImageExporter.ExitCode = 3;
                        return;
                    }
                } else {
                    // Without an output path, the JSON is serialized into memory as UTF-8, decoded
                    // into a string and printed with the console switched to UTF-8 so that
                    // non-ASCII text survives.
                    using (var buffer = new MemoryStream()) {
                        JsonSerializers.CreateListSerializer<WordResult>().WriteObject(buffer, total);
                        var reescaped = Encoding.UTF8.GetString(buffer.ToArray());
                        Console.OutputEncoding = new UTF8Encoding();
                        Console.WriteLine(reescaped);
                    }
                }
            }
        }
        /// <summary>
        /// Describes a box by its centre, size and tilt. With a nonzero rad, the box centre and
        /// top-left corner are rotated about the image centre. The unrotated top-left is then
        /// rebuilt from the new centre and the half-size. The signed angle at the new centre, from
        /// that point to the rotated corner, is the tilt in degrees. Coordinates and size are
        /// truncated to int, and width and height are not changed by the rotation.
        /// </summary>
        WordResult CreateWordResult(Rect rect, Point2D center, string text, double rad) {
            double x = rect.X + rect.Width / 2;
            double y = rect.Y + rect.Height / 2;
            var ptCenter = new Point2D(x, y);
            var ptLeftTop = new Point2D(rect.X, rect.Y);
            if (rad != 0) {
                var originalCenter = Point2D.Rotate(center, ptCenter, rad);
                var originalLeftTop = Point2D.Rotate(center, ptLeftTop, rad);
                // 枠の左上を計算
                double originLX = originalCenter.X - rect.Width / 2;
                double originLY = originalCenter.Y - rect.Height / 2;
                // Cross積で回転角度を算出 
                var angle = Point2D.AngleBetween(new Point2D(originLX, originLY), originalCenter, originalLeftTop);
                return new WordResult() { Words = text, CenterX = (int)originalCenter.X, CenterY = (int)originalCenter.Y, Width = (int)rect.Width, Height = (int)rect.Height, Angle = angle };
            } else {
                return new WordResult() { Words = text, CenterX = (int)x, CenterY = (int)y, Width = (int)rect.Width, Height = (int)rect.Height, Angle = 0.0 };
            }
        }

        /// <summary>
        /// Reads the whole file into a byte array and then decodes it through the same path as
        /// stream input; the returned bitmap is also left in the field.
        /// </summary>
        async Task<SoftwareBitmap> LoadBitmapAsync(string fileName) {
            // OCR対象のファイルからビットマップ画像を取得
            FileStream fs = File.OpenRead(fileName);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, (int)fs.Length);
            fs.Dispose();
            MemoryStream stream = new MemoryStream(bytes);
            stream.Position = 0;
            var byteStream = await ToRandomAccessStreamAsync(stream);
            await DecodeBitmapAsync(byteStream);
            return bitmap;
        }

        async Task DecodeBitmapAsync(IRandomAccessStream byteStream) {
            var decoder = await BitmapDecoder.CreateAsync(byteStream);
            bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        }

        /// <summary>
        /// Copies all of the input's bytes into a new in-memory WinRT stream from offset 0;
        /// StoreAsync commits the buffered bytes into that stream before it is returned for
        /// decoding.
        /// </summary>
        public async Task<IRandomAccessStream> ToRandomAccessStreamAsync(MemoryStream input) {
            var mstream = new InMemoryRandomAccessStream();
            var outstream = mstream.GetOutputStreamAt(0);
            var dataWriter = new DataWriter(outstream);
            // write process should be stored into memory.
            var result = new Task(() => dataWriter.WriteBytes(input.ToArray()));
            result.Start();
            await result;
            await dataWriter.StoreAsync();
            await outstream.FlushAsync();
            return mstream;
        }

        // Retrieves the OCR results
        public async Task<OcrResult> RecognizeAsync() {
            OcrEngine ocrEngine = null;
            // A given tag is used only if OCR supports it; otherwise the user profile languages
            // are tried, and a tag that the Language constructor rejects ends the run with exit
            // code 2.
            if (ImageExporter.LanguageTag != null) {
                try {
                    Language selectLang = new Language(ImageExporter.LanguageTag);
                    if (OcrEngine.IsLanguageSupported(selectLang)) {
                        ocrEngine = OcrEngine.TryCreateFromLanguage(selectLang);
                    } else {
                        ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
                    }
                } catch (Exception) {
                    Console.Error.WriteLine(StringTable.GetString12());
                    ImageExporter.ExitCode = 2;
                    return null;
                }
            } else {
                ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
            }
            // 使える OCR の言語がなければエンジンは作られない
            if (ocrEngine == null) {
                Console.Error.WriteLine(StringTable.GetString12());
                ImageExporter.ExitCode = 2;
                return null;
            }
            return await ocrEngine.RecognizeAsync(bitmap);
        }
    }
}
