namespace OkDialogExample
{
	using System;
	using System.Windows.Forms;
	using JPathCapture;

	/// <summary>
	/// OkDialog の使用例です。コマンドラインで与えたメッセージを表示します。
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// エントリポイント
		/// </summary>
		/// <param name="args">表示するメッセージ</param>
		[STAThread]
		private static void Main(string[] args)
		{
			// Arguments are joined with single spaces, so no arguments give an empty message.
			using (var dialog = new OkDialog(string.Join(" ", args)))
			{
				dialog.ShowDialog();
			}
		}
	}
}
