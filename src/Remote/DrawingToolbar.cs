/*
 * Builds a floating tool window whose buttons control annotation drawing on a Backdrop. Color,
 * show/hide and clear clicks go straight to Backdrop handlers. Always-on goes through a local
 * handler that updates its icon first. Shape and size open popup menus built from items the caller
 * passes in, and closing the window only asks the Backdrop to hide it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Tool window with the annotation drawing controls.
	/// </summary>
	public class DrawingToolbar : System.Windows.Forms.Form
	{
		private Backdrop backdrop;
		public System.Windows.Forms.ContextMenu shapeMenu;
		public System.Windows.Forms.ContextMenu sizeMenu;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Button penColorButton;
		private System.Windows.Forms.Button penShapeButton;
		private System.Windows.Forms.Button clearButton;
		private System.Windows.Forms.Button penSizeButton;
		public System.Windows.Forms.CheckBox hideButton;
		public System.Windows.Forms.CheckBox alwaysOnButton;
		private System.Windows.Forms.ImageList imageList1;
		private System.ComponentModel.IContainer components;

		public DrawingToolbar(Backdrop backdrop,MenuItem[] penShapeItems,MenuItem[] penSizeItems)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			Icon=new System.Drawing.Icon(RemoteMain.APPICON);

			this.backdrop=backdrop;
			shapeMenu=new ContextMenu(penShapeItems);
			sizeMenu=new ContextMenu(penSizeItems);
			// These handlers are attached here, not in InitializeComponent, because they belong to
			// the Backdrop passed in.
			penColorButton.Click+=new EventHandler(backdrop.penColorItem_Click);
			alwaysOnButton.Click+=new EventHandler(alwaysOnButton_Click);
			// AutoCheck is off for this button, so a click does not flip its Checked state by
			// itself.
			hideButton.Click+=new EventHandler(backdrop.showDrawingItem_Click);
			clearButton.Click+=new EventHandler(backdrop.clearDrawingItem_Click);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Cancelling keeps the form and its menus alive; the Backdrop is told to hide the
			// toolbar instead.
			e.Cancel=true;
			backdrop.showToolbar(false);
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
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DrawingToolbar));
			this.penColorButton = new System.Windows.Forms.Button();
			this.penShapeButton = new System.Windows.Forms.Button();
			this.clearButton = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.penSizeButton = new System.Windows.Forms.Button();
			this.hideButton = new System.Windows.Forms.CheckBox();
			this.alwaysOnButton = new System.Windows.Forms.CheckBox();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// penColorButton
			// 
			this.penColorButton.Image = ((System.Drawing.Image)(resources.GetObject("penColorButton.Image")));
			this.penColorButton.Location = new System.Drawing.Point(3, 3);
			this.penColorButton.Name = "penColorButton";
			this.penColorButton.Size = new System.Drawing.Size(24, 23);
			this.penColorButton.TabIndex = 0;
			this.toolTip1.SetToolTip(this.penColorButton, "Pen Color");
			// 
			// penShapeButton
			// 
			this.penShapeButton.Image = ((System.Drawing.Image)(resources.GetObject("penShapeButton.Image")));
			this.penShapeButton.Location = new System.Drawing.Point(33, 3);
			this.penShapeButton.Name = "penShapeButton";
			this.penShapeButton.Size = new System.Drawing.Size(24, 23);
			this.penShapeButton.TabIndex = 1;
			this.toolTip1.SetToolTip(this.penShapeButton, "Pen Shape");
			this.penShapeButton.Click += new System.EventHandler(this.penShapeButton_Click);
			// 
			// clearButton
			// 
			this.clearButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.clearButton.Image = ((System.Drawing.Image)(resources.GetObject("clearButton.Image")));
			this.clearButton.Location = new System.Drawing.Point(183, 3);
			this.clearButton.Name = "clearButton";
			this.clearButton.Size = new System.Drawing.Size(24, 23);
			this.clearButton.TabIndex = 3;
			this.toolTip1.SetToolTip(this.clearButton, "Clear Annotation");
			// 
			// penSizeButton
			// 
			this.penSizeButton.Image = ((System.Drawing.Image)(resources.GetObject("penSizeButton.Image")));
			this.penSizeButton.Location = new System.Drawing.Point(63, 3);
			this.penSizeButton.Name = "penSizeButton";
			this.penSizeButton.Size = new System.Drawing.Size(24, 23);
			this.penSizeButton.TabIndex = 4;
			this.toolTip1.SetToolTip(this.penSizeButton, "Pen Size");
			this.penSizeButton.Click += new System.EventHandler(this.penSizeButton_Click);
			// 
			// hideButton
			// 
			this.hideButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.hideButton.Appearance = System.Windows.Forms.Appearance.Button;
			this.hideButton.AutoCheck = false;
			this.hideButton.Checked = true;
			this.hideButton.CheckState = System.Windows.Forms.CheckState.Checked;
			this.hideButton.Image = ((System.Drawing.Image)(resources.GetObject("hideButton.Image")));
			this.hideButton.Location = new System.Drawing.Point(153, 3);
			this.hideButton.Name = "hideButton";
			this.hideButton.Size = new System.Drawing.Size(24, 23);
			this.hideButton.TabIndex = 6;
			this.toolTip1.SetToolTip(this.hideButton, "Show/Hide Annotation");
			// 
			// alwaysOnButton
			// 
			this.alwaysOnButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
			this.alwaysOnButton.Appearance = System.Windows.Forms.Appearance.Button;
			this.alwaysOnButton.ImageIndex = 0;
			this.alwaysOnButton.ImageList = this.imageList1;
			this.alwaysOnButton.Location = new System.Drawing.Point(123, 3);
			this.alwaysOnButton.Name = "alwaysOnButton";
			this.alwaysOnButton.Size = new System.Drawing.Size(24, 23);
			this.alwaysOnButton.TabIndex = 7;
			this.toolTip1.SetToolTip(this.alwaysOnButton, "Always On");
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// DrawingToolbar
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(210, 29);
			this.Controls.Add(this.alwaysOnButton);
			this.Controls.Add(this.hideButton);
			this.Controls.Add(this.penSizeButton);
			this.Controls.Add(this.clearButton);
			this.Controls.Add(this.penShapeButton);
			this.Controls.Add(this.penColorButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DrawingToolbar";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Annotation Toolbar";
			this.ResumeLayout(false);

		}
		#endregion

		private void penShapeButton_Click(object sender, System.EventArgs e)
		{
			// The menu opens at the button's bottom-left corner, in button coordinates.
			shapeMenu.Show(penShapeButton,new Point(0,penShapeButton.Height));
		}

		private void penSizeButton_Click(object sender, System.EventArgs e)
		{
			sizeMenu.Show(penSizeButton,new Point(0,penSizeButton.Height));
		}

		private void alwaysOnButton_Click(object sender, System.EventArgs e)
		{
			// AutoCheck is on here, so Checked has already toggled when Click fires. Index 1 marks
			// on and 0 marks off, and the icon changes before the Backdrop handler runs.
			alwaysOnButton.ImageIndex=alwaysOnButton.Checked?1:0;
			backdrop.alwaysOnItem_Click(sender,e);
		}
	}
}
