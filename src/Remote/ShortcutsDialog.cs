/*
 * A fixed dialog listing the keyboard and mouse functions in a read-only multi-line text box that
 * the constructor fills once. The OK button, also pressed by Enter, closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Lists the keyboard and mouse functions
	/// </summary>
	public class ShortcutsDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox txt;
		private System.Windows.Forms.Button okButton;

		public ShortcutsDialog()
		{
			InitializeComponent();
			Icon = new Icon(RemoteMain.APPICON);
			// A tab separates each key from its function. Each line ends in \r\n, the pair a
			// multiline TextBox needs to break lines.
			txt.Text =
				"Home\tHome key\r\n" +
				"F1 - F4\tApplication buttons 1 - 4\r\n" +
				"F5\tRefresh the screen\r\n" +
				"F9\tMenu key\r\n" +
				"F10\tFind key\r\n" +
				"Arrows\tArrow keys\r\n" +
				"Ctrl+Arrows\tNavigation (5-way) keys\r\n" +
				"Shift+Left/Right\tSelection left/right\r\n" +
				"Numpad +\tSelect (navigation center)\r\n" +
				"Numpad -\tJog dial back\r\n" +
				"Mouse wheel\tJog dial up/down\r\n" +
				"Middle button\tJog dial push/release\r\n" +
				"Ctrl (held)\tDraw on the screen in presentation mode\r\n" +
				"Other keys\tTyped on the handheld\r\n";
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.txt = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txt
			// 
			this.txt.Location = new System.Drawing.Point(16, 16);
			this.txt.Multiline = true;
			this.txt.Name = "txt";
			this.txt.ReadOnly = true;
			this.txt.Size = new System.Drawing.Size(344, 224);
			this.txt.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(150, 252);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// 
			// ShortcutsDialog
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(376, 289);
			this.Controls.Add(this.txt);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ShortcutsDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Keyboard/Mouse Functions";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
