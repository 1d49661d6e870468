using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BarcodeCli
{
    /// <summary>
    /// Tokens for the action, the code-kind flag, the barcode formats and the QR error-correction
    /// levels. Each level string pairs the QR level letter with the share of damaged codewords it
    /// can restore, so "Q:25%" means level Q at about 25%.
    /// </summary>
    public static class CommandValues
    {
        /// <summary>
        /// 読込
        /// </summary>
        public const string ReadAction = "read";
        /// <summary> 
        /// 書込
        /// </summary>
        public const string WriteAction = "write";
        /// <summary>
        /// QR
        /// </summary>
        public const string QrFlag = "-qr";
        /// <summary>
        /// バーコード
        /// </summary>
        public const string BarFlag = "-bar";
        /// <summary>
        /// EAN13
        /// </summary>
        public const string FormatEan13 = "EAN13";
        /// <summary>
        /// ITF
        /// </summary>
        public const string FormatItf = "ITF";
        /// <summary>
        /// EAN8
        /// </summary>
        public const string FormatEan8 = "EAN8";
        /// <summary>
        /// CODE39
        /// </summary>
        public const string FormatCode39 = "CODE39";
        /// <summary>
        /// CODE93
        /// </summary>
        public const string FormatCode93 = "CODE93";
        /// <summary>
        /// CODE128
        /// </summary>
        public const string FormatCode128 = "CODE128";
        /// <summary>
        /// 7%
        /// </summary>
        public const string LevelLow = "L:7%";
        /// <summary>
        /// 15%
        /// </summary>
        public const string LevelMedium = "M:15%";
        /// <summary>
        /// 25%
        /// </summary>
        public const string LevelQuartile = "Q:25%";
        /// <summary>
        /// 30%
        /// </summary>
        public const string LevelHigh = "H:30%";
        /// <summary>
        /// Only Success is numbered. The rest follow in declaration order as 1, 2 and 3, so
        /// inserting a member before Invalid renumbers every member after it.
        /// </summary>
        public enum Outcome
        {
            /// <summary>
            /// 成功
            /// </summary>
            Success = 0,

            /// <summary>
            /// 読込結果なし
            /// </summary>
            NoResult,

            /// <summary>
            /// 書込失敗
            /// </summary>
            Failed,

            /// <summary>
            /// 不明なアクション、または指定値の誤り
            /// </summary>
            Invalid
        }
    }
}
