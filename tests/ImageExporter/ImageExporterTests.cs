/*
 * Draws text in black on a white PNG in memory, pipes it as standard input to ImageExporter.exe,
 * and parses its UTF-8 standard output as a JSON list of WordResult. Each entry's text, centre and
 * angle are compared with the ink rectangle that Page measured from the drawn pixels. Other tests
 * cover a malformed language tag, the help text, and the Point2D rotation helpers, reached by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Exporting;
using Xunit;

namespace DorbeTo.Tests.ImageExporter
{
    /// <summary>
    /// ImageExporter.exe を呼び出し元と同じく、画像を標準入力に書いて実行する(OCR は tesseract-ocr)。
    /// </summary>
    public class ImageExporterTests
    {
        private static int Run(string arguments, byte[] image, out string stdout, out string stderr)
        {
            // The image bytes become the child's standard input; null sends none.
            int exitCode = Programs.Run("ImageExporter.exe", arguments, image, out byte[] output, out stderr);
            stdout = Encoding.UTF8.GetString(output);
            return exitCode;
        }

        /// <summary>
        /// 白地に黒の大きな文字で各文字列を x 位置に描いた PNG と、各文字列の描かれた範囲(インクの外接矩形)
        /// </summary>
        private static byte[] Page(string[] texts, int[] xs, out Rectangle[] inks)
        {
            using (var bitmap = new Bitmap(900, 200))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new Font(FontFamily.GenericSansSerif, 48, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    g.Clear(Color.White);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        // Each text starts at y 60, in a 48-pixel bold font on a 900 by 200
                        // canvas.
                        g.DrawString(texts[i], font, Brushes.Black, xs[i], 60);
                    }
                }
                inks = new Rectangle[texts.Length];
                for (int i = 0; i < texts.Length; i++)
                {
                    int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
                    // Ink for text i is searched only from its own x up to the next text's x, or
                    // up to the right edge for the last text. So xs must ascend, and each text
                    // must end before the next one begins.
                    for (int x = xs[i]; x < (i + 1 < xs.Length ? xs[i + 1] : bitmap.Width); x++)
                    {
                        for (int y = 0; y < bitmap.Height; y++)
                        {
                            // Only pixels with a red channel below 128 count as ink, so light
                            // anti-aliased edge pixels are left out.
                            if (bitmap.GetPixel(x, y).R < 128)
                            {
                                left = Math.Min(left, x); right = Math.Max(right, x);
                                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                            }
                        }
                    }
                    // right and bottom are the last ink pixels, so 1 is added: ink in columns 45
                    // to 120 gives X 45 and Width 76.
                    inks[i] = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                }
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private static void AssertAt(WordResult word, string text, Rectangle ink)
        {
            Assert.Equal(text, word.Words);
            // Uses integer halves with 3 pixels of slack: X 45 and Width 76 give a centre of 83,
            // so 80 to 86 is accepted.
            Assert.InRange(word.CenterX, ink.X + ink.Width / 2 - 3, ink.X + ink.Width / 2 + 3);
            Assert.InRange(word.CenterY, ink.Y + ink.Height / 2 - 3, ink.Y + ink.Height / 2 + 3);
            // Upright text must report exactly zero.
            Assert.Equal(0.0, word.Angle);
        }

        [Fact]
        public void TwoWordsGiveTwoEntriesCentredWhereDrawn()
        {
            // The two words are drawn far apart and must come back in left-to-right order.
            var image = Page(new[] { "HELLO", "WORLD" }, new[] { 40, 450 }, out Rectangle[] inks);
            Assert.Equal(0, Run("", image, out string stdout, out _));
            var words = new JavaScriptSerializer().Deserialize<List<WordResult>>(stdout);
            Assert.Equal(2, words.Count);
            AssertAt(words[0], "HELLO", inks[0]);
            AssertAt(words[1], "WORLD", inks[1]);
        }

        [Fact]
        public void LineOptionGivesOneEntryHoldingTheLine()
        {
            var image = Page(new[] { "HELLO WORLD" }, new[] { 40 }, out Rectangle[] inks);
            // -w returns one entry per line, centred on the whole line's ink.
            Assert.Equal(0, Run("-w", image, out string stdout, out _));
            var lines = new JavaScriptSerializer().Deserialize<List<WordResult>>(stdout);
            Assert.Single(lines);
            AssertAt(lines[0], "HELLO WORLD", inks[0]);
        }

        [Fact]
        public void MalformedLanguageTagAndHelp()
        {
            var image = Page(new[] { "HELLO" }, new[] { 40 }, out _);
            Assert.Equal(2, Run("-l en_US", image, out string stdout, out string stderr));
            // The error goes to standard error as ERROR:2, matching the exit code, and nothing
            // goes to standard output.
            Assert.Equal("ERROR:2", stderr.Trim());
            Assert.Equal("", stdout);

            // Help needs no image, so no standard input is sent.
            Assert.Equal(0, Run("-help", null, out stdout, out _));
            Assert.Contains("ImageExporter.exe [-w] [-l ", stdout);
            Assert.Contains("-w ", stdout);
        }

        /// <summary>
        /// 傾きの規則: 中心回りの回転(画面座標、正の角度で反時計回り)と、回転させた枠の角度(度、符号付き)
        /// </summary>
        [Fact]
        public void RotationRules()
        {
            var point2D = typeof(WordResult).Assembly.GetType("Exporting.Point2D");
            Func<double, double, object> pt = (x, y) => Activator.CreateInstance(point2D, x, y);
            Func<object, double[]> xy = p => new[] { (double)point2D.GetField("X").GetValue(p), (double)point2D.GetField("Y").GetValue(p) };
            // Rotate and AngleBetween are static, hence the null target.
            Func<object, object, double, object> rotate = (c, p, rad) => point2D.GetMethod("Rotate").Invoke(null, new[] { c, p, rad });
            Func<object, object, object, double> angle = (a, o, b) => (double)point2D.GetMethod("AngleBetween").Invoke(null, new[] { a, o, b });

            // The offset (10, 0) turned by minus a quarter turn becomes (0, 10), pointing down the
            // screen, since y grows downward.
            var quarter = xy(rotate(pt(100, 50), pt(110, 50), -Math.PI / 2));
            Assert.Equal(100, quarter[0], 6);
            Assert.Equal(60, quarter[1], 6);
            // The offset (10, -10) turned half a turn becomes (-10, 10), giving (90, 60).
            var half = xy(rotate(pt(100, 50), pt(110, 40), Math.PI));
            Assert.Equal(90, half[0], 6);
            Assert.Equal(60, half[1], 6);

            // OcrPipeline と同じく、文字の傾き θ の枠を -θ 回した中心と左上から角度を出すと θ
            foreach (double theta in new[] { 30.0, -30.0 })
            {
                // For θ 30, rad is -π/6. The box centred at (200, 100) with its top-left at (160,
                // 90) is turned about (400, 300).
                double rad = Math.PI * -theta / 180.0;
                var center = pt(400, 300);
                var c3 = xy(rotate(center, pt(200, 100), rad));
                var lt3 = rotate(center, pt(200 - 40, 100 - 10), rad);
                // The angle at the rotated centre, from an unturned top-left (40 left and 10 up)
                // to the turned top-left, must equal θ with its sign, to 6 decimal places.
                Assert.Equal(theta, angle(pt(c3[0] - 40, c3[1] - 10), pt(c3[0], c3[1]), lt3), 6);
            }
        }
    }
}
