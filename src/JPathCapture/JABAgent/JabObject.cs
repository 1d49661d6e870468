namespace JABAgent
{
	using System;

	/// <summary>
	/// JAB アクセス機能を提供します。
	/// </summary>
	class JabObject : MarshalByRefObject
	{
		/// <summary>
		/// 与えられたウィンドウハンドルがJavaアプリケーションに属しているかチェックします。
		/// </summary>
		/// <returns>ウィンドウハンドルがJavaに関連している場合、true。それ以外はfalse。</returns>
		public bool IsJava(IntPtr hWnd) => true;

		/// <summary>
		/// ターゲットからのHelloイベントを待ちます。
		/// このメソッドは、基本的にエージェントと接続された環境でない時は使用しません。
		/// </summary>
		/// <param name="timeoutMs">タイムアウト時間(ミリ秒)</param>
		/// <returns>実際に動作している場合にのみ true</returns>
		public bool WaitForHello(uint timeoutMs) => true;

		/// <summary>
		/// 指定座標下のオブジェクト名等を返します。
		/// </summary>
		/// <param name="x">画面上の X 座標</param>
		/// <param name="y">画面上の Y 座標</param>
		/// <param name="f">オブジェクト情報取得を JPath または Role で行うかを指定。</param>
		/// <returns>オブジェクト情報文字列</returns>
		public string DisplayIdentificationInformationAt(int x, int y, bool f) => null;

		/// <summary>
		/// JPath/Role動作に使用するダンプファイルを作成します。
		/// </summary>
		/// <param name="fileName">Dump出力ファイル名</param>
		public void WriteDumpFile(string fileName)
		{
		}

		/// <summary>
		/// JABエージェントから情報を取得したウィンドウハンドルを取得します。
		/// </summary>
		/// <returns>ウィンドウハンドル</returns>
		public IntPtr GetwHnd() => IntPtr.Zero;

		/// <summary>
		/// 情報取得を行ったウィンドウハンドルをクリアします。
		/// </summary>
		public void ClearwHnd()
		{
		}

		/// <summary>
		/// パス取得を行う前の初期化を行います。
		/// IsAlive() で無効になった後も呼び出す必要があります。
		/// </summary>
		/// <returns>パス取得の準備ができていればtrue、ダメならfalse</returns>
		public bool Init() => true;

		/// <summary>
		/// 動作中かどうかを判定します。
		/// </summary>
		/// <returns>パス取得の動作中ならtrue</returns>
		public bool IsAlive() => true;

		/// <summary>
		/// パス取得を行うリソースを開放します。
		/// </summary>
		public void End()
		{
		}
	}
}
