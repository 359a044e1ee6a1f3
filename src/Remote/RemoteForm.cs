/*
 * Shows a handheld's screen in a window and turns the user's mouse, wheel and keyboard input into
 * command packets for it. Outgoing commands go through send or sendAndWait on the network object.
 * Replies come back through loadBitmap, noBitmap, keyListAck and the fill methods, which update
 * the shown image, the acknowledgement counter and the owned info windows. The fields
 * screenUpdated and needAck together decide in updateCursor whether the hand or the wait cursor is
 * shown. A transparent overlay bitmap holds annotations drawn in draw mode and is painted over
 * both the form and the screen control. Frames can be saved one at a time or recorded as numbered
 * files, and derived forms lay out the screen in resizeScreen.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Threading;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using INI;

namespace Remote
{
	/// <summary>
	/// Summary description for RemoteForm.
	/// </summary>
	public class RemoteForm:Form
	{
		public static byte[] DirectionCommands = new byte [] { 117, 100, 108, 114, 99 }; // ('u', 'd', 'l', 'r', 'c')
		/// <summary>
		/// Values start at 1 to match SaveFileDialog.FilterIndex, which is 1-based; saveImage
		/// parses the chosen index straight into this enum, so the order here must follow the order
		/// of the dialog's Filter string.
		/// </summary>
		public enum ImageFilter
		{
			BMP = 1,
			JPG = 2,
			GIF = 3,
			PNG = 4,
			TIF = 5
		}

		// Delegates for thread-safe calling of the form methods
		public delegate void fillDelegate(byte[] b,int offset,int len);
		public delegate void loadBitmapDelegate(uint h,uint w,Bitmap bmp,bool close);
		public delegate void visibleDelegate(bool visible);

		/// <summary>
		/// Pending KeyList packets, filled by sendKeys and drained by sendCommandSet on background
		/// threads; both lock the queue while touching it.
		/// </summary>
		protected Queue commandSet = new Queue();
		/// <summary>
		/// Counts KeyList packets sent but not yet acknowledged. It is also the monitor the sending
		/// thread waits on and that keyListAck and disconnected pulse, and updateCursor reads its
		/// Locked flag to pick the wait cursor.
		/// </summary>
		protected AckCounter needAck = new AckCounter();

		protected net network;
		/// <summary>
		/// Position of the last press in screen-control coordinates and the button used, stored in
		/// screen_MouseDown because the Click events carry no position.
		/// </summary>
		protected int X = 0;
		protected int Y = 0;
		protected MouseButtons B = MouseButtons.None;
		protected bool wheelDown = false;
		
		/// <summary>
		/// Starts true because the form begins disconnected; connected clears it and disconnected
		/// sets it again.
		/// </summary>
		protected bool disconnecting = true;
		protected DBSList dbList = null;
		protected DeviceInfo deviceInfo = null;
		protected SyncInfo syncInfo = null;

		// Input Constroller methods for input from screen
		protected PictureBox screen;
		protected ScreenInputHandler scrInput;

		public bool screenUpdated = false;
		/// <summary>
		/// Size of the last frame as the handheld reported it, before any doubling, trimming or
		/// swapping.
		/// </summary>
		protected int realH = 0;
		protected int realW = 0;
		/// <summary>
		/// Displayed frame size after doubling, trimming to multiples of 80 and swapping for East
		/// or West; 320 is the starting layout before any frame arrives, and toDeviceCoordinates
		/// rotates points with these values.
		/// </summary>
		protected int prevH = 320;
		protected int prevW = 320;
		/// <summary>
		/// 1 or 2, set by loadBitmap only while useFixedSize is true.
		/// </summary>
		protected int scale = 1;
		protected bool useFixedSize = true;

		/// <summary>
		/// The last frame exactly as received and unrotated, while screen.Image holds a rotated
		/// copy; keeping it lets setOrientation redo the rotation and lets saving and recording
		/// write it.
		/// </summary>
		protected Bitmap bitmap = null;

		protected OrientationType orientation;

		/// <summary>
		/// recordDir is relative to the current directory and recordNum is the number of the next
		/// file written into it.
		/// </summary>
		protected bool recording = false;
		protected string recordDir = null;
		protected int recordNum = 0;

		// For window dragging
		private Point dragStart = Point.Empty;
		/// <summary>
		/// dragMode means the next left-button drag moves the window; scrDragging is true only
		/// while that drag is in progress.
		/// </summary>
		protected bool dragMode = false;
		protected bool scrDragging = false;

		// For screen drawing over
		protected int drawX = 0;
		protected int drawY = 0;
		/// <summary>
		/// drawMode is the effective state. drawModeAlways pins it on, and drawModeActivated
		/// records that holding Control in presentation mode turned it on, so releasing Control
		/// turns it off only when it is not pinned.
		/// </summary>
		protected bool drawMode = false;
		protected bool drawModeAlways = false;
		protected bool drawModeActivated = false;
		/// <summary>
		/// Static, so every RemoteForm shares the choice; RemoteVisible reloads both flags from the
		/// INI file.
		/// </summary>
		private static bool drawingVisibleWarning = true;
		private static bool drawingVisibleForce = false;
		private bool drawingWarningShown = false;
		protected bool penDown = false;
		protected bool hasDrawing = false;
		protected bool drawingVisible = true;
		/// <summary>
		/// Overlay the size of the client area: strokes are drawn into it through graphics, and
		/// paintDrawing copies it onto the form and the screen control.
		/// </summary>
		protected Image image = null;
		protected Graphics graphics = null;
		protected Pen pen = Pens.Black;

		// For option settings
		protected MenuItem messageItem;
		protected MenuItem presModeOnItem;
		protected MenuItem recStartItem;
		protected MenuItem recStopItem;
		protected MenuItem optionsItem;
		protected MenuItem exitItem;
		
		protected MenuItem rotLeftItem;
		protected MenuItem rotRightItem;
		protected MenuItem rot180Item;

		protected MenuItem compItem;
		protected MenuItem comp8_2Item;
		protected MenuItem comp16_2Item;
		
		protected MenuItem debugItem;
		protected MenuItem statsItem;
		protected MenuItem keysItem;
		protected MenuItem aboutItem;

		// For screen saving
		protected SaveFileDialog saveFileDialog;
		protected string savePath;

		/// <summary>
		/// Static and replaced each time disconnected runs.
		/// </summary>
		private static Bitmap logo = null;
		private static Cursor penCursor = null;

		// for taps (setting a delay so you can tap the screen to point)
		protected bool ignoreClick = false;
		protected System.Timers.Timer penTimer = new System.Timers.Timer(500.0);
		protected Point downPoint = Point.Empty;

		/// <summary>
		/// Builds only the bare form: there is no network, no screen control and no menus, and the
		/// pen timer is not wired.
		/// </summary>
		public RemoteForm()
		{
			orientation = OrientationType.North;
			scrInput = new ScreenInputHandler(this);
			InitializeComponent();
		}
		
		public RemoteForm(net network)
		{
			this.network = network;
			orientation = OrientationType.North;
			scrInput = new ScreenInputHandler(this);

			// One shot per Start, so penDownTimeout runs at most once per press.
			penTimer.AutoReset = false;
			penTimer.Elapsed += new System.Timers.ElapsedEventHandler(penDownTimeout);

			InitializeGUI();
		}

		///////////////////////////////////////////////
		//
		// Other public methods
		//
		///////////////////////////////////////////////
		
		public int GetScale()
		{
			return scale;
		}

		public OrientationType GetOrientation()
		{
			return orientation;
		}

		public Size GetPrevSize()
		{
			return new Size(prevW, prevH);
		}

		public Size GetRealSize()
		{
			return new Size(realW, realH);
		}

		/// <summary>
		/// drawLine clamps pen-move coordinates to this size; derived forms can report a different
		/// input area.
		/// </summary>
		public virtual Size GetInputSize()
		{
			return GetPrevSize();
		}

		public bool DragMode
		{
			get { return dragMode; }
			set { setDragMode(value); }
		}

		public bool DrawMode
		{
			get { return drawMode; }
			set { setDrawMode(value); }
		}

		/// <summary>
		/// Turning it off leaves draw mode on while Control is still held in presentation mode.
		/// </summary>
		public bool DrawModeAlways
		{
			get { return drawModeAlways; }
			set
			{
				drawModeAlways = value;
				if (drawModeAlways) {
					DrawMode = true;
				} else if (!drawModeActivated) {
					DrawMode = false;
				}
			}
		}

		public Pen DrawPen
		{
			get { return pen; }
			set { pen = value; }
		}

		/// <summary>
		/// The strokes stay in the overlay while hidden; only paintDrawing stops copying them.
		/// </summary>
		public bool DrawingVisible
		{
			get { return drawingVisible; }
			set
			{
				drawingVisible = value;
				Refresh();
			}
		}

		/// <summary>
		/// Needs graphics to exist, which finishInitialization or the first loadBitmap provides.
		/// </summary>
		public void ClearDrawing()
		{
			hasDrawing = false;
			graphics.Clear(Color.Transparent);
			Refresh();
		}

		/// <summary>
		/// updateCursor sets the form's own cursor only in drag or draw mode, and otherwise only
		/// its children, so the form is set back to the default here when both modes are off.
		/// </summary>
		protected virtual void setDragMode(bool val)
		{
			dragMode = val;

			updateCursor();
				
			if (!dragMode && !drawMode) {
				Cursor = Cursors.Default;
			}
		}

		protected virtual void setDrawMode(bool val)
		{
			drawMode = val;

			updateCursor();

			if (!dragMode && !drawMode) {
				Cursor = Cursors.Default;
			}
		}

		///////////////////////////////////////////////
		//
		// GUI Methods, main window events, and timers
		//
		///////////////////////////////////////////////

		// Virtual so it can be called from the derived class
		protected virtual void InitializeGUI()
		{
			//
			// required GUI designer support
			//
			this.InitializeComponent();

			// Needs RemoteMain.APPICON to name a readable icon, or construction fails here.
			this.Icon = new Icon(RemoteMain.APPICON);
			
			// Double buffer painting
			SetStyle(ControlStyles.DoubleBuffer, true);

			//
			// remote screen
			//
			screen = new PictureBox();
			// The hand is the idle cursor; updateCursor later swaps it for the wait, pen or move
			// cursor.
			screen.Cursor = Cursors.Hand;
			screen.Name = "screen";
			screen.TabIndex = 0;
			screen.TabStop = false;
			screen.AllowDrop = true;
			screen.Click += new EventHandler(screen_Click);
			screen.DoubleClick += new EventHandler(screen_DoubleClick);
			screen.MouseDown += new MouseEventHandler(screen_MouseDown);
			screen.MouseUp += new MouseEventHandler(screen_MouseUp);
			screen.MouseMove += new MouseEventHandler(screen_MouseMove);
			screen.SizeMode = PictureBoxSizeMode.Normal;
			screen.DragEnter += new DragEventHandler(screen_DragEnter);
			screen.DragDrop += new DragEventHandler(screen_DragDrop);
			// The screen control covers the form, so the overlay must also be painted from the
			// screen's own Paint event to stay visible over it.
			screen.Paint += new PaintEventHandler(paintDrawing);
			
			//
			// popup menu
			//

			messageItem = new MenuItem("Send Message...", new EventHandler(messageItem_Click));
			presModeOnItem = new MenuItem("Presentation Mode", new EventHandler(presModeOnItem_Click));
			recStartItem = new MenuItem("Start Recording", new EventHandler(recStartItem_Click));
			recStopItem = new MenuItem("Stop Recording", new EventHandler(recStopItem_Click));
			optionsItem = new MenuItem("Options...", new EventHandler(optionsItem_Click));
			exitItem = new MenuItem("Exit", new EventHandler(exitItem_Click));
			
			EventHandler rotateHandler = new EventHandler(rotateItem_Click);
			rotLeftItem = new MenuItem("Rotate Left", rotateHandler);
			rotRightItem = new MenuItem("Rotate Right", rotateHandler);
			// All three items share one handler, which tells them apart by comparing sender.
			rot180Item = new MenuItem("Rotate 180" + '°', rotateHandler);
					
			EventHandler compressionHandler = new EventHandler(compItem_Click);
			comp8_2Item = new MenuItem("8-Bit to 2-Bit", compressionHandler);
			// Each item's check mark starts out mirroring its bit in the RemoteMain.Compression
			// bitmask.
			comp8_2Item.Checked = ((RemoteMain.Compression & RemoteMain.COMPRESS_8_2) != 0);
			comp16_2Item = new MenuItem("16-Bit to 2-Bit", compressionHandler);
			comp16_2Item.Checked = ((RemoteMain.Compression & RemoteMain.COMPRESS_16_2) != 0);
			compItem = new MenuItem("Color Compression");
			compItem.MenuItems.Add(comp8_2Item);
			compItem.MenuItems.Add(comp16_2Item);
					
			debugItem = new MenuItem("Debug", new EventHandler(debugItem_Click));
			statsItem = new MenuItem("Statistics...", new EventHandler(statsItem_Click));
			keysItem = new MenuItem("Keyboard/Mouse Functions...", new EventHandler(keysItem_Click));
			aboutItem = new MenuItem("About...", new EventHandler(aboutItem_Click));
			
			//
			// saveFileDialog
			//
			savePath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + "Screenshots";
			// savePath starts as a Screenshots folder under the current directory; saveImage
			// creates it when missing and afterwards remembers the last folder chosen.
			saveFileDialog = new SaveFileDialog();
			saveFileDialog.DefaultExt = "bmp";
			saveFileDialog.AddExtension = true;
			saveFileDialog.InitialDirectory = savePath;
			saveFileDialog.RestoreDirectory = true;
			saveFileDialog.Title = "Save Image";
			saveFileDialog.Filter = "Windows Bitmap (*.bmp)|*.bmp|" +
			                        "JPEG Image (*.jpg,*.jpeg)|*.jpg;*.jpeg|"+
			                        "Graphics Interchange Format (*.gif)|*.gif|"+
			                        "PNG Image (*.png)|*.png|"+
			                        "TIFF Image (*.tif,*.tiff)|*.tif;*.tiff";
			// Index 1 is the first filter, which maps to ImageFilter.BMP.
			saveFileDialog.FilterIndex = 1;

			// For drawing onto screen
			pen = new Pen(Color.Black);
			// Round caps make the tiny line drawn on a single press in drawStart show up as a
			// round dot.
			pen.Width = 1.0f;
			pen.SetLineCap(System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.LineCap.Round, System.Drawing.Drawing2D.DashCap.Round);
			
			// Keeps child controls carrying the same popup menu whenever the form's menu is
			// replaced.
			this.ContextMenuChanged += new EventHandler(RemoteForm_ContextMenuChanged);
		}

		/// <summary>
		/// Hiding also removes the taskbar entry; showing reloads the annotation-visibility choice
		/// first.
		/// </summary>
		public virtual void RemoteVisible(bool visible)
		{
			if (!visible)
			{
				ShowInTaskbar = false;
				Hide();
			}
			else
			{
				// A missing or empty drawForce entry means no choice has been saved, so the
				// warning stays active; "True" forces annotations visible; any other stored value
				// turns off both the warning and the forcing.
				string val = IniFile.ReadValue(RemoteMain.INI_PATH, "presentation", DRAW_FORCE_KEY, null);
				drawingVisibleWarning = val == null || val.Length == 0;
				drawingVisibleForce = bool.TrueString.Equals(val);
				Show();
				ShowInTaskbar = true;
			}
		}

		private const string DRAW_FORCE_KEY = "drawForce";

		/// <summary>
		/// Order matters: resizeScreen sets the client size the overlay is built from, and
		/// disconnected sets image to null, so the overlay must be created after both.
		/// </summary>
		protected void finishInitialization()
		{
			resizeScreen();
			disconnected();
		
			image = new Bitmap(ClientSize.Width, ClientSize.Height);
			graphics = Graphics.FromImage(image);
			ClearDrawing();
		}
		
		///////////////////////////////////////////////
		//
		// exported methods to remoteMain
		//
		///////////////////////////////////////////////

		public void startRecording()
		{
			// Flagged first and reverted if creating the folder throws, in which case the menu
			// items stay unchanged.
			recording = true;
			try
			{
				string hour;
				string min;
				string sec;
				DateTime dt = DateTime.Now;
				
				hour = dt.Hour.ToString();
				if (hour.Length == 1)
				{
					hour = "0" + hour;
				}
				min = dt.Minute.ToString();
				if (min.Length == 1)
				{
					min = "0" + min;
				}
				sec = dt.Second.ToString();
				if (sec.Length == 1)
				{
					sec = "0" + sec;
				}

				// Month and day are not zero-padded but the time is; a start on month 3, day 4 at
				// 09:05:07 gives Record, then the year followed by -3-4_090507.
				recordDir = "Record" + Path.DirectorySeparatorChar + dt.Year.ToString() +
					"-" + dt.Month.ToString() + "-" + dt.Day.ToString() + "_" + 
					hour + min + sec;
				// Frames are then written as 1.bmp, 2.bmp and so on by record.
				recordNum = 1;

				Directory.CreateDirectory(recordDir);
			}
			catch (Exception e)
			{
				recording = false;
				RemoteMain.ShowError("Unable to start recording:\n" + e.Message);
				return;
			}
			
			recStartItem.Enabled = false;
			recStopItem.Enabled = true;
		}

		public void stopRecording()
		{
			recording = false;
			recordDir = null;
			recordNum = 0;

			recStartItem.Enabled = true;
			recStopItem.Enabled = false;
		}

		/// <summary>
		/// Calls to this method are left out at compile time unless the ENTERPRISE symbol is
		/// defined.
		/// </summary>
		[Conditional("ENTERPRISE")]
		public void fileTransfer() {
			OpenFileDialog fileDialog = new OpenFileDialog();
			fileDialog.InitialDirectory = System.Environment.CurrentDirectory;
			fileDialog.Filter = "Palm Database files (*.pdb;*.prc;*.pqa)|*.pdb;*.prc;*.pqa|"+"All files (*.*)|*.*" ;
			fileDialog.FilterIndex = 0 ;
			fileDialog.RestoreDirectory = true ;
			fileDialog.Title = "Files to Transfer";
			fileDialog.Multiselect = true;

			fileDialog.ShowDialog();
		}

		/// <summary>
		/// When no raw frame is kept but the screen shows an image, such as the logo, that image is
		/// rotated in place, one quarter turn per step of difference between the old and new enum
		/// values, clockwise when rising and counter-clockwise when falling.
		/// </summary>
		public virtual void setOrientation(OrientationType orient)
		{
			if (bitmap == null && screen.Image != null)
			{
				int current = (int) orientation;
				int temp = (int) orient;

				for (; current < temp; ++current)
				{
					screen.Image.RotateFlip(RotateFlipType.Rotate90FlipNone);
				}
				for (; current > temp; --current)
				{
					screen.Image.RotateFlip(RotateFlipType.Rotate270FlipNone);
				}
			}

			orientation = orient;
			
			if (bitmap != null)
			{
				// Replays the kept frame with close false, so loadBitmap reuses the same object
				// instead of disposing it and applies the new rotation from scratch.
				loadBitmap((uint) realH, (uint) realW, bitmap, false);
			}
		}

		/// <summary>
		/// Empty hooks that derived forms can override to show status text.
		/// </summary>
		public virtual void setLbl1(string s)
		{
		}

		public virtual void setLbl2(string s)
		{
		}

		/// <summary>
		/// Clears the logo and stretches incoming frames to fill the screen control.
		/// </summary>
		public virtual void connected()
		{
			disconnecting = false;

			this.Text = "DalveVan HandShare (Connected)";

			screen.Image = null;
			screen.SizeMode = PictureBoxSizeMode.StretchImage;
			screen.Enabled = true;

			presModeOnItem.Enabled = true;
			messageItem.Enabled = true;
			recording = false;
			recStopItem.Enabled = false;
			recStartItem.Enabled = true;
		}

		/// <summary>
		/// Resets everything tied to a session: the overlay and kept frame are dropped, the logo is
		/// shown, menu items and recording are disabled, and the owned info windows are closed.
		/// </summary>
		public virtual void disconnected()
		{
			disconnecting = true;
			
			hasDrawing = false;
			image = null;

			this.Text = "DalveVan HandShare (Disconnected)";
			
			screen.SizeMode = PictureBoxSizeMode.CenterImage;

			try
			{
				// The logo is reloaded from file each time and shrunk to the screen width keeping
				// its aspect ratio; a 400 by 200 logo on a 320-wide screen becomes 320 by 160.
				logo = new Bitmap(RemoteMain.APPLOGO);

				Size scrSize = screen.Size;
				int newX = logo.Width;
				int newY = logo.Height;
				if (newX > scrSize.Width)
				{
					newY = (newY * scrSize.Width) / newX;
					newX = scrSize.Width;
				}
				// The scaled copy stands alone, so the bitmap loaded from file can be disposed,
				// which also releases the file.
				Bitmap loaded = logo;
				logo = new Bitmap(logo, newX, newY);
				loaded.Dispose();
				
				// avoid whitespace around image
				screen.BackColor = Color.White;
				screen.Image = logo;
			}
			catch(Exception ex)
			{
				Console.Error.WriteLine("error loading logo image:\n" + ex.Message + "\n" + ex.StackTrace);
			}

			// Dropping the raw frame also makes setOrientation rotate the logo directly.
			if(bitmap!=null)
			{
				bitmap.Dispose();
				bitmap = null;
			}

			messageItem.Enabled = false;
			presModeOnItem.Enabled = false;
			recording = false;
			recStopItem.Enabled = false;
			recStartItem.Enabled = false;

			// Marks the screen as current so the wait cursor is not left showing after a
			// disconnect.
			screenUpdated = true;
			updateCursor();

			if ((dbList != null)&&(!dbList.IsDisposed)) {
				dbList.closeWindow();
				dbList = null;
			}
			if ((deviceInfo != null) && !deviceInfo.IsDisposed) {
				deviceInfo.closeWindow();
				deviceInfo = null;
			}
			if ((syncInfo != null) && !syncInfo.IsDisposed) {
				syncInfo.closeWindow();
				syncInfo = null;
			}

			// Zeroes the counter and wakes a sendCommandSet thread blocked in Monitor.Wait so it
			// does not stay parked waiting for an acknowledgement that can no longer arrive.
			lock (needAck) {
				needAck.reset();
				Monitor.Pulse(needAck);
			}
		}

		///////////////////////////////////////////////
		//
		// methods for communicating with the handheld
		//
		///////////////////////////////////////////////

		// This method now returns the result of the send attempt
		public bool send(CommandPacket packet)
		{
			// Returns false both when not connected and when network.send throws; the exception
			// itself is swallowed.
			if (RemoteMain.isConnected())
			{
				try
				{
					network.send(packet);
					return true;
				}
				catch(Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Does not block: it marks the screen as stale so the wait cursor shows until loadBitmap
		/// or noBitmap sets screenUpdated again.
		/// </summary>
		public void sendAndWait(CommandPacket packet)
		{
			if(RemoteMain.isConnected())
			{
				try
				{
					network.send(packet);
					screenUpdated = false;
					updateCursor();
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// The cast keeps only the low 8 bits of the character, so U+20AC becomes 0xAC.
		/// </summary>
		public void sendKey(char key)
		{
			byte[] data = new byte [ 1 ];
			data[0] = (byte) key;
			send(new CommandToHandheldPacket(MinorMessageType.Key, data));
		}

		public void sendVKey(byte k1, byte k2)
		{
			byte [] data;
			data = new byte [ 2 ];
			data[0] = k1;
			data[1] = k2;
			sendAndWait(new CommandToHandheldPacket(MinorMessageType.VKey, data));
		}

		/// <summary>
		/// Splits the code into high and low bytes, for example 0x0123 becomes 0x01 and 0x23.
		/// </summary>
		public void sendVKey(int k)
		{
			sendVKey((byte) ((k >> 8) & 0xff), (byte) (k & 0xff));
		}

		public void sendKeys(string s)
		{
			sendKeys(s.ToCharArray());
		}

		/// <summary>
		/// The UTF-8 bytes are cut into chunks of at most 17, each sent as a KeyList packet whose
		/// first byte is the chunk length; 40 bytes give maxLen 3 and chunks of 17, 17 and 6.
		/// </summary>
		public void sendKeys(char[] c)
		{
			byte[] temps;
			byte[] bArray = Encoding.UTF8.GetBytes(c);
			int stringMax = 17;
			int maxLen = (bArray.Length / stringMax);
			if ((bArray.Length % stringMax) != 0)
			{
				maxLen++;
			}
			int start = 0;
			byte tlen;
			lock (commandSet)
			{
				for (int i = 0; i < maxLen; i++)
				{
					tlen = (byte) Math.Min(stringMax, (bArray.Length - start));
					temps = new byte [ tlen + 1 ];
					temps[0] = tlen;
					Array.Copy(bArray, start, temps, 1, tlen);
					start += tlen;
					
					commandSet.Enqueue(new CommandToHandheldPacket(MinorMessageType.KeyList, temps));
				}
			}

			// Each call starts its own background thread; the queue lock lets several such threads
			// share the queued chunks.
			Thread t = new Thread(new ThreadStart(sendCommandSet));
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// When more than one packet is queued at the start, the handheld is paused before the
		/// chunks and resumed after them.
		/// </summary>
		private void sendCommandSet()
		{
			CommandPacket temp;
			bool multiPacket = (commandSet.Count > 1);

			if (multiPacket)
			{
				send(new CommandToHandheldPacket(MinorMessageType.Pause));
				// Sleep to allow the handheld to finish any other sends it may have been doing
				try
				{
					Thread.Sleep(500);
				}
				catch (Exception)
				{
				}
			}

			while (commandSet.Count > 0)
			{
				// needAck stays locked from send through inc to Wait, so an acknowledgement cannot
				// be handled in between; Monitor.Wait releases the lock while blocked, letting
				// keyListAck take it and pulse.
				lock (needAck)
				{
					lock (commandSet)
					{
						if (commandSet.Count == 0) break;	// another sender took the last one
						temp = (CommandPacket) commandSet.Dequeue();
					}
					send(temp);
					if(temp.MinorType == MinorMessageType.KeyList)
					{
						needAck.inc();
						// BeginInvoke because this runs on a background thread and updateCursor
						// touches controls.
						BeginInvoke(new MethodInvoker(updateCursor));
						try
						{
							Monitor.Wait(needAck);
						}
						catch (Exception)
						{
						}
					}
				}
			}

			if (multiPacket)
			{
				send(new CommandToHandheldPacket(MinorMessageType.Continue));
			}
		}

		/// <summary>
		/// Called for each KeyList acknowledgement; it wakes one waiting sender and restores the
		/// cursor once the counter is no longer Locked.
		/// </summary>
		public void keyListAck()
		{
			lock (needAck)
			{
				needAck.dec();
				if(!needAck.Locked)
				{
					BeginInvoke(new MethodInvoker(updateCursor));
				}
				Monitor.Pulse(needAck);
			}
		}

		/// <summary>
		/// Hardware keys are numbered up from 0x03, so key 0 sends 0x02, 0x03 and key 2 sends 0x02,
		/// 0x05.
		/// </summary>
		public void sendHardKey(int key)
		{
			sendVKey(0x02, (byte) (0x03 + key));
		}

		public void sendDirectionKey(DirectionType dir)
		{
			sendDirectionKey(dir, DirectionModifier.Navigation);
		}

		/// <summary>
		/// The Default modifier sends virtual key codes and returns, sending nothing for Center;
		/// Navigation sends a letter code for any of the five directions; Selection handles only
		/// Left and Right and returns for the rest.
		/// </summary>
		public void sendDirectionKey(DirectionType dir, DirectionModifier mod)
		{
			CommandToHandheldPacket ctrlPacket = null;

			if (mod == DirectionModifier.Default)
			{
				switch (dir)
				{
					case DirectionType.Up:		sendVKey(0x00, 0x1e);	break;
					case DirectionType.Down:	sendVKey(0x00, 0x1f);	break;
					case DirectionType.Left:	sendVKey(0x00, 0x1c);	break;
					case DirectionType.Right:	sendVKey(0x00, 0x1d);	break;
				}

				return;
			}


			char c = '0';

			if (mod == DirectionModifier.Navigation)
			{
				switch (dir)
				{
					case DirectionType.Up:		c = 'u';	break;
					case DirectionType.Down:	c = 'd';	break;
					case DirectionType.Left:	c = 'l';	break;
					case DirectionType.Right:	c = 'r';	break;
					case DirectionType.Center:	c = 'c';	break;
					default:	return;
				}
			}

			if (mod == DirectionModifier.Selection)
			{
				switch (dir)
				{
					case DirectionType.Left:	c = '5';	break;
					case DirectionType.Right:	c = '6';	break;
					default:	return;
				}
			}

			ctrlPacket = new CommandToHandheldPacket(MinorMessageType.NavigationKey, new byte[] { (byte) c });
			sendAndWait(ctrlPacket);
		}

		public void sendSymbolKey()
		{
			sendVKey(0x05, 0x1d);
		}

		public void sendShortcutKey()
		{
			RemoteMain.ShowError( "Shortcut Key not available");
		}

		public void sendBrightnessKey()
		{
			sendVKey(0x01, 0x22);
		}

		public void sendContrastKey()
		{
			sendVKey(0x01, 0x23);
		}

		/// <summary>
		/// Repaints the form after asking for a fresh screen.
		/// </summary>
		public void sendUpdate()
		{
			sendAndWait(new CommandToHandheldPacket(MinorMessageType.Update));
			Invalidate();
		}

		public void sendReset()
		{
			RemoteMain.ShowEnterpriseMessage("Reset");
		}

		public void sendUnlock(string s)
		{
			RemoteMain.ShowEnterpriseMessage("Unlock");
		}
		
		public void sendHomeKey()
		{
			sendVKey(0x01, 0x08);
		}

		public void sendFindKey()
		{
			sendVKey(0x01, 0x0A);
		}

		public void sendCalcKey()
		{
			sendVKey(0x01, 0x0B);
		}

		public void sendMenuKey()
		{
			sendVKey(0x01, 0x05);
		}

		public void sendKeyboardKey()
		{
			sendVKey(0x01, 0x10);
		}

		public void sendNumpadKey()
		{
			sendVKey(0x01, 0x11);
		}

		public void sendAltKey()
		{
			sendVKey(0x16, 0x09);
		}

		public void sendCommandKey()
		{
			sendVKey(0x01, 0x06);
		}

		/// <summary>
		/// Does nothing unless RemoteMain.hasJogDial is set; the JogType value itself is sent as
		/// the second byte.
		/// </summary>
		public void sendJogKey(JogType dir)
		{
			if (RemoteMain.hasJogDial)
			{
				sendVKey(0x17, (byte) dir);
			}
		}

		/// <summary>
		/// Byte 0 of the packet holds the length and the message bytes follow from byte 1, cut to
		/// RemoteMain.MAX_MESSAGE_LENGTH bytes.
		/// </summary>
		public void sendMessage(string message)
		{
			byte[] b = Encoding.UTF8.GetBytes(message);
			// arbitrary choice (for now)
			int tempLen = Math.Min(b.Length, RemoteMain.MAX_MESSAGE_LENGTH);
			CommandToHandheldPacket toSend = new CommandToHandheldPacket(MinorMessageType.Display);
			toSend.SetDataValue(0, (byte) tempLen);
			toSend.SetDataValues(b, 0, (uint) tempLen, 1);
			send(toSend);
		}

		protected void sendCopy()
		{
			send(new CommandToHandheldPacket(MinorMessageType.Clipboard));
		}

		/// <summary>
		/// Pasted text goes through sendKeys, so it is chunked and acknowledged like typed key
		/// lists.
		/// </summary>
		protected void sendPaste()
		{
			IDataObject data = Clipboard.GetDataObject();
			if (data.GetDataPresent(DataFormats.Text, true))
			{
				string s = (string) data.GetData(DataFormats.Text, true);
				if ((s != null) && (s.Length > 0))
				{
					sendKeys(s);
				}
			}
		}

		///////////////////////////////////////////////
		//
		// methods for dealing with handheld response
		// packets
		//
		///////////////////////////////////////////////

		public void fillDB(byte[] b,int off,int len)
		{
			// Replies for the database list are dropped when no list window is open, and any
			// exception while filling it is swallowed; fillSync and fillInfo below follow the same
			// pattern.
			try
			{
				if(dbList!=null)
				{
					dbList.fillList(b,off,len);
				}
			}
			catch(Exception)
			{
			}
		}
		public void fillSync(byte[] b,int off,int len)
		{
			try
			{
				if (syncInfo != null)
				{
					syncInfo.fill(b,off,len);
				}
			}
			catch(Exception)
			{
			}
		}

		public void fillInfo(byte[] b,int off,int len)
		{
			try
			{
				if (deviceInfo != null)
				{
					deviceInfo.fill(b,off,len);
				}
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Called when a screen request produces no image, so the wait cursor set by sendAndWait
		/// still clears.
		/// </summary>
		public void noBitmap()
		{
			screenUpdated = true;
			updateCursor();
		}

		/// <summary>
		/// Records the reported size, applies the fixed-size doubling, trims each side down to a
		/// multiple of 80 and swaps for East or West. A 160 by 160 frame gives scale 2 and 320 by
		/// 320; a 250-high frame at scale 1 becomes 240 high.
		/// </summary>
		public virtual void loadBitmap(uint h, uint w, Bitmap bmp, bool close)
		{
			try
			{
				realH = (int) h;
				realW = (int) w;
				
				// record saves the bitmap field, which is replaced with the incoming frame only
				// further down.
				if (recording)
				{
					record();
				}

				if (useFixedSize)
				{
					// Besides a 160 side, a network with osMajor 4 and divideMouse set also
					// doubles the frame.
					if ((w == 160) || (h == 160) || (network.osMajor == 4 && network.divideMouse))
					{
						scale = 2;
						w *= 2;
						h *= 2;
					}
					else
					{
						scale = 1;
					}
				}
				//see if bitmap needs to be adjusted to fixed size
				if (w % 80 != 0)
				{
					w -= (uint) (w % 80);
				}

				if (h % 80 != 0)
				{
					h -= (uint) (h % 80);
				}

				//flip if needed
				if ((orientation == OrientationType.East) || (orientation == OrientationType.West))
				{
					uint temp = w;
					w = h;
					h = temp;
				}

				// A change of displayed size, a missing overlay, or a raw-size change under
				// RemoteMain.garminHandling triggers a relayout and a new, empty overlay, so
				// existing annotations are lost.
				if (((h != prevH) || (w != prevW)) || (image == null)
					|| (RemoteMain.garminHandling && ((realW != prevW) || (realH != prevH))))
				{
					prevH = (int) h;
					prevW = (int) w;

					// for garmin handling, this should be recalculated
					resizeScreen();
					
					// Reset the drawing area (resize automatically clears it)
					if (graphics != null) {
						graphics.Dispose();
					}
					image = new Bitmap(ClientSize.Width, ClientSize.Height);
					graphics = Graphics.FromImage(image);
					graphics.Clear(Color.Transparent);
				}
				
				try
				{
					// The rotated copy goes on screen while bmp stays unrotated for later
					// rotation, saving and recording.
					Bitmap newBmp = new Bitmap(bmp);
					if (orientation != OrientationType.North)
					{
						newBmp.RotateFlip(getRotation(orientation));
					}
					Image oldImage = screen.Image;
					screen.Image = newBmp;
					// The old image is disposed only after the replacement is set, so the
					// PictureBox never holds a disposed image.
					if (oldImage != null) oldImage.Dispose();
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
					RemoteMain.ShowError("Corrupted screen image received.", "Screen Error");
				}
				// With close true the previous raw frame is disposed here; with close false the
				// caller keeps ownership of it.
				if (bitmap != null)
				{
					if (close)
					{
						bitmap.Dispose();
						bitmap = null;
					}
				}
				bitmap = bmp;
				
				screenUpdated = true;
				updateCursor();
			}
			catch (Exception)
			{
			}
		}

		protected static RotateFlipType getRotation(OrientationType ot)
		{
			switch (ot)
			{
				case OrientationType.North:
					return RotateFlipType.RotateNoneFlipNone;
				case OrientationType.East:
					return RotateFlipType.Rotate90FlipNone;
				case OrientationType.South:
					return RotateFlipType.Rotate180FlipNone;
				case OrientationType.West:
					return RotateFlipType.Rotate270FlipNone;
			}
			return RotateFlipType.RotateNoneFlipNone;
		}

		/// <summary>
		/// Does nothing until a first frame is kept.
		/// </summary>
		protected void record()
		{
			if (bitmap != null)
			{
				string s = recordDir + Path.DirectorySeparatorChar + recordNum + ".bmp";
				recordNum++;
				saveImageToFile(s, ImageFilter.BMP);
			}
		}

		/// <summary>
		/// Empty hook for derived forms to size the screen control from prevW and prevH.
		/// </summary>
		protected virtual void resizeScreen()
		{
		}

		///////////////////////////////////////////////
		//
		// GUI handlers invoked from within popup menu
		//
		///////////////////////////////////////////////

		protected void showDBList()
		{
			// The request is sent before the window exists; its reply reaches fillDB only if
			// dbList is set by the time it arrives.
			send(new CommandToHandheldPacket(MinorMessageType.DBList));
			// A closed list window is replaced; an open one is reused. Owned forms stay above this
			// form.
			if ((dbList == null)||(dbList.IsDisposed))
			{
				dbList = new DBSList(this);
				AddOwnedForm(dbList);
			}
			dbList.BringToFront();
		}

		protected void removePassword()
		{
			RemoteMain.ShowEnterpriseMessage( "Unlock");
		}
		
		protected void showSyncInfo()
		{
			send(new CommandToHandheldPacket(MinorMessageType.HSInfo));
			if ((syncInfo == null)||(syncInfo.IsDisposed))
			{
				syncInfo = new SyncInfo();
				AddOwnedForm(syncInfo);
			}
			syncInfo.BringToFront();
		}

		protected void showDeviceInfo()
		{
			send(new CommandToHandheldPacket(MinorMessageType.DeviceInfo));
			if ((deviceInfo == null)||(deviceInfo.IsDisposed))
			{
				deviceInfo = new DeviceInfo();
				AddOwnedForm(deviceInfo);
			}
			deviceInfo.BringToFront();
		}

		protected void HotSync()
		{
			RemoteMain.ShowEnterpriseMessage( "HotSync");
		}

		/// <summary>
		/// Asks only when connected, and shows the wait cursor until the disconnect completes.
		/// </summary>
		protected void disconnect()
		{
			if (RemoteMain.isConnected())
			{
				DialogResult res = MessageBox.Show(this, "Are you sure you want to disconnect?", "Disconnect Confirmation",MessageBoxButtons.YesNo);
				if (res == DialogResult.Yes)
				{
					screenUpdated = false;
					updateCursor();
					RemoteMain.disconnect();
				}
			}
		}
		
		/// <summary>
		/// The confirmation is skipped when not connected, so exit goes ahead at once.
		/// </summary>
		protected void exit()
		{
			if (RemoteMain.isConnected())
			{
				DialogResult res = MessageBox.Show(this, "Are you sure you want to disconnect and exit?", "Exit Confirmation",MessageBoxButtons.YesNo);
				if (res != DialogResult.Yes)
				{
					return;
				}
			}
			
			RemoteMain.exit();
		}

		protected void sendMessage()
		{
			MessageForm mf = new MessageForm();
			DialogResult res = mf.ShowDialog (this);
			
			if (res == DialogResult.OK) 
			{
				sendMessage (mf.GetMessage());
			}
		}

		protected void saveImage()
		{
			// The kept raw frame is what gets saved, so nothing can be saved before the first
			// frame arrives.
			if (bitmap == null)
			{
				RemoteMain.ShowError("No image available");
				return;
			}
			try
			{
				if (!Directory.Exists(saveFileDialog.InitialDirectory))
				{
					Directory.CreateDirectory(saveFileDialog.InitialDirectory);
				}

				string filename;
				
				string year;
				string mon;
				string day;
				string hour;
				string min;
				string sec;
				DateTime dt = DateTime.Now;

				ImageFilter filter;

				year = dt.Year.ToString();
				mon = dt.Month.ToString();
				if (mon.Length == 1)
				{
					mon = "0" + mon;
				}
				day = dt.Day.ToString();
				if (day.Length == 1)
				{
					day = "0" + day;
				}
				hour = dt.Hour.ToString();
				if (hour.Length == 1)
				{
					hour = "0" + hour;
				}
				min = dt.Minute.ToString();
				if (min.Length == 1)
				{
					min = "0" + min;
				}
				sec = dt.Second.ToString();
				if (sec.Length == 1)
				{
					sec = "0" + sec;
				}

				saveFileDialog.InitialDirectory = savePath;
				// The default name is the date and time, so month 3, day 4 at 09:05:07 gives the
				// year followed by 0304-090507.
				saveFileDialog.FileName = year + mon + day + "-" + hour + min + sec;
				if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
				{
					filename = Path.GetFullPath(saveFileDialog.FileName);
					savePath = Path.GetDirectoryName(filename);
					// FilterIndex is turned into its number string and parsed into the enum, so
					// index 4 becomes "4" and then PNG.
					filter = (ImageFilter) Enum.Parse(typeof(ImageFilter), saveFileDialog.FilterIndex.ToString());
					saveImageToFile(filename, filter);
				}
			}
			catch (Exception e)
			{
				RemoteMain.ShowError(e.Message + "\n" + e.StackTrace);
			}
		}

		protected void saveImageToFile(string s, ImageFilter filter)
		{
			ImageFormat ff = ImageFormat.Bmp;
			switch (filter)
			{
				case ImageFilter.BMP:
					ff = ImageFormat.Bmp;break;
				case ImageFilter.JPG:
					ff = ImageFormat.Jpeg;break;
				case ImageFilter.GIF:
					ff = ImageFormat.Gif;break;
				case ImageFilter.PNG:
					ff = ImageFormat.Png;break;
				case ImageFilter.TIF:
					ff = ImageFormat.Tiff;break;
				default:
					// Thrown before the try below, so it reaches the caller; saveImage catches it
					// and shows it.
					throw new Exception("invalid image format: " + filter);
			}
			try
			{
				// File.Delete does not throw for a missing file, so saving to a new name still
				// works.
				File.Delete(s);
				bitmap.Save(s, ff);
			}
			catch (Exception e)
			{
				RemoteMain.ShowError("Error saving image '" + s + "' >\n" + e.Message + "\n" + e.StackTrace);
			}
		}

		protected void messageItem_Click (object sender, EventArgs e)
		{
			sendMessage();
		}

		protected void presModeOnItem_Click (object sender, EventArgs e)
		{
			RemoteMain.PresentationMode = true;
		}

		protected void recStartItem_Click (object sender, EventArgs e)
		{
			startRecording();
		}

		protected void recStopItem_Click (object sender, EventArgs e)
		{
			stopRecording();
		}

		protected void fileTransferItem_Click (object sender, EventArgs e)
		{
		}

		protected void optionsItem_Click(object sender, EventArgs e)
		{
			RemoteMain.showOptions();
		}

		protected void exitItem_Click (object sender, EventArgs e)
		{
			exit();
		}
	
		/// <summary>
		/// Orientations are stepped with wraparound modulo OrientationType.COUNT; with four values,
		/// left from 0 gives (0+4-1)%4 = 3 and 180 from 3 gives (3+2)%4 = 1.
		/// </summary>
		protected void rotateItem_Click(object sender, EventArgs e)
		{
			int next = (int) orientation;
			int size = (int) OrientationType.COUNT;

			//set location
			if (sender == rotLeftItem)
			{
				next = (next + size - 1) % size;
			}
			else if (sender == rotRightItem)
			{
				next = (next + 1) % size;
			}
			else if (sender == rot180Item)
			{
				next = (next + (size / 2)) % size;
			}

			setOrientation((OrientationType) next);
		}

		/// <summary>
		/// Toggles this item's bit by adding or subtracting it, relying on the check mark mirroring
		/// the bit's current state.
		/// </summary>
		protected void compItem_Click(object sender, EventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			byte b = 0;
			if (item == comp8_2Item) {
				b = RemoteMain.COMPRESS_8_2;
			}
			else if (item == comp16_2Item) {
				b = RemoteMain.COMPRESS_16_2;
			}

			if (item.Checked) {
				RemoteMain.Compression -= b;
			} else {
				RemoteMain.Compression += b;
			}
			item.Checked = !item.Checked;
		}

		protected void debugItem_Click(object sender, EventArgs e)
		{
			MenuItem item = (MenuItem) sender;
			// The new debug state is the opposite of the current check mark.
			network.setDebug(!item.Checked);
			item.Checked = !item.Checked;
		}

		protected void statsItem_Click(object sender, EventArgs e)
		{
			RemoteMain.showStats();
		}

		protected void keysItem_Click(object sender, EventArgs e)
		{
			RemoteMain.showShortcuts();
		}

		protected void aboutItem_Click(object sender, EventArgs e)
		{
			RemoteMain.showAbout();
		}
		
		///////////////////////////////////////////////
		//
		// screen/window event handlers
		//
		///////////////////////////////////////////////

		protected virtual bool isInputControl(Control c)
		{
			// Virtual so derived forms can accept pen input from more controls than the screen.
			return (c == screen);
		}

		protected void screen_Click(object sender, EventArgs e)
		{
			// The button and position come from the last MouseDown; drag, draw mode and a
			// completed pen-hold all block the tap.
			if ((B == MouseButtons.Left) && !dragMode && !drawMode && !ignoreClick)
			{
				scrInput.MouseClick(X, Y);
			}
		}
		
		protected void screen_DoubleClick(object sender, EventArgs e)
		{
			if ((B == MouseButtons.Left) && !dragMode && !drawMode && !ignoreClick)
			{
				// Sends one more click at the stored position, with the same checks as a single
				// click.
				scrInput.MouseClick(X, Y);
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			JogType wheel = JogType.None;
			
			// Only the sign of Delta matters; a zero delta sends JogType.None through sendJogKey.
			if (e.Delta > 0)
			{
				wheel = JogType.Up;
			}
			else if (e.Delta < 0)
			{
				wheel = JogType.Down;
			}

			sendJogKey(wheel);
		}

		protected void screen_MouseDown(object sender, MouseEventArgs e)
		{
			Point p = new Point(e.X, e.Y);
			Control ctrl = (Control) sender;
			// Events from other controls are converted to screen-control coordinates so X and Y
			// always refer to the screen.
			if (ctrl != screen) {
				p = convertPoint(ctrl, screen, p);
			}
			X = p.X;
			Y = p.Y;
			B = e.Button;

			if (B == MouseButtons.Left)
			{
				drawStart(sender, e);
			}
			else if (B == MouseButtons.Middle)
			{
				if (SystemInformation.MouseWheelPresent)
				{
					wheelDown = true;
					sendJogKey(JogType.Push);
				}
			}
		}

		private void screen_MouseUp(object sender, MouseEventArgs e)
		{
			if (B == MouseButtons.Left)
			{
				drawEnd(sender, e);
			}
			else if (B == MouseButtons.Middle)
			{
				if (SystemInformation.MouseWheelPresent)
				{
					wheelDown = false;
					sendJogKey(JogType.Release);
				}
			}
		}

		private void screen_MouseMove (object sender, MouseEventArgs e)
		{
			drawLine(sender, e);
		}

		protected void screen_DragEnter(object sender, DragEventArgs e)
		{
			e.Effect = DragDropEffects.None;
		}

		protected void  screen_DragDrop(object sender, DragEventArgs e)
		{
		}

		/// <summary>
		/// A left press does one of three things: it starts a window drag, starts a stroke in draw
		/// mode, or starts the pen-hold timer when pen moves are on and the press came from an
		/// input control.
		/// </summary>
		public void drawStart(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				if (dragMode)
				{
					scrDragging = true;
					// The cursor's offset inside the form, which drawLine subtracts from the
					// absolute cursor to move the window.
					dragStart = PointToClient(Control.MousePosition);
				}
				else if (drawMode)
				{
					Control ctrl = (Control) sender;

					// prompt user if they want to show drawings to continue
					if (!DrawingVisible) {
						if (drawingVisibleForce) {
							DrawingVisible = true;
						}
						else if (drawingVisibleWarning && !drawingWarningShown) {
							WarningOptionDialog rem = new WarningOptionDialog("Annotations Hidden!", "You currently have annotations hidden." +
								"\nWould you like to make annotations visible?", false);
							DialogResult res = rem.ShowDialog(this);
							if (res == DialogResult.Yes) {
								DrawingVisible = true;
								drawingWarningShown = true;
							}
							if (!rem.WarningActive) {
								drawingVisibleWarning = false;
								drawingVisibleForce = (res == DialogResult.Yes);
								IniFile.WriteValue(RemoteMain.INI_PATH, "presentation", DRAW_FORCE_KEY, drawingVisibleForce.ToString());
							}
						}
					}
					hasDrawing = true;
					penDown = true;
					
					int pw = (int) (pen.Width / 2.0f);
					Point p = convertPoint(ctrl, this, new Point(e.X, e.Y));
					// A 0.1-pixel line so a single press leaves a round dot.
					graphics.DrawLine(DrawPen, p.X, p.Y, p.X + 0.1f, p.Y + 0.1f);
					drawX = p.X;
					drawY = p.Y;
					
					ctrl.Capture = false;
					// Repaints only a pen-sized square around the press, in the sender's
					// coordinates.
					ctrl.Invalidate(new Rectangle(e.X - pw, e.Y - pw, (int) pen.Width, (int) pen.Width));
					ctrl.Update();
				}
				else if (RemoteMain.FtrPenMove && isInputControl((Control) sender))
				{
					penDown = true;
					ignoreClick = false;
					penTimer.Start();
				}
			}
		}

		/// <summary>
		/// Runs on a timer thread. It fires only if the press is still held and no move has already
		/// turned it into a drag, and then sends a pen-down at the stored position.
		/// </summary>
		private void penDownTimeout(object sender, System.Timers.ElapsedEventArgs e)
		{
			penTimer.Stop();
			if (penDown && !ignoreClick)
			{
				ignoreClick = true;
				scrInput.MouseDown(X, Y);
			}
		}

		public void drawEnd(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				if (scrDragging)
				{
					scrDragging = false;
					// Drag mode is one-shot and ends after a single drag.
					DragMode = false;
				}
				else if (drawMode)
				{
					penDown = false;
					
					Refresh();
				}
				else if (RemoteMain.FtrPenMove && penDown)
				{
					penDown = false;
					penTimer.Stop();
					if (ignoreClick)
					{
						// A pen-down was sent only when ignoreClick is set, so the pen-up is sent
						// only in that case; otherwise the Click event sends a tap.
						scrInput.MouseUp();
					}
				}
			}
		}

		public void drawLine(object sender, MouseEventArgs e)
		{
			if (scrDragging)
			{
				Point p = Control.MousePosition;
				p.Offset(-dragStart.X, -dragStart.Y);
				Location = p;
			}
			else if (drawMode && penDown)
			{
				// The button came up outside the control's events, so the stroke is ended instead
				// of drawn.
				if (e.Button != MouseButtons.Left)
				{
					drawEnd(sender, e);
					return;
				}
				hasDrawing = true;
				
				penDown = true;
				Pen p = DrawPen;
				Control ctrl = (Control) sender;
				int pw = (int) p.Width;
				Point endPt = convertPoint(ctrl, this, new Point(e.X, e.Y));
				// The last point is converted back into the sender's coordinates so the repaint
				// rectangle is in the control's own space; starting at 10,20 and ending at 30,5
				// with width 2 gives X 8, Y 3, width 24 and height 19.
				Point startPt = convertPoint(this, ctrl, new Point(drawX, drawY));
				Rectangle r = Rectangle.Empty;
				r.X = Math.Min(startPt.X, e.X) - pw;
				r.Y = Math.Min(startPt.Y, e.Y) - pw;
				r.Width = Math.Abs(startPt.X - e.X) + (pw * 2);
				r.Height = Math.Abs(startPt.Y - e.Y) + (pw * 2);
				graphics.DrawLine(p, drawX, drawY, endPt.X, endPt.Y);
				drawX = endPt.X;
				drawY = endPt.Y;
				
				ctrl.Invalidate(r);
				ctrl.Update();
			}
			else if (RemoteMain.FtrPenMove && penDown)
			{
				Point p = new Point(e.X, e.Y);
				Control ctrl = (Control) sender;
				if (ctrl != screen) {
					p = convertPoint(ctrl, screen, p);
				}
				// Pen positions are clamped to the input area so a drag off the edge still sends
				// valid coordinates.
				Size s = GetInputSize();
				p.X = Math.Max(p.X, 0);
				p.X = Math.Min(p.X, s.Width - 1);
				p.Y = Math.Max(p.Y, 0);
				p.Y = Math.Min(p.Y, s.Height - 1);
				
				// Moving more than 3 pixels on either axis cancels the pending tap and sends a
				// pen-down at the new point; going from 50,50 to 52,54 sends one because Y changed
				// by 4.
				if ((Math.Abs(X - p.X) > 3) || (Math.Abs(Y - p.Y) > 3))
				{
					ignoreClick = true;
					penTimer.Stop();
					scrInput.MouseDown(p.X, p.Y);
					X = p.X;
					Y = p.Y;
				}
			}
		}

		/// <summary>
		/// On the form the overlay is drawn at its origin; on a child control only the part of the
		/// overlay under that control is copied, so strokes line up across controls.
		/// </summary>
		public void paintDrawing(object sender, PaintEventArgs e)
		{
			if (hasDrawing && drawingVisible && image != null)
			{
				Control c = (Control) sender;
				if (c == this) {
					e.Graphics.DrawImage(image, 0, 0);
				}
				else {
					Point p = convertPoint(c, this, new Point(0, 0));
					e.Graphics.DrawImage(image, 0, 0, new Rectangle(p, c.Size), GraphicsUnit.Pixel);
				}
			}
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			// Holding Control when focus arrives turns on draw mode only in presentation mode;
			// otherwise focus clears a Control-held activation.
			if ((ModifierKeys & Keys.Control) == Keys.Control) {
				setDrawModeActivated(RemoteMain.PresentationMode);
			} else if (drawModeActivated) {
				setDrawModeActivated(false);
			}
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			setDrawModeActivated(false);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// KeyPreview is set, so the form sees keys before its controls; in presentation mode
			// Control activates drawing rather than being sent on.
			if (!e.Handled) {
				if ((e.KeyCode == Keys.ControlKey) && RemoteMain.PresentationMode) {
					setDrawModeActivated(true);
				} else if (!dragMode && !drawMode) {
					scrInput.ControlKeyPress(e.KeyCode, e.Modifiers);
				}
			}
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			if (!dragMode && !drawMode && !e.Handled) {
				scrInput.CharKeyPress(e.KeyChar);
			}
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			// Releasing Control also lets the next activation ask about hidden annotations again.
			if (e.KeyCode == Keys.ControlKey && drawModeActivated) {
				setDrawModeActivated(false);
				drawingWarningShown = false;
			}
		}

		/// <summary>
		/// Acts only on a change; turning it off leaves draw mode on when drawModeAlways pins it.
		/// </summary>
		private void setDrawModeActivated(bool activated) {
			if (drawModeActivated != activated) {
				drawModeActivated = activated;
				if (activated) {
					if (!drawModeAlways && !drawMode) {
						DrawMode = true;
					}
				} else if (!drawModeAlways) {
					DrawMode = false;
				}
			}
		}

		/// <summary>
		/// Converts through screen coordinates, so the two controls need not be parent and child.
		/// </summary>
		public static Point convertPoint(Control from, Control to, Point p) {
			return to.PointToClient(from.PointToScreen(p));
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			// 
			// RemoteForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.KeyPreview = true;
			this.Name = "RemoteForm";

			// called when form shuts down
			this.Closed += new EventHandler(exitItem_Click);
			
			// Paints the drawing
			this.Paint += new PaintEventHandler(paintDrawing);
		}
		#endregion

        private void RemoteForm_ContextMenuChanged(object sender, EventArgs e)
        {
            updateContextMenu();
        }

        /// <summary>
        /// Copies the form's menu onto direct children only, so nested controls keep their own
        /// menus.
        /// </summary>
        protected virtual void updateContextMenu()
        {
			for (int i = 0; i < Controls.Count; i++) {
				Controls[i].ContextMenu = this.ContextMenu;
			}
        }

        protected virtual void updateCursor()
		{
			// Priority order: drag mode, then draw mode, then the hand when the screen is current
			// and no key list awaits an acknowledgement, and otherwise the wait cursor.
			if (dragMode)
			{
				updateCursor(this, Cursors.SizeAll, true);
			}
			else if(drawMode)
			{
				// Loaded once from the Pen.cur resource next to this form's type and cached in a
				// static field.
				if (penCursor == null) penCursor = new Cursor(GetType(), "Pen.cur");
				updateCursor(this, penCursor, true);
			}
			else if (screenUpdated && !needAck.Locked)
			{
				updateCursor(this, Cursors.Hand);
			}
			else
			{
				updateCursor(this, Cursors.WaitCursor);
			}

			Refresh();
		}

		protected virtual void updateCursor(Control c, Cursor cursor)
		{
			updateCursor(c, cursor, false);
		}

		/// <summary>
		/// Walks every descendant recursively; incTop decides whether the starting control itself
		/// also gets the cursor.
		/// </summary>
		protected virtual void updateCursor(Control c, Cursor cursor, bool incTop)
		{
			if (incTop)
			{
				c.Cursor = cursor;
			}

			for (int i = 0; i < c.Controls.Count; i++)
			{
				updateCursor(c.Controls[i], cursor, true);
			}
		}

		/// <summary>
		/// Makes the protected base method callable from outside the form.
		/// </summary>
		public new void CenterToScreen()
		{
			base.CenterToScreen();
		}

		/// <summary>
		/// Undoes the display rotation with quarter turns, then divides by scale, doubled under
		/// either RemoteMain handling flag. East with prevW 320 turns 10,20 into 20,309, and scale
		/// 2 then gives 10,154.
		/// </summary>
		public virtual void toDeviceCoordinates(ref Point p, float scale)
		{
			if (orientation != OrientationType.North)
			{
				if (orientation == OrientationType.East)
				{
					rotatePoint90(ref p, prevW);
				}
				else if (orientation == OrientationType.South)
				{
					rotatePoint90(ref p, prevW);
					rotatePoint90(ref p, prevH);
				}
				else if (orientation == OrientationType.West)
				{
					rotatePoint90(ref p, prevW);
					rotatePoint90(ref p, prevH);
					rotatePoint90(ref p, prevW);
				}
			}

			float temp = scale;
			if (RemoteMain.sony4Handling || RemoteMain.garminHandling)
			{
				temp *= 2;
			}

			p.X = (int) (p.X / temp);
			p.Y = (int) (p.Y / temp);
		}

		/// <summary>
		/// One quarter turn within a width of w: X takes the old Y and Y becomes w - 1 - old X.
		/// </summary>
		public static void rotatePoint90(ref Point p, int w)
		{
			int t = p.X;
			p.X = p.Y;
			p.Y = -t + w - 1;
		}

		/// <summary>
		/// The message is handled by the base class first; on WM_QUERYENDSESSION, sent when Windows
		/// is logging off or shutting down, the application exits.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			const int WM_QUERYENDSESSION = 17;

			if (m.Msg == WM_QUERYENDSESSION)
			{
				RemoteMain.exit();
			}
		}
	}
}
