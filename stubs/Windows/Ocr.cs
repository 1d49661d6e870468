// 代替: Windows ランタイムの Windows.Media.Ocr (ImageExporter の OcrPipeline が使う分のみ)。
// 認識は Debian の tesseract-ocr (`tesseract 画像 stdout -l 言語 tsv`) に渡す。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr {
    /// <summary> OCR エンジン(言語ごと) </summary>
    public sealed class OcrEngine {
        /// <summary>
        /// If tesseract is missing or fails, this Lazy keeps throwing on every use, so
        /// IsLanguageSupported and both factory methods throw where the Windows Runtime methods
        /// return false or null.
        /// </summary>
        static readonly Lazy<string[]> InstalledLanguages = new Lazy<string[]>(() =>
            RunTesseract("--list-langs").Split('\n').Skip(1).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray());

        readonly string tesseractLanguage;

        OcrEngine(string tesseractLanguage) {
            this.tesseractLanguage = tesseractLanguage;
        }

        /// <summary> 言語を認識できるか(tesseract にその言語データがあるか) </summary>
        public static bool IsLanguageSupported(Language language) {
            return InstalledLanguages.Value.Contains(ToTesseractName(language.LanguageTag));
        }

        /// <summary> 指定言語のエンジンを作成する。認識できない言語なら null </summary>
        public static OcrEngine TryCreateFromLanguage(Language language) {
            return IsLanguageSupported(language) ? new OcrEngine(ToTesseractName(language.LanguageTag)) : null;
        }

        /// <summary> プロセスのカルチャの言語で作成する。tesseract にその言語がなければ英語 </summary>
        public static OcrEngine TryCreateFromUserProfileLanguages() {
            // Only the current UI culture is tried, and English is used when tesseract lacks it;
            // the Windows Runtime method instead tries the languages in the user profile and
            // returns null when none of them is supported.
            string name = ToTesseractName(CultureInfo.CurrentUICulture.Name);
            return new OcrEngine(InstalledLanguages.Value.Contains(name) ? name : "eng");
        }

        /// <summary> 画像の文字を認識する </summary>
        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
            return Task.Run(() => {
                string file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
                try {
                    bitmap.Bitmap.Save(file, ImageFormat.Png);
                    return ParseTsv(RunTesseract("\"" + file + "\" stdout -l " + tesseractLanguage + " tsv"));
                } finally {
                    File.Delete(file);
                }
            });
        }

        // 言語タグを tesseract の言語名(ISO 639-2: en → eng, ja → jpn)へ
        static string ToTesseractName(string tag) {
            try {
                return new CultureInfo(tag).ThreeLetterISOLanguageName;
            } catch (ArgumentException) {
                return tag.Split('-')[0].ToLowerInvariant();
            }
        }

        // TSV の単語行(level 5)を、ページ・ブロック・段落・行の番号ごとに行へまとめる
        static OcrResult ParseTsv(string tsv) {
            var lines = new List<OcrLine>();
            string lineKey = null;
            foreach (var row in tsv.Split('\n').Skip(1)) {
                var cols = row.TrimEnd('\r').Split('\t');
                if (cols.Length < 12 || cols[0] != "5" || cols[11].Trim().Length == 0) {
                    continue;
                }
                string key = string.Join(".", cols, 1, 4);
                if (key != lineKey) {
                    lines.Add(new OcrLine());
                    lineKey = key;
                }
                var rect = new Rect(double.Parse(cols[6], CultureInfo.InvariantCulture), double.Parse(cols[7], CultureInfo.InvariantCulture),
                    double.Parse(cols[8], CultureInfo.InvariantCulture), double.Parse(cols[9], CultureInfo.InvariantCulture));
                lines[lines.Count - 1].WordList.Add(new OcrWord(cols[11].Trim(), rect));
            }
            return new OcrResult(lines);
        }

        static string RunTesseract(string arguments) {
            var info = new ProcessStartInfo("tesseract", arguments) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var process = Process.Start(info)) {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) {
                    throw new InvalidOperationException("tesseract " + arguments + ": " + error.Result);
                }
                return output;
            }
        }
    }

    /// <summary> 認識結果 </summary>
    public sealed class OcrResult {
        internal OcrResult(IReadOnlyList<OcrLine> lines) {
            Lines = lines;
        }

        public IReadOnlyList<OcrLine> Lines { get; private set; }

        /// <summary> 文字の傾き(度)。tesseract は傾きを返さないため null </summary>
        public double? TextAngle {
            get { return null; }
        }
    }

    /// <summary> 認識した行 </summary>
    public sealed class OcrLine {
        internal readonly List<OcrWord> WordList = new List<OcrWord>();

        /// <summary> 行の文字列(単語を空白で区切る) </summary>
        public string Text {
            get { return string.Join(" ", WordList.Select(w => w.Text)); }
        }

        public IReadOnlyList<OcrWord> Words {
            get { return WordList; }
        }
    }

    /// <summary> 認識した単語 </summary>
    public sealed class OcrWord {
        internal OcrWord(string text, Rect boundingRect) {
            Text = text;
            BoundingRect = boundingRect;
        }

        public string Text { get; private set; }
        public Rect BoundingRect { get; private set; }
    }
}
