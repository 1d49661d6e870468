namespace JPathCapture
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// 汎用的に利用できるクラスです。
	/// </summary>
	internal class GenericClass
	{
		/// <summary>
		/// マウスイベント(左ボタンダウン)
		/// </summary>
		public const int MOUSEEVENTF_LEFTDOWN = 0x0002;

		/// <summary>
		/// マウスイベント(左ボタンアップ)
		/// </summary>
		public const int MOUSEEVENTF_LEFTUP = 0x0004;

		/// <summary>
		/// IDC_ARROW
		/// </summary>
		public const int IDC_ARROW = 32512;

		/// <summary>
		/// 現在のユーザー権限が TokenElevationTypeDefault であることを示します。
		/// UAC 設定でプロンプトなしの管理者か標準ユーザーとして実行している場合。
		/// </summary>
		public const uint TokenElevationTypeDefault = 1;

		/// <summary>
		/// 現在のユーザー権限が TokenElevationTypeFull であることを示します。
		/// 非アクティブ化された内蔵管理者アカウントで実行している場合。
		/// システムの UAC が無効になっている場合。
		/// </summary>
		public const uint TokenElevationTypeFull = 2;

		/// <summary>
		/// 現在のユーザー権限が TokenElevationTypeLimited であることを示します。
		/// UAC 設定で通知および本人確認させるかプロンプトを受け入れて管理者として実行している場合。
		/// または標準ユーザーアカウントとして実行している場合。
		/// </summary>
		public const uint TokenElevationTypeLimited = 3;

		/// <summary>
		/// OS、Windows API のプロパティ情報を定義します。
		/// </summary>
		public static class NativeMethods
		{
			/// <summary>
			/// フックプロシージャ。
			/// </summary>
			/// <param name="code">フックコード</param>
			/// <param name="wParam">メッセージ追加情報</param>
			/// <param name="lParam">メッセージ追加情報</param>
			/// <returns>関数値</returns>
			public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

			/// <summary>
			/// 指定されたアイコンまたはカーソルをコピーします。
			/// </summary>
			/// <param name="pcur">コピーするアイコンまたはカーソルへのハンドル。</param>
			/// <returns>コピーされたアイコンまたはカーソルへのハンドル。</returns>
			[DllImport("user32.dll")]
			public static extern IntPtr CopyIcon(IntPtr pcur);

			/// <summary>
			/// カーソルリソースをロードします。
			/// </summary>
			/// <param name="hInstance">リソースモジュールを含むアプリケーションのインスタンスへのハンドル。</param>
			/// <param name="lpCursorName">読み込むカーソルリソースの名前。</param>
			/// <returns>カーソルへのハンドル。</returns>
			[DllImport("user32.dll")]
			public static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

			/// <summary>
			/// マウスをシミュレートする動き、ボタンクリックを合成します。
			/// </summary>
			/// <param name="dwFlags">イベントに関する項目。</param>
			/// <param name="dx">マウスの絶対または相対位置 x。</param>
			/// <param name="dy">マウスの絶対または相対位置 y。</param>
			/// <param name="dwData">タイヤの絶対または相対量。</param>
			/// <param name="dwExtraInfo">追加のマウスイベントに関連付けられた32ビットの追加情報。</param>
			[DllImport("user32.dll")]
			public static extern void mouse_event(uint dwFlags, int dx, int dy, uint dwData, UIntPtr dwExtraInfo);

			/// <summary>
			/// 指定された標準システム カーソルの内容を、指定されたカーソルの内容に置き換えることによって、
			/// システム カーソルをカスタマイズします。
			/// </summary>
			/// <param name="hcur">カーソルのインスタンスへのハンドル。</param>
			/// <param name="id">置き換えるシステム カーソルを示す識別子。</param>
			/// <returns>
			/// 戻り値が 0 以外の場合、関数は成功です。
			/// 0 の場合、関数は失敗です。
			/// </returns>
			[DllImport("user32.dll")]
			public static extern int SetSystemCursor(IntPtr hcur, uint id);

			/// <summary>
			/// スクリーン座標の指定をウィンドウのハンドルを取得します。
			/// </summary>
			/// <param name="point">ウィンドウを取得しようとする画面上の座標 (POINT 構造体として値渡し)</param>
			/// <returns>指定されたウィンドウハンドル</returns>
			[DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
			public static extern IntPtr WindowFromPoint(System.Drawing.Point point);

			/// <summary>
			/// ウィンドウを作成したスレッドの識別子およびウィンドウを作成したプロセスの識別子を取得します。
			/// </summary>
			/// <param name="hWnd">ウィンドウのハンドル。</param>
			/// <param name="lpdwProcessId">ウィンドウを作成したプロセスの識別子へのポインタ。</param>
			/// <returns>ウィンドウを作成したスレッドの識別子。</returns>
			[DllImport("user32.dll")]
			public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

			/// <summary>
			/// 現在のスレッドのメッセージキューで処理されている最後のメッセージの次に
			/// 付加的な情報取得します。
			/// </summary>
			/// <returns>追加情報</returns>
			[DllImport("user32.dll")]
			public static extern UIntPtr GetMessageExtraInfo();

			/// <summary>
			/// アクセス トークンについて指定された情報を取得します。
			/// 呼出し側が情報を受け取るのに十分なスペースを持っている場合、関数は情報を返します。
			/// </summary>
			/// <param name="TokenHandle">
			/// このアクセス トークンの作成には TOKEN_QUERY アクセス権が必要です。
			/// このトークンハンドルの GetTokenInformation および SetTokenInformation 関数を呼び出す場合。
			/// </param>
			/// <param name="TokenInformationClass">
			/// TOKEN_INFORMATION_CLASS列挙 と、TokenInformation はどうかによって type of
			/// information に対応する値を指定します。
			/// </param>
			/// <param name="TokenInformation">
			/// TokenInformationClass が type of information を指定するアクセス トークンについて、
			/// 呼び出し元が得られる情報を受け取る buffer を指定します。
			/// バッファーのサイズは、TokenInformationLength に指定されています。
			/// TokenInformationClass が有効な値の場合。
			/// 関数は、バッファに適切な構造 TokenInformation を入力します。
			/// TokenInformationClass が TokenOrigin、バッファ受信使用への LUID
			/// ログオン プロセスに認証パッケージの指定されたアクセストークンは、作成されました。
			/// TokenInformationClass が TokenOrigin の場合、このパラメーターはオプションです。
			/// LUID が返却不要の場合。
			/// 渡されたバッファがTokenInformationClassに指定されたタイプの構造体に含まれるデータを保持するには、小さすぎました。
			/// ERROR_INSUFFICIENT_BUFFERコードは、GetLastErrorによって返されます。
			/// </param>
			/// <param name="TokenInformationLength">バイト単位のバッファTokenInformationのサイズを指定します。</param>
			/// <param name="ReturnLength">要求された情報は、バイト単位のサイズを受け取る変数へのポインタ。</param>
			/// <returns>関数が成功した場合。</returns>
			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool GetTokenInformation(IntPtr TokenHandle, uint TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, out uint ReturnLength);

			/// <summary>
			/// 現在のスレッドのスレッド識別子を取得します。
			/// </summary>
			/// <returns>スレッドの識別子を呼び出します。</returns>
			[DllImport("Kernel32.dll")]
			public static extern uint GetCurrentThreadId();

			/// <summary>
			/// 指定されたフック プロシージャ配置をフックのチェーンにアプリケーション定義のメソッド。
			/// </summary>
			/// <param name="hookType">フック プロシージャの型を指定します。</param>
			/// <param name="lpfn">フック プロシージャへのポインタ。</param>
			/// <param name="hMod">関数へのポインタ Hook が含まれるDLLのハンドル。</param>
			/// <param name="dwThreadId">
			/// フック プロシージャと関連付けられたスレッドの識別子。
			/// スレッド識別子、フックプロシージャがスレッド固有のまたは0の場合 (すべてのスレッドに関連付けられている) 。
			/// </param>
			/// <returns>
			/// 関数が成功した場合、戻り値は、フック プロシージャへの押すと、関数が失敗した場合、戻り値は NULL。
			/// </returns>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr SetWindowsHookEx(int hookType, HookProc lpfn, IntPtr hMod, uint dwThreadId);

			/// <summary>
			/// フック プロシージャをフック チェーンから削除します。
			/// </summary>
			/// <param name="hhk">削除するフックへのハンドル。</param>
			/// <returns>
			/// 関数が成功した場合、戻り値は 0 以外。
			/// 関数が失敗した場合、戻り値はゼロ。
			/// </returns>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr UnhookWindowsHookEx(IntPtr hhk);

			/// <summary>
			/// フック チェーンの次のフック プロシージャにフック情報を渡します。
			/// </summary>
			/// <param name="hhk">
			/// 現在のフック プロシージャへのハンドル。
			/// このパラメーターは現在スレッドのフック チェーンの次のフック プロシージャへのハンドルを使用。
			/// </param>
			/// <param name="nCode">フック プロシージャに渡されるフックコード。</param>
			/// <param name="wParam">フック プロシージャに渡される wParam 値。</param>
			/// <param name="lParam">フック プロシージャに渡される lParam 値。</param>
			/// <returns>
			/// 戻り値は、フック チェーンの次のフック プロシージャからの値を指定します。
			/// フック チェーンの次のフック プロシージャの値は、フック プロシージャが現在の値を返します。
			/// どのように値を解釈するかを判断である現在のチェーンで次のフック プロシージャを呼び出す必要があります。
			/// 戻り値には、何らかの理由でフック プロシージャによって処理される必要があるかどうか直接影響しません
			/// フック プロシージャは、メッセージを受信し、個人的に他の戻り値を確認することなく。
			/// </returns>
			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

			/// <summary>
			/// 唯一のメッセージの数値を定義するを作成しシステム全体のメッセージをシステムの知識から登録します。
			/// </summary>
			/// <param name="lpString">登録するメッセージを表す短い文字列のアドレス</param>
			/// <returns>戻り値は、新しいメッセージの登録を識別するメッセージ識別子のです。</returns>
			[DllImport("user32.dll")]
			public static extern uint RegisterWindowMessage(string lpString);
		}
	}
}
