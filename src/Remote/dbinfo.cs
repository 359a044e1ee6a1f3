/*
 * Decodes one fixed-layout device report from a byte buffer and shows it as read-only text. The
 * constructor shows the window empty at once, and fill later parses the buffer and rewrites the
 * whole text box. Done and closeWindow both dispose the form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

namespace Remote
{
	/// <summary>
	/// Shows information about the handheld device.
	/// </summary>
	public class DeviceInfo : System.Windows.Forms.Form
	{
		protected System.Windows.Forms.TextBox txt;
		private System.Windows.Forms.Button btnDone;

		public DeviceInfo()
		{
			//
			// Required for Windows Form Designer support
			//
			components=null;
			InitializeComponent();
			Icon=new System.Drawing.Icon(RemoteMain.APPICON);
			Show();
		}
		System.ComponentModel.Container components;

		/// <summary>
		/// Reads 116 bytes from off: three 4-byte memory values, a 41-byte name, a 25-byte serial,
		/// 4-byte company and device codes, a 16-byte MAC field, three 2-byte values and eight
		/// single bytes.
		/// </summary>
		public void fill(byte[] b,int off,int len)
		{
			DeviceInfoType info;
			info.memTotal=net.makeint32B(b,off); off+=4;
			info.memFree=net.makeint32B(b,off); off+=4;
			info.memChunk=net.makeint32B(b,off); off+=4;
			int i;
			// The name ends at the first zero byte. For bytes 'A','n','n',0 the loop stops at i=3
			// and three bytes are decoded, yet off still moves by the full 41. Without a zero, all
			// 41 bytes are used.
			for(i=0;i<41;i++)
				if(b[off+i]==0) break;
			info.name=System.Text.Encoding.UTF8.GetString(b,off,i); off+=41;
			info.serial="Unknown";
			// A first byte of 255 marks the serial as absent, which leaves "Unknown".
			if(b[off]!=255)
			{
				for(i=0;i<25;i++)
					if(b[off+i]==0) break;
				info.serial=System.Text.Encoding.UTF8.GetString(b,off,i);
			}
			off+=25;
			// Company and device are always decoded as exactly four bytes, with no scan for a zero
			// terminator.
			info.company=System.Text.Encoding.UTF8.GetString(b,off,4); off+=4;
			info.device=System.Text.Encoding.UTF8.GetString(b,off,4); off+=4;
			info.mac="Unknown";
			// For the MAC field, a leading zero byte marks it as absent instead.
			if(b[off]!=0)
			{
				for(i=0;i<16;i++)
					if(b[off+i]==0) break;
				info.mac=System.Text.Encoding.UTF8.GetString(b,off,i);
			}
			off+=16;
			info.verBuild=(ushort)net.makeint16B(b,off); off+=2;
			info.width=(ushort)net.makeint16B(b,off); off+=2;
			info.height=(ushort)net.makeint16B(b,off); off+=2;
			info.bitDepth=b[off++];
			info.color=b[off++];
			info.verInfo=b[off++];
			info.verMajor=b[off++];
			info.verMinor=b[off++];
			info.verFix=b[off++];
			info.verStage=b[off++];
			info.pixelSampling=b[off++];

			// Each call rebuilds the text from scratch, and every line ends in CR LF for the
			// multiline box.
			txt.Text="";
			txt.Text+=string.Format("PalmOS® Version = {0}.{1}.{2} Stage {3} Build {4}\r\n",
				info.verMajor,info.verMinor,info.verFix,info.verStage,info.verBuild);
			txt.Text+=string.Format("HotSync Name = {0}\r\n",info.name);
			txt.Text+=string.Format("Screen Size = {0} x {1}\r\n",info.width,info.height);

			txt.Text+=string.Format("Screen is {0}color capable\r\n",(info.color==0?"not ":""));
			txt.Text+=string.Format("Default Screen Depth = {0}\r\n",info.bitDepth);
			txt.Text+=string.Format("Serial Number = {0}\r\n",info.serial);
			txt.Text+=string.Format("Total Memory = {0} bytes\r\n",info.memTotal);
			txt.Text+=string.Format("Free Memory = {0} bytes\r\n",info.memFree);
			txt.Text+=string.Format("Free Chunk = {0} bytes\r\n",info.memChunk);
			txt.Text+=string.Format("MAC Address = {0}\r\n",info.mac);
			txt.Text+=string.Format("Company ID = {0}\r\n",info.company);
			txt.Text+=string.Format("Device ID = {0}\r\n",info.device);
			txt.Text+=string.Format("Pixel Sampling {0}\r\n",(info.pixelSampling==0?"Off":"On"));
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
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
			this.txt = new System.Windows.Forms.TextBox();
			this.btnDone = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txt
			// 
			this.txt.Location = new System.Drawing.Point(16, 32);
			this.txt.Multiline = true;
			this.txt.Name = "txt";
			this.txt.ReadOnly = true;
			this.txt.Size = new System.Drawing.Size(264, 176);
			this.txt.TabIndex = 0;
			this.txt.Text = "";
			// 
			// btnDone
			// 
			this.btnDone.Location = new System.Drawing.Point(16, 232);
			this.btnDone.Name = "btnDone";
			this.btnDone.TabIndex = 1;
			this.btnDone.Text = "Done";
			this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
			// 
			// DeviceInfo
			// 
			this.AcceptButton = this.btnDone;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Controls.Add(this.btnDone);
			this.Controls.Add(this.txt);
			this.MaximizeBox = false;
			this.Name = "DeviceInfo";
			this.ShowInTaskbar = false;
			this.Text = "Device Information";
			this.ResumeLayout(false);

		}
		#endregion

		private void btnDone_Click(object sender, System.EventArgs e)
		{
			Dispose();
		}

		public void closeWindow()
		{
			// Any exception from Hide or Dispose is discarded here.
			try
			{
				Hide();
				Dispose();
			}
			catch(Exception)
			{
			}
		}
	}
}
