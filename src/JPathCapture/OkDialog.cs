/*
 * Shows a message in a borderless error dialog that has its own title bar and close button, and
 * lets the user drag the dialog by that title bar. The constructor builds the controls and sets
 * the message. On Load, the icon is read from an embedded PNG and the title text and menu fonts
 * are applied. The resource stream is kept in a field because a Bitmap built from a stream needs
 * that stream for the Bitmap's lifetime; both are disposed with the form.
 */
namespace JPathCapture
{
	using System;
	using System.Drawing;
	using System.Reflection;
	using System.Windows.Forms;

	/// <summary>
	/// エラーダイアログを表示します。
	/// </summary>
	public partial class OkDialog : Form
	{
		/// <summary>
		/// OkDialog を初期化します。
		/// </summary>
		/// <param name="message">エラーメッセージ</param>
		public OkDialog(string message)
		{
			this.InitializeComponent();
			this.SetMessage(message);
		}

		/// <summary>
		/// メッセージを設定します。
		/// </summary>
		/// <param name="message">エラーメッセージ</param>
		private void SetMessage(string message) => this.MessageLabel.Text = message;

		#region Event Handler

		/// <summary>
		/// [OK] ボタンがクリックされたときに発生します。
		/// </summary>
		/// <param name="sender">Object</param>
		/// <param name="e">EventArgs</param>
		private void ClickOkButton(object sender, EventArgs e) => this.Close();

		private void CloseButton_Click(object sender, EventArgs e) => this.Close();

		private void OkDialog_Load(object sender, EventArgs e)
		{
			var assm = Assembly.GetExecutingAssembly();

			this.imageStream = assm.GetManifestResourceStream(assm.GetName().Name + ".Resources.main_201.png");
			this.DialogImage.Image = new Bitmap(this.imageStream);
			this.HeaderName.Text = Properties.Resources.viewErrorTitle;
			this.HeaderName.Font = SystemInformation.MenuFont;
			this.MessageLabel.Font = SystemInformation.MenuFont;
			this.OkButton.Font = SystemInformation.MenuFont;
			// Form mouse events do not fire over child controls, so the title label and its panel
			// share the form's drag handlers.
			this.HeaderName.MouseDown += this.OkDialog_MouseDown;
			this.HeaderName.MouseMove += this.OkDialog_MouseMove;
			this.HeaderNamePanel.MouseDown += this.OkDialog_MouseDown;
			this.HeaderNamePanel.MouseMove += this.OkDialog_MouseMove;
		}

		/// <summary>
		/// View Window でマウスボタンが最初に押されたときに発生します。
		/// </summary>
		/// <param name="sender">Object</param>
		/// <param name="e">MouseEventHandler</param>
		private void OkDialog_MouseDown(object sender, MouseEventArgs e)
		{
			if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
			{
				this.mousePoint = new Point(e.X, e.Y);
			}
		}

		/// <summary>
		/// View Window　上でマウスポインターが移動したときに発生します。
		/// </summary>
		/// <param name="sender">Object</param>
		/// <param name="e">MouseEventHandler</param>
		private void OkDialog_MouseMove(object sender, MouseEventArgs e)
		{
			if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
			{
				// Moves the dialog by how far the pointer has moved from the press point, measured
				// in the sender's coordinates; pressed at (10,5) and now at (14,3), the dialog
				// moves 4 right and 2 up.
				this.Left += e.X - this.mousePoint.X;
				this.Top += e.Y - this.mousePoint.Y;
			}
		}

		#endregion
	}
}
