/*
 * Shows the remote device as a borderless window shaped and painted like a device skin, and turns
 * clicks on the skin's parts into keys and commands for the device. setSkin is the central
 * rebuild. It copies the skin image at the chosen scale and makes the colour of its top-left pixel
 * transparent. It rotates the image for the orientation and landscape setting and traces the
 * window outline from its non-background pixels into the shared static path. It then builds a
 * fresh panel holding one control per skin element: the LCD reuses the screen, the touchscreen
 * forwards to the screen handlers, and every other element goes to buttonPress. The context menu
 * built in InitializeMenu drives skin, scale and device actions. connected and disconnected switch
 * the device-only items on and off.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;

namespace Remote
{
  /// <summary>
  /// The skin controls all sit on skinPanel, which is replaced as a whole on every rebuild. The
  /// form is moved by dragging with the left button, since it has no border.
  /// </summary>
  public class SkinForm : RemoteForm
  {
    /// <summary>
    /// Device submenu entry that carries the Skin it selects; its text is the skin's name, and
    /// skinItem_Click reads the Skin back from it.
    /// </summary>
    class SkinMenuItem : MenuItem
    {
      Skin skin;
      public Skin Skin { get { return skin; } }
      public SkinMenuItem(Skin skin, EventHandler h)
        : base(skin.Name, h)
      {
        this.skin = skin;
      }
    }

    /// <summary>
    /// Panel placed over one skin element at that element's scaled bounds. setSkin gives it a
    /// background cut from the skin image, so it looks like part of the skin.
    /// </summary>
    class SkinButton : Panel
    {
      SkinElement element;
      public SkinElement Element
      {
        get { return element; }
        // A null element is stored but leaves the control's Name unchanged.
        set
        {
          element = value;
          if (element != null)
          {
            Name = element.Name;
          }
        }
      }

      /// <summary>
      /// The name is copied from the element because updateTip builds the tooltip text from the
      /// control's Name.
      /// </summary>
      public SkinButton(SkinElement element, int scale, Bitmap bmp)
      {
        this.element = element;
        Bounds = SkinForm.scaleBounds(element.Bounds, scale);
        Name = element.Name;
        Cursor = Cursors.Hand;
      }
    }

    private IContainer components;
    /// <summary>
    /// Set by a left press on the panel outside draw mode and cleared on release; while it is set,
    /// mouse moves relocate the form.
    /// </summary>
    private bool dragging = false;
    /// <summary>
    /// Set at the end of connected and disconnected; setSkin calls disconnected when it is false,
    /// so a rebuilt skin keeps the device-only items disabled.
    /// </summary>
    private bool isConnected = false;
    /// <summary>
    /// Press position relative to the panel, which sits at the form's origin, so the form keeps
    /// that offset under the cursor while it moves.
    /// </summary>
    private Point dragStart;
    private ContextMenu menu;
    private ToolTip toolTip;
    private Panel skinPanel;
    private MenuItem minimizeItem;
    private MenuItem refreshItem;
    private MenuItem prevSkinItem;
    private MenuItem nextSkinItem;
    private MenuItem skinsItem;
    /// <summary>
    /// Device submenu that holds the current skin; it is drawn bold, and null means no skin has
    /// been picked from the menu yet. InitializeMenu uses it as a scratch variable and then resets
    /// it to null.
    /// </summary>
    private MenuItem curSkinItem = null;
    /// <summary>
    /// Selected entry inside curSkinItem; it is only read where curSkinItem is not null.
    /// </summary>
    private SkinMenuItem curSkinSubItem = null;
    private MenuItem scalesItem;
    /// <summary>
    /// The checked entry in the Scale submenu, moved by scaleItem_Click.
    /// </summary>
    private MenuItem scaleItem;
    private MenuItem copyItem;
    private MenuItem pasteItem;
    private MenuItem saveImageItem;
    private MenuItem infoItem;
    private MenuItem disconnectItem;
    /// <summary>
    /// Shared by every scale entry, including those setSkin adds later when a skin allows larger
    /// scales.
    /// </summary>
    private EventHandler scaleHandler;

    /// <summary>
    /// Cycles 0, 1, 2 on each Shift or Caps press: 1 lasts for one more key press and 2 stays on
    /// until pressed again, which wraps it back to 0.
    /// </summary>
    private int stateCaps = 0;
    /// <summary>
    /// Same three-state cycle as stateCaps, driven by the Function button.
    /// </summary>
    private int stateFunction = 0;
    private bool landscape = false;
    /// <summary>
    /// Static, so it is shared by all instances; CreateFormRegion replaces it and updateRegion
    /// turns it into the window and panel regions.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath gpath;

    private Skin skin;
    // additional properties
    private Control touchscreen;

    public SkinForm()
    {
      // The base constructor runs first; finishInitialization then leads to InitializeGUI, which
      // builds the menu and the default skin.
      finishInitialization();
      // disable .NET auto sizing
      useFixedSize = false;
    }

    public SkinForm(net network)
      : base(network)
    {
      finishInitialization();
      // disable .NET auto sizing
      useFixedSize = false;
    }

    public bool Landscape
    {
      get { return landscape; }
      set { landscape = value; }
    }

    /// <summary>
    /// Enables the items that need a device. The compItem entry is shown only when the device's
    /// major OS version is below 5. The Skins menu is removed so the skin cannot change during a
    /// session.
    /// </summary>
    public override void connected()
    {
      refreshItem.Enabled = true;
      copyItem.Enabled = true;
      pasteItem.Enabled = true;
      saveImageItem.Enabled = true;
      infoItem.Enabled = true;
      disconnectItem.Enabled = true;
      compItem.Enabled = true;
      compItem.Visible = (network.osMajor < 5);
      if (RemoteMain.SkinsVisible)
        menu.MenuItems.Remove(skinsItem);
      base.connected();
      isConnected = true;
    }

    /// <summary>
    /// Turns back to North first, which rebuilds the skin through setOrientation. It then clears
    /// landscape and disables the device items. The Skins menu is put back at the top only if it is
    /// absent, because setSkin also calls this method on every rebuild while disconnected.
    /// </summary>
    public override void disconnected()
    {
      if (orientation != OrientationType.North)
        setOrientation(OrientationType.North);
      landscape = false;
      refreshItem.Enabled = false;
      copyItem.Enabled = false;
      pasteItem.Enabled = false;
      saveImageItem.Enabled = false;
      infoItem.Enabled = false;
      disconnectItem.Enabled = false;
      compItem.Enabled = false;
      if (RemoteMain.SkinsVisible && !menu.MenuItems.Contains(skinsItem))
        menu.MenuItems.Add(0, skinsItem);
      base.disconnected();
      isConnected = false;
    }

    public override void RemoteVisible(bool visible)
    {
      base.RemoteVisible(visible);
      if (visible)
      {
        // ShowInTaskbar made the window again and its children are stacked anew, the
        // touchscreen over the screen: BringToFront alone does nothing while the screen
        // is first among them already, so it goes to the back and then to the front
        screen.SendToBack();
        screen.BringToFront();
        Invalidate(Bounds, false);
      }
    }

    /// <summary>
    /// Reports the touchscreen element's size, not the LCD's, as the input area.
    /// </summary>
    public override Size GetInputSize()
    {
      return touchscreen.Size;
    }

    /// <summary>
    /// Returns a copy because a Windows Forms menu item can belong to only one parent menu; entries
    /// added to scalesItem afterwards do not appear in the copy.
    /// </summary>
    public MenuItem GetScaleMenu()
    {
      return scalesItem.CloneMenu();
    }

    protected override bool isInputControl(Control c)
    {
      return base.isInputControl(c) || c == touchscreen;
    }

    protected override void resizeScreen()
    {
      // With Garmin handling the image is drawn at its own size; otherwise it is stretched to the
      // LCD bounds, which setSkin has already multiplied by the scale.
      if (RemoteMain.garminHandling)
        screen.SizeMode = PictureBoxSizeMode.Normal;
      else
        screen.SizeMode = PictureBoxSizeMode.StretchImage;
    }

    /// <summary>
    /// Clearing skin makes setSkin's "nothing changed" test fail, so the same skin is rebuilt for
    /// the new orientation. For example, skin S at scale 2 turned from North: skin becomes null,
    /// and setSkin(S, 2, landscape) sees a different skin and rebuilds. Invoke runs the rebuild on
    /// the form's UI thread.
    /// </summary>
    public override void setOrientation(OrientationType ot)
    {
      if (ot != orientation)
      {
        base.setOrientation(ot);
        Skin s = skin;
        // Force resize
        skin = null;
        Invoke(new setSkinDelegate(setSkin), new object[] { s, scale, landscape });
      }
    }

    public delegate void setSkinDelegate(Skin s, int scale, bool landscape);

    public void setSkin(Skin skin) { this.setSkin(skin, scale, landscape); }
    public void setSkin(Skin skin, int scale) { this.setSkin(skin, scale, landscape); }

    /// <summary>
    /// Rebuilds the whole window for a skin, scale and landscape setting. When all three match the
    /// current values it only repaints.
    /// </summary>
    public void setSkin(Skin skin, int scale, bool landscape)
    {
      if (this.skin == skin && this.scale == scale && this.landscape == landscape)
      {
        Refresh();
        return;
      }
      SkinElement[] elements = skin.Elements;
      Control c;
      // handler
      EventHandler pressHandler = new EventHandler(buttonPress);
      EventHandler doubleClickHandler = new EventHandler(buttonDoubleClick);
      MouseEventHandler mouseDownHandler = new MouseEventHandler(drawStart);
      MouseEventHandler mouseMoveHandler = new MouseEventHandler(drawLine);
      MouseEventHandler mouseUpHandler = new MouseEventHandler(drawEnd);
      PaintEventHandler paintHandler = new PaintEventHandler(paintDrawing);
      Panel oldSkinPanel = skinPanel;

      // The fields are stored before the clamp below, which changes only the local scale used to
      // fetch the image and bounds.
      this.skin = skin;
      this.scale = scale;
      this.landscape = landscape;
      SuspendLayout();

      // add scaling menu
      int maxScale = Math.Max(1, Skins.getMaxScale(skin));
      if (scale > maxScale) scale = maxScale;
      int scaleCount = scalesItem.MenuItems.Count;
      if (scaleCount < maxScale)
      {
        for (int i = scaleCount + 1; i <= maxScale; i++)
          scalesItem.MenuItems.Add(new MenuItem(i + "x", scaleHandler));
        if (maxScale > 1)
          scalesItem.Visible = true;
      }
      else if (scaleCount > maxScale)
      {
        for (int i = scaleCount - 1; i >= maxScale; i--)
          scalesItem.MenuItems.RemoveAt(i);
        if (scalesItem.MenuItems.Count <= 1)
          scalesItem.Visible = false;
      }

      // Working on a copy keeps MakeTransparent and RotateFlip from changing the bitmap that Skin
      // returns.
      Bitmap bmp = (Bitmap)skin.GetImage(scale).Clone();
      // swap orientation
      bmp.MakeTransparent(bmp.GetPixel(0, 0));
      // The size before rotation is kept because element bounds are given in the unrotated image,
      // and rotateControl turns them using these dimensions.
      int width = bmp.Width;
      int height = bmp.Height;
      if (orientation != OrientationType.North)
        bmp.RotateFlip(getRotation(orientation));
      // Landscape adds one more quarter turn on top of the orientation's rotation.
      if (landscape)
        bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
      // The outline and the form size come from the rotated bitmap, so after an odd number of
      // quarter turns the width and height are swapped.
      CreateFormRegion(bmp);
      Size = bmp.Size;

      // The new panel is built while the old one stays on the form; the two are swapped only after
      // every element has been added.
      skinPanel = CreateMainPanel();
      skinPanel.SuspendLayout();
      skinPanel.BackgroundImage = bmp;
      skinPanel.Size = bmp.Size;
      // The drawing handlers sit on the panel and on every button, so a stroke continues across
      // element boundaries.
      skinPanel.MouseDown += mouseDownHandler;
      skinPanel.MouseUp += mouseUpHandler;
      skinPanel.MouseMove += mouseMoveHandler;
      skinPanel.Paint += paintHandler;

      // iterate over SkinElements
      toolTip.RemoveAll();
      try
      {
        for (int ii = 0; ii < elements.Length; ii++)
        {
          if (elements[ii] == null) continue;
          if (elements[ii].Type == ElementType.LCD)
          {
            // The single screen control is moved into the new panel and only repositioned; it gets
            // no button handlers.
            c = screen;
            c.Name = elements[ii].Name;
            c.Bounds = scaleBounds(elements[ii].Bounds, scale);
          }
          else
          {
            if (elements[ii].Type == ElementType.Touchscreen)
            {
              // Clicks on the touchscreen area go to the screen's handlers, so they act like
              // clicks on the screen. If several Touchscreen elements exist, the field keeps the
              // last one.
              c = new SkinButton(elements[ii], scale, bmp);
              c.MouseDown += new MouseEventHandler(screen_MouseDown);
              c.Click += new EventHandler(screen_Click);
              c.DoubleClick += new EventHandler(screen_DoubleClick);
              touchscreen = c;
            }
            else
            {
              c = new SkinButton(elements[ii], scale, bmp);
              c.Click += pressHandler;
              // A quick second click raises DoubleClick instead of Click, so the same handler is
              // attached to it and fast repeated presses all count.
              c.DoubleClick += doubleClickHandler;
              updateTip(c);
            }
            c.MouseDown += mouseDownHandler;
            c.MouseUp += mouseUpHandler;
            c.MouseMove += mouseMoveHandler;
            c.Paint += paintHandler;
          }
          // Bounds are turned before the background is cut, so the slice comes from the same place
          // in the rotated bitmap.
          rotateControl(c, width, height);
          // A rectangle outside the bitmap makes Clone throw; the catch below reports it, and the
          // remaining elements are skipped.
          c.BackgroundImage = bmp.Clone(c.Bounds, bmp.PixelFormat);
          skinPanel.Controls.Add(c);
          // Later elements stack above earlier ones where they overlap.
          c.BringToFront();
        }
      }
      catch (Exception e)
      {
        RemoteMain.ShowError(e.Message + "\r\n" + e.StackTrace);
      }
      // Removing the old panel drops its buttons from the window, while the screen has already
      // moved to the new panel.
      Controls.Remove(oldSkinPanel);
      Controls.Add(skinPanel);
      // The new panel is a fresh child of the form and needs the context menu assigned again.
      updateContextMenu();
      skinPanel.ResumeLayout(false);
      ResumeLayout(false);
      CenterToScreen();
      // setSkin runs while disconnected, so this re-applies the disabled state to the menu.
      if (!isConnected) disconnected();
      Invalidate();
      // The new outline is applied only when visible; otherwise OnGotFocus applies it later.
      if (Visible) updateRegion();
    }

    protected override void OnGotFocus(EventArgs e)
    {
      base.OnGotFocus(e);
      // Re-applies the window outline each time the form gains focus.
      updateRegion();
    }

    protected override void updateContextMenu()
    {
      updateContextMenu(this);
    }

    /// <summary>
    /// Only direct children of the given control get the form's menu; controls nested deeper are
    /// not visited.
    /// </summary>
    private void updateContextMenu(Control control)
    {
      foreach (Control c in control.Controls)
        c.ContextMenu = ContextMenu;
    }

    protected override void updateCursor()
    {
      // Outside drag and draw modes, the skin shows a hand once the screen is updated and the
      // acknowledgement lock is free, and a wait cursor otherwise.
      if (drawMode || dragMode)
        base.updateCursor();
      else if (screenUpdated && !needAck.Locked)
        updateCursor(skinPanel, Cursors.Hand);
      else
        updateCursor(skinPanel, Cursors.WaitCursor);
    }

    protected override void setDragMode(bool val)
    {
      base.setDragMode(val);
      // Leaving both modes resets the panel's cursor.
      if (!dragMode && !drawMode)
        skinPanel.Cursor = Cursors.Default;
    }

    protected override void setDrawMode(bool val)
    {
      base.setDrawMode(val);
      if (!dragMode && !drawMode)
        skinPanel.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
        components.Dispose();
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      skinPanel = new System.Windows.Forms.Panel();
      SuspendLayout();
      // 
      // screen
      // 
      screen.Name = "screen";
      // 
      // skinPanel
      // 
      skinPanel.Location = new System.Drawing.Point(0, 0);
      skinPanel.Name = "skinPanel";
      skinPanel.Size = new System.Drawing.Size(244, 340);
      skinPanel.TabIndex = 0;
      skinPanel.MouseUp += new MouseEventHandler(SkinForm_MouseUp);
      skinPanel.MouseMove += new MouseEventHandler(SkinForm_MouseMove);
      skinPanel.MouseDown += new MouseEventHandler(SkinForm_MouseDown);
      // 
      // SkinForm
      // 
      AutoScale = false;
      AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      BackColor = System.Drawing.SystemColors.Control;
      ClientSize = new System.Drawing.Size(244, 340);
      FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      Name = "SkinForm";
      StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      Text = "SkinForm";
      Controls.Add(skinPanel);
      ResumeLayout(false);
    }
    #endregion

    /// <summary>
    /// components must exist before the ToolTip is created with it, so the tooltip is disposed with
    /// the form. InitializeMenu must run before setSkin, which uses the scale menu, the tooltip
    /// and, through disconnected, the menu items.
    /// </summary>
    protected override void InitializeGUI()
    {
      base.InitializeGUI();
      if (components == null)
        components = new System.ComponentModel.Container();
      InitializeComponent();
      SuspendLayout();
      Icon = new System.Drawing.Icon(RemoteMain.APPICON);
      SetStyle(ControlStyles.DoubleBuffer, true);
      toolTip = new ToolTip(components);
      toolTip.AutoPopDelay = 5000;
      toolTip.InitialDelay = 1000;
      toolTip.ReshowDelay = 500;
      toolTip.ShowAlways = true;
      InitializeMenu();
      // Replaces the placeholder panel created by InitializeComponent.
      setSkin(Skins.DefaultSkin, scale);
      ResumeLayout(false);
    }

    /// <summary>
    /// Builds the context menu. Each device's submenu label joins the first skin's device names
    /// with "/", so ["A", "B"] gives "A/B". Submenus are inserted in sorted order: the ArrayList
    /// holds the labels in step with the menu positions. A label that is already present is dropped
    /// with its skins. Prev, Next and a separator are then put at indices 0 to 2, so device
    /// submenus start at index 3, which skinItem_Click depends on.
    /// </summary>
    private void InitializeMenu()
    {
      skinsItem = new MenuItem("Skins");
      if (RemoteMain.SkinsVisible)
      {
        string[] devices = Skins.getDevices();
        EventHandler handler = new EventHandler(skinItem_Click);
        DrawItemEventHandler drawHandler = new DrawItemEventHandler(curSkinItem_DrawItem);
        MeasureItemEventHandler measureHandler = new MeasureItemEventHandler(curSkinItem_MeasureItem);
        prevSkinItem = new MenuItem("Prev Skin", handler, Shortcut.F11);
        nextSkinItem = new MenuItem("Next Skin", handler, Shortcut.F12);
        ArrayList al = new ArrayList();
        for (int i = 0; i < devices.Length; i++)
        {
          Skin[] ss = Skins.getSkins(devices[i]);
          // Reads the first skin, so every device is expected to have at least one.
          string[] names = ss[0].Devices;
          string s = "";
          for (int ii = 0; ii < names.Length; ii++)
          {
            s += names[ii];
            if (ii < names.Length - 1)
              s += "/";
          }
          curSkinItem = new MenuItem(s);
          // Drawn by hand so the current device's submenu can be shown in bold.
          curSkinItem.OwnerDraw = true;
          curSkinItem.DrawItem += drawHandler;
          curSkinItem.MeasureItem += measureHandler;
          for (int ii = 0; ii < ss.Length; ii++)
            curSkinItem.MenuItems.Add(new SkinMenuItem(ss[ii], handler));
          // BinarySearch returns the bitwise complement of the insertion point when the label is
          // missing; ~index places it in order in both the list and the menu.
          int index = al.BinarySearch(s);
          if (index < 0)
          {
            skinsItem.MenuItems.Add(~index, curSkinItem);
            al.Insert(~index, s);
          }
        }
        curSkinItem = null;
        skinsItem.MenuItems.Add(0, prevSkinItem);
        skinsItem.MenuItems.Add(1, nextSkinItem);
        skinsItem.MenuItems.Add(2, new MenuItem("-"));
      }
      scaleHandler = new EventHandler(scaleItem_Click);
      scalesItem = new MenuItem("Scale");
      // Starts with 1x checked; setSkin later trims or extends the entries to the skin's maximum
      // scale.
      scalesItem.MenuItems.Add(scaleItem = new MenuItem("1x", scaleHandler));
      scalesItem.MenuItems.Add(new MenuItem("2x", scaleHandler));

      scaleItem.Checked = true;

      MenuItem rotateItem = new MenuItem("Rotate");
      rotateItem.MenuItems.Add(rotLeftItem);
      rotateItem.MenuItems.Add(rotRightItem);
      rotateItem.MenuItems.Add(rot180Item);

      infoItem = new MenuItem("Info");
      infoItem.MenuItems.Add(new MenuItem("Device Info...", new EventHandler(deviceInfo_Click)));
      infoItem.MenuItems.Add(new MenuItem("Sync Info...", new EventHandler(syncInfo_Click)));
      infoItem.MenuItems.Add(new MenuItem("Database List...", new EventHandler(databaseList_Click)));

      MenuItem helpItem = new MenuItem("Help");
      if (RemoteMain.Debug)
        helpItem.MenuItems.Add(debugItem);
      helpItem.MenuItems.Add(statsItem);
      helpItem.MenuItems.Add(keysItem);
      helpItem.MenuItems.Add(aboutItem);

      minimizeItem = new MenuItem("Minimize", new EventHandler(minimizeItem_Click));
      refreshItem = new MenuItem("Refresh", new EventHandler(refreshItem_Click));
      refreshItem.Shortcut = Shortcut.F5;
      copyItem = new MenuItem("Copy Device Clipboard", new EventHandler(copyItem_Click));
      pasteItem = new MenuItem("Paste to Device Field", new EventHandler(pasteItem_Click));
      saveImageItem = new MenuItem("Save Image", new EventHandler(saveImageItem_Click));
      disconnectItem = new MenuItem("Disconnect", new EventHandler(disconnectItem_Click));
      menu = new ContextMenu();
      menu.MenuItems.Add(presModeOnItem);
      menu.MenuItems.Add(messageItem);
      menu.MenuItems.Add(new MenuItem("-"));
      menu.MenuItems.Add(copyItem);
      menu.MenuItems.Add(pasteItem);
      menu.MenuItems.Add(new MenuItem("-"));
      menu.MenuItems.Add(saveImageItem);
      menu.MenuItems.Add(recStartItem);
      menu.MenuItems.Add(recStopItem);
      menu.MenuItems.Add(new MenuItem("-"));
      menu.MenuItems.Add(refreshItem);
      menu.MenuItems.Add(minimizeItem);
      menu.MenuItems.Add(compItem);
      menu.MenuItems.Add(rotateItem);
      menu.MenuItems.Add(scalesItem);
      menu.MenuItems.Add(new MenuItem("-"));
      menu.MenuItems.Add(infoItem);
      menu.MenuItems.Add(new MenuItem("-"));
      menu.MenuItems.Add(optionsItem);
      menu.MenuItems.Add(helpItem);
      menu.MenuItems.Add(new MenuItem("-"));
      menu.MenuItems.Add(disconnectItem);
      menu.MenuItems.Add(exitItem);
      this.ContextMenu = menu;
    }

    /// <summary>
    /// Sized to the current form, which setSkin then resizes. The drag handlers are attached here
    /// so every rebuilt panel can move the window.
    /// </summary>
    private Panel CreateMainPanel()
    {
      Panel panel = new Panel();
      panel.Location = new System.Drawing.Point(0, 0);
      panel.Name = "skinPanel";
      panel.Size = Size;
      panel.TabIndex = 0;
      panel.MouseUp += new MouseEventHandler(SkinForm_MouseUp);
      panel.MouseMove += new MouseEventHandler(SkinForm_MouseMove);
      panel.MouseDown += new MouseEventHandler(SkinForm_MouseDown);
      toolTip.SetToolTip(panel, "Skin");
      return panel;
    }

    /// <summary>
    /// Walks only the panel's direct children, including the screen and touchscreen, whose tips
    /// fall back to their names.
    /// </summary>
    private void updateTips()
    {
      Control.ControlCollection cc = skinPanel.Controls;
      int count = cc.Count;
      for (int i = 0; i < count; i++)
        updateTip(cc[i]);
    }

    /// <summary>
    /// In function mode, a button whose element defines a function shows that function's name.
    /// Otherwise it shows its name with a trailing "Button" removed, and single letters follow the
    /// caps state. For example, "AButton" shows "a", or "A" while stateCaps is 1 or 2. The exact
    /// type test leaves out subclasses.
    /// </summary>
    private void updateTip(Control c)
    {
      string s = c.Name;
      if (stateFunction > 0 && c.GetType() == typeof(SkinButton) &&
          ((SkinButton)c).Element.Function != FunctionType.UNDEFINED)
        s = ((SkinButton)c).Element.Function.ToString();
      else
      {
        if (s.EndsWith("Button"))
          s = s.Substring(0, s.Length - 6);
        if (s.Length == 1)
        {
          if (stateCaps > 0)
            s = s.ToUpper();
          else
            s = s.ToLower();
        }
      }
      toolTip.SetToolTip(c, s);
    }

    /// <summary>
    /// Treats (int)orientation as a count of quarter turns and adds one for landscape. Each turn
    /// swaps the image's height and width, so the height passed alternates. For example, with two
    /// turns the first uses origHeight and the second origWidth.
    /// </summary>
    private void rotateControl(Control c, int origWidth, int origHeight)
    {
      if (landscape || orientation != OrientationType.North)
      {
        Rectangle r = c.Bounds;
        int height;
        int times = (int)orientation;
        if (landscape) times += 1;
        for (int i = 0; i < times; i++)
        {
          height = (i % 2 == 0) ? origHeight : origWidth;
          rotateRectangle90(ref r, height);
        }
        c.Bounds = r;
      }
    }

    /// <summary>
    /// Turns a rectangle a quarter turn clockwise in an image of the given height, mapping (x, y,
    /// w, h) to (H - y - h, x, h, w). For example, with H = 340, (10, 20, 30, 40) becomes (280, 10,
    /// 40, 30).
    /// </summary>
    private void rotateRectangle90(ref Rectangle r, int screenHeight)
    {
      int n = r.Y;
      r.Y = r.X;
      r.X = screenHeight - n - r.Height;
      n = r.Width;
      r.Width = r.Height;
      r.Height = n;
    }

    private void SkinForm_MouseDown(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left && !DrawMode)
      {
        dragging = true;
        dragStart = new Point(e.X, e.Y);
      }
    }

    private void SkinForm_MouseUp(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left && !DrawMode && dragging)
        dragging = false;
    }

    /// <summary>
    /// The new location is the cursor's screen position minus the press offset. A press at (50, 30)
    /// with the cursor at (400, 300) puts the form at (350, 270).
    /// </summary>
    private void SkinForm_MouseMove(object sender, MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left && !DrawMode && dragging)
      {
        Point p = Control.MousePosition;
        p.Offset(-dragStart.X, -dragStart.Y);
        Location = p;
      }
    }

    /// <summary>
    /// Moves the check mark to the clicked entry and reads the number from its text by dropping the
    /// final "x", so "3x" gives 3. It then rebuilds the same skin at that scale.
    /// </summary>
    private void scaleItem_Click(object sender, EventArgs e)
    {
      Cursor oldCursor = Cursor;
      Cursor = Cursors.WaitCursor;
      scaleItem.Checked = false;
      MenuItem temp = (MenuItem)sender;
      temp.Checked = true;
      scaleItem = temp;
      string s = temp.Text;
      s = s.Substring(0, s.Length - 1);
      Invoke(new setSkinDelegate(setSkin), new object[] { skin, Convert.ToInt32(s), landscape });
      Cursor = oldCursor;
    }

    /// <summary>
    /// Prev and Next step through skins within the current device submenu. Past either end they
    /// move to the neighbouring device, taking its last or first skin, and wrap between the first
    /// device at index 3 and the last. For example, with devices at 3 to 5 and the first skin of
    /// device 3 current, Prev gives the last skin of device 5. With no current device, Prev starts
    /// at the last device and Next at the first. A direct pick uses the clicked entry and its
    /// parent.
    /// </summary>
    private void skinItem_Click(object sender, EventArgs e)
    {
      Cursor oldCursor = Cursor;
      Cursor = Cursors.WaitCursor;
      if (curSkinItem != null)
      {
        curSkinItem.Checked = false;
        curSkinSubItem.Checked = false;
      }
      MenuItem temp = (MenuItem)sender;
      if (temp == prevSkinItem)
      {
        if (curSkinItem != null && curSkinSubItem.Index > 0)
          curSkinSubItem = (SkinMenuItem)curSkinItem.MenuItems[curSkinSubItem.Index - 1];
        else
        {
          if (curSkinItem != null && curSkinItem.Index > 3)
            curSkinItem = skinsItem.MenuItems[curSkinItem.Index - 1];
          else
            curSkinItem = skinsItem.MenuItems[skinsItem.MenuItems.Count - 1];
          curSkinSubItem = (SkinMenuItem)curSkinItem.MenuItems[curSkinItem.MenuItems.Count - 1];
        }
      }
      else if (temp == nextSkinItem)
      {
        if (curSkinItem != null && curSkinSubItem.Index < curSkinItem.MenuItems.Count - 1)
          curSkinSubItem = (SkinMenuItem)curSkinItem.MenuItems[curSkinSubItem.Index + 1];
        else
        {
          if (curSkinItem != null && curSkinItem.Index < skinsItem.MenuItems.Count - 1)
            curSkinItem = skinsItem.MenuItems[curSkinItem.Index + 1];
          else
            curSkinItem = skinsItem.MenuItems[3];
          curSkinSubItem = (SkinMenuItem)curSkinItem.MenuItems[0];
        }
      }
      else
      {
        curSkinItem = (MenuItem)temp.Parent;
        curSkinSubItem = (SkinMenuItem)temp;
      }
      curSkinSubItem.Checked = true;
      Skin s = curSkinSubItem.Skin;
      // Picking a skin always resets the scale to 1 and turns off landscape.
      Invoke(new setSkinDelegate(setSkin), new object[] { s, 1, false });
      Cursor = oldCursor;
    }

    /// <summary>
    /// The current device's label is drawn in a bold copy of the menu font, which is disposed here.
    /// The background and text colours follow the selected and enabled state, and the text is
    /// offset 14 pixels right and 3 down.
    /// </summary>
    private void curSkinItem_DrawItem(object sender, DrawItemEventArgs e)
    {
      MenuItem mi = (MenuItem)sender;
      Font font = SystemInformation.MenuFont;
      if (mi == curSkinItem)
        font = new Font(font, FontStyle.Bold);
      if ((e.State & DrawItemState.Selected) != 0)
        e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
      else
        e.Graphics.FillRectangle(SystemBrushes.Menu, e.Bounds);
      SolidBrush sb = null;
      if (!mi.Enabled)
        sb = new SolidBrush(SystemColors.GrayText);
      else if ((e.State & DrawItemState.Selected) != 0)
        sb = new SolidBrush(SystemColors.HighlightText);
      else
        sb = new SolidBrush(SystemColors.MenuText);
      float x = e.Bounds.X + 14;
      float y = e.Bounds.Y + 3;
      e.Graphics.DrawString(mi.Text, font, sb, x, y);
      sb.Dispose();
      if (mi == curSkinItem) font.Dispose();
      e.DrawFocusRectangle();
    }

    private void curSkinItem_MeasureItem(object sender, MeasureItemEventArgs e)
    {
      MenuItem mi = (MenuItem)sender;
      Font font = Font;
      if (mi == curSkinItem)
        font = new Font(font, FontStyle.Bold);
      SizeF size = e.Graphics.MeasureString(mi.Text, font);
      if (mi == curSkinItem) font.Dispose();
      // Six extra pixels of height leave room for the 3-pixel top offset used when drawing and an
      // equal margin below.
      e.ItemHeight = (int)size.Height + 6;
      e.ItemWidth = (int)size.Width;
    }

    private void sendKey(char c, bool cap)
    {
      // Only letters are upper-cased; other characters pass through unchanged.
      if (cap && Char.IsLetter(c))
        c = Char.ToUpper(c);
      sendKey(c);
    }

    private void buttonDoubleClick(object sender, EventArgs e)
    {
      buttonPress(sender, e);
    }

    /// <summary>
    /// The caps and function states are read before the one-shot states are cleared, so a single
    /// Shift press still applies to this key. For example, with stateCaps 1, pressing the A button
    /// resets stateCaps to 0 and sends 'A'.
    /// </summary>
    private void buttonPress(object sender, EventArgs e)
    {
      if (DrawMode)
        return;
      SkinButton button = (SkinButton)sender;
      ElementType type = button.Element.Type;
      FunctionType func = button.Element.Function;
      bool cap = stateCaps != 0;
      bool fnc = stateFunction != 0;
      bool updateTip = false;

      // clear shift if no longer needed
      if (type != ElementType.ShiftButton && type != ElementType.CapsButton &&
          stateCaps == 1)
      {
        stateCaps = 0;
        updateTip = true;
      }
      // clear function if no longer needed
      if (type != ElementType.FunctionButton && stateFunction == 1)
      {
        stateFunction = 0;
        updateTip = true;
      }
      if (updateTip)
        updateTips();

      // run function only if a skin supports it
      if (fnc)
      {
        // A defined function is sent in place of the button's own key and returns; an undefined or
        // unlisted one falls through to the normal handling.
        switch (func)
        {
          case FunctionType.UNDEFINED:
            break;
          case FunctionType.Zero: sendKey('0'); return;
          case FunctionType.One: sendKey('1'); return;
          case FunctionType.Two: sendKey('2'); return;
          case FunctionType.Three: sendKey('3'); return;
          case FunctionType.Four: sendKey('4'); return;
          case FunctionType.Five: sendKey('5'); return;
          case FunctionType.Six: sendKey('6'); return;
          case FunctionType.Seven: sendKey('7'); return;
          case FunctionType.Eight: sendKey('8'); return;
          case FunctionType.Nine: sendKey('9'); return;
          case FunctionType.Ampersand: sendKey('&'); return;
          case FunctionType.Apostrophe: sendKey('\''); return;
          case FunctionType.Asterisk: sendKey('*'); return;
          case FunctionType.AtSign: sendKey('@'); return;
          case FunctionType.Colon: sendKey(':'); return;
          case FunctionType.Comma: sendKey(','); return;
          case FunctionType.Contrast: sendContrastKey(); return;
          case FunctionType.Brightness: sendBrightnessKey(); return;
          case FunctionType.Divide: sendKey('/'); return;
          case FunctionType.DollarSign: sendKey('$'); return;
          case FunctionType.Exclamation: sendKey('!'); return;
          case FunctionType.LeftParen: sendKey('('); return;
          case FunctionType.Minus: sendKey('-'); return;
          case FunctionType.Plus: sendKey('+'); return;
          case FunctionType.PoundSign: sendKey('#'); return;
          case FunctionType.Question: sendKey('?'); return;
          case FunctionType.Quotation: sendKey('\"'); return;
          case FunctionType.RightParen: sendKey(')'); return;
          case FunctionType.Underscore: sendKey('_'); return;
          case FunctionType.Find: sendFindKey(); return;
          case FunctionType.Symbol: sendSymbolKey(); return;
          case FunctionType.Menu: sendMenuKey(); return;
          case FunctionType.Shortcut: sendShortcutKey(); return;
          case FunctionType.Command: sendCommandKey(); return;
          default:
            Console.WriteLine("unknown function " + Enum.GetName(func.GetType(), func));
            break;
        }
      }
      // Element types without a case here do nothing.
      switch (type)
      {
        case ElementType.CUSTOM: sendVKey(button.Element.CustomCode); break;
        case ElementType.PowerButton: disconnect(); break;
        case ElementType.UpButton: sendDirectionKey(DirectionType.Up); break;
        case ElementType.DownButton: sendDirectionKey(DirectionType.Down); break;
        case ElementType.App1Button: sendHardKey(1); break;
        case ElementType.App2Button: sendHardKey(2); break;
        case ElementType.App3Button: sendHardKey(3); break;
        case ElementType.App4Button: sendHardKey(4); break;
        case ElementType.ContrastButton: sendContrastKey(); break;
        case ElementType.BrightnessButton: sendBrightnessKey(); break;
        case ElementType.KeyboardButton: sendKeyboardKey(); break;
        case ElementType.NumpadButton: sendNumpadKey(); break;
        case ElementType.ZeroButton: sendKey('0'); break;
        case ElementType.OneButton: sendKey('1'); break;
        case ElementType.TwoButton: sendKey('2'); break;
        case ElementType.ThreeButton: sendKey('3'); break;
        case ElementType.FourButton: sendKey('4'); break;
        case ElementType.FiveButton: sendKey('5'); break;
        case ElementType.SixButton: sendKey('6'); break;
        case ElementType.SevenButton: sendKey('7'); break;
        case ElementType.EightButton: sendKey('8'); break;
        case ElementType.NineButton: sendKey('9'); break;
        case ElementType.StarButton: sendKey('*'); break;
        case ElementType.HashButton: sendKey('#'); break;
        case ElementType.AButton: sendKey('a', cap); break;
        case ElementType.BButton: sendKey('b', cap); break;
        case ElementType.CButton: sendKey('c', cap); break;
        case ElementType.DButton: sendKey('d', cap); break;
        case ElementType.EButton: sendKey('e', cap); break;
        case ElementType.FButton: sendKey('f', cap); break;
        case ElementType.GButton: sendKey('g', cap); break;
        case ElementType.HButton: sendKey('h', cap); break;
        case ElementType.IButton: sendKey('i', cap); break;
        case ElementType.JButton: sendKey('j', cap); break;
        case ElementType.KButton: sendKey('k', cap); break;
        case ElementType.LButton: sendKey('l', cap); break;
        case ElementType.MButton: sendKey('m', cap); break;
        case ElementType.NButton: sendKey('n', cap); break;
        case ElementType.OButton: sendKey('o', cap); break;
        case ElementType.PButton: sendKey('p', cap); break;
        case ElementType.QButton: sendKey('q', cap); break;
        case ElementType.RButton: sendKey('r', cap); break;
        case ElementType.SButton: sendKey('s', cap); break;
        case ElementType.TButton: sendKey('t', cap); break;
        case ElementType.UButton: sendKey('u', cap); break;
        case ElementType.VButton: sendKey('v', cap); break;
        case ElementType.WButton: sendKey('w', cap); break;
        case ElementType.XButton: sendKey('x', cap); break;
        case ElementType.YButton: sendKey('y', cap); break;
        case ElementType.ZButton: sendKey('z', cap); break;
        case ElementType.CalculatorButton: sendCalcKey(); break;
        case ElementType.FindButton: sendFindKey(); break;
        case ElementType.MenuButton: sendMenuKey(); break;
        case ElementType.SelectButton: sendDirectionKey(DirectionType.Center); break;
        case ElementType.TabButton: sendKey('\t'); break;
        case ElementType.PeriodButton: sendKey('.'); break;
        case ElementType.HomeButton: sendHomeKey(); break;
        case ElementType.SpaceButton: sendKey(' '); break;
        case ElementType.ReturnButton: sendKey('\n'); break;
        case ElementType.BackspaceButton: sendKey('\b'); break;
        case ElementType.LeftButton: sendDirectionKey(DirectionType.Left); break;
        case ElementType.RightButton: sendDirectionKey(DirectionType.Right); break;
        case ElementType.CommandButton: sendCommandKey(); break;
        case ElementType.JogDialDown: sendJogKey(JogType.Down); break;
        case ElementType.JogDialUp: sendJogKey(JogType.Up); break;
        case ElementType.JogDialPush: sendJogKey(JogType.Push); break;
        case ElementType.JogDialBack: sendJogKey(JogType.Back); break;
        case ElementType.JogDialLeft: sendJogKey(JogType.Left); break;
        case ElementType.JogDialRight: sendJogKey(JogType.Right); break;
        case ElementType.AltButton: sendAltKey(); break;
        case ElementType.CapsButton:
        case ElementType.ShiftButton:
          // Advances 0 to 1 to 2 and wraps to 0, then refreshes every tooltip to the new case.
          stateCaps = (stateCaps + 1) % 3;
          updateTips();
          break;
        case ElementType.FunctionButton:
          stateFunction = (stateFunction + 1) % 3;
          updateTips();
          break;
      }
    }

    private void minimizeItem_Click(object sender, EventArgs e)
    {
      WindowState = FormWindowState.Minimized;
    }

    private void refreshItem_Click(object sender, EventArgs e)
    {
      sendUpdate();
      // The outline is re-applied and repainted only while the window is visible.
      if (Visible)
      {
        updateRegion();
        Refresh();
      }
    }

    private void copyItem_Click(object sender, EventArgs e)
    {
      sendCopy();
    }

    private void pasteItem_Click(object sender, EventArgs e)
    {
      sendPaste();
    }

    private void saveImageItem_Click(object sender, EventArgs e)
    {
      saveImage();
    }

    private void hotsyncItem_Click(object sender, EventArgs e)
    {
      HotSync();
    }

    private void unlockItem_Click(object sender, EventArgs e)
    {
      removePassword();
    }

    private void resetItem_Click(object sender, EventArgs e)
    {
      sendReset();
    }

    private void deviceInfo_Click(object sender, EventArgs e)
    {
      showDeviceInfo();
    }

    private void syncInfo_Click(object sender, EventArgs e)
    {
      showSyncInfo();
    }

    private void databaseList_Click(object sender, EventArgs e)
    {
      showDBList();
    }

    private void disconnectItem_Click(object sender, EventArgs e)
    {
      disconnect();
    }

    /// <summary>
    /// Each call builds new Region objects from the shared path for the form and the panel; any
    /// exception is ignored, which leaves the previous regions in place.
    /// </summary>
    private void updateRegion()
    {
      try
      {
        if (gpath != null)
        {
          Region = new Region(gpath);
          if (skinPanel != null)
            skinPanel.Region = new Region(gpath);
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Multiplies position and size alike; (10, 20, 30, 40) at scale 2 becomes (20, 40, 60, 80).
    /// </summary>
    private static Rectangle scaleBounds(Rectangle bounds, int scale)
    {
      return new Rectangle(bounds.X * scale, bounds.Y * scale, bounds.Width * scale, bounds.Height * scale);
    }

    /// <summary>
    /// Builds the window outline from one-pixel-high rectangles, one for each horizontal run of
    /// pixels that differ from the top-left pixel. LockBits with Format32bppArgb gives one uint per
    /// pixel whatever the source format, so each pixel can be compared as a raw ARGB value.
    /// </summary>
    unsafe private static void CreateFormRegion(Bitmap bitmap)
    {
      if (bitmap == null)
        throw new ArgumentNullException("Bitmap", "Bitmap cannot be null!");
      uint pixel = (uint)bitmap.GetPixel(0, 0).ToArgb();
      int h = bitmap.Height;
      int w = bitmap.Width;

      // LockBits to speed up search through pixels
      Rectangle bmBounds = new Rectangle(0, 0, w, h);
      // lock bitmap for reading
      BitmapData bmData = bitmap.LockBits(bmBounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      uint* scanMem = (uint*)bmData.Scan0.ToPointer();

      // Create GraphicsPath for the whole window
      if (gpath != null) gpath.Dispose();
      gpath = new GraphicsPath();
      byte* startOfLine;
      int x, xx;
      for (int y = 0; y < h; y++)
      {
        startOfLine = (byte*)scanMem;
        for (x = 0; x < w; )
        {
          // In a row of background, visible, visible, background pixels, the run from x = 1 ends
          // at xx = 3 and adds a rectangle 2 pixels wide at x = 1. The step below then skips the
          // background pixel at xx.
          if (*scanMem != pixel)
          {
            // find rightmost pixel
            xx = x + 1;
            for (scanMem++; xx < w && *scanMem != pixel; xx++, scanMem++)
            { }
            // add a one pixel high rectangle for this run of visible pixels
            gpath.AddRectangle(new Rectangle(x, y, xx - x, 1));
            x = xx;
          }
          // At the end of a row these steps can move past the last pixel; the pointer is reset
          // from the row start afterwards.
          x++;
          scanMem++;
        }
        // move bitmap pointer to next line
        scanMem = (uint*)(startOfLine + bmData.Stride);
      }
      // release bitmap from intensive pointer processing
      bitmap.UnlockBits(bmData);
    }
  }
}
