using System.Diagnostics;

namespace BarcodeCli
{
    /// <summary>
    /// デシリアライズ用クラス
    /// </summary>
    public class BarcodeRequest
    {
        /// <summary>
        /// ToolKit側で指定されるコマンド
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string action;
        /// <summary>
        /// read/write
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string code;

        /// <summary>
        /// 文字コード(write時)
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string charset;

        /// <summary>
        /// 可変の汎用値
        /// 誤り訂正レベル(QR write時)
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string level;

        /// <summary>
        /// 　バーコードの場合の指定値
        /// 　</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string type;

        /// <summary>
        /// バーコードデータ(write時、必須)
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string body;

        /// <summary>
        /// ToolKit側で指定されるコマンド
        /// </summary>
        public string Action { get => this.action; set => this.action = value; }

        /// <summary>
        /// バーコード/QRを指定
        /// </summary>
        public string Code { get => this.code; set => this.code = value; }

        /// <summary>
        /// 文字コード(write時)
        /// </summary>
        public string Charset { get => this.charset; set => this.charset = value; }

        /// <summary>
        /// 可変の汎用値
        /// 誤り訂正レベル
        /// </summary>
        public string Level { get => this.level; set => this.level = value; }

        /// <summary>
        /// 可変の汎用値
        /// 　バーコードの場合の指定値
        /// </summary>
        public string Type { get => this.type; set => this.type = value; }

        /// <summary>
        /// Base64エンコードされた書込データ
        /// </summary>
        public string Body { get => this.body; set => this.body = value; }
    }
}
