/*
 * Frames the process's stdin and stdout as AES-CBC messages with PKCS7 padding and a static key,
 * each message being a 16-byte IV followed by ciphertext. ReadRequest reads stdin to end of stream
 * before decrypting, so the sender must deliver the whole request and close the stream.
 * WriteEncrypted encrypts one buffer under a newly generated IV and flushes it. Encrypt and
 * Decrypt each configure their own provider instance in the same way and share only the key field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BarcodeCli
{
    public class EncryptedStdio
    {
        /// <summary>
        /// 標準入力ストリーム
        /// </summary>
        private BinaryReader input;

        /// <summary>
        /// 標準出力ストリーム
        /// </summary>
        private BinaryWriter output;

        /// <summary>
        /// AES暗号化キー
        /// </summary>
        private static readonly byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public EncryptedStdio()
        {
            // 入力ストリーム
            this.input = new BinaryReader(Console.OpenStandardInput());

            // 出力ストリーム
            this.output = new BinaryWriter(Console.OpenStandardOutput());
        }

        /// <summary>
        /// 標準入力を受け取る
        /// </summary>
        /// <returns>string Json</returns>
        public string ReadRequest()
        {
            try
            {
                List<byte> bytes = new List<byte>();

                while(true)
                {
                    try
                    {
                        // ReadByte throws at end of stream; that exception, or any other read
                        // error, ends the loop with the bytes gathered so far.
                        byte b = this.input.ReadByte();
                        bytes.Add(b);
                    }
                    catch
                    {
                        break;
                    }
                }

                if (bytes.Count <=0)
                {
                    return null;
                }

                byte[] buffer = bytes.ToArray();

                // 受け取ったJSON文字列を返す
                string jsonString = Encoding.UTF8.GetString(this.Decrypt(buffer));
                // Input shorter than 16 bytes, a ciphertext length that is not a multiple of 16,
                // or bad padding all throw in Decrypt and become null here.
                return jsonString;
            }
            catch
            {
                // 失敗した時はnullを返す
                return null;
            }
        }

        /// <summary>
        /// 標準出力に出す
        /// </summary>
        /// <param name="buffer">byte[] JSON文字列</param>
        public void WriteEncrypted(byte[] buffer)
        {
            // No length prefix is added, so each call appends one IV-plus-ciphertext message to
            // stdout.
            byte[] encryptBuffer = this.Encrypt(buffer);

            // 標準出力に出す
            this.output.Write(encryptBuffer, 0, encryptBuffer.Length);
            this.output.Flush();
        }

        /// <summary>
        /// 暗号化(byte[] -> byte[])
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private byte[] Encrypt(byte[] buffer)
        {
            var aes = new AesCryptoServiceProvider();
            aes.BlockSize = 128;
            aes.KeySize = 256;
            // Assigning Key sets the effective key size to the key's length, overriding the
            // KeySize set just before.
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // No IV is assigned, so the provider generates one for this encryptor and aes.IV then
            // returns it for the header. For example, a 5-byte buffer pads to 16 ciphertext bytes,
            // 32 bytes in all; a 16-byte buffer gains a full padding block, 48 in all.
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] body = encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
                byte[] encryptData = new byte[aes.IV.Length + body.Length];

                for (int i = 0; i < (aes.IV.Length); i++)
                {
                    encryptData[i] = aes.IV[i];
                }

                for (int i = 0; i < (body.Length); i++)
                {
                    // The offset 16 equals aes.IV.Length at the 128-bit block size.
                    encryptData[i + 16] = body[i];
                }

                return encryptData;
            }
        }

        /// <summary>
        /// 復号(byte[] -> byte[])
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private byte[] Decrypt(byte[] buffer)
        {
            var aes = new AesCryptoServiceProvider();
            aes.BlockSize = 128;
            aes.KeySize = 256;
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            int top = 16;

            byte[] initializeVector = new byte[top];
            for (int i = 0; i < top; i++)
            {
                initializeVector[i] = buffer[i];
            }

            //  初期ベクトルをセットする
            aes.IV = initializeVector;

            //  複合化
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // Ciphertext starts after the 16 IV bytes, and its length must be a positive
                // multiple of 16 or TransformFinalBlock throws.
                return decryptor.TransformFinalBlock(buffer, initializeVector.Length, buffer.Length - initializeVector.Length);
            }
        }
    }
}
