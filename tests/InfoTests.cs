/*
 * Checks the info and clipboard commands that a connected HandShare sends to the handheld, and how
 * it shows the handheld's answers. App.Call starts a command on the forms' thread, h.Expect waits
 * for its packet, and h.Respond returns an answer built from joined parts: zero-padded fixed-width
 * text, dates and counts.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Remote;
using Xunit;

[Collection("App")]
public class InfoTests
{
	static byte[] Text(string s, int len)
	{
		byte[] b = new byte[len];
		Encoding.ASCII.GetBytes(s).CopyTo(b, 0);
		return b;
	}

	/// <summary>
	/// Fourteen bytes made of seven values, each passed to TestHandheld.Be at offset 2*i with width
	/// 2, in the order 0, minute, hour, day, month, year, 0.
	/// </summary>
	static byte[] Date(int year, int month, int day, int hour, int min)
	{
		byte[] d = new byte[14];
		int[] v = { 0, min, hour, day, month, year, 0 };
		for (int i = 0; i < v.Length; i++)
			TestHandheld.Be(d, 2 * i, v[i], 2);
		return d;
	}

	static byte[] Join(params byte[][] parts)
	{
		System.IO.MemoryStream o = new System.IO.MemoryStream();
		foreach (byte[] p in parts)
			o.Write(p, 0, p.Length);
		return o.ToArray();
	}

	/// <summary>
	/// The dialog opens before the answer fills it, so the text box is read on the form's own
	/// thread until it is non-empty, for up to App.Until's 15 seconds.
	/// </summary>
	static string Shown(Form f)
	{
		string text = null;
		App.Until(delegate ()
		{
			f.Invoke(new MethodInvoker(delegate () { text = App.Get<TextBox>(f, "txt").Text; }));
			return text.Length > 0;
		}, "filled");
		return text;
	}

	[Fact]
	public void SendMessageSendsTheTypedMessage()
	{
		TestHandheld h = App.Connect();
		App.BeginCall(App.Form, "sendMessage");
		Form f = App.Window("Send Message");
		App.Get<TextBox>(f, "messageBox").Invoke(new MethodInvoker(delegate () { App.Get<TextBox>(f, "messageBox").Text = "Hello Palm"; }));
		App.Click(f, "okButton");
		// The leading 10 is the length of "Hello Palm".
		Assert.Equal(Join(new byte[] { 10 }, Encoding.ASCII.GetBytes("Hello Palm")), h.Expect(77));
		App.Disconnect(h);
	}

	[Fact]
	public void TheDeviceClipboardIsCopiedToThePCAndPastedBackInAcknowledgedPackets()
	{
		TestHandheld h = App.Connect();
		App.Call(App.Form, "sendCopy");
		h.Expect(99);
		h.Respond(TestHandheld.GOOD, 99, Encoding.UTF8.GetBytes("line one\nline two, a longer line"));
		App.Screen(h, TestScreen.Make(160, 160, 8, false, new byte[160 * 160]));	// the response before it is taken in

		App.Call(App.Form, "sendPaste");
		h.Expect(80);
		byte[] first = h.Expect(75);
		// The newline goes back as CR LF, which makes 33 bytes. They are split into the 17 bytes
		// here and the remaining 16 in the next packet, each led by its length; the second packet
		// follows the GOOD response to the first.
		Assert.Equal(Join(new byte[] { 17 }, Encoding.ASCII.GetBytes("line one\r\nline tw")), first);
		h.Respond(TestHandheld.GOOD, 75, new byte[0]);
		Assert.Equal(Join(new byte[] { 16 }, Encoding.ASCII.GetBytes("o, a longer line")), h.Expect(75));
		h.Respond(TestHandheld.GOOD, 75, new byte[0]);
		h.Expect(81);
		App.Disconnect(h);
	}

	[Fact]
	public void DeviceInfoShowsTheResponse()
	{
		TestHandheld h = App.Connect();
		App.Call(App.Form, "showDeviceInfo");
		h.Expect(73);
		byte[] mem = new byte[12];
		TestHandheld.Be(mem, 0, 16777216, 4);
		TestHandheld.Be(mem, 4, 8000000, 4);
		byte[] tail = new byte[14];
		TestHandheld.Be(tail, 0, 7, 2);
		TestHandheld.Be(tail, 2, 320, 2);
		TestHandheld.Be(tail, 4, 480, 2);
		tail[6] = 16;
		tail[7] = 1;
		tail[9] = 5;
		tail[10] = 4;
		// Traced through the assertions: tail offset 0 gives build 7, offsets 2 and 4 give 320 x
		// 480, bytes 9 and 10 give version 5.4, the second memory value is the free memory, and
		// the 8-byte field "PalmTnT5" shows as Device ID TnT5.
		h.Respond(TestHandheld.GOOD, 73, Join(mem, Text("Tester", 41), Text("SN42", 25), Text("PalmTnT5", 8), Text("", 16), tail));
		string shown = Shown(App.Window("Device Information"));
		Assert.Contains("PalmOS® Version = 5.4.0 Stage 0 Build 7", shown);
		Assert.Contains("Screen Size = 320 x 480", shown);
		Assert.Contains("Serial Number = SN42", shown);
		Assert.Contains("Free Memory = 8000000 bytes", shown);
		Assert.Contains("Device ID = TnT5", shown);
		Assert.Contains("MAC Address = Unknown", shown);
		App.Disconnect(h);
	}

	[Fact]
	public void SyncInfoShowsTheResponse()
	{
		TestHandheld h = App.Connect();
		App.Call(App.Form, "showSyncInfo");
		h.Expect(76);
		byte[] log = Encoding.UTF8.GetBytes("Address OK\nMemo OK");
		byte[] counts = new byte[4];
		TestHandheld.Be(counts, 0, 1, 2);
		TestHandheld.Be(counts, 2, log.Length, 2);
		// The first date shows as 3/14/2006  9:05, and 1/1/1904 at 0:00 shows as Never; the second
		// count is the log's length, and the log's line feeds come back as CR LF.
		h.Respond(TestHandheld.GOOD, 76, Join(Text("Tester", 41), Date(2006, 3, 14, 9, 5), Date(1904, 1, 1, 0, 0), counts, log));
		string shown = Shown(App.Window("Sync Information"));
		Assert.Equal("HotSync Name = Tester\r\nLast Successful Sync = 3/14/2006  9:05\r\nLast Sync = Never\r\n" +
			"Sync State = 1\r\nLog:\r\nAddress OK\r\nMemo OK\r\n", shown);
		App.Disconnect(h);
	}

	[Fact]
	public void TheDatabaseListShowsTheResponseAndAnErrorResponseShowsTheHandheldsError()
	{
		TestHandheld h = App.Connect();
		App.Call(App.Form, "showDBList");
		h.Expect(68);
		byte[] entry = Join(Text("MemoDB", 36), new byte[4], Text("memo", 4), Text("DATA", 4), new byte[4], new byte[] { 0, 0, 0x12, 0x34 },
			new byte[2], Date(2006, 3, 14, 9, 5), Date(2006, 3, 15, 9, 5), Date(1904, 1, 1, 0, 0));
		// The leading two bytes give one entry; its bytes 0x12 0x34 are the 4660 at the end of the
		// list line.
		h.Respond(TestHandheld.GOOD, 68, Join(new byte[] { 0, 1 }, entry));
		Form f = App.Window("Handheld Database List");
		ListBox list = App.Get<ListBox>(f, "lst");
		string item = null;
		App.Until(delegate ()
		{
			f.Invoke(new MethodInvoker(delegate () { item = list.Items.Count == 1 ? list.Items[0].ToString() : null; }));
			return item != null;
		}, "list");
		Assert.Equal("MemoDB".PadRight(32) + "  memo    DATA      4660", item);

		// Details, then its Done ends the modal dialog: the list and the skin window answer again
		f.Invoke(new MethodInvoker(delegate () { list.SelectedIndex = 0; }));
		// BeginCall, because the details dialog is modal and Call would block until it closed.
		App.BeginCall(f, "btnDetails_Click", f, EventArgs.Empty);
		Form detail = App.Window("Database Detail");
		Assert.Equal("MemoDB", App.Get<TextBox>(detail, "txtName").Text);
		App.Click(detail, "btnDone");
		App.Until(delegate () { return f.Enabled && App.Get<SkinForm>("skinForm").Enabled; }, "detail closed");
		App.Click(f, "btnDone");
		App.Until(delegate () { return f.IsDisposed; }, "list closed");

		App.Call(App.Form, "showDBList");
		h.Expect(68);
		h.Respond(TestHandheld.ERROR, 68, new byte[] { 0x02, 0x07, 0, 0 });
		// The error data 0x02 0x07 make error 519 (0x0207) in the message box's title.
		Assert.Equal("Operation failed, cannot find database", App.CloseMessage("DalveVan HandShare - Error From Handheld 519"));
		App.Disconnect(h);
	}
}
