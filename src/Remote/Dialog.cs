/*
 * Modal warning box that shows a caller-supplied title and message with two buttons and a "Don't
 * ask me this again" checkbox. The caller chooses OK/Cancel or Yes/No at construction. After the
 * dialog closes, the caller reads the chosen button from DialogResult and reads WarningActive to
 * learn whether the user opted out.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Remote
{
	public class WarningOptionDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.CheckBox deactivateBox;
		public WarningOptionDialog(string message, bool okCancel) :
			this("Warning",message, okCancel)
		{
		}
		private System.ComponentModel.Container components = null;

		public WarningOptionDialog(string title, string message, bool okCancel)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			SuspendLayout();
			Icon=new Icon(RemoteMain.APPICON);
			Text=title;
			messageLabel.Text=message;
			// For Yes/No the buttons keep their AcceptButton and CancelButton roles, so Enter
			// yields Yes and Escape yields No.
			if(!okCancel)
			{
				button1.Text="Yes";
				button1.DialogResult=DialogResult.Yes;
				button2.Text="No";
				button2.DialogResult=DialogResult.No;
			}

			ResumeLayout(false);
		}

		/// <summary>
		/// True while the checkbox is unchecked; setting it to true clears the box.
		/// </summary>
		public bool WarningActive
		{
			get
			{
				return !deactivateBox.Checked;
			}

			set
			{
				deactivateBox.Checked=!value;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.button2 = new System.Windows.Forms.Button();
			this.deactivateBox = new System.Windows.Forms.CheckBox();
			this.button1 = new System.Windows.Forms.Button();
			this.messageLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// button2
			// 
			this.button2.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button2.Location = new System.Drawing.Point(184, 96);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(77, 23);
			this.button2.TabIndex = 2;
			this.button2.Text = "Cancel";
			this.button2.Click += new System.EventHandler(this.button_Click);
			// 
			// deactivateBox
			// 
			this.deactivateBox.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.deactivateBox.Location = new System.Drawing.Point(96, 64);
			this.deactivateBox.Name = "deactivateBox";
			this.deactivateBox.Size = new System.Drawing.Size(146, 24);
			this.deactivateBox.TabIndex = 4;
			this.deactivateBox.Text = "Don\'t ask me this again.";
			// 
			// button1
			// 
			this.button1.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(80, 96);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(77, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "OK";
			this.button1.Click += new System.EventHandler(this.button_Click);
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(16, 8);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(312, 40);
			this.messageLabel.TabIndex = 5;
			this.messageLabel.Text = "Warning";
			// 
			// WarningOptionDialog
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.button2;
			this.ClientSize = new System.Drawing.Size(338, 135);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.deactivateBox);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "WarningOptionDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Warning";
			this.ResumeLayout(false);

		}
		#endregion

		private void button_Click(object sender, System.EventArgs e)
		{
			Close();
		}

	}
}
