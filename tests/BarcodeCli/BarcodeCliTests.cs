/*
 * Runs BarcodeCli.exe end to end the way its caller does. Each request dictionary is serialized to
 * JSON, encoded as UTF-8, AES-CBC encrypted with a fresh IV in front, and passed as standard
 * input; any output is decrypted the same way. Write requests return a bitmap, which ReadBack
 * sends back as a Base64 read request, so each round trip checks that encoding and decoding agree.
 * Every test compares the exit code with the four outcome constants.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace DorbeTo.Tests.BarcodeCli
{
    /// <summary>
    /// BarcodeCli.exe を呼び出し元と同じく、暗号化した要求を標準入力に書いて実行する。
    /// </summary>
    public class BarcodeCliTests
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

        /// <summary>
        /// As the tests below observe them: Success when a code is written or read, NoResult for an
        /// image with no code, Failed for text the chosen symbology cannot take, and Invalid for a
        /// rejected request.
        /// </summary>
        private const int Success = 0, NoResult = 1, Failed = 2, Invalid = 3;

        private static int Run(byte[] stdin, out byte[] result)
        {
            int exitCode = Programs.Run("BarcodeCli.exe", "", stdin, out byte[] output, out _);
            // Empty output becomes null without decryption, because Crypt must read a 16-byte IV
            // before it can decrypt.
            result = output.Length > 0 ? Crypt(output, false) : null;
            return exitCode;
        }

        private static int Run(Dictionary<string, string> request, out byte[] result)
        {
            // Null values, such as an omitted Type or Level, are serialized as JSON null rather
            // than dropped.
            string json = new JavaScriptSerializer().Serialize(request);
            return Run(Crypt(Encoding.UTF8.GetBytes(json), true), out result);
        }

        /// <summary>
        /// AES-CBC、先頭16バイトが IV
        /// </summary>
        private static byte[] Crypt(byte[] data, bool encrypt)
        {
            // AesCryptoServiceProvider starts with a random IV, so the same request encrypts to
            // different bytes each time, and the IV is sent in the first 16 bytes; for example, 20
            // bytes of JSON pad to 32 bytes of ciphertext, 48 bytes in all.
            using (var aes = new AesCryptoServiceProvider { Key = Key, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                if (encrypt)
                {
                    var body = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                    var all = new byte[16 + body.Length];
                    aes.IV.CopyTo(all, 0);
                    body.CopyTo(all, 16);
                    return all;
                }
                // Decryption takes the IV from the first 16 bytes and the ciphertext from the
                // rest; input shorter than 16 bytes makes Array.Copy throw.
                var iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                return aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
            }
        }

        private static Dictionary<string, string> Write(string code, string body, string type = null, string level = null)
        {
            return new Dictionary<string, string> { { "Action", "write" }, { "Code", code }, { "Body", body }, { "Type", type }, { "Level", level }, { "Charset", "UTF-8" } };
        }

        private static string ReadBack(byte[] image)
        {
            var request = new Dictionary<string, string> { { "Action", "read" }, { "Body", Convert.ToBase64String(image) } };
            // The assertion is inside ReadBack, so a failed decode stops the calling test here
            // instead of returning text.
            Assert.Equal(Success, Run(request, out byte[] text));
            return Encoding.UTF8.GetString(text);
        }

        [Fact]
        public void QrCodeWrittenWithLevelAndCharsetReadsBackToSameText()
        {
            const string text = "こんにちは、DorbeTo 123";
            Assert.Equal(Success, Run(Write("-qr", text, level: "M:15%"), out byte[] image));
            // BMP ヘッダーの長さどおりで、後ろに余分なバイトがない
            Assert.Equal(BitConverter.ToInt32(image, 2), image.Length);
            Assert.Equal(text, ReadBack(image));
        }

        [Fact]
        public void Code128BarcodeReadsBackWithoutTrailingSpaces()
        {
            Assert.Equal(Success, Run(Write("-bar", "ABC-12345   ", type: "CODE128"), out byte[] image));
            Assert.Equal("ABC-12345", ReadBack(image));
        }

        [Fact]
        public void ErrorPathsGiveTheirOutcomes()
        {
            // An unknown type or error level gives Invalid, while a known type, EAN13, with too
            // few digits to encode gives Failed.
            Assert.Equal(Invalid, Run(Write("-bar", "123", type: "UPC"), out _));
            Assert.Equal(Invalid, Run(Write("-qr", "123", level: "X:99%"), out _));
            Assert.Equal(Failed, Run(Write("-bar", "12345", type: "EAN13"), out _));

            byte[] blank;
            using (var bitmap = new Bitmap(120, 120))
            using (var ms = new MemoryStream())
            {
                // A plain white image holds no code, and the program reports that as NoResult, not
                // as Failed.
                Graphics.FromImage(bitmap).Clear(Color.White);
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                blank = ms.ToArray();
            }
            var read = new Dictionary<string, string> { { "Action", "read" }, { "Body", Convert.ToBase64String(blank) } };
            Assert.Equal(NoResult, Run(read, out _));

            // These bytes are unencrypted JSON for a read request with no Body, and they give
            // Invalid.
            Assert.Equal(Invalid, Run(Encoding.UTF8.GetBytes("{\"Action\":\"read\"}"), out _));
        }
    }
}
