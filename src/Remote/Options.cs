/*
 * Shows a modal dialog that lets the user pick the connection mode (network, local USB or
 * Bluetooth serial) and, for network or serial, the port. The constructor loads the current values
 * from the static net settings. On OK, the chosen values are checked, and any that differ are
 * written to the INI file under the "network" section. The in-memory net settings are not updated
 * here, so callers read Changed after the dialog closes to learn that the stored settings now
 * differ.
 */
namespace Remote
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;


	/// <summary>
	/// Popup window that allows the user to set various program options.
	/// </summary>
	public class Options : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtPort;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.GroupBox connections;
        private System.Windows.Forms.RadioButton tcpRadio;
        private System.Windows.Forms.RadioButton usbRadio;
        private System.Windows.Forms.RadioButton comRadio;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtCom;

        /// <summary>
        /// Set by btnOK_Click whenever it writes a value to the INI file and never cleared, so it
        /// stays true even if a later OK attempt fails validation.
        /// </summary>
        private bool changed;
        private System.ComponentModel.Container components = null;


        /// <summary>
        /// C'tor
        /// </summary>
		public Options()
		{
			InitializeComponent();
            Icon = new Icon(RemoteMain.APPICON);

            txtPort.Text = net.port.ToString();
            txtCom.Text = net.comPortName;

            // A Checked value that changes here raises modeChanged, which enables only the text
            // box for the selected mode.
            usbRadio.Checked = (net.mode == ConnectionMode.USB);
            tcpRadio.Checked = (net.mode == ConnectionMode.TCP);
            comRadio.Checked = (net.mode == ConnectionMode.COM);

            Text = "DalveVan HandShare Options";
		}

		/// <summary>
		/// Return true if we changed any settings
		/// </summary>
		public bool Changed
		{
            get { return changed; }
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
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
            this.label1 = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tcpRadio = new System.Windows.Forms.RadioButton();
            this.connections = new System.Windows.Forms.GroupBox();
            this.usbRadio = new System.Windows.Forms.RadioButton();
            this.comRadio = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.txtCom = new System.Windows.Forms.TextBox();
            this.connections.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label1.Location = new System.Drawing.Point(118, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(112, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "TCP/IP Port Number:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtPort
            // 
            this.txtPort.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.txtPort.Location = new System.Drawing.Point(237, 22);
            this.txtPort.MaxLength = 5;
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(96, 20);
            this.txtPort.TabIndex = 1;
            this.txtPort.Text = "";
            // 
            // btnOK
            // 
            this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOK.Location = new System.Drawing.Point(103, 155);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(207, 154);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // tcpRadio
            // 
            this.tcpRadio.Checked = true;
            this.tcpRadio.Location = new System.Drawing.Point(18, 19);
            this.tcpRadio.Name = "tcpRadio";
            this.tcpRadio.TabIndex = 4;
            this.tcpRadio.TabStop = true;
            this.tcpRadio.Text = "Network";
            this.tcpRadio.CheckedChanged += new System.EventHandler(this.modeChanged);
            // 
            // connections
            // 
            this.connections.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.connections.Controls.Add(this.label2);
            this.connections.Controls.Add(this.txtCom);
            this.connections.Controls.Add(this.comRadio);
            this.connections.Controls.Add(this.usbRadio);
            this.connections.Controls.Add(this.tcpRadio);
            this.connections.Controls.Add(this.label1);
            this.connections.Controls.Add(this.txtPort);
            this.connections.Location = new System.Drawing.Point(17, 18);
            this.connections.Name = "connections";
            this.connections.Size = new System.Drawing.Size(348, 117);
            this.connections.TabIndex = 5;
            this.connections.TabStop = false;
            this.connections.Text = "Connections";
            // 
            // usbRadio
            // 
            this.usbRadio.Location = new System.Drawing.Point(18, 47);
            this.usbRadio.Name = "usbRadio";
            this.usbRadio.TabIndex = 5;
            this.usbRadio.Text = "Local USB";
            this.usbRadio.CheckedChanged += new System.EventHandler(this.modeChanged);
            // 
            // comRadio
            // 
            this.comRadio.Location = new System.Drawing.Point(18, 75);
            this.comRadio.Name = "comRadio";
            this.comRadio.Size = new System.Drawing.Size(114, 24);
            this.comRadio.TabIndex = 6;
            this.comRadio.Text = "BlueTooth Serial";
            this.comRadio.CheckedChanged += new System.EventHandler(this.modeChanged);
            // 
            // label2
            // 
            this.label2.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.label2.Location = new System.Drawing.Point(165, 78);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 16);
            this.label2.TabIndex = 7;
            this.label2.Text = "COM Port:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtCom
            // 
            this.txtCom.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.txtCom.Location = new System.Drawing.Point(237, 75);
            this.txtCom.MaxLength = 5;
            this.txtCom.Name = "txtCom";
            this.txtCom.Size = new System.Drawing.Size(96, 20);
            this.txtCom.TabIndex = 8;
            this.txtCom.Text = "";
            // 
            // Options
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 193);
            this.Controls.Add(this.connections);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Options";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.connections.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		/// <summary>
		/// m starts at the current mode, so if no radio button is checked the mode is left as it
		/// is. Any return before the end leaves the dialog open with DialogResult unset.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
            int p;
            ConnectionMode m = net.mode;

            if (usbRadio.Checked)
            {
                m = ConnectionMode.USB;
            }
            else if (tcpRadio.Checked)
            {
                // Check for a valid port number
                try
                {
                    // int.Parse throws on empty or non-numeric text; the catch below turns that
                    // into the same "Invalid port number" message.
                    p = int.Parse(txtPort.Text);
                    if (p < 1)
                    {
                        MessageBox.Show(this, "Invalid port number",
                                        "DalveVan HandShare");
                        return;
                    }
                    // IPEndPoint.MaxPort is 65535, so the accepted range is 1 to 65535; for
                    // example, "70000" parses but stops here.
                    if (p > System.Net.IPEndPoint.MaxPort)
                    {
                        MessageBox.Show(this, "Port must be less than 65536",
                                        "DalveVan HandShare");
                        return;
                    }

                    // The raw text box string is stored, not the parsed p, and only when the
                    // parsed value differs from the current port.
                    if (net.port != p)
                    {
                        changed = true;
                        INI.IniFile.WriteValue(RemoteMain.INI_PATH, "network",
                                                "port", txtPort.Text);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(this, "Invalid port number",
                                     "DalveVan HandShare");
                    return;
                }

                m = ConnectionMode.TCP;
            }
            else if (comRadio.Checked)
            {
                try
                {
                    if (!txtCom.Text.Equals(net.comPortName))
                    {
                        changed = true;
                        INI.IniFile.WriteValue(RemoteMain.INI_PATH, "network",
                                                "comPort", txtCom.Text);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(this, "Invalid port number",
                                     "DalveVan HandShare");
                    return;
                }

                m = ConnectionMode.COM;
            }

            // set the connection mode
            if (m != net.mode)
            {
                changed = true;
                INI.IniFile.WriteValue(RemoteMain.INI_PATH, "network", "mode", ((int)m).ToString());
            }

			// Assigning DialogResult closes the modal dialog with OK.
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// btnCancel also carries DialogResult.Cancel, so the dialog ends that way as well as being
		/// disposed here.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			Dispose();
		}

        private void modeChanged(object sender, EventArgs args)
        {
            txtPort.Enabled = tcpRadio.Checked;
            txtCom.Enabled = comRadio.Checked;
        }
    }
}
