namespace JPathCapture
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	partial class OkDialog
	{
		/// <summary>
		/// 必要なデザイナー変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private PictureBox DialogImage;
		private Label MessageLabel;
		private Button OkButton;
		private Panel WindowBoder;
		private Label HeaderName;
		private Button CloseButton;
		private TableLayoutPanel HeaderPanel;
		private Panel HeaderNamePanel;
		private Point mousePoint;
		private System.IO.Stream imageStream;

		#region Windows フォーム デザイナーで生成されたコード
		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing)
			{
				// 表示した画像とその読み込み元のストリームを解放
				this.DialogImage.Image?.Dispose();
				this.imageStream?.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.DialogImage = new PictureBox();
			this.MessageLabel = new Label();
			this.OkButton = new Button();
			this.HeaderName = new Label();
			this.CloseButton = new Button();
			this.WindowBoder = new Panel();
			this.HeaderPanel = new TableLayoutPanel();
			this.HeaderNamePanel = new Panel();
			((System.ComponentModel.ISupportInitialize)(this.DialogImage)).BeginInit();
			this.WindowBoder.SuspendLayout();
			this.HeaderPanel.SuspendLayout();
			this.HeaderNamePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// DialogImage
			// 
			this.DialogImage.Location = new System.Drawing.Point(20, 75);
			this.DialogImage.Name = "DialogImage";
			this.DialogImage.Size = new System.Drawing.Size(32, 32);
			this.DialogImage.TabIndex = 0;
			this.DialogImage.TabStop = false;
			// 
			// MessageLabel
			// 
			this.MessageLabel.AutoSize = true;
			this.MessageLabel.Font = new System.Drawing.Font("", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.MessageLabel.Location = new System.Drawing.Point(60, 80);
			this.MessageLabel.Margin = new Padding(3, 3, 3, 3);
			this.MessageLabel.MaximumSize = new Size(190, 45);
			this.MessageLabel.MinimumSize = new Size(190, 16);
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Size = new System.Drawing.Size(190, 16);
			this.MessageLabel.TabIndex = 1;
			// 
			// OkButton
			// 
			this.OkButton.BackColor = SystemColors.ButtonFace;
			this.OkButton.DialogResult = DialogResult.Cancel;
			this.OkButton.FlatAppearance.BorderColor = SystemColors.Window;
			this.OkButton.FlatAppearance.BorderSize = 0;
			this.OkButton.FlatStyle = FlatStyle.Popup;
			this.OkButton.Font = new System.Drawing.Font("", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.OkButton.Location = new System.Drawing.Point(95, 140);
			this.OkButton.Margin = new Padding(0, 0, 0, 0);
			this.OkButton.Name = "OkButton";
			this.OkButton.Size = new System.Drawing.Size(80, 23);
			this.OkButton.TabIndex = 2;
			this.OkButton.Text = "OK";
			this.OkButton.UseVisualStyleBackColor = false;
			this.OkButton.Click += new System.EventHandler(this.ClickOkButton);
			// 
			// HeaderName
			// 
			this.HeaderName.AutoSize = true;
			this.HeaderName.BackColor = SystemColors.MenuBar;
			this.HeaderName.Font = new System.Drawing.Font("", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
			this.HeaderName.Location = new System.Drawing.Point(17, 8);
			this.HeaderName.MaximumSize = new Size(100, 14);
			this.HeaderName.MinimumSize = new Size(100, 14);
			this.HeaderName.Name = "HeaderName";
			this.HeaderName.Size = new System.Drawing.Size(100, 14);
			this.HeaderName.TabIndex = 4;
			// 
			// CloseButton
			// 
			this.CloseButton.BackColor = SystemColors.MenuBar;
			this.CloseButton.BackgroundImageLayout = ImageLayout.Center;
			this.CloseButton.FlatAppearance.BorderColor = SystemColors.MenuBar;
			this.CloseButton.FlatAppearance.BorderSize = 0;
			this.CloseButton.FlatAppearance.MouseOverBackColor = Color.Red;
			this.CloseButton.FlatStyle = FlatStyle.Flat;
			this.CloseButton.Font = new System.Drawing.Font("Marlett", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(2)));
			this.CloseButton.Location = new System.Drawing.Point(235, 0);
			this.CloseButton.Margin = new Padding(0);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(31, 30);
			this.CloseButton.TabIndex = 0;
			this.CloseButton.TabStop = false;
			this.CloseButton.Text = "r";
			this.CloseButton.UseVisualStyleBackColor = false;
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// WindowBoder
			// 
			this.WindowBoder.BackColor = SystemColors.Window;
			this.WindowBoder.BorderStyle = BorderStyle.FixedSingle;
			this.WindowBoder.Controls.Add(this.HeaderPanel);
			this.WindowBoder.ForeColor = SystemColors.ControlText;
			this.WindowBoder.Location = new Point(0, 0);
			this.WindowBoder.Margin = new Padding(0);
			this.WindowBoder.Name = "WindowBoder";
			this.WindowBoder.Size = new Size(268, 178);
			this.WindowBoder.TabIndex = 5;
			// 
			// HeaderPanel
			// 
			this.HeaderPanel.ColumnCount = 2;
			this.HeaderPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 88.7218F));
			this.HeaderPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11.2782F));
			this.HeaderPanel.Controls.Add(this.CloseButton, 1, 0);
			this.HeaderPanel.Controls.Add(this.HeaderNamePanel, 0, 0);
			this.HeaderPanel.Dock = DockStyle.Top;
			this.HeaderPanel.Location = new Point(0, 0);
			this.HeaderPanel.Name = "HeaderPanel";
			this.HeaderPanel.RowCount = 1;
			this.HeaderPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
			this.HeaderPanel.Size = new Size(266, 30);
			this.HeaderPanel.TabIndex = 0;
			// 
			// HeaderNamePanel
			// 
			this.HeaderNamePanel.BackColor = SystemColors.MenuBar;
			this.HeaderNamePanel.Controls.Add(this.HeaderName);
			this.HeaderNamePanel.Dock = DockStyle.Fill;
			this.HeaderNamePanel.Location = new Point(0, 0);
			this.HeaderNamePanel.Margin = new Padding(0);
			this.HeaderNamePanel.Name = "HeaderNamePanel";
			this.HeaderNamePanel.Size = new Size(235, 30);
			this.HeaderNamePanel.TabIndex = 0;
			// 
			// OkDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.ControlLightLight;
			this.CancelButton = this.OkButton;
			this.CausesValidation = false;
			this.ClientSize = new Size(268, 178);
			this.ControlBox = false;
			this.Controls.Add(this.OkButton);
			this.Controls.Add(this.MessageLabel);
			this.Controls.Add(this.DialogImage);
			this.Controls.Add(this.WindowBoder);
			this.FormBorderStyle = FormBorderStyle.None;
			this.KeyPreview = true;
			this.Name = "OkDialog";
			this.Load += new System.EventHandler(this.OkDialog_Load);
			this.MouseDown += new MouseEventHandler(this.OkDialog_MouseDown);
			this.MouseMove += new MouseEventHandler(this.OkDialog_MouseMove);
			((System.ComponentModel.ISupportInitialize)(this.DialogImage)).EndInit();
			this.WindowBoder.ResumeLayout(false);
			this.HeaderPanel.ResumeLayout(false);
			this.HeaderNamePanel.ResumeLayout(false);
			this.HeaderNamePanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
