/*
 * Exercises the main window through a connected test handheld: saving and recording screens,
 * rotation, colour compression, presentation mode with its backdrop and drawing toolbar, the
 * dialogs, the skins menu, disconnect, exit and the connection options. Tests drive the form by
 * calling its non-public handlers through App.Call or code run on the UI thread through App.UI.
 * They then check what the handheld receives through Expect, the pixels shown, or the values
 * written to HandShare.ini.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using INI;
using Remote;
using Xunit;

[Collection("App")]
public class WindowTests
{
	static TestHandheld ConnectWithScreen()
	{
		TestHandheld h = App.Connect();
		SendScreen(h);
		return h;
	}

	/// <summary>A 160x160 screen, colour 0 on the left half and 1 on the right</summary>
	static void SendScreen(TestHandheld h)
	{
		// Columns 0-79 are entry 0 and 80-159 are entry 1, which later tests use to tell the two
		// halves apart.
		App.Screen(h, TestScreen.Make(160, 160, 8, false, TestScreen.Units(160, 160, 8, delegate (int x, int y) { return x < 80 ? 0 : 1; })));
	}

	[Theory]
	[InlineData(RemoteForm.ImageFilter.BMP)]
	[InlineData(RemoteForm.ImageFilter.JPG)]
	[InlineData(RemoteForm.ImageFilter.GIF)]
	[InlineData(RemoteForm.ImageFilter.PNG)]
	[InlineData(RemoteForm.ImageFilter.TIF)]
	public void SaveImageWritesAFileThatOpens(RemoteForm.ImageFilter filter)
	{
		TestHandheld h = ConnectWithScreen();
		string file = Path.Combine(App.Dir, "saved." + filter);
		// Called directly, so no save dialog opens; the file must load back at the screen's
		// 160x160 size.
		App.Call(App.Form, "saveImageToFile", file, filter);
		using (Image i = Image.FromFile(file))
			Assert.Equal(new Size(160, 160), i.Size);
		App.Disconnect(h);
	}

	[Fact]
	public void RecordingWritesNumberedBitmaps()
	{
		TestHandheld h = ConnectWithScreen();
		App.UI(delegate () { App.Form.startRecording(); });
		byte[] screen = TestScreen.Make(160, 160, 8, false, TestScreen.Units(160, 160, 8, delegate (int x, int y) { return 2; }));
		App.Screen(h, screen);
		App.Screen(h, screen);
		string dir = App.Get<string>(App.Form, "recordDir");
		App.UI(delegate () { App.Form.stopRecording(); });
		// Two screens are sent while recording, so a second numbered bitmap must appear; it is
		// polled for instead of checked at once.
		App.Until(delegate () { return File.Exists(Path.Combine(dir, "2.bmp")); }, "recorded screens");
		using (Bitmap b = new Bitmap(Path.Combine(dir, "2.bmp")))
			Assert.Equal(TestScreen.Colors[2].ToArgb(), b.GetPixel(5, 5).ToArgb());
		App.Disconnect(h);
	}

	[Fact]
	public void RotatingTurnsTheScreenAndTheTapPoints()
	{
		TestHandheld h = App.Connect();
		SkinForm f = (SkinForm) App.Form;
		// turned before the first screen, and back
		App.UI(delegate () { f.setOrientation(OrientationType.South); f.setOrientation(OrientationType.North); });
		SendScreen(h);
		// A right turn puts the left half on top, so in the shown image (5,10) must be entry 0 and
		// (5,100) entry 1.
		App.Call(f, "rotateItem_Click", App.Get<MenuItem>(f, "rotRightItem"), EventArgs.Empty);
		Bitmap shown = null;
		App.UI(delegate () { shown = new Bitmap(App.Get<PictureBox>(f, "screen").Image); });
		Assert.Equal(TestScreen.Colors[0].ToArgb(), shown.GetPixel(5, 10).ToArgb());
		Assert.Equal(TestScreen.Colors[1].ToArgb(), shown.GetPixel(5, 100).ToArgb());
		// The tap at (10,20) comes back in the handheld's own coordinates, 20 and 159-10 = 149,
		// which undoes the right turn.
		App.Tap(f, 10, 20);
		Assert.Equal(new byte[] { 0, 20, 0, 149 }, h.Expect(84));
		App.Disconnect(h);
		Assert.Equal(OrientationType.North, f.GetOrientation());
	}

	[Fact]
	public void ColourCompressionIsSentAndKeptInTheSettings()
	{
		TestHandheld h = ConnectWithScreen();
		SkinForm f = (SkinForm) App.Form;
		// Clicking the same item twice toggles it: the first click sends 1 as command 121 and
		// stores 1 under network/compression, and the second sends and stores 0.
		MenuItem item = App.Get<MenuItem>(f, "comp8_2Item");
		App.Call(f, "compItem_Click", item, EventArgs.Empty);
		Assert.Equal(new byte[] { 1 }, h.Expect(121));
		Assert.Equal("1", IniFile.ReadValue("HandShare.ini", "network", "compression", ""));
		App.Call(f, "compItem_Click", item, EventArgs.Empty);
		Assert.Equal(new byte[] { 0 }, h.Expect(121));
		Assert.Equal("0", IniFile.ReadValue("HandShare.ini", "network", "compression", ""));
		App.Disconnect(h);
	}

	[Fact]
	public void PresentationModeShowsTheScreenOnTheBackdropAndBack()
	{
		TestHandheld h = ConnectWithScreen();
		// Switching presentation mode swaps App.Form between a PresentationForm and the SkinForm,
		// so App.Form is read again after each switch.
		App.UI(delegate () { RemoteMain.PresentationMode = true; });
		Assert.IsType<PresentationForm>(App.Form);
		Assert.True(RemoteMain.Backdrop.Visible);
		Assert.True(App.Form.Visible);
		Assert.NotNull(App.Get<PictureBox>(App.Form, "screen").Image);
		Assert.Equal(Screen.PrimaryScreen.Bounds.Size, RemoteMain.Backdrop.Size);
		App.UI(delegate () { RemoteMain.Backdrop.Border = BorderMode.None; });
		Assert.Equal(FormBorderStyle.None, App.Form.FormBorderStyle);
		App.UI(delegate () { RemoteMain.PresentationMode = false; });
		Assert.IsType<SkinForm>(App.Form);
		Assert.False(RemoteMain.Backdrop.Visible);
		Assert.True(App.Form.Visible);
		// the skin window shows the handheld's screen again, not the skin over it
		Control lcd = App.Get<Control>(App.Form, "screen");
		// Polled until a pixel copied from the desktop, a quarter of the way across the screen
		// control and so in its left half, shows entry 0.
		App.Until(delegate ()
		{
			using (Bitmap shown = new Bitmap(1, 1))
			{
				App.UI(delegate () { using (Graphics g = Graphics.FromImage(shown)) g.CopyFromScreen(lcd.PointToScreen(new Point(lcd.Width / 4, lcd.Height / 2)), Point.Empty, shown.Size); });
				return shown.GetPixel(0, 0).ToArgb() == TestScreen.Colors[0].ToArgb();
			}
		}, "the handheld's screen in the skin window");

		// the settings saved on the way out are read by the next backdrop (the next start)
		Backdrop next = null;
		App.UI(delegate () { next = new Backdrop(); });
		Assert.Equal(BorderMode.None, next.Border);
		App.UI(delegate () { next.Dispose(); });
		// a saved background image that is gone leaves the colour
		IniFile.WriteValue("HandShare.ini", "presentation", "image", "Moved.bmp");
		IniFile.WriteValue("HandShare.ini", "presentation", "state", "Image");
		// Built with an image file that does not exist and asserted on no further; afterwards the
		// state goes back to Color and the border to Standard.
		App.UI(delegate () { next = new Backdrop(); });
		IniFile.WriteValue("HandShare.ini", "presentation", "state", "Color");
		App.UI(delegate () { next.Dispose(); RemoteMain.Backdrop.Border = BorderMode.Standard; });
		App.Disconnect(h);
	}

	[Fact]
	public void AnnotationDrawsOnTheScreenWithoutTapping()
	{
		App.Disconnect(ConnectWithScreen());
		TestHandheld h = ConnectWithScreen();
		// the skin window's drawing area is made anew on the next connection of the same screen size
		Assert.NotNull(App.Get<Image>(App.Form, "image"));
		App.UI(delegate () { RemoteMain.PresentationMode = true; });
		Backdrop b = RemoteMain.Backdrop;
		DrawingToolbar toolbar = App.Get<DrawingToolbar>(b, "toolbar");
		RemoteForm f = App.Form;
		Control screen = App.Get<Control>(f, "screen");
		// The first alwaysOnButton click makes mouse down, move and up draw on the screen, which
		// sets hasDrawing, and clearing the drawing resets it.
		App.Call(toolbar, "alwaysOnButton_Click", toolbar.alwaysOnButton, EventArgs.Empty);
		App.UI(delegate () { b.showToolbar(true); toolbar.Refresh(); });
		App.Call(f, "screen_MouseDown", screen, new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0));
		App.Call(f, "screen_MouseMove", screen, new MouseEventArgs(MouseButtons.Left, 0, 60, 60, 0));
		App.Call(f, "screen_MouseUp", screen, new MouseEventArgs(MouseButtons.Left, 1, 60, 60, 0));
		App.Call(f, "screen_Click", screen, EventArgs.Empty);
		Assert.True(App.Get<bool>(f, "hasDrawing"));
		App.Call(b, "clearDrawingItem_Click", b, EventArgs.Empty);
		Assert.False(App.Get<bool>(f, "hasDrawing"));

		// The second click ends drawing, so a tap reaches the handheld unturned: (10,20) arrives
		// as 0,10,0,20.
		App.Call(toolbar, "alwaysOnButton_Click", toolbar.alwaysOnButton, EventArgs.Empty);
		App.Tap(f, 10, 20);
		Assert.Equal(new byte[] { 0, 10, 0, 20 }, h.Expect(84));
		App.UI(delegate () { b.showToolbar(false); RemoteMain.PresentationMode = false; });
		App.Disconnect(h);
	}

	[Fact]
	public void TheBackdropShowsTheSkinWindowAndAWebPage()
	{
		TestHandheld h = ConnectWithScreen();
		App.UI(delegate () { RemoteMain.PresentationMode = true; });
		Backdrop b = RemoteMain.Backdrop;
		App.UI(delegate () { b.Border = BorderMode.Skin; });
		Assert.IsType<SkinForm>(App.Form);
		Assert.True(App.Form.Visible);
		App.UI(delegate () { b.Border = BorderMode.Standard; });
		Assert.IsType<PresentationForm>(App.Form);

		// BeginCall, because the handler opens the Web Page chooser, which the test fills in and
		// confirms from here.
		App.BeginCall(b, "bgWebItem_Click", b, EventArgs.Empty);
		Form chooser = App.Window("Web Page");
		chooser.Invoke(new MethodInvoker(delegate () { ((URLChooser) chooser).URL = "http://example.test/"; }));
		App.Click(chooser, "okButton");
		Control browser = App.Get<Control>(b, "browser");
		// Polls the browser's Text for the chosen URL; leaving presentation mode afterwards saves
		// the state as URL.
		App.Until(delegate () { return browser.Visible && browser.Text == "http://example.test/"; }, "web page");
		App.UI(delegate () { RemoteMain.PresentationMode = false; });
		Assert.Equal("URL", INI.IniFile.ReadValue("HandShare.ini", "presentation", "state", ""));
		App.Disconnect(h);
	}

	[Fact]
	public void DebugWritesItsLogAndTheScreensUnderDebug()
	{
		TestHandheld h = ConnectWithScreen();
		MenuItem item = App.Get<MenuItem>(App.Form, "debugItem");
		// The first click starts debug output and the second stops it, and the screen sent in
		// between is written as a screen*.bmp file in the Debug folder.
		App.Call(App.Form, "debugItem_Click", item, EventArgs.Empty);
		App.Screen(h, TestScreen.Make(160, 160, 8, false, new byte[160 * 160]));
		App.Call(App.Form, "debugItem_Click", item, EventArgs.Empty);
		string dir = Path.Combine(App.Dir, "Debug");
		Assert.Contains("----- Debug stopped", File.ReadAllText(Path.Combine(dir, "debug.txt")));
		Assert.NotEmpty(Directory.GetFiles(dir, "screen*.bmp"));
		App.Disconnect(h);
	}

	[Fact]
	public void StatisticsAboutAndTheKeyboardFunctionsShow()
	{
		TestHandheld h = ConnectWithScreen();
		App.UI(delegate () { RemoteMain.showStats(); });
		Form stats = App.Window("DalveVan HandShare - Statistics");
		App.Screen(h, TestScreen.Make(160, 160, 8, false, new byte[160 * 160]));
		int rows = 0;
		RemoteMain.updateStats(1280, 1024, 8, 1000, 500);
		stats.Invoke(new MethodInvoker(delegate () { rows = App.Get<System.Data.DataTable>(stats, "statsTable").Rows.Count; }));
		Assert.Equal(2, rows);
		App.Close(stats);

		// Started with BeginUI so the call does not wait on the window, which is then found by its
		// title and closed.
		App.BeginUI(delegate () { RemoteMain.showAbout(); });
		Form about = App.Window("About DalveVan HandShare");
		Assert.Contains("Trial version", App.Get<Label>(about, "infoLabel").Text);
		App.Close(about);
		App.BeginUI(delegate () { RemoteMain.showShortcuts(); });
		App.Close(App.Window("Keyboard/Mouse Functions"));
		App.Disconnect(h);
	}

	/// <summary>
	/// Counts how often skinsItem stands among the context menu's top-level items, reading them on
	/// the UI thread.
	/// </summary>
	static int SkinsItems(SkinForm f)
	{
		int count = 0;
		App.UI(delegate ()
		{
			foreach (MenuItem item in f.ContextMenu.MenuItems)
				if (item == App.Get<MenuItem>(f, "skinsItem")) count++;
		});
		return count;
	}

	[Fact]
	public void TheSkinsMenuStandsOnceWhileDisconnectedAndTheMenuOpensWhileConnected()
	{
		SkinForm f = App.Get<SkinForm>("skinForm");
		RemoteMain.SkinsVisible = true;	// [skins] visible=1: the menu built again, told twice it is disconnected as at the start
		App.Call(f, "RemoteVisible", true);
		// Called twice to show that a repeated disconnect does not add the item a second time.
		App.Call(f, "disconnected");
		App.Call(f, "disconnected");
		try
		{
			// Two rounds: connecting removes the item, the menu must still pop up, and
			// disconnecting brings back exactly one item.
			for (int i = 0; i < 2; i++)
			{
				Assert.Equal(1, SkinsItems(f));
				TestHandheld h = App.Connect();
				Assert.Equal(0, SkinsItems(f));
				bool opened = false;
				f.ContextMenu.Popup += delegate (object sender, EventArgs e) { opened = true; };
				App.BeginUI(delegate () { f.ContextMenu.Show(f, new Point(20, 20)); });
				App.Until(delegate () { return opened; }, "skin menu");
				// Hide is non-public on ContextMenu, so it is invoked through reflection to close
				// the shown menu.
				App.UI(delegate () { typeof(ContextMenu).GetMethod("Hide", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f.ContextMenu, null); });
				App.Disconnect(h);
			}
			Assert.Equal(1, SkinsItems(f));
		}
		finally
		{
			// Restores the hidden skins setting even when an assertion failed, so other tests see
			// the usual menu.
			RemoteMain.SkinsVisible = false;
			App.Call(f, "RemoteVisible", true);
		}
	}

	[Fact]
	public void DisconnectAsksThenSendsDisconnect()
	{
		TestHandheld h = ConnectWithScreen();
		// BeginCall, because disconnect waits on a confirmation box; App.Answer answers Yes and
		// only then is DISCONNECT sent.
		App.BeginCall(App.Form, "disconnect");
		Assert.Equal("Are you sure you want to disconnect?", App.Answer("Disconnect Confirmation", "Yes"));
		h.Expect(TestHandheld.DISCONNECT);
		App.Disconnect(h);
	}

	[Fact]
	public void ExitEndsHandShareAfterPresentationModeTheToolbarAndStatistics()
	{
		TestHandheld h = App.Connect();
		App.UI(delegate ()
		{
			RemoteMain.PresentationMode = true;
			RemoteMain.Backdrop.showToolbar(true);
			RemoteMain.showStats();
			RemoteMain.PresentationMode = false;
		});
		App.Disconnect(h);
		// Exits is read before the call so that the wait detects a new exit; WaitStarted then
		// waits until App sees the program running again for the tests after this one.
		int exits = App.Exits;
		App.BeginCall(App.Form, "exit");
		App.Until(delegate () { return App.Exits > exits; }, "HandShare ended");
		App.WaitStarted();
	}

	/// <summary>
	/// Opens the options dialog, checks the radio button named by mode, types the port and presses
	/// OK, and leaves any error message for the caller to read.
	/// </summary>
	static void Options(string mode, string port)
	{
		App.Release();
		App.BeginUI(delegate () { RemoteMain.showOptions(); });
		Form f = App.Window("DalveVan HandShare Options");
		f.Invoke(new MethodInvoker(delegate ()
		{
			App.Get<RadioButton>(f, mode).Checked = true;
			App.Get<TextBox>(f, "txtPort").Text = port;
		}));
		App.Click(f, "btnOK");
	}

	[Fact]
	public void OptionsCheckThePortAndListenOnANewOneAtOnce()
	{
		// A non-number and then 65536 are each refused with a message while the dialog stays open.
		Options("tcpRadio", "port");
		Assert.Equal("Invalid port number", App.CloseMessage("DalveVan HandShare"));
		Form f = App.Window("DalveVan HandShare Options");
		f.Invoke(new MethodInvoker(delegate () { App.Get<TextBox>(f, "txtPort").Text = "65536"; }));
		App.Click(f, "btnOK");
		Assert.Equal("Port must be less than 65536", App.CloseMessage("DalveVan HandShare"));
		App.Close(f);

		int port = App.FreePort();
		Options("tcpRadio", port.ToString());
		// The new port is listened on without a restart and saved to the settings, and App.Port is
		// updated so that later connections use it.
		App.WaitListening(port);
		Assert.Equal(port.ToString(), IniFile.ReadValue("HandShare.ini", "network", "port", ""));
		App.Port = port;
		App.Disconnect(App.Connect());
	}

	[Fact]
	public void AHandheldConnectsOverTheUsbStandIn()
	{
		Options("usbRadio", App.Port.ToString());
		App.WaitListening(App.UsbPort);
		Assert.Equal("0", IniFile.ReadValue("HandShare.ini", "network", "mode", ""));
		// Connects on App.UsbPort and sends the 'U' message first, as TestHandheld does when usb
		// is true.
		TestHandheld h = App.Connect(5, 0, "TnT5", App.UsbPort, true, "Palm");
		Bitmap b = App.Screen(h, TestScreen.Make(160, 160, 8, false, TestScreen.Units(160, 160, 8, delegate (int x, int y) { return 2; })));
		Assert.Equal(TestScreen.Colors[2].ToArgb(), b.GetPixel(80, 80).ToArgb());
		App.Call(App.Form, "OnKeyDown", new KeyEventArgs(Keys.F2));
		Assert.Equal(new byte[] { 2, 5 }, h.Expect(86));
		App.Disconnect(h);
		Options("tcpRadio", App.Port.ToString());
		App.WaitListening(App.Port);
	}
}
