/*
 * Drives the skin manager against a skin server process that is started for each test on a free
 * port and made the default web proxy. Each test gets its own download folder, which is set into
 * the manager's non-public static SKIN_DIR by reflection. Open runs the form on its own STA thread
 * and waits for its handle, and Items polls the list box through Invoke. Dispose closes any
 * manager still open and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[Collection("App")]
public class SkinManagerTests : IDisposable
{
	static string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
	Process server;
	int port;
	string skins;
	SkinManager.SkinManager sm;

	public SkinManagerTests()
	{
		port = App.FreePort();
		server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(repo, "bin/SkinServer.exe") + "\" \"" +
			Path.Combine(repo, "stubs/SkinServer") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
		App.WaitListening(port);
		// Requests made with the default proxy go to the local server, which answers them from its
		// stub folder.
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
		skins = Path.Combine(App.Dir, "Downloaded" + port) + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(skins);
		typeof(SkinManager.SkinManager).GetField("SKIN_DIR", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, skins);
	}

	public void Dispose()
	{
		if (sm != null && !sm.IsDisposed)
			App.Close(sm);
		server.Kill();
	}

	/// <summary>A Skin Manager on a thread of its own, as its Main runs it</summary>
	SkinManager.SkinManager Open(string[] ids)
	{
		Thread t = new Thread(delegate ()
		{
			// The first argument is true only when no device IDs are given.
			sm = new SkinManager.SkinManager(ids == null, ids);
			Application.Run(sm);
		});
		// Windows Forms needs a single-threaded apartment for its message loop, and a background
		// thread does not keep the test process alive.
		t.SetApartmentState(ApartmentState.STA);
		t.IsBackground = true;
		t.Start();
		App.Until(delegate () { return sm != null && sm.IsHandleCreated; }, "Skin Manager");
		return sm;
	}

	static string[] Items(SkinManager.SkinManager sm)
	{
		string[] items = null;
		App.Until(delegate ()
		{
			// Reads the list on the form's own thread and retries until it holds at least one
			// item, so a list that stays empty ends in an App.Until timeout.
			sm.Invoke(new MethodInvoker(delegate ()
			{
				ListBox list = App.Get<ListBox>(sm, "skinListBox");
				items = new string[list.Items.Count];
				list.Items.CopyTo(items, 0);
			}));
			return items.Length > 0;
		}, "skin list");
		return items;
	}

	/// <summary>A server on a free port that answers one request with the given response and closes</summary>
	static int Server(string response)
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Thread t = new Thread(delegate ()
		{
			using (Socket s = listener.AcceptSocket())
			{
				// Reads up to 4096 bytes of the request without parsing them, then sends the
				// canned response and shuts the socket down so the client sees the end.
				s.Receive(new byte[4096]);
				s.Send(Encoding.ASCII.GetBytes(response));
				s.Shutdown(SocketShutdown.Both);
			}
			listener.Stop();
		});
		t.IsBackground = true;
		t.Start();
		// Port 0 lets the system choose the port, which is read back once Start has run.
		return ((IPEndPoint) listener.LocalEndpoint).Port;
	}

	[Fact]
	public void TheListMarksNewAndUpdatedSkinsAndASkinDownloadsWithItsImages()
	{
		File.WriteAllText(skins + "Zire72.skin", "#1\nDeviceIDs = Zi72\n");
		// an installed skin of several device IDs is marked once
		File.WriteAllText(skins + "Treo650.skin", "#0\nDeviceIDs = H102, D053\n");
		Open(null);
		Assert.Equal(new string[] { "* Updated * Palm Treo 650", "* New *\t   Palm Tungsten T5", "* Updated * Palm Zire 72" }, Items(sm));

		sm.Invoke(new MethodInvoker(delegate () { App.Get<ListBox>(sm, "skinListBox").SelectedIndex = 0; }));
		App.Click(sm, "downloadButton");
		// Waits for the image file, then compares the downloaded skin text with the server's copy
		// and the image by its length.
		App.Until(delegate () { return File.Exists(skins + "Treo650.bmp"); }, "skin image");
		Assert.Equal(File.ReadAllText(Path.Combine(repo, "stubs/SkinServer/RemoteSkins/Treo650.skin")), File.ReadAllText(skins + "Treo650.skin"));
		Assert.Equal(new FileInfo(Path.Combine(repo, "stubs/SkinServer/RemoteSkins/Treo650.bmp")).Length, new FileInfo(skins + "Treo650.bmp").Length);

		// the updated skin is no longer marked once the download is checked again
		App.Until(delegate () { return Items(sm)[0] == "\t   Palm Treo 650"; }, "the list checked again");
		App.Click(sm, "downloadButton");
		Assert.Contains("You already have the 'Palm Treo 650' Skin", App.Answer("Duplicate Skin", "No"));
	}

	[Fact]
	public void DownloadingForDeviceIdsGetsTheirSkinsThenCloses()
	{
		string dir = Path.Combine(App.Dir, "Command" + port);
		Directory.CreateDirectory(dir);
		File.Copy(Path.Combine(App.Dir, "Form.ico"), Path.Combine(dir, "Form.ico"));
		// Runs the manager as a separate process with -c and one device ID, in a folder that holds
		// the icon and with the server as proxy set through http_proxy; it must exit within 30
		// seconds and leave both files under Skins.
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(repo, "bin/SkinManager.exe") + "\" -c Zi72");
		start.UseShellExecute = false;
		start.WorkingDirectory = dir;
		start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
		Process p = Process.Start(start);
		Assert.True(p.WaitForExit(30000));
		Assert.True(File.Exists(Path.Combine(dir, "Skins/Zire72.skin")));
		Assert.True(File.Exists(Path.Combine(dir, "Skins/Zire72.bmp")));
	}

	[Fact]
	public void InvalidAndUnknownDeviceIdsAreReported()
	{
		Open(new string[] { "ABCD", "XX" });
		Assert.Contains("The following Device IDs are invalid:\n\tXX", App.Answer("Invalid Application Command", "Yes"));
		Assert.Equal("Skins are not available for the following Device IDs:\n\t'ABCD'", App.CloseMessage("HandShare SkinManager"));
	}

	[Fact]
	public void AListSentWithoutItsLengthIsRead()
	{
		// HTTP/1.0 with no Content-Length, so the body ends only when the server closes the
		// connection.
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server("HTTP/1.0 200 OK\r\n\r\nPalm Zire 72 = 2, Zi72, Zire72.skin\r\n"));
		Open(null);
		Assert.Equal(new string[] { "\t   Palm Zire 72" }, Items(sm));
	}

	[Fact]
	public void AListCutShortIsReported()
	{
		// Declares 1000 bytes but sends only 16 before closing, and the expected message gives
		// both counts.
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\nConnection: close\r\n\r\nPalm Zire 72 = 2"));
		Open(null);
		Assert.Contains("the connection closed after 16 of 1000 bytes", App.CloseMessage("Download Error"));
	}

	[Fact]
	public void AServerThatDoesNotAnswerIsReported()
	{
		// Nothing listens on this free port, so the connection fails.
		WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", App.FreePort());
		Open(null);
		Assert.Contains("This program must communicate on the Internet", App.CloseMessage("Download Error"));
	}
}
