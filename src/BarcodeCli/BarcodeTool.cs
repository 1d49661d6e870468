/*
 * Reads one encrypted JSON request from stdin, turns it into a BarcodeRequest and either decodes a
 * barcode image or renders a linear barcode or QR code. The single static EncryptedStdio instance
 * does both the input and the output: a decoded text or a BMP image goes back encrypted on stdout.
 * Execute branches on Action, and Write then branches on Code. Every path returns a
 * CommandValues.Outcome, which Main casts to the process exit code. The match strings come from
 * Messages rather than from CommandValues.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;
using Strings;
using ZXing;
using ZXing.QrCode.Internal;

namespace BarcodeCli
{
    /// <summary>
    /// バーコード機能コンポーネント
    /// </summary>
    class Program
    {
        /// <summary>
        /// 拡張機能プロセス用通信クラス
        /// </summary>
        static EncryptedStdio stdio = new EncryptedStdio();

        /// <summary>
        /// プロセスのエントリーポイント
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        public static int Main(string[] args)
        {
            // ReadRequest yields null for empty stdin and for any read or decrypt failure, so
            // those cases exit with Invalid (3) before any JSON is parsed.
            string jsonString = stdio.ReadRequest();
            if (jsonString == null)
            {
                return (int)CommandValues.Outcome.Invalid;
            }
            BarcodeRequest request = JsonHelper.Deserialize<BarcodeRequest>(jsonString);

            try
            {
                // The Outcome value becomes the exit code: Success 0, NoResult 1, Failed 2,
                // Invalid 3. Exceptions escaping Execute, such as a null request or a Body that is
                // not valid Base64, also map to Invalid.
                return (int)Execute(request);
            }
            catch (Exception)
            {
                // バーコード変換でエラーが発生しました。
                return (int)CommandValues.Outcome.Invalid;
            }
        }

        /// <summary>
        /// 実行
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static CommandValues.Outcome Execute(BarcodeRequest request)
        {
            string action = request.Action;
            // Action is matched by string equality against decoded texts from Messages; a null or
            // unmatched Action falls through to Invalid without writing to stdout.
            if (action == Messages.Text0())        // 読込
            {
                return ReadBarcode(request);
            }
            if (action == Messages.Text1())        // 書込
            {
                return Write(request);
            }
            // 不明なアクション
            return CommandValues.Outcome.Invalid;
        }

        private static CommandValues.Outcome Write(BarcodeRequest request)
        {
            // Code picks between the linear-barcode writer and the QR writer; anything else,
            // including null, is Invalid.
            string commadType = request.Code;

            if (commadType == Messages.Text2())
            {
                return WriteBarcode(request);           // バーコード書込
            }
            if (commadType == Messages.Text3())
            {
                return WriteQr(request);            // QR書込
            }
            // 不明なアクション
            return CommandValues.Outcome.Invalid;
        }

        /// <summary>
        /// バーコード読込
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static CommandValues.Outcome ReadBarcode(BarcodeRequest request)
        {
            // For reads, Body carries Base64 image bytes that GDI+ must be able to load; bad
            // Base64 or an unreadable image throws, and Main reports Invalid.
            byte[] rawBody = Convert.FromBase64String(request.Body);
            Bitmap bmp = ToBitmap(rawBody);

            var reader = new BarcodeReader();
            // Decode returns null when no symbol is found, giving NoResult with nothing written;
            // otherwise only the decoded text, as UTF-8, goes to stdout.
            var result = reader.Decode(bmp);

            // 結果判定 
            if (result == null)
            {
                return CommandValues.Outcome.NoResult;
            }

            stdio.WriteEncrypted(System.Text.Encoding.UTF8.GetBytes(result.Text));

            return CommandValues.Outcome.Success;
        }

        /// <summary>
        /// バーコード書込
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static CommandValues.Outcome WriteBarcode(BarcodeRequest request)
        {
            var writer = new BarcodeWriter();

            // イメージタイプ判定
            string type = request.Type;

            byte[] body;

            // テキストの書込文字の末尾から余計なスペースを削除する。
            string text = request.Body;
            // Every branch below either sets format or returns Invalid, so this value is only an
            // initial assignment; an unknown Type exits before any image is produced.
            BarcodeFormat format = ZXing.BarcodeFormat.EAN_13;
            if (type == Messages.Text4())
            {
                format = ZXing.BarcodeFormat.EAN_13;
            }
            else if (type == Messages.Text5())
            {
                format = ZXing.BarcodeFormat.ITF;
            }
            else if (type == Messages.Text6())
            {
                format = ZXing.BarcodeFormat.EAN_8;
            }
            else if (type == Messages.Text7())
            {
                format = ZXing.BarcodeFormat.CODE_39;
            }
            else if (type == Messages.Text8())
            {
                format = ZXing.BarcodeFormat.CODE_93;
            }
            else if (type == Messages.Text9())
            {
                format = ZXing.BarcodeFormat.CODE_128;
            }
            else
            {
                // バーコード種類を指定してください。
                return CommandValues.Outcome.Invalid;
            }

            // The size is fixed at 30 pixels high and four times that, 120 pixels, wide.
            writer.Options.Height = 30;
            writer.Options.Width = writer.Options.Height * 4;

            writer.Format = format;

            try
            {
                // Trailing whitespace is trimmed before encoding. Content the chosen format
                // rejects, such as a wrong length or wrong characters, throws, as does a null
                // Body; the catch turns either case into Failed with nothing written.
                Bitmap barcode = writer.Write(text.TrimEnd());

                // The rendered image goes out as BMP bytes, encrypted onto stdout.
                body = ToBytes(barcode);

                stdio.WriteEncrypted(body);
            }
            catch
            {
                //バーコード書込に失敗しました。文字数や値に誤りがないかをご確認下さい。
                return CommandValues.Outcome.Failed;
            }

            return CommandValues.Outcome.Success;

        }

        /// <summary>
        /// QR書込
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static CommandValues.Outcome WriteQr(BarcodeRequest request)
        {
            var writer = new BarcodeWriter();
            // QRの場合は文字化け対策で文字コードを指定する
            string charset = request.Charset;
            string type = request.Level;
            string qrText = request.Body;
            writer.Format = ZXing.BarcodeFormat.QR_CODE;
            // Level is compared with four decoded texts that map to L, M, Q and H; each branch
            // assigns a level or returns, so M here is only an initial value.
            ErrorCorrectionLevel level = ErrorCorrectionLevel.M;
            if (type == Messages.Text10())
            {
                level = ErrorCorrectionLevel.L;
            }
            else if (type == Messages.Text11())
            {
                level = ErrorCorrectionLevel.M;
            }
            else if (type == Messages.Text12())
            {
                level = ErrorCorrectionLevel.Q;
            }
            else if (type == Messages.Text13())
            {
                level = ErrorCorrectionLevel.H;
            }
            else
            {
                // QR コードレベルを指定してください。
                return CommandValues.Outcome.Invalid;
            }

            // A fresh options object replaces writer.Options, so the 96 by 96 pixel size and the
            // requested CharacterSet apply only to QR output.
            ZXing.QrCode.QrCodeEncodingOptions options = new ZXing.QrCode.QrCodeEncodingOptions
            {
                CharacterSet = charset,
                ErrorCorrection = level,
                Height = 96,
                Width = 96
            };
            writer.Options = options;

            // イメージを作成する
            try
            {
                // Unlike the linear-barcode path, the QR text is encoded without trimming.
                Bitmap qrCode = writer.Write(qrText);
                byte[] arrayQRCode = ToBytes(qrCode);

                // 標準出力で返却する。
                stdio.WriteEncrypted(arrayQRCode);
            }
            catch
            {
                // QR書込に失敗しました。文字数や値に誤りがないかをご確認下さい。
                return CommandValues.Outcome.Failed;
            }

            return CommandValues.Outcome.Success;
        }

        /// <summary>
        /// Bitmap変換（byte[] -> Bitmap）
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private static Bitmap ToBitmap(byte[] buffer)
        {
            // Bitmap は使い終わるまで元のストリームを読むので、ストリームは閉じない
            return new Bitmap(new MemoryStream(buffer));
        }

        /// <summary>
        /// byte変換（QR -> byte[]）
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        private static byte[] ToBytes(Bitmap bmp)
        {
            // A null bitmap yields null; passing that to WriteEncrypted throws inside the caller's
            // try, which reports Failed.
            byte[] bytes = null;
            if (bmp != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // The image is re-encoded as BMP, however it was created.
                    bmp.Save(ms, ImageFormat.Bmp);
                    bytes = ms.ToArray();
                }
            }

            return bytes;
        }
    }

    public static class JsonHelper
    {
        public static T Deserialize<T>(string data)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            // Lifting the serializer's default length limit lets large Base64 image bodies
            // deserialize.
            jss.MaxJsonLength = int.MaxValue;
            return jss.Deserialize<T>(data);
        }

    }
}
