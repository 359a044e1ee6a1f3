using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Remote;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// HandShare started as Main starts it, once for the run, in a working folder of its own
/// with HandShare.ini [network] mode=1 on a free port; helpers to reach its forms.
/// </summary>
public class App
{
	/// <summary>
	/// Exits counts how many times HandShare's Exit has ended Main and the thread below has started
	/// it again.
	/// </summary>
	public static string Dir;
	public static int Port, UsbPort, Exits;
	static bool started;
	static TestHandheld open;

	public App()
	{
		// Every test class in the collection may construct App, but the lock and "started" make
		// only the first do the setup. A second caller blocks here until WaitStarted has returned
		// for the first.
		lock (typeof(App))
		{
			if (started)
				return;
			started = true;
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			// A fresh folder per run, so HandShare.ini and Skins are never shared with another
			// run.
			Dir = Path.Combine(Path.GetTempPath(), "handshare-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Dir, "Skins"));
			foreach (string f in new string[] { "Form.ico", "Logo.bmp" })
				File.Copy(Path.Combine(bin, f), Path.Combine(Dir, f));
			foreach (string f in Directory.GetFiles(Path.Combine(bin, "Skins")))
				File.Copy(f, Path.Combine(Dir, "Skins", Path.GetFileName(f)));
			Port = FreePort();
			UsbPort = FreePort();
			// Set for the whole process before HandShare starts, so anything reading
			// HANDSHARE_USB_PORT, including processes started from here, finds UsbPort.
			Environment.SetEnvironmentVariable("HANDSHARE_USB_PORT", UsbPort.ToString());
			// no X input method: Xlib's input method is not safe with the forms the network thread shows
			// (nor with the forms' windows destroyed by an Exit, before HandShare starts again)
			Environment.SetEnvironmentVariable("XMODIFIERS", "@im=none");
			Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
			File.WriteAllText(Path.Combine(Dir, "HandShare.ini"),
				"[network]\nmode=1\nport=" + Port + "\n[skins]\ndownload=TnT5,\n");
			// HandShare runs in this process and finds HandShare.ini, Form.ico, Logo.bmp and Skins
			// relative to the current directory.
			Environment.CurrentDirectory = Dir;
			Thread t = new Thread(delegate ()
			{
				while (true)
				{
					// Mono's X11 message loop can die on its timer list when forms run on two threads,
					// as HandShare's network thread shows dialogs: go on with the forms' messages
					if (!Run(true))
						while (!Run(false))
						{
						}
					// HandShare's Exit ended it: it starts again, as a new start: the old network thread
					// ends first, then the exit flags are cleared
					Exits++;
					// Get throws when the field "network" or "rt" is not found.
					Get<Thread>(Get<net>("network"), "rt").Join();
					typeof(RemoteMain).GetField("exiting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
					net.abort = false;
				}
			});
			// Windows Forms needs a single-threaded apartment on the thread that runs its message
			// loop.
			t.SetApartmentState(ApartmentState.STA);
			// A background thread, so the endless loop does not keep the test process alive.
			t.IsBackground = true;
			t.Start();
			WaitStarted();
		}
	}

	/// <summary>Waits until HandShare listens and shows its window</summary>
	public static void WaitStarted()
	{
		WaitListening(Port);
		Until(delegate () { return Form != null && Form.Visible; }, "HandShare started");
	}

	/// <summary>Runs HandShare's Main, or the forms' messages alone; false when the message loop died</summary>
	static bool Run(bool main)
	{
		try
		{
			if (main)
				typeof(RemoteMain).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			else
				Application.Run();
			return true;
		}
		catch (TargetInvocationException)
		{
			return false;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}

	public static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint) l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public static void WaitListening(int port)
	{
		// /proc/net/tcp gives the local port as 4 upper-case hex digits, e.g. 6868 as ":1AD4". A
		// listening socket has remote 00000000:0000 and state 0A. Linux only.
		string local = ":" + port.ToString("X4") + " 00000000:0000 0A ";	// state 0A: listening
		Until(delegate () { return File.ReadAllText("/proc/net/tcp").Contains(local); }, "listening on " + port);
	}

	/// <summary>Waits at most 15 seconds for the condition</summary>
	public static void Until(Func<bool> condition, string what)
	{
		DateTime end = DateTime.Now.AddSeconds(15);
		while (!condition())
		{
			if (DateTime.Now > end)
				throw new TimeoutException("waited for " + what);
			Thread.Sleep(50);
		}
	}

	public static T Get<T>(string field)
	{
		return (T) typeof(RemoteMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
	}

	public static T Get<T>(object o, string field)
	{
		Type t = o.GetType();
		FieldInfo f = null;
		// GetField does not return private fields declared by a base class, so each base type is
		// searched in turn. A missing field leaves f null.
		for (; f == null && t != null; t = t.BaseType)
			f = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
		return (T) f.GetValue(o);
	}

	public static RemoteForm Form
	{
		get { return Get<RemoteForm>("curForm"); }
	}

	/// <summary>Runs the action on the forms' thread</summary>
	public static void UI(Action a)
	{
		Get<SkinForm>("skinForm").Invoke(a);
	}

	/// <summary>Starts the action on the forms' thread (for modal dialogs)</summary>
	public static void BeginUI(Action a)
	{
		Get<SkinForm>("skinForm").BeginInvoke(a);
	}

	/// <summary>Waits for an open window with the title</summary>
	public static Form Window(string title)
	{
		return Window(title, false);
	}

	static Form Window(string title, bool message)
	{
		Form found = null;
		Until(delegate ()
		{
			foreach (Form f in Application.OpenForms)
				if (f.Visible && f.Text == title && (!message || f.GetType().Name == "MessageBoxForm")) found = f;
			return found != null;
		}, "window '" + title + "'");
		return found;
	}

	/// <summary>Waits for a message box with the title, closes it and gives its text</summary>
	public static string CloseMessage(string title)
	{
		Form f = Window(title, true);
		string text = Get<string>(f, "msgbox_text");
		Close(f);
		return text;
	}

	public static void Close(Form f)
	{
		// BeginInvoke closes the form on its own thread without waiting on it.
		f.BeginInvoke(new MethodInvoker(f.Close));
		Until(delegate () { return f.IsDisposed || !f.Visible; }, "'" + f.Text + "' closed");
	}

	/// <summary>Clicks the button; what it opens is not waited for</summary>
	public static void Click(Form f, string button)
	{
		f.BeginInvoke(new MethodInvoker(Get<Button>(f, button).PerformClick));
	}

	/// <summary>Calls a method of the form, public or not, on the forms' thread</summary>
	public static object Call(object o, string method, params object[] args)
	{
		object result = null;
		UI(delegate () { result = Method(o, method, args.Length).Invoke(o, args); });
		return result;
	}

	/// <summary>Starts a method of the form that shows a modal dialog</summary>
	public static void BeginCall(object o, string method, params object[] args)
	{
		BeginUI(delegate () { Method(o, method, args.Length).Invoke(o, args); });
	}

	static MethodInfo Method(object o, string method, int count)
	{
		for (Type t = o.GetType(); t != null; t = t.BaseType)
			foreach (MethodInfo m in t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
				if (m.Name == method && m.GetParameters().Length == count)
					return m;
		throw new MissingMethodException(method);
	}

	/// <summary>Answers a message box with the title by its button, and gives its text</summary>
	public static string Answer(string title, string button)
	{
		Form f = Window(title, true);
		string text = Get<string>(f, "msgbox_text");
		foreach (Button b in Get<Button[]>(f, "buttons"))
			if (b != null && b.Text == button)
				f.BeginInvoke(new MethodInvoker(b.PerformClick));
		return text;
	}

	/// <summary>A tap on the form's screen at the point: mouse down and click, as the screen gets them</summary>
	public static void Tap(RemoteForm f, int x, int y)
	{
		Control screen = Get<Control>(f, "screen");
		UI(delegate ()
		{
			Method(f, "screen_MouseDown", 2).Invoke(f, new object[] { screen, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			Method(f, "screen_Click", 2).Invoke(f, new object[] { screen, EventArgs.Empty });
		});
	}

	/// <summary>A new handheld link; one left open by a failed test is closed first</summary>
	public static TestHandheld Handheld(int port, bool usb)
	{
		Release();
		return open = new TestHandheld(port, usb);
	}

	public static void Release()
	{
		if (open != null)
			Disconnect(open);
	}

	/// <summary>Connects a handheld over TCP (or USB), past the trial dialog and the features</summary>
	public static TestHandheld Connect(byte osMajor, byte osMinor, string device, int port, bool usb, string company)
	{
		TestHandheld h = Handheld(port, usb);
		h.Identify(3, osMajor, osMinor, company + device);
		// The trial dialog has to be closed before the features are sent.
		Close(Window("DalveVan HandShare - Trial"));
		h.Send(TestHandheld.FEATURES, new byte[] { 1, 1, 0, 0, 0, 0, 0 });
		h.Expect(TestHandheld.CONTINUE);
		Until(RemoteMain.isConnected, "connected");
		return h;
	}

	public static TestHandheld Connect()
	{
		return Connect(5, 0, "TnT5", Port, false, "Palm");
	}

	/// <summary>Closes the handheld's side and waits until HandShare listens again</summary>
	public static void Disconnect(TestHandheld h)
	{
		open = null;
		h.Dispose();
		// Both are needed: the link is down and the screen bitmap has been cleared.
		Until(delegate () { return !RemoteMain.isConnected() && Get<Bitmap>("bitmap") == null; }, "disconnected");
		// HandShare listens again on the port of its current connection mode.
		WaitListening(net.mode == ConnectionMode.USB ? UsbPort : Port);
	}

	/// <summary>Sends a screen and waits until HandShare has taken it in</summary>
	public static Bitmap Screen(TestHandheld h, byte[] screen)
	{
		// The count is read before sending, so the wait below is met by this screen and not an
		// earlier one.
		int count = Get<int>(Get<Stats>("stats"), "count");
		h.Send(TestHandheld.IMAGE, screen);
		Until(delegate () { return Get<int>(Get<Stats>("stats"), "count") > count; }, "screen");
		Bitmap copy = null;
		// The copy is made on the forms' thread. The caller owns it, and it stays unchanged by
		// later screens.
		UI(delegate () { copy = new Bitmap(Get<Bitmap>("bitmap")); });
		return copy;
	}
}

/// <summary>
/// Every test class in the "App" collection shares the single App instance.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<App>
{
}
