/*
 * A fixed dialog with one text box, capped at RemoteMain.MAX_MESSAGE_LENGTH characters. Enter and
 * Escape press OK and Cancel, which close it with that DialogResult. GetMessage returns the typed
 * text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Asks for a message to show on the handheld
	/// </summary>
	public class MessageForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// These are protected so a subclass can change the prompt and length limit, as URLChooser
		/// does.
		/// </summary>
		protected System.Windows.Forms.Label promptLabel;
		protected System.Windows.Forms.TextBox messageBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public MessageForm()
		{
			InitializeComponent();
			Icon = new Icon(RemoteMain.APPICON);
			messageBox.MaxLength = RemoteMain.MAX_MESSAGE_LENGTH;
		}

		public string GetMessage()
		{
			return messageBox.Text;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.promptLabel = new System.Windows.Forms.Label();
			this.messageBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(16, 16);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(312, 16);
			this.promptLabel.TabIndex = 0;
			this.promptLabel.Text = "Message to show on the handheld:";
			// 
			// messageBox
			// 
			this.messageBox.Location = new System.Drawing.Point(16, 40);
			this.messageBox.Name = "messageBox";
			this.messageBox.Size = new System.Drawing.Size(312, 20);
			this.messageBox.TabIndex = 1;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(88, 76);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(184, 76);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// 
			// MessageForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(344, 113);
			this.Controls.Add(this.promptLabel);
			this.Controls.Add(this.messageBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MessageForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Send Message";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
