/*
 * Full-screen borderless window that sits behind the attached RemoteForm and paints a background
 * of a colour, an image file or a web page. One context menu is shared by this form, its image box
 * and the attached screen. It drives annotation pen settings, scale, border mode and background.
 * setScreen moves menu, toolbar ownership, drag-end handling, draw mode and scale from the
 * previous screen to the new one. updatePen and updateBackground push the current fields out and
 * re-sync the check marks. Settings are read from an INI section in the constructor and written
 * back whenever the form is hidden.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using AxSHDocVw;
using INI;

namespace Remote
{
	public class Backdrop : System.Windows.Forms.Form
	{
        public delegate void SetScreenDelegate(RemoteForm screen);
        /// <summary>
        /// Section of RemoteMain.INI_PATH read by loadSettings and written by saveSettings.
        /// </summary>
        private const string INI_SECTION = "presentation";
        /// <summary>
        /// Scale is kept in percent; setScale divides by 100, so this default gives a presentation
        /// scale of 1.0.
        /// </summary>
        private const int DEF_SCALE = 100;

        /// <summary>
        /// Attached screen; null until setScreen is first called. Most menu handlers dereference it
        /// without a check, so they assume a screen is attached.
        /// </summary>
        RemoteForm screen;
        /// <summary>
        /// Owned by this form after construction, then by the attached screen once setScreen runs.
        /// </summary>
        DrawingToolbar toolbar;

        /// <summary>
        /// Kept so the exact delegate added to imageBox.MouseUp and MouseUp can be removed again
        /// when the screen changes.
        /// </summary>
        MouseEventHandler dragEndHandler;
        /// <summary>
        /// The attached screen's own context menu, restored when that screen is detached.
        /// </summary>
        ContextMenu oldMenu;
        /// <summary>
        /// Scale submenu taken from a SkinForm, shown in place of scaleItem while the border mode
        /// is Skin.
        /// </summary>
        MenuItem otherScaleMenu;

        URLChooser urlChooser;
        ColorDialog fgcDialog;
		ColorDialog bgcDialog;		
		private System.Windows.Forms.ContextMenu menu;
		private System.Windows.Forms.MenuItem dragModeItem;
		private System.Windows.Forms.MenuItem drawingItem;
		private System.Windows.Forms.MenuItem showToolbarItem;
		private System.Windows.Forms.MenuItem penColorItem;
		private System.Windows.Forms.MenuItem penSizeItem;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem penShapeItem;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem backgroundItem;
		private System.Windows.Forms.MenuItem bgImageItem;
		private System.Windows.Forms.MenuItem bgColorItem;
		private System.Windows.Forms.MenuItem clearDrawingItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem presentationModeItem;
        private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem borderItem;        
		private System.Windows.Forms.MenuItem borderNoneItem;
		private System.Windows.Forms.MenuItem borderSkinItem;
        private System.Windows.Forms.MenuItem alwaysOnItem;
        private System.Windows.Forms.MenuItem penSizeItem1;
        private System.Windows.Forms.MenuItem penSizeItem2;
        private System.Windows.Forms.MenuItem penSizeItem3;
        private System.Windows.Forms.MenuItem penSizeItem4;
        private System.Windows.Forms.MenuItem penSizeItem5;
        private System.Windows.Forms.MenuItem penRoundItem;
        private System.Windows.Forms.MenuItem penSquareItem;
        private System.Windows.Forms.MenuItem penTriangleItem;
        private System.Windows.Forms.MenuItem penSizeItem6;
        private System.Windows.Forms.PictureBox imageBox;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem bgLayoutItem;
		private System.Windows.Forms.MenuItem bgLayoutDefItem;
		private System.Windows.Forms.MenuItem bgLayoutTileItem;
		private System.Windows.Forms.MenuItem bgLayoutCenterItem;
		private System.Windows.Forms.MenuItem bgLayoutFullItem;
        private AxSHDocVw.AxWebBrowser browser;
        private System.Windows.Forms.MenuItem menuItem6;
        private System.Windows.Forms.MenuItem bgWebItem;
        private System.Windows.Forms.MenuItem refreshItem;
        private System.Windows.Forms.MenuItem showDrawingItem;
        /// <summary>
        /// Cast to int, this value indexes borderItem's submenu, so BorderMode order must match
        /// Standard, None, Skin.
        /// </summary>
        private BorderMode borderMode = BorderMode.Standard;
		private MenuItem scaleFitItem;
		private MenuItem scaleItem;
		private MenuItem scale100Item;
		private MenuItem scale200Item;
		private MenuItem scale300Item;
        private MenuItem scale50Item;
		/// <summary>
		/// Cap used at both line ends; its name must equal a Pen Shape item text such as "Round"
		/// for the check marks to match.
		/// </summary>
		private LineCap pShape = LineCap.Round;
        /// <summary>
        /// Pen width whose string form prefixes a Pen Size item text, e.g. 2 matches "2 pt".
        /// </summary>
        private float pSize = 2;

        /// <summary>
        /// Cast to int, this indexes backgroundItem's submenu when updateBackground sets check
        /// marks.
        /// </summary>
        private BackgroundState state = BackgroundState.Color;
        private Color bgc = Color.Black, fgc = Color.Black;
        private string url = "";
        private string imagePath = "";
        /// <summary>
        /// Cast to int, this indexes bgLayoutItem's submenu, and bgLayoutItem_Click parses an item
        /// Index back into it, so the enum order must follow the item order.
        /// </summary>
        private ImageLayout layout = ImageLayout.Standard;        
        /// <summary>
        /// Percent of presentation scale; 0 stands for the Fit to Screen item.
        /// </summary>
        private int scale = DEF_SCALE;
        private MenuItem borderStandardItem;
        private MenuItem menuItem7;        
        private System.ComponentModel.Container components = null;

		public Backdrop()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();            			
            urlChooser = new URLChooser();
            
            bgcDialog = new ColorDialog();
            bgcDialog.AllowFullOpen = true;
            bgcDialog.AnyColor = true;

            fgcDialog = new ColorDialog();        
            fgcDialog.AllowFullOpen = true;			
            fgcDialog.AnyColor = true;
            
            // Copies of the shape and size items go to the toolbar, so it has its own menu items
            // while the originals stay in this menu.
            int i = 0;                        
            MenuItem[] shapes = new MenuItem[penShapeItem.MenuItems.Count];
            foreach(MenuItem item in penShapeItem.MenuItems)
                shapes[i++] = item.CloneMenu();
            i = 0;
            MenuItem[] sizes = new MenuItem[penSizeItem.MenuItems.Count];
            foreach (MenuItem item in penSizeItem.MenuItems)
                sizes[i++] = item.CloneMenu();
            toolbar = new DrawingToolbar(this, shapes, sizes);            
            AddOwnedForm(toolbar);
            // The backdrop covers the whole primary screen.
            Bounds = Screen.PrimaryScreen.Bounds;            
            // Before the menu opens, Show Annotation is re-checked from the screen's
            // DrawingVisible.
            menu.Popup += new System.EventHandler(this.menu_Popup);
            ContextMenu = menu;
            // imageBox is docked to fill the form and catches most right clicks, so it needs the
            // same menu.
            imageBox.ContextMenu = menu;
            // Because screen is still null, the updatePen call inside loadSettings returns early,
            // so these default checks stand until setScreen calls updatePen.
            penSizeItem1.Checked = true;
            penRoundItem.Checked = true;
            // Must run last: it touches the border menu, both colour dialogs and the pen fields
            // created above.
            loadSettings();
        }

        public BorderMode Border
        {
            get
            {
                return borderMode;
            }
            set
            {
                // The setter goes through changeBorderMode so the border check marks and
                // presentation mode follow.
                changeBorderMode(value);
            }
        }

        public void setScreen(RemoteForm newScreen)
        {            
            // Location and Always On state of the previous screen, carried over to the new one.
            Point prevLoc = Point.Empty;
            bool prevDrawMode = false;
            // The toolbar is hidden before its owner changes; showToolbar reopens it later if the
            // item is checked.
            if (toolbar.Visible)
                toolbar.Hide();
            // Detach the old screen: give back its own menu, wipe annotations, turn every draw or
            // drag mode off and unhook the drag-end handler.
            if (screen != null)
            {
                prevLoc = screen.Location;
                prevDrawMode = screen.DrawModeAlways;
                screen.RemoveOwnedForm(toolbar);
                screen.RemoteVisible(false);
                screen.ContextMenu = oldMenu;
                screen.ClearDrawing();
                screen.DragMode = false;
                screen.DrawModeAlways = false;
                screen.DrawMode = false;
                imageBox.MouseUp -= dragEndHandler;
                MouseUp -= dragEndHandler;
                RemoveOwnedForm(screen);
            }
            // Remembered so the new screen is recentred only when it is a different form.
            RemoteForm oldScreen = screen;
            screen = newScreen;
            if (screen != null)
            {
                oldMenu = screen.ContextMenu;
                screen.ContextMenu = menu;
                
                alwaysOnItem.Checked = prevDrawMode;                
                screen.DrawModeAlways = prevDrawMode;

                // In Skin mode the SkinForm's scale menu is inserted at scaleItem's index, in
                // place of scaleItem. The cast means a Skin-mode screen must be a SkinForm.
                if (borderMode == BorderMode.Skin)
                {
                    scaleItem.Visible = false;
                    if (otherScaleMenu != null) menu.MenuItems.Remove (otherScaleMenu);
                    otherScaleMenu = ((SkinForm) screen).GetScaleMenu();
                    menu.MenuItems.Add (scaleItem.Index, otherScaleMenu);
                }
                else if (otherScaleMenu != null)
                {
                    menu.MenuItems.Remove (otherScaleMenu);
                    otherScaleMenu = null;
                    scaleItem.Visible = true;
                }
                                
                // Mouse releases over the backdrop or its image box also reach the screen's
                // drawEnd, so a drag that ends off the screen still finishes.
                dragEndHandler = new MouseEventHandler(screen.drawEnd);
                imageBox.MouseUp += dragEndHandler;
                MouseUp += dragEndHandler;
                screen.AddOwnedForm(toolbar);
                AddOwnedForm(screen);
                screen.StartPosition = FormStartPosition.CenterScreen;
                if (!screen.Visible)
                {
                    // With no previous location the screen is centred on the backdrop, e.g.
                    // 1024x768 and 640x480 gives (192, 144).
                    if (prevLoc == Point.Empty)
                        prevLoc = new Point((Width - screen.Width) / 2,
                            (Height - screen.Height) / 2);
                    screen.Location = prevLoc;
                    if (Visible)
                        screen.RemoteVisible(true);
                }
                // Re-applies the stored scale to the new screen and refreshes its check marks;
                // skipped in Skin mode, which uses the skin's own scale menu.
                if (borderMode != BorderMode.Skin)
                {
                    int prevScale = scale;
                    scale = DEF_SCALE;
                    setScale(prevScale);
                }
                
                if (screen != oldScreen)
                    screen.CenterToScreen();

                // Goes through the Show override below, which also focuses the screen.
                if (!Visible)
                    Show();
                screen.Activate();

                if (showToolbarItem.Checked)
                    showToolbar(true);

                // Toolbar buttons are synced with the menu state carried over from the previous
                // screen.
                toolbar.alwaysOnButton.Checked = alwaysOnItem.Checked;
                toolbar.hideButton.Checked = showDrawingItem.Checked;
                // The first call with a non-null screen, so the pen and its check marks are
                // applied here.
                updatePen();
                                
            }
        }

        public void setScale(int scale)
        {
			// Stored so saveSettings can write it.
			this.scale = scale;            
            string scaleText = scale.ToString();
            foreach (MenuItem item in scaleItem.MenuItems)
            {
                // A check is set by text prefix: 200 checks "200%". 0 matches no item, so Fit to
                // Screen is checked below.
                item.Checked = item.Text.StartsWith(scaleText);
            }            
			if (scale == 0)
				scaleFitItem.Checked = true;            
            ((PresentationForm) screen).PresentationScale = scale / 100.0f;
        }
        private void updatePen()
        {
            // Does nothing before a screen is attached, including when called from loadSettings in
            // the constructor.
            if (screen == null) return;
            // DashCap has no square value, so Square maps to Flat.
            DashCap drawingDashCap = DashCap.Flat;
            if (this.pShape == LineCap.Round)
                drawingDashCap = DashCap.Round;
            else if (this.pShape == LineCap.Square)
                drawingDashCap = DashCap.Flat;
            else if (this.pShape == LineCap.Triangle)
                drawingDashCap = DashCap.Triangle;
            // A new Pen is built on each call and handed to the screen.
            Pen pen = new Pen(fgc);
            pen.Color = this.fgc;
            pen.SetLineCap(this.pShape, this.pShape, drawingDashCap);
            pen.Width = this.pSize;            
            screen.DrawPen = pen;
            this.fgcDialog.Color = this.fgc;
            // Size items are checked by text prefix, e.g. 10 gives "10", which matches "10 pt" but
            // not "12 pt".
            foreach (MenuItem item in penSizeItem.MenuItems)
                item.Checked = item.Text.StartsWith(this.pSize.ToString());
            foreach (MenuItem item in toolbar.sizeMenu.MenuItems)
                item.Checked = item.Text.StartsWith(this.pSize.ToString());
            // Shape items are checked by exact text, e.g. "Triangle".
            foreach (MenuItem item in penShapeItem.MenuItems)
                item.Checked = item.Text.Equals(this.pShape.ToString());
            foreach (MenuItem item in toolbar.shapeMenu.MenuItems)
                item.Checked = item.Text.Equals(this.pShape.ToString());
        }
        /// <summary>
        /// imageActive wins when both flags are true; with neither set the colour background is
        /// shown.
        /// </summary>
        private void updateBackground(bool imageActive, bool browserActive)
        {
            BackColor = bgc;
            bgcDialog.Color = bgc;
            if (imageActive)
            {
                state = BackgroundState.Image;
                browser.Visible = false;
                if (imagePath != null &&
                    imagePath.Length > 0)
                {
                    // Tile uses the form's own BackgroundImage and clears the picture box. The
                    // other layouts use the picture box SizeMode and clear the form image.
                    if (layout == ImageLayout.Tile)
                    {
                        imageBox.Image = null;
                        // Image.FromFile throws for a missing or unreadable file;
                        // bgImageItem_Click and loadSettings catch it.
                        BackgroundImage = Image.FromFile(imagePath);
                    }
                    else
                    {
                        if (layout == ImageLayout.Standard)
                            imageBox.SizeMode = PictureBoxSizeMode.Normal;
                        else if (layout == ImageLayout.Center)
                            imageBox.SizeMode = PictureBoxSizeMode.CenterImage;
                        else if (layout == ImageLayout.FullScreen)
                            imageBox.SizeMode = PictureBoxSizeMode.StretchImage;
                        BackgroundImage = null;
                        imageBox.Image = Image.FromFile(imagePath);
                    }
                }
            }
            else
            {
                BackgroundImage = null;
                imageBox.Image = null;                
                if (browserActive)
                {
                    state = BackgroundState.URL;
                    // The browser is sized to the whole form before navigating.
                    browser.Size = this.Size;
                    // Navigate takes its optional arguments by reference as objects: 0 flags and
                    // empty target, post data and headers.
                    object flags = 0;
                    object empty = "";
                    // A wait cursor is shown while Navigate runs.
                    Cursor = Cursors.WaitCursor;
                    browser.Navigate(url, ref flags, ref empty, ref empty, ref empty);
                    browser.Visible = true;
                    Cursor = Cursors.Default;
                }
                else
                {
                    state = BackgroundState.Color;
                    browser.Visible = false;
                    BackColor = bgc;
                }                
            }    

            // Check marks follow the chosen layout and state by casting each enum value to a
            // submenu index.
            foreach (ImageLayout l in Enum.GetValues(typeof(ImageLayout)))
                ((MenuItem) bgLayoutItem.MenuItems[(int) l]).Checked = l == layout;
            foreach (BackgroundState bs in Enum.GetValues(typeof(BackgroundState)))
                ((MenuItem) backgroundItem.MenuItems[(int) bs]).Checked = bs == state;
        }

        private void changeBorderMode(BorderMode mode)
        {
            ((MenuItem) borderItem.MenuItems[(int) borderMode]).Checked = false;
            borderMode = mode;                        
            // Reassigns presentation mode only while it is on, so its setter runs again with the
            // new borderMode. When it is off, the mode is only stored.
            if (RemoteMain.PresentationMode)
                RemoteMain.PresentationMode = true;            
            ((MenuItem) borderItem.MenuItems[(int) borderMode]).Checked = true;            
        }

        /// <summary>
        /// Hides Form.Show rather than overriding it, so only calls made through a Backdrop
        /// reference also focus the screen.
        /// </summary>
        public new void Show()
        {
            base.Show();
            // Focuses the screen after showing, so the screen, not the backdrop, has focus; this
            // needs a screen to be attached.
            screen.Focus();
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Backdrop));
            this.menu = new System.Windows.Forms.ContextMenu();
            this.drawingItem = new System.Windows.Forms.MenuItem();
            this.alwaysOnItem = new System.Windows.Forms.MenuItem();
            this.showDrawingItem = new System.Windows.Forms.MenuItem();
            this.clearDrawingItem = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.penColorItem = new System.Windows.Forms.MenuItem();
            this.penSizeItem = new System.Windows.Forms.MenuItem();
            this.penSizeItem1 = new System.Windows.Forms.MenuItem();
            this.penSizeItem2 = new System.Windows.Forms.MenuItem();
            this.penSizeItem3 = new System.Windows.Forms.MenuItem();
            this.penSizeItem4 = new System.Windows.Forms.MenuItem();
            this.penSizeItem5 = new System.Windows.Forms.MenuItem();
            this.penSizeItem6 = new System.Windows.Forms.MenuItem();
            this.penShapeItem = new System.Windows.Forms.MenuItem();
            this.penRoundItem = new System.Windows.Forms.MenuItem();
            this.penSquareItem = new System.Windows.Forms.MenuItem();
            this.penTriangleItem = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.showToolbarItem = new System.Windows.Forms.MenuItem();
            this.menuItem7 = new System.Windows.Forms.MenuItem();
            this.refreshItem = new System.Windows.Forms.MenuItem();
            this.dragModeItem = new System.Windows.Forms.MenuItem();
            this.scaleItem = new System.Windows.Forms.MenuItem();
            this.scaleFitItem = new System.Windows.Forms.MenuItem();
            this.scale50Item = new System.Windows.Forms.MenuItem();
            this.scale100Item = new System.Windows.Forms.MenuItem();
            this.scale200Item = new System.Windows.Forms.MenuItem();
            this.scale300Item = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.borderItem = new System.Windows.Forms.MenuItem();
            this.borderStandardItem = new System.Windows.Forms.MenuItem();
            this.borderNoneItem = new System.Windows.Forms.MenuItem();
            this.borderSkinItem = new System.Windows.Forms.MenuItem();
            this.backgroundItem = new System.Windows.Forms.MenuItem();
            this.bgColorItem = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.bgImageItem = new System.Windows.Forms.MenuItem();
            this.bgLayoutItem = new System.Windows.Forms.MenuItem();
            this.bgLayoutDefItem = new System.Windows.Forms.MenuItem();
            this.bgLayoutTileItem = new System.Windows.Forms.MenuItem();
            this.bgLayoutCenterItem = new System.Windows.Forms.MenuItem();
            this.bgLayoutFullItem = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.bgWebItem = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.presentationModeItem = new System.Windows.Forms.MenuItem();
            this.imageBox = new System.Windows.Forms.PictureBox();
            this.browser = new AxSHDocVw.AxWebBrowser();
            ((System.ComponentModel.ISupportInitialize)(this.browser)).BeginInit();
            this.SuspendLayout();
            // 
            // menu
            // 
            this.menu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.drawingItem,
            this.menuItem7,
            this.refreshItem,
            this.dragModeItem,
            this.scaleItem,
            this.menuItem1,
            this.borderItem,
            this.backgroundItem,
            this.menuItem2,
            this.presentationModeItem});
            // 
            // drawingItem
            // 
            this.drawingItem.Index = 0;
            this.drawingItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.alwaysOnItem,
            this.showDrawingItem,
            this.clearDrawingItem,
            this.menuItem3,
            this.penColorItem,
            this.penSizeItem,
            this.penShapeItem,
            this.menuItem4,
            this.showToolbarItem});
            this.drawingItem.Text = "Annotate";
            // 
            // alwaysOnItem
            // 
            this.alwaysOnItem.Index = 0;
            this.alwaysOnItem.Text = "Always On";
            this.alwaysOnItem.Click += new System.EventHandler(this.alwaysOnItem_Click);
            // 
            // showDrawingItem
            // 
            this.showDrawingItem.Checked = true;
            this.showDrawingItem.Index = 1;
            this.showDrawingItem.Shortcut = System.Windows.Forms.Shortcut.F7;
            this.showDrawingItem.Text = "Show Annotation";
            this.showDrawingItem.Click += new System.EventHandler(this.showDrawingItem_Click);
            // 
            // clearDrawingItem
            // 
            this.clearDrawingItem.Index = 2;
            this.clearDrawingItem.Shortcut = System.Windows.Forms.Shortcut.F6;
            this.clearDrawingItem.Text = "Clear Annotation";
            this.clearDrawingItem.Click += new System.EventHandler(this.clearDrawingItem_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 3;
            this.menuItem3.Text = "-";
            // 
            // penColorItem
            // 
            this.penColorItem.Index = 4;
            this.penColorItem.Text = "Pen Color...";
            this.penColorItem.Click += new System.EventHandler(this.penColorItem_Click);
            // 
            // penSizeItem
            // 
            this.penSizeItem.Index = 5;
            this.penSizeItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.penSizeItem1,
            this.penSizeItem2,
            this.penSizeItem3,
            this.penSizeItem4,
            this.penSizeItem5,
            this.penSizeItem6});
            this.penSizeItem.Text = "Pen Size";
            // 
            // penSizeItem1
            // 
            this.penSizeItem1.Index = 0;
            this.penSizeItem1.Text = "2 pt";
            this.penSizeItem1.Click += new System.EventHandler(this.penSizeItem_Click);
            // 
            // penSizeItem2
            // 
            this.penSizeItem2.Index = 1;
            this.penSizeItem2.Text = "4 pt";
            this.penSizeItem2.Click += new System.EventHandler(this.penSizeItem_Click);
            // 
            // penSizeItem3
            // 
            this.penSizeItem3.Index = 2;
            this.penSizeItem3.Text = "6 pt";
            this.penSizeItem3.Click += new System.EventHandler(this.penSizeItem_Click);
            // 
            // penSizeItem4
            // 
            this.penSizeItem4.Index = 3;
            this.penSizeItem4.Text = "8 pt";
            this.penSizeItem4.Click += new System.EventHandler(this.penSizeItem_Click);
            // 
            // penSizeItem5
            // 
            this.penSizeItem5.Index = 4;
            this.penSizeItem5.Text = "10 pt";
            this.penSizeItem5.Click += new System.EventHandler(this.penSizeItem_Click);
            // 
            // penSizeItem6
            // 
            this.penSizeItem6.Index = 5;
            this.penSizeItem6.Text = "12 pt";
            this.penSizeItem6.Click += new System.EventHandler(this.penSizeItem_Click);
            // 
            // penShapeItem
            // 
            this.penShapeItem.Index = 6;
            this.penShapeItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.penRoundItem,
            this.penSquareItem,
            this.penTriangleItem});
            this.penShapeItem.Text = "Pen Shape";
            // 
            // penRoundItem
            // 
            this.penRoundItem.Index = 0;
            this.penRoundItem.Text = "Round";
            this.penRoundItem.Click += new System.EventHandler(this.penShapeItem_Click);
            // 
            // penSquareItem
            // 
            this.penSquareItem.Index = 1;
            this.penSquareItem.Text = "Square";
            this.penSquareItem.Click += new System.EventHandler(this.penShapeItem_Click);
            // 
            // penTriangleItem
            // 
            this.penTriangleItem.Index = 2;
            this.penTriangleItem.Text = "Triangle";
            this.penTriangleItem.Click += new System.EventHandler(this.penShapeItem_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 7;
            this.menuItem4.Text = "-";
            // 
            // showToolbarItem
            // 
            this.showToolbarItem.Index = 8;
            this.showToolbarItem.Text = "Show Annotation Toolbar";
            this.showToolbarItem.Click += new System.EventHandler(this.showToolbarItem_Click);
            // 
            // menuItem7
            // 
            this.menuItem7.Index = 1;
            this.menuItem7.Text = "-";
            // 
            // refreshItem
            // 
            this.refreshItem.Index = 2;
            this.refreshItem.Shortcut = System.Windows.Forms.Shortcut.F5;
            this.refreshItem.Text = "Refresh";
            this.refreshItem.Click += new System.EventHandler(this.refreshItem_Click);
            // 
            // dragModeItem
            // 
            this.dragModeItem.Index = 3;
            this.dragModeItem.Text = "Move";
            this.dragModeItem.Click += new System.EventHandler(this.dragModeItem_Click);
            // 
            // scaleItem
            // 
            this.scaleItem.Index = 4;
            this.scaleItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.scaleFitItem,
            this.scale50Item,
            this.scale100Item,
            this.scale200Item,
            this.scale300Item});
            this.scaleItem.Text = "Scale";
            // 
            // scaleFitItem
            // 
            this.scaleFitItem.Index = 0;
            this.scaleFitItem.Text = "Fit to Screen";
            this.scaleFitItem.Click += new System.EventHandler(this.scaleItem_Click);
            // 
            // scale50Item
            // 
            this.scale50Item.Index = 1;
            this.scale50Item.Text = "50%";
            this.scale50Item.Click += new System.EventHandler(this.scaleItem_Click);
            // 
            // scale100Item
            // 
            this.scale100Item.Checked = true;
            this.scale100Item.Index = 2;
            this.scale100Item.Text = "100%";
            this.scale100Item.Click += new System.EventHandler(this.scaleItem_Click);
            // 
            // scale200Item
            // 
            this.scale200Item.Index = 3;
            this.scale200Item.Text = "200%";
            this.scale200Item.Click += new System.EventHandler(this.scaleItem_Click);
            // 
            // scale300Item
            // 
            this.scale300Item.Index = 4;
            this.scale300Item.Text = "300%";
            this.scale300Item.Click += new System.EventHandler(this.scaleItem_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 5;
            this.menuItem1.Text = "-";
            // 
            // borderItem
            // 
            this.borderItem.Index = 6;
            this.borderItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.borderStandardItem,
            this.borderNoneItem,
            this.borderSkinItem});
            this.borderItem.Text = "Screen Border";
            // 
            // borderStandardItem
            // 
            this.borderStandardItem.Checked = true;
            this.borderStandardItem.Index = 0;
            this.borderStandardItem.Text = "Standard";
            this.borderStandardItem.Click += new System.EventHandler(this.borderItem_Click);
            // 
            // borderNoneItem
            // 
            this.borderNoneItem.Index = 1;
            this.borderNoneItem.Text = "None";
            this.borderNoneItem.Click += new System.EventHandler(this.borderItem_Click);
            // 
            // borderSkinItem
            // 
            this.borderSkinItem.Index = 2;
            this.borderSkinItem.Text = "Skin";
            this.borderSkinItem.Click += new System.EventHandler(this.borderItem_Click);
            // 
            // backgroundItem
            // 
            this.backgroundItem.Index = 7;
            this.backgroundItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.bgColorItem,
            this.menuItem5,
            this.bgImageItem,
            this.bgLayoutItem,
            this.menuItem6,
            this.bgWebItem});
            this.backgroundItem.Text = "Background";
            // 
            // bgColorItem
            // 
            this.bgColorItem.Index = 0;
            this.bgColorItem.Text = "Color...";
            this.bgColorItem.Click += new System.EventHandler(this.bgColorItem_Click);
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 1;
            this.menuItem5.Text = "-";
            // 
            // bgImageItem
            // 
            this.bgImageItem.Index = 2;
            this.bgImageItem.Text = "Image File...";
            this.bgImageItem.Click += new System.EventHandler(this.bgImageItem_Click);
            // 
            // bgLayoutItem
            // 
            this.bgLayoutItem.Index = 3;
            this.bgLayoutItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.bgLayoutDefItem,
            this.bgLayoutTileItem,
            this.bgLayoutCenterItem,
            this.bgLayoutFullItem});
            this.bgLayoutItem.Text = "Image Layout";
            // 
            // bgLayoutDefItem
            // 
            this.bgLayoutDefItem.Checked = true;
            this.bgLayoutDefItem.Index = 0;
            this.bgLayoutDefItem.Text = "Standard";
            this.bgLayoutDefItem.Click += new System.EventHandler(this.bgLayoutItem_Click);
            // 
            // bgLayoutTileItem
            // 
            this.bgLayoutTileItem.Index = 1;
            this.bgLayoutTileItem.Text = "Tile";
            this.bgLayoutTileItem.Click += new System.EventHandler(this.bgLayoutItem_Click);
            // 
            // bgLayoutCenterItem
            // 
            this.bgLayoutCenterItem.Index = 2;
            this.bgLayoutCenterItem.Text = "Center";
            this.bgLayoutCenterItem.Click += new System.EventHandler(this.bgLayoutItem_Click);
            // 
            // bgLayoutFullItem
            // 
            this.bgLayoutFullItem.Index = 3;
            this.bgLayoutFullItem.Text = "Full Screen";
            this.bgLayoutFullItem.Click += new System.EventHandler(this.bgLayoutItem_Click);
            // 
            // menuItem6
            // 
            this.menuItem6.Index = 4;
            this.menuItem6.Text = "-";
            // 
            // bgWebItem
            // 
            this.bgWebItem.Index = 5;
            this.bgWebItem.Text = "Web Page...";
            this.bgWebItem.Click += new System.EventHandler(this.bgWebItem_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 8;
            this.menuItem2.Text = "-";
            // 
            // presentationModeItem
            // 
            this.presentationModeItem.Index = 9;
            this.presentationModeItem.Text = "Exit Presentation Mode";
            this.presentationModeItem.Click += new System.EventHandler(this.presentationModeItem_Click);
            // 
            // imageBox
            // 
            this.imageBox.BackColor = System.Drawing.Color.Transparent;
            this.imageBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imageBox.Location = new System.Drawing.Point(0, 0);
            this.imageBox.Name = "imageBox";
            this.imageBox.Size = new System.Drawing.Size(472, 416);
            this.imageBox.TabIndex = 0;
            this.imageBox.TabStop = false;
            // 
            // browser
            // 
            this.browser.Enabled = true;
            this.browser.Location = new System.Drawing.Point(0, 0);
            this.browser.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("browser.OcxState")));
            this.browser.Size = new System.Drawing.Size(300, 150);
            this.browser.TabIndex = 1;
            this.browser.Visible = false;
            // 
            // Backdrop
            // 
            this.AutoScale = false;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(472, 416);
            this.Controls.Add(this.browser);
            this.Controls.Add(this.imageBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Backdrop";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Backdrop";
            this.VisibleChanged += new System.EventHandler(this.Backdrop_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.browser)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

        #region Form Events
        private void menu_Popup(object sender, System.EventArgs e)
        {
            showDrawingItem.Checked = screen.DrawingVisible;
        }
        private void presentationModeItem_Click(object sender, System.EventArgs e)
        {
            // Leaves presentation mode through RemoteMain.
            RemoteMain.PresentationMode = false;
        }
        private void refreshItem_Click(object sender, System.EventArgs e)
        {
            // Repaints the screen locally and calls its sendUpdate.
            screen.Invalidate();
            screen.sendUpdate();
        }
		private void dragModeItem_Click(object sender, System.EventArgs e)
		{
			// Turned off again by setScreen when this screen is detached.
			screen.DragMode = true;
		}
		private void bgColorItem_Click(object sender, System.EventArgs e)
		{			
			// Only OK applies the colour, and it switches the background to colour mode.
			if (bgcDialog.ShowDialog() == DialogResult.OK)
			{
				bgc = bgcDialog.Color;
				updateBackground(false, false);				
			}		
		}
		private void bgImageItem_Click(object sender, System.EventArgs e)
		{			
			OpenFileDialog open = new OpenFileDialog();  
			open.InitialDirectory = Environment.CurrentDirectory;
			open.RestoreDirectory = true;
			open.ReadOnlyChecked = true;
			open.ShowReadOnly = false;
			open.CheckFileExists = true;			
			open.CheckPathExists = true;
			open.Multiselect = false;
			open.Filter = "Image (*.bmp, *.jpg, *.gif, *.png, *.tif, *.tiff)|*.bmp;*.jpg;*.gif;*.png;*.tif;*.tiff";
			// The dialog is parented to the screen, not to the backdrop.
			if (open.ShowDialog(screen) == DialogResult.OK) 
			{      
				open.Dispose();
				try
				{
					// imagePath is set before the load, so it keeps the new path even if loading
					// fails.
					imagePath = open.FileName;				
					updateBackground(true, false);
				}
				catch (Exception)
				{
					RemoteMain.ShowError("Unable to load image file '" + imagePath + "'", "Image Error");
				}
			}						
			
		}
		private void bgLayoutItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The clicked item's Index is parsed as the enum value, e.g. Center at index 2
				// gives the value 2.
				layout = (ImageLayout) Enum.Parse(typeof(ImageLayout), ((MenuItem) sender).Index.ToString());
			}
			catch (Exception)
			{
				layout = ImageLayout.Standard;
			}
			// Re-applies the background in its current state so the new layout takes effect.
			updateBackground(state == BackgroundState.Image, state == BackgroundState.URL);
		}
		private void borderItem_Click(object sender, System.EventArgs e)
		{
            MenuItem item = (MenuItem) sender;            
            // As with layout, the item's Index becomes the BorderMode value.
            BorderMode mode = (BorderMode) Enum.Parse(typeof(BorderMode),
                item.Index.ToString());
            changeBorderMode(mode);
		}
		public void alwaysOnItem_Click(object sender, System.EventArgs e)
		{            
			// Toggles from the screen's own state, then mirrors it on the menu item and toolbar
			// button.
			bool drawMode = !screen.DrawModeAlways;            
			screen.DrawModeAlways = drawMode;							
			alwaysOnItem.Checked  = drawMode;			
			toolbar.alwaysOnButton.Checked = drawMode;			           
            screen.Focus();
		}
		public void clearDrawingItem_Click(object sender, System.EventArgs e)
		{
			screen.ClearDrawing();	
			screen.Focus();
		}
		public void showDrawingItem_Click(object sender, System.EventArgs e)
		{			
			// Toggles visibility and keeps the menu check and toolbar button in step with the
			// screen.
			screen.DrawingVisible = !screen.DrawingVisible;						
			showDrawingItem.Checked = screen.DrawingVisible;			
			toolbar.hideButton.Checked = screen.DrawingVisible;			
			screen.Focus();
		}		
		public void penColorItem_Click(object sender, System.EventArgs e)
		{			
			if (fgcDialog.ShowDialog() == DialogResult.OK)
			{
				// Only OK changes the colour; focus returns to the screen either way.
				fgc = fgcDialog.Color;                
                updatePen();
            }
            screen.Focus();
		}
		public void penSizeItem_Click(object sender, System.EventArgs e)
		{			
			MenuItem item = (MenuItem) sender;
            string width = item.Text;            
			// Text such as "10 pt" gives index 2, substring "10", width 10. Text without a space
			// makes Substring throw, which is logged below.
			int index = width.IndexOf(" ");            
			try 
			{
				width = width.Substring(0, index);                
                pSize = (float) Convert.ToDouble(width);
				updatePen();
				screen.Focus();
			} 
			catch (Exception x) 
			{
				Console.Error.WriteLine(x.Message + "\n" + x.StackTrace);
			}
		}		
		public void penShapeItem_Click(object sender, System.EventArgs e)
		{			
			string shape = ((MenuItem) sender).Text;			
			try 
			{				
                // Case-sensitive parse of the item text, e.g. "Square" to LineCap.Square; unknown
                // text falls back to Round.
                pShape = (LineCap) Enum.Parse(typeof(LineCap), shape, false);
			} 
			catch (Exception) 
			{
                pShape = LineCap.Round;
            }            
            updatePen();
			screen.Focus();
		}
		private void showToolbarItem_Click(object sender, System.EventArgs e)
		{
			// Flips the toolbar relative to the current check mark.
			showToolbar(!showToolbarItem.Checked);
		}

        private void bgWebItem_Click(object sender, System.EventArgs e)
        {
            // The chooser opens prefilled with the current URL; only OK navigates.
            urlChooser.URL = url;
            if (urlChooser.ShowDialog(this) == DialogResult.OK)
            {                
                url = urlChooser.URL;
                updateBackground(false, true);
            }
        }

		private void scaleItem_Click(object sender, System.EventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			// Fit to Screen is stored as 0.
			if (item == scaleFitItem)
			{
				setScale(0);
				return;
			}
			string text = item.Text;
			// "200%" is cut to "200" and parsed as base-10 200.
			int index = text.IndexOf("%");
			text = text.Substring(0, index).Trim();
			index = Convert.ToInt32(text, 10);
			setScale(index);			
		}

		#endregion

		private void Backdrop_VisibleChanged(object sender, System.EventArgs e)
		{
			if (Visible)
			{
				// Showing the backdrop also reveals a hidden attached screen.
				if (screen != null && !screen.Visible)
					screen.RemoteVisible(true);
			}
			else
			{
                // Hiding the backdrop hides the toolbar and saves every setting.
                toolbar.Hide();                
                saveSettings();
			}
		}

        public void showToolbar(bool show)
        {
            // The check mark is set even when showing fails, e.g. with no screen attached.
            showToolbarItem.Checked = show;
            if (show)
            {
                Rectangle bounds = Screen.PrimaryScreen.Bounds;
                Rectangle screenBounds = screen.Bounds;
                Size size = toolbar.Size;
                // Placement is tried in order: above, left, right, below the screen, else centred
                // over it. E.g. a screen at (100, 200) and a 300x40 toolbar gives (100, 160).
                if (screenBounds.X >= 0 &&
                    screenBounds.Y - size.Height >= 0)
                    toolbar.Location = new Point(screenBounds.X,
                        screenBounds.Y - size.Height);
                else if (screenBounds.Y >= 0 &&
                    screenBounds.X - size.Width >= 0)
                    toolbar.Location = new Point(screenBounds.X - size.Width,
                        screenBounds.Y);
                else if (screenBounds.Y >= 0 &&
                    screenBounds.Right + size.Width <= bounds.Right)
                    toolbar.Location = new Point(screenBounds.Right,
                        screenBounds.Y);
                else if (screenBounds.X >= 0 &&
                    screenBounds.Bottom + size.Height <= bounds.Bottom)
                    toolbar.Location = new Point(screenBounds.X,
                        screenBounds.Bottom);
                else
                    toolbar.Location = new Point(screenBounds.X + (screenBounds.Width - size.Width) / 2,
                        screenBounds.Y + (screenBounds.Height - size.Height) / 2);
                toolbar.Show();
            }
            else
                toolbar.Hide();
        }

        public void loadSettings()
        {
            string line;
			IniFile ini = new IniFile(RemoteMain.INI_PATH);
            // Each default is the current field value, so a missing key leaves the setting as it
            // is.
            line = ini.ReadValue(INI_SECTION, "toolbar", "false");
            // Checked only when the stored text is exactly "True", as bool.ToString writes it.
            showToolbarItem.Checked = bool.TrueString.Equals(line);
            line = ini.ReadValue(INI_SECTION, "border", borderMode.ToString());
            // Border is parsed case-insensitively and applied through changeBorderMode.
            changeBorderMode((BorderMode) Enum.Parse(typeof(BorderMode),
                line,true));
            line = ini.ReadValue(INI_SECTION, "scale", scale.ToString());
            // Only stored here; the scale is sent to a screen when setScreen runs.
            scale = int.Parse(line);
            foreach (MenuItem item in scaleItem.MenuItems)
                item.Checked = item.Text.StartsWith(line);            
            // Colours are stored as signed ARGB integers.
            line = ini.ReadValue(INI_SECTION, "fgc", Color.Black.ToArgb().ToString());
            fgc = Color.FromArgb(int.Parse(line));
            line = ini.ReadValue(INI_SECTION, "pshape", LineCap.Round.ToString());
            pShape = (LineCap) Enum.Parse(typeof(LineCap), line, true);
            line = ini.ReadValue(INI_SECTION, "psize", "2");
            // Parsed as an integer, so a stored fractional width makes int.Parse throw.
            pSize = int.Parse(line);
            line = ini.ReadValue(INI_SECTION, "pcustom", "");
            if (line.Length > 0)
            {
                // Custom colours are stored as "a;b;c;": the trailing ';' is trimmed, and any
                // empty entries stay 0.
                string[] values = line.TrimEnd(';').Split(new char[] {';'});
                int[] temp = new int[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i].Length > 0)
                        temp[i] = int.Parse(values[i]);
                }
                fgcDialog.CustomColors = temp;
            }
            // Returns early while no screen is attached, as during construction.
            updatePen();
            line = ini.ReadValue(INI_SECTION, "bgc", Color.Black.ToArgb().ToString());
            bgc = Color.FromArgb(int.Parse(line));
            line = ini.ReadValue(INI_SECTION, "bgcustom", "");
            if (line.Length > 0)
            {
                string[] values = line.TrimEnd(';').Split(new char[] {';'});
                int[] temp = new int[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i].Length > 0)
                        temp[i] = int.Parse(values[i]);
                }
                bgcDialog.CustomColors = temp;
            }            
            imagePath = ini.ReadValue(INI_SECTION, "image", "");
            line = ini.ReadValue(INI_SECTION, "layout", ImageLayout.Standard.ToString());
            try
            {
                // Layout is parsed case-sensitively; bad text falls back to Standard.
                layout = (ImageLayout) Enum.Parse(typeof(ImageLayout), line);
            }
            catch (Exception)
            {
                layout = ImageLayout.Standard;
            }
            url = ini.ReadValue(INI_SECTION, "url", "");
            line = ini.ReadValue(INI_SECTION, "state", BackgroundState.Color.ToString());
            try
            {
                // State is compared case-insensitively against the Image and URL names; anything
                // else selects the colour background.
                updateBackground(
                    line.ToLower().Equals(BackgroundState.Image.ToString().ToLower()),
                    line.ToLower().Equals(BackgroundState.URL.ToString().ToLower())
                        );
            }
            catch (Exception)
            {
                // the saved background image cannot be loaded: the colour stays
                updateBackground(false, false);
            }
        }

        public void saveSettings()
        {
			// Writes the same keys loadSettings reads, in the same formats.
			IniFile ini = new IniFile(RemoteMain.INI_PATH);
            ini.WriteValue(INI_SECTION, "toolbar", showToolbarItem.Checked.ToString());
            ini.WriteValue(INI_SECTION, "border", borderMode.ToString());
            ini.WriteValue(INI_SECTION, "scale", scale.ToString());            
            ini.WriteValue(INI_SECTION, "fgc", fgc.ToArgb().ToString());            
            ini.WriteValue(INI_SECTION, "pshape", pShape.ToString());            
            ini.WriteValue(INI_SECTION, "psize", pSize.ToString());            
            // Each custom colour is followed by ';', the format loadSettings splits.
            int[] custom = fgcDialog.CustomColors;
            string line = "";
            for (int i = 0; i < custom.Length; i++)
                line += custom[i] + ";";
            if (line.Length > 0)
                ini.WriteValue(INI_SECTION, "pcustom", line);
            ini.WriteValue(INI_SECTION, "state", state.ToString());
            ini.WriteValue(INI_SECTION, "bgc", bgc.ToArgb().ToString());
            custom = bgcDialog.CustomColors;
            line = "";
            for (int i = 0; i < custom.Length; i++)
                line += custom[i] + ";";
            if (line.Length > 0)
                ini.WriteValue(INI_SECTION, "bgcustom", line);
            // An empty image path or URL is not written, so the file keeps its previous value for
            // that key.
            if (imagePath != null &&
                    imagePath.Length > 0)
                ini.WriteValue(INI_SECTION, "image", imagePath);
            ini.WriteValue(INI_SECTION, "layout", layout.ToString());
            if (url != null &&
                url.Length > 0)
                ini.WriteValue(INI_SECTION, "url", url);
        }
    }
}
