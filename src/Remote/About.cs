/*
 * Builds a fixed dialog with the reseller logo and one label showing the application name, product
 * version, reseller details and the registration state. The OK button closes it with
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Shows the program version, the reseller and the registration state
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox logoBox;
		private System.Windows.Forms.Label infoLabel;
		private System.Windows.Forms.Button okButton;

		public About(bool splash)
		{
			InitializeComponent();
			Icon = new Icon(RemoteMain.APPICON);
			Text = "About " + RemoteMain.APPNAME;
			logoBox.Image = RemoteMain.RESELLER_LOGO;
			// The text is built once here, so a change to RemoteMain.Trial after the dialog is
			// created does not show until a new one is made.
			infoLabel.Text = RemoteMain.APPNAME + "\nVersion " + Application.ProductVersion +
				"\n\n" + RemoteMain.RESELLER + "\n" + RemoteMain.RESELLER_LINK + "\n\n" +
				(RemoteMain.Trial ? "Trial version: this device is not registered." : "This device is registered.");
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.logoBox = new System.Windows.Forms.PictureBox();
			this.infoLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// logoBox
			// 
			this.logoBox.Location = new System.Drawing.Point(16, 16);
			this.logoBox.Name = "logoBox";
			this.logoBox.Size = new System.Drawing.Size(96, 96);
			this.logoBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.logoBox.TabIndex = 0;
			this.logoBox.TabStop = false;
			// 
			// infoLabel
			// 
			this.infoLabel.Location = new System.Drawing.Point(128, 16);
			this.infoLabel.Name = "infoLabel";
			this.infoLabel.Size = new System.Drawing.Size(232, 112);
			this.infoLabel.TabIndex = 1;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(150, 136);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			// 
			// About
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(376, 173);
			this.Controls.Add(this.logoBox);
			this.Controls.Add(this.infoLabel);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "About";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}
		#endregion
	}
}
