/*
 * Tells the user about the trial for the device id passed in. It shows an expiry notice once the
 * trial has ended, or otherwise the number of whole days left, counted from
 * RemoteMain.INSTALL_DATE plus TRIAL_PERIOD days.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Tells the user how much of the trial period is left for an unregistered device
	/// </summary>
	public class TrialForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.Button okButton;

		public TrialForm(string id)
		{
			InitializeComponent();
			Icon = new Icon("Form.ico");
			if (isExpired())
			{
				messageLabel.Text = "The " + RemoteMain.TRIAL_PERIOD + " day trial of " + RemoteMain.APPNAME +
					" for device '" + id + "' has expired.\n\nPlease contact " + RemoteMain.RESELLER +
					" to register your device.";
			}
			else
			{
				messageLabel.Text = "Device '" + id + "' is not registered.\n\nYou have " + daysLeft() +
					" day(s) left of the " + RemoteMain.TRIAL_PERIOD + " day trial of " + RemoteMain.APPNAME + ".";
			}
		}

		private int daysLeft()
		{
			// The install time is dropped before the trial length is added. So a 30-day trial
			// installed on day 1 gives 30 on day 1 and 0 on day 31.
			return (RemoteMain.INSTALL_DATE.Date.AddDays(RemoteMain.TRIAL_PERIOD) - DateTime.Today).Days;
		}

		/// <summary>
		/// True once the trial period has ended
		/// </summary>
		public bool isExpired()
		{
			// A count of 0 already counts as expired, and so does any negative count after that.
			return daysLeft() <= 0;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.messageLabel = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(16, 16);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(312, 72);
			this.messageLabel.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(131, 96);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// 
			// TrialForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(344, 133);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TrialForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "DalveVan HandShare - Trial";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
