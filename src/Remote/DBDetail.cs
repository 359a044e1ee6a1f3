/*
 * A modal dialog for one handheld database: it shows the name, creator ID, type, size, record
 * count and dates from a DBSListItem, and shows each header attribute bit as a checkbox. The
 * constructor fills every control from the item's data and then arms the ready flag, so that only
 * later checkbox changes enable Update. It then blocks in ShowDialog until the dialog closes.
 * Update rebuilds the attribute word from the checkboxes and sends it, keyed by the database's
 * lid, through the RemoteForm. Delete sends a delete command for the same lid.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Remote
{
	public class DBDetail : Form
	{
		private System.Windows.Forms.Button btnDone;
		private System.Windows.Forms.CheckBox chkReadOnly;
		private System.Windows.Forms.CheckBox chkBackup;
		private System.Windows.Forms.CheckBox chkStream;
		private System.Windows.Forms.CheckBox chkHidden;
		private System.Windows.Forms.CheckBox chkCopyProtect;
		private System.Windows.Forms.CheckBox chkOKInstallNew;
		private System.Windows.Forms.CheckBox chkReset;
		private System.Windows.Forms.CheckBox chkDirty;
		private System.Windows.Forms.CheckBox chkLaunch;
		private System.Windows.Forms.CheckBox chkOpen;
		private System.Windows.Forms.CheckBox chkResource;
		private System.Windows.Forms.TextBox txtName;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtCRID;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtType;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lblSize;
		private RemoteForm form;
		private DBSListItem dbi;
		private DBSList parent;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.TabPage tabPage3;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label lblCreated;
		private System.Windows.Forms.Label lblModified;
		private System.Windows.Forms.Label lblBackup;
		private System.Windows.Forms.CheckBox chkBundle;
		private System.Windows.Forms.CheckBox chkRecycle;
		private System.Windows.Forms.Button btnUpdate;
		/// <summary>
		/// Single-bit masks for the database's 16-bit attribute word. No mask here covers bits
		/// 0x1000 through 0x4000, so btnUpdate_Click passes those bits through unchanged from the
		/// cached value.
		/// </summary>
		private ushort dmHdrAttrResDB = 0x0001;  // Resource database (if not set then it's a data database)
		private ushort dmHdrAttrReadOnly = 0x0002;  // Read Only database
		private ushort dmHdrAttrAppInfoDirty = 0x0004;  // Set if Application Info block is dirty.
		private ushort dmHdrAttrBackup = 0x0008;  // Set if database should be backed up to PC
		private ushort dmHdrAttrOKToInstallNewer = 0x0010;  // Set if application can handle its own newer version
		private ushort dmHdrAttrResetAfterInstall = 0x0020;  // Set to reset machine after installation of this database
		private ushort dmHdrAttrCopyPrevention = 0x0040;  // Set for copy protection
		private ushort dmHdrAttrStream = 0x0080;  // Set if this is a stream file
		private ushort dmHdrAttrHidden = 0x0100;
		private ushort dmHdrAttrLaunchableData = 0x0200;  // Set if this is a database of data that can be "launched" by launcher.
		private ushort dmHdrAttrRecyclable = 0x0400;
		private ushort dmHdrAttrBundle = 0x0800;  // Set if this database is associated with bundle
		/// <summary>
		/// The Open checkbox is disabled and btnUpdate_Click never writes this bit, so Open is
		/// display-only and keeps its original value on update.
		/// </summary>
		private ushort dmHdrAttrOpen = 0x8000;  // Open mode

        private System.Windows.Forms.Button btnDelete;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
		/// <summary>
		/// Setting Checked in the constructor raises CheckedChanged. Without this guard, loading
		/// the flags would enable Update before the user had changed anything.
		/// </summary>
		private bool ready=false;
		
		public DBDetail(DBSListItem dbi,RemoteForm form,DBSList parent)
		{
			InitializeComponent();
			Icon = new System.Drawing.Icon(RemoteMain.APPICON);
			this.form = form;
			this.parent = parent;
			this.dbi = dbi;
			DBSItemType x = dbi.data;
			// Each set bit checks its box, and a clear bit leaves the box unchecked. For example,
			// attr 0x000A checks Read Only (0x0002) and Backup (0x0008) only.
			if ((x.attr & dmHdrAttrResDB) > 0) chkResource.Checked = true;
			if ((x.attr & dmHdrAttrReadOnly) > 0) chkReadOnly.Checked = true;
			if ((x.attr & dmHdrAttrAppInfoDirty) > 0) chkDirty.Checked = true;
			if ((x.attr & dmHdrAttrBackup) > 0) chkBackup.Checked = true;
			if ((x.attr & dmHdrAttrOKToInstallNewer) > 0) chkOKInstallNew.Checked = true;
			if ((x.attr & dmHdrAttrResetAfterInstall) > 0) chkReset.Checked = true;
			if ((x.attr & dmHdrAttrCopyPrevention) > 0) chkCopyProtect.Checked = true;
			if ((x.attr & dmHdrAttrStream) > 0) chkStream.Checked = true;
			if ((x.attr & dmHdrAttrHidden) > 0) chkHidden.Checked = true;
			if ((x.attr & dmHdrAttrLaunchableData) > 0) chkLaunch.Checked = true;
			if ((x.attr & dmHdrAttrOpen) > 0) chkOpen.Checked = true;
			if ((x.attr & dmHdrAttrBundle) > 0) chkBundle.Checked = true;
			if ((x.attr & dmHdrAttrRecyclable) > 0) chkRecycle.Checked = true;
			
			txtName.Text = x.name;
			// The string forms are left-padded with spaces to at least four characters, which
			// matches the four-character MaxLength of these boxes.
			txtCRID.Text = x.crid.ToString().PadLeft(4,' ');
			txtType.Text = x.type.ToString().PadLeft(4,' ');
  			lblSize.Text = x.size + " Bytes  " + x.numRecs + " Records";
  			lblCreated.Text = x.created;
  			lblModified.Text = x.modified;
  			lblBackup.Text = x.backup;
			// Done with setup, start watching for object changes
			ready = true;
			btnUpdate.Hide();
            btnDelete.Hide();
			// ShowDialog blocks, so the constructor returns to its caller only after the dialog is
			// closed, with parent as its owner.
			ShowDialog(parent);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer container is released here; the remaining cleanup is left to the
			// base Form.
			if (disposing)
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
			this.btnDone = new System.Windows.Forms.Button();
			this.chkResource = new System.Windows.Forms.CheckBox();
			this.chkOpen = new System.Windows.Forms.CheckBox();
			this.chkLaunch = new System.Windows.Forms.CheckBox();
			this.chkDirty = new System.Windows.Forms.CheckBox();
			this.chkReset = new System.Windows.Forms.CheckBox();
			this.chkOKInstallNew = new System.Windows.Forms.CheckBox();
			this.chkCopyProtect = new System.Windows.Forms.CheckBox();
			this.chkHidden = new System.Windows.Forms.CheckBox();
			this.chkStream = new System.Windows.Forms.CheckBox();
			this.chkBackup = new System.Windows.Forms.CheckBox();
			this.chkReadOnly = new System.Windows.Forms.CheckBox();
			this.txtName = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtCRID = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.txtType = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.lblSize = new System.Windows.Forms.Label();
			this.tabControl = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.chkRecycle = new System.Windows.Forms.CheckBox();
			this.chkBundle = new System.Windows.Forms.CheckBox();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.lblBackup = new System.Windows.Forms.Label();
			this.lblModified = new System.Windows.Forms.Label();
			this.lblCreated = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.btnUpdate = new System.Windows.Forms.Button();
			this.btnDelete = new System.Windows.Forms.Button();
			this.tabControl.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnDone
			// 
			this.btnDone.Location = new System.Drawing.Point(8, 224);
			this.btnDone.Name = "btnDone";
			this.btnDone.Size = new System.Drawing.Size(75, 24);
			this.btnDone.TabIndex = 0;
			this.btnDone.Text = "Done";
			this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
			// 
			// chkResource
			// 
			this.chkResource.Location = new System.Drawing.Point(136, 96);
			this.chkResource.Name = "chkResource";
			this.chkResource.Size = new System.Drawing.Size(112, 18);
			this.chkResource.TabIndex = 10;
			this.chkResource.Text = "Resource DB";
			this.chkResource.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkOpen
			// 
			this.chkOpen.Enabled = false;
			this.chkOpen.Location = new System.Drawing.Point(136, 74);
			this.chkOpen.Name = "chkOpen";
			this.chkOpen.Size = new System.Drawing.Size(112, 18);
			this.chkOpen.TabIndex = 9;
			this.chkOpen.Text = "Open";
			this.chkOpen.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkLaunch
			// 
			this.chkLaunch.Location = new System.Drawing.Point(136, 52);
			this.chkLaunch.Name = "chkLaunch";
			this.chkLaunch.Size = new System.Drawing.Size(112, 18);
			this.chkLaunch.TabIndex = 8;
			this.chkLaunch.Text = "Launchable";
			this.chkLaunch.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkDirty
			// 
			this.chkDirty.Location = new System.Drawing.Point(136, 30);
			this.chkDirty.Name = "chkDirty";
			this.chkDirty.Size = new System.Drawing.Size(112, 18);
			this.chkDirty.TabIndex = 7;
			this.chkDirty.Text = "App Info Is Dirty";
			this.chkDirty.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkReset
			// 
			this.chkReset.Location = new System.Drawing.Point(136, 8);
			this.chkReset.Name = "chkReset";
			this.chkReset.Size = new System.Drawing.Size(112, 18);
			this.chkReset.TabIndex = 6;
			this.chkReset.Text = "Reset After Install";
			this.chkReset.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkOKInstallNew
			// 
			this.chkOKInstallNew.Location = new System.Drawing.Point(16, 118);
			this.chkOKInstallNew.Name = "chkOKInstallNew";
			this.chkOKInstallNew.Size = new System.Drawing.Size(104, 18);
			this.chkOKInstallNew.TabIndex = 5;
			this.chkOKInstallNew.Text = "Ok Install New";
			this.chkOKInstallNew.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkCopyProtect
			// 
			this.chkCopyProtect.Location = new System.Drawing.Point(16, 96);
			this.chkCopyProtect.Name = "chkCopyProtect";
			this.chkCopyProtect.Size = new System.Drawing.Size(104, 18);
			this.chkCopyProtect.TabIndex = 4;
			this.chkCopyProtect.Text = "Copy Protect";
			this.chkCopyProtect.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkHidden
			// 
			this.chkHidden.Location = new System.Drawing.Point(16, 74);
			this.chkHidden.Name = "chkHidden";
			this.chkHidden.Size = new System.Drawing.Size(104, 18);
			this.chkHidden.TabIndex = 3;
			this.chkHidden.Text = "Hidden";
			this.chkHidden.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkStream
			// 
			this.chkStream.Location = new System.Drawing.Point(16, 52);
			this.chkStream.Name = "chkStream";
			this.chkStream.Size = new System.Drawing.Size(104, 18);
			this.chkStream.TabIndex = 2;
			this.chkStream.Text = "Stream";
			this.chkStream.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkBackup
			// 
			this.chkBackup.Location = new System.Drawing.Point(16, 30);
			this.chkBackup.Name = "chkBackup";
			this.chkBackup.Size = new System.Drawing.Size(104, 18);
			this.chkBackup.TabIndex = 1;
			this.chkBackup.Text = "Backup";
			this.chkBackup.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkReadOnly
			// 
			this.chkReadOnly.Location = new System.Drawing.Point(16, 8);
			this.chkReadOnly.Name = "chkReadOnly";
			this.chkReadOnly.Size = new System.Drawing.Size(104, 18);
			this.chkReadOnly.TabIndex = 0;
			this.chkReadOnly.Text = "Read Only";
			this.chkReadOnly.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// txtName
			// 
			this.txtName.Location = new System.Drawing.Point(72, 24);
			this.txtName.MaxLength = 32;
			this.txtName.Name = "txtName";
			this.txtName.ReadOnly = true;
			this.txtName.Size = new System.Drawing.Size(180, 20);
			this.txtName.TabIndex = 2;
			this.txtName.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 20);
			this.label1.TabIndex = 3;
			this.label1.Text = "Name";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 58);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 20);
			this.label2.TabIndex = 4;
			this.label2.Text = "Creator ID";
			// 
			// txtCRID
			// 
			this.txtCRID.Location = new System.Drawing.Point(72, 58);
			this.txtCRID.MaxLength = 4;
			this.txtCRID.Name = "txtCRID";
			this.txtCRID.ReadOnly = true;
			this.txtCRID.Size = new System.Drawing.Size(48, 20);
			this.txtCRID.TabIndex = 5;
			this.txtCRID.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(130, 58);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(40, 20);
			this.label3.TabIndex = 6;
			this.label3.Text = "Type";
			// 
			// txtType
			// 
			this.txtType.Location = new System.Drawing.Point(178, 58);
			this.txtType.MaxLength = 4;
			this.txtType.Name = "txtType";
			this.txtType.ReadOnly = true;
			this.txtType.Size = new System.Drawing.Size(48, 20);
			this.txtType.TabIndex = 7;
			this.txtType.Text = "";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 92);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(48, 20);
			this.label4.TabIndex = 8;
			this.label4.Text = "Size";
			// 
			// lblSize
			// 
			this.lblSize.Location = new System.Drawing.Point(64, 92);
			this.lblSize.Name = "lblSize";
			this.lblSize.Size = new System.Drawing.Size(192, 20);
			this.lblSize.TabIndex = 9;
			// 
			// tabControl
			// 
			this.tabControl.Controls.Add(this.tabPage1);
			this.tabControl.Controls.Add(this.tabPage2);
			this.tabControl.Controls.Add(this.tabPage3);
			this.tabControl.Location = new System.Drawing.Point(8, 8);
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(272, 200);
			this.tabControl.TabIndex = 10;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.txtName);
			this.tabPage1.Controls.Add(this.label1);
			this.tabPage1.Controls.Add(this.label2);
			this.tabPage1.Controls.Add(this.txtCRID);
			this.tabPage1.Controls.Add(this.label3);
			this.tabPage1.Controls.Add(this.txtType);
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Controls.Add(this.lblSize);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(264, 174);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "General";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.chkRecycle);
			this.tabPage2.Controls.Add(this.chkBundle);
			this.tabPage2.Controls.Add(this.chkHidden);
			this.tabPage2.Controls.Add(this.chkStream);
			this.tabPage2.Controls.Add(this.chkLaunch);
			this.tabPage2.Controls.Add(this.chkOpen);
			this.tabPage2.Controls.Add(this.chkBackup);
			this.tabPage2.Controls.Add(this.chkReadOnly);
			this.tabPage2.Controls.Add(this.chkResource);
			this.tabPage2.Controls.Add(this.chkDirty);
			this.tabPage2.Controls.Add(this.chkReset);
			this.tabPage2.Controls.Add(this.chkOKInstallNew);
			this.tabPage2.Controls.Add(this.chkCopyProtect);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(264, 174);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Attributes";
			this.tabPage2.Click += new System.EventHandler(this.tabPage2_Click);
			// 
			// chkRecycle
			// 
			this.chkRecycle.Location = new System.Drawing.Point(16, 140);
			this.chkRecycle.Name = "chkRecycle";
			this.chkRecycle.Size = new System.Drawing.Size(104, 18);
			this.chkRecycle.TabIndex = 12;
			this.chkRecycle.Text = "Recyclable";
			this.chkRecycle.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// chkBundle
			// 
			this.chkBundle.Location = new System.Drawing.Point(136, 118);
			this.chkBundle.Name = "chkBundle";
			this.chkBundle.Size = new System.Drawing.Size(112, 18);
			this.chkBundle.TabIndex = 11;
			this.chkBundle.Text = "Bundled";
			this.chkBundle.CheckedChanged += new System.EventHandler(this.chkAttr_CheckedChanged);
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.Add(this.lblBackup);
			this.tabPage3.Controls.Add(this.lblModified);
			this.tabPage3.Controls.Add(this.lblCreated);
			this.tabPage3.Controls.Add(this.label7);
			this.tabPage3.Controls.Add(this.label6);
			this.tabPage3.Controls.Add(this.label5);
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Size = new System.Drawing.Size(264, 174);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "Dates";
			// 
			// lblBackup
			// 
			this.lblBackup.Location = new System.Drawing.Point(80, 112);
			this.lblBackup.Name = "lblBackup";
			this.lblBackup.Size = new System.Drawing.Size(120, 20);
			this.lblBackup.TabIndex = 5;
			// 
			// lblModified
			// 
			this.lblModified.Location = new System.Drawing.Point(80, 68);
			this.lblModified.Name = "lblModified";
			this.lblModified.Size = new System.Drawing.Size(120, 20);
			this.lblModified.TabIndex = 4;
			// 
			// lblCreated
			// 
			this.lblCreated.Location = new System.Drawing.Point(80, 24);
			this.lblCreated.Name = "lblCreated";
			this.lblCreated.Size = new System.Drawing.Size(120, 20);
			this.lblCreated.TabIndex = 3;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(8, 112);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(60, 20);
			this.label7.TabIndex = 2;
			this.label7.Text = "Backed Up";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(8, 68);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(60, 20);
			this.label6.TabIndex = 1;
			this.label6.Text = "Modified";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 24);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(60, 20);
			this.label5.TabIndex = 0;
			this.label5.Text = "Created";
			// 
			// btnUpdate
			// 
			this.btnUpdate.Enabled = false;
			this.btnUpdate.Location = new System.Drawing.Point(96, 224);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.Size = new System.Drawing.Size(75, 24);
			this.btnUpdate.TabIndex = 11;
			this.btnUpdate.Text = "Update";
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			// 
			// btnDelete
			// 
			this.btnDelete.Location = new System.Drawing.Point(184, 224);
			this.btnDelete.Name = "btnDelete";
			this.btnDelete.Size = new System.Drawing.Size(75, 24);
			this.btnDelete.TabIndex = 12;
			this.btnDelete.Text = "Delete";
			this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
			// 
			// DBDetail
			// 
			this.AcceptButton = this.btnDone;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(314, 263);
			this.Controls.Add(this.btnDelete);
			this.Controls.Add(this.btnUpdate);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.btnDone);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "DBDetail";
			this.ShowInTaskbar = false;
			this.Text = "Database Detail";
			this.tabControl.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void btnDone_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Setting DialogResult on a modal form closes it, which lets the constructor's
				// ShowDialog call return.
				DialogResult = DialogResult.OK;
			}
			catch (Exception)
			{
			}
		}

		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
			DBSItemType x = dbi.data;
			// Starting from the cached word keeps any bit that has no checkbox. A cleared box
			// subtracts its mask only when that bit is set, which clears the bit without
			// borrowing. For example, 0x000A with Backup unchecked becomes 0x0002.
			ushort attr = x.attr;
			// Figure out new attribute variable
			if (chkResource.Checked) attr |= dmHdrAttrResDB;
			else
				if ((attr & dmHdrAttrResDB) > 0) attr -= dmHdrAttrResDB;
			if (chkReadOnly.Checked) attr |= dmHdrAttrReadOnly;
			else
				if ((attr & dmHdrAttrReadOnly) > 0) attr -= dmHdrAttrReadOnly;
			if (chkDirty.Checked) attr |= dmHdrAttrAppInfoDirty;
			else
				if ((attr & dmHdrAttrAppInfoDirty) > 0) attr -= dmHdrAttrAppInfoDirty;
			if (chkBackup.Checked) attr |= dmHdrAttrBackup;
			else
				if ((attr & dmHdrAttrBackup) > 0) attr -= dmHdrAttrBackup;
			if (chkOKInstallNew.Checked) attr |= dmHdrAttrOKToInstallNewer;
			else
				if ((attr & dmHdrAttrOKToInstallNewer) > 0) attr -= dmHdrAttrOKToInstallNewer;
			if (chkReset.Checked) attr |= dmHdrAttrResetAfterInstall;
			else
				if ((attr & dmHdrAttrResetAfterInstall) > 0) attr -= dmHdrAttrResetAfterInstall;
			if (chkCopyProtect.Checked) attr |= dmHdrAttrCopyPrevention;
			else
				if ((attr & dmHdrAttrCopyPrevention) > 0) attr -= dmHdrAttrCopyPrevention;
			if (chkStream.Checked) attr |= dmHdrAttrStream;
			else
				if ((attr & dmHdrAttrStream) > 0) attr -= dmHdrAttrStream;
			if (chkHidden.Checked) attr |= dmHdrAttrHidden;
			else
				if ((attr & dmHdrAttrHidden) > 0) attr -= dmHdrAttrHidden;
			if (chkLaunch.Checked) attr |= dmHdrAttrLaunchableData;
			else
				if ((attr & dmHdrAttrLaunchableData) > 0) attr -= dmHdrAttrLaunchableData;
			if (chkBundle.Checked) attr |= dmHdrAttrBundle;
			else
				if ((attr & dmHdrAttrBundle) > 0) attr -= dmHdrAttrBundle;
			if (chkRecycle.Checked) attr |= dmHdrAttrRecyclable;
			else
				if ((attr & dmHdrAttrRecyclable) > 0) attr -= dmHdrAttrRecyclable;

			// Six-byte payload: the 4-byte lid at offset 0 and the 2-byte attribute word at offset
			// 4.
			byte[] buf = new byte[6];
			net.storeint32B(buf,0,x.lid);
			net.storeint16B(buf,4,attr);
			CommandToHandheldPacket cth = new CommandToHandheldPacket(MinorMessageType.DBAttr,buf);
			// The cached attr is changed only when send reports success. A failed send leaves the
			// item exactly as it was loaded.
			if (form.send(cth))
			{
				x.attr = attr;
				MessageBox.Show(this,"Update sent to handheld","DalveVan HandShare");
			}
			else
				MessageBox.Show(this,"Unable to send update request","DalveVan HandShare");
		}

		private void btnDelete_Click(object sender, System.EventArgs e)
		{
			DBSItemType x = dbi.data;
			try
			{
				// Same layout as the update payload, but only the lid is written, so the last two
				// bytes stay zero.
				byte[] buf = new byte[6];
				net.storeint32B(buf,0,x.lid);
				CommandToHandheldPacket cth = new CommandToHandheldPacket(MinorMessageType.DeleteDB,buf);
				if (!form.send(cth)) MessageBox.Show(this,"Unable to send delete request","DalveVan HandShare");
				// Runs whether or not the send succeeded, after any error box, so the dialog
				// always closes. Any exception in this block is swallowed.
				Dispose();
			}
			catch (Exception)
			{
			}
		}

		private void chkAttr_CheckedChanged(object sender, System.EventArgs e)
		{
			// Any attribute checkbox change after setup enables Update. Nothing disables it again
			// if the boxes are set back to their loaded state.
			if (ready) btnUpdate.Enabled = true;
		}

		private void tabPage2_Click(object sender, System.EventArgs e)
		{
			
		}
	}
}
