/*
 * Lists the handheld's databases as sorted, column-aligned rows and opens details for the chosen
 * one. fillList reads a 2-byte count followed by fixed 100-byte records. Each record becomes a
 * DBSListItem whose ToString is its row. Details hands the selected item, the RemoteForm from the
 * constructor and this window to DBDetail.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

namespace Remote
{
	/// <summary>
	/// Lists the databases stored on the handheld.
	/// </summary>
	public class DBSList : System.Windows.Forms.Form
	{
		/// <summary>
		/// This matches the DBSListItem layout: 36 + 4×5 + 2 + 14×3 = 100.
		/// </summary>
		public const int DBSInfoSize=100;
		private System.Windows.Forms.ListBox lst;
		private System.Windows.Forms.Button btnDone;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnDetails;
		private RemoteForm form;
		public DBSList(RemoteForm form)
		{
			//
			// Required for Windows Form Designer support
			//
			components=null;
			InitializeComponent();
			Icon=new System.Drawing.Icon(RemoteMain.APPICON);

			this.form=form;
			Show();
		}
		System.ComponentModel.Container components;
		
		public void fillList(byte[] b,int off,int len)
		{
			clearList();
			lst.BeginUpdate();
			int end=Math.Min(b.Length,off+len);
			uint num=net.makeint16B(b,off); off+=2;
			// A record is added only if it fits whole before end, a bound that also counts the two
			// count bytes. With off=0 and len=252, records start at 2 and 102. The record at 202
			// would end at 302, so only two are added even if the count is higher.
			for(int i=0;i<num && off+DBSInfoSize<=end;i++)
			{
				DBSListItem item=new DBSListItem(b,off);
				lst.Items.Add(item);
				off+=DBSInfoSize;
			}
			lst.EndUpdate();
			Focus();
			BringToFront();
		}
		public void clearList()
		{
			try
			{
				lst.BeginUpdate();
				lst.Items.Clear();
				lst.EndUpdate();
			}
			catch(Exception)
			{
			}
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
			this.lst = new System.Windows.Forms.ListBox();
			this.btnDone = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.btnDetails = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lst
			// 
			this.lst.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.lst.HorizontalScrollbar = true;
			this.lst.ItemHeight = 14;
			this.lst.Location = new System.Drawing.Point(16, 48);
			this.lst.Name = "lst";
			this.lst.Size = new System.Drawing.Size(456, 284);
			this.lst.Sorted = true;
			this.lst.TabIndex = 0;
			// 
			// btnDone
			// 
			this.btnDone.Location = new System.Drawing.Point(16, 344);
			this.btnDone.Name = "btnDone";
			this.btnDone.Size = new System.Drawing.Size(75, 24);
			this.btnDone.TabIndex = 1;
			this.btnDone.Text = "Done";
			this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(18, 32);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(456, 16);
			this.label1.TabIndex = 2;
			this.label1.Text = "Name                               ID      Type      Size";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.World, ((System.Byte)(0)));
			this.label2.Location = new System.Drawing.Point(18, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(456, 16);
			this.label2.TabIndex = 3;
			this.label2.Text = "                                   Creator         ";
			// 
			// btnDetails
			// 
			this.btnDetails.Location = new System.Drawing.Point(128, 344);
			this.btnDetails.Name = "btnDetails";
			this.btnDetails.Size = new System.Drawing.Size(75, 24);
			this.btnDetails.TabIndex = 4;
			this.btnDetails.Text = "Details";
			this.btnDetails.Click += new System.EventHandler(this.btnDetails_Click);
			// 
			// DBSList
			// 
			this.AcceptButton = this.btnDone;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(488, 381);
			this.Controls.Add(this.btnDetails);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnDone);
			this.Controls.Add(this.lst);
			this.MaximizeBox = false;
			this.Name = "DBSList";
			this.ShowInTaskbar = false;
			this.Text = "Handheld Database List";
			this.ResumeLayout(false);

		}
		#endregion

		private void btnDone_Click(object sender, System.EventArgs e)
		{
			Dispose();
		}

		public void closeWindow()
		{
			try
			{
				Hide();
				Dispose();
			}
			catch(Exception)
			{
			}
		}

		private void btnDetails_Click(object sender, System.EventArgs e)
		{
			// Every entry comes from fillList, so the cast holds; SelectedItem is null when
			// nothing is chosen.
			DBSListItem item=(DBSListItem)lst.SelectedItem;
			if(item==null)
			{
				MessageBox.Show(this,"No item selected","DalveVan HandShare");
				return;
			}
			new DBDetail(item,form,this);
		}
	}
	public class DBSListItem
	{
		public DBSItemType data;
		public DBSListItem(byte[] b,int off)
		{
			int i;

			// 36 byte name
			for(i=0;i<36;i++) if(b[off+i]==0) break;
			data.name=System.Text.Encoding.UTF8.GetString(b,off,i);
			off+=36;

			// 4 byte local id
			data.lid=net.makeint32B(b,off);
			off+=4;

			// 4 byte crid
			for(i=0;i<4;i++) if(b[off+i]==0) b[off+i]=(byte)' ';
			data.crid=System.Text.Encoding.UTF8.GetString(b,off,4);
			off+=4;

			// 4 byte type
			for(i=0;i<4;i++) if(b[off+i]==0) b[off+i]=(byte)' ';
			data.type=System.Text.Encoding.UTF8.GetString(b,off,4);
			off+=4;

			// 4 byte numRecs
			data.numRecs=net.makeint32B(b,off);
			off+=4;

			// 4 byte size (zero if not requested)
			data.size=net.makeint32B(b,off);
			off+=4;

			// 2 byte Attr
			data.attr=(ushort)net.makeint16B(b,off);
			off+=2;

			// 14 byte created
			data.created=net.makedate(b,off);
			off+=14;

			// 14 byte modified
			data.modified=net.makedate(b,off);
			off+=14;

			// 14 byte backup
			data.backup=net.makedate(b,off);
			off+=14;
		}
		public override string ToString()
		{
			// The name is padded to 32 and the size right-aligned to 7, so rows line up under the
			// header labels in the fixed-width font. Longer names are not cut and push the later
			// columns right, and the sorted list orders rows by this string.
			string str=data.name.PadRight(32,' ');
			str+="  ";
			str+=data.crid;
			str+="    ";
			str+=data.type;
			str+="   ";
			string s=data.size.ToString().PadLeft(7,' ');
			str+=s;
			return str;
		}
	}
}
