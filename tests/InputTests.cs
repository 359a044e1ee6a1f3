/*
 * Checks that the PC's pointer, keys, skin buttons and wheel reach the handheld as the expected
 * command packets. Each test connects and sends one 160 by 160 screen, so the form has a picture.
 * It then drives the form's handlers directly and reads the resulting packet with h.Expect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Remote;
using Xunit;

[Collection("App")]
public class InputTests
{
	static TestHandheld ConnectWithScreen(string company)
	{
		TestHandheld h = App.Connect(5, 0, "TnT5", App.Port, false, company);
		// Screen units are 0 in the left half and 1 in the right half.
		App.Screen(h, TestScreen.Make(160, 160, 8, false, TestScreen.Units(160, 160, 8, delegate (int x, int y) { return x < 80 ? 0 : 1; })));
		return h;
	}

	static Control Screen
	{
		get { return App.Get<Control>(App.Form, "screen"); }
	}

	[Fact]
	public void ATapOnTheScreenReachesTheHandheldAtItsPoint()
	{
		TestHandheld h = ConnectWithScreen("Palm");
		App.Tap(App.Form, 12, 34);
		// Each coordinate goes as two bytes with the zero byte first: 12 and 34 become 0,12 and
		// 0,34.
		Assert.Equal(new byte[] { 0, 12, 0, 34 }, h.Expect(84));
		App.Disconnect(h);
	}

	[Fact]
	public void APenMoveSendsPenDownAtTheNewPointThenPenUp()
	{
		TestHandheld h = ConnectWithScreen("Palm");
		App.UI(delegate ()
		{
			RemoteForm f = App.Form;
			f.drawStart(Screen, new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
			f.drawLine(Screen, new MouseEventArgs(MouseButtons.Left, 0, 30, 100, 0));	// below the silkscreen strip's height
			f.drawEnd(Screen, new MouseEventArgs(MouseButtons.Left, 1, 30, 100, 0));
		});
		// The pen-down packet carries the move's end point 30,100, and a packet of minor type 98
		// follows it.
		Assert.Equal(new byte[] { 0, 30, 0, 100 }, h.Expect(97));
		h.Expect(98);
		App.Disconnect(h);
	}

	[Theory]
	[InlineData(Keys.F1, 86, 0x02, 0x04)]
	[InlineData(Keys.F4, 86, 0x02, 0x07)]
	[InlineData(Keys.Home, 86, 0x01, 0x08)]
	[InlineData(Keys.F9, 86, 0x01, 0x05)]
	[InlineData(Keys.F10, 86, 0x01, 0x0A)]
	[InlineData(Keys.Up, 86, 0x00, 0x1E)]
	[InlineData(Keys.Right, 86, 0x00, 0x1D)]
	[InlineData(Keys.Control | Keys.Down, 78, 'd', -1)]
	[InlineData(Keys.Shift | Keys.Left, 78, '5', -1)]
	[InlineData(Keys.F5, 85, -1, -1)]
	public void ControlKeysSendTheirCommand(Keys key, int minor, int b1, int b2)
	{
		TestHandheld h = ConnectWithScreen("Palm");
		App.Call(App.Form, "OnKeyDown", new KeyEventArgs(key));
		byte[] d = h.Expect(minor);
		// A negative b1 stands for empty data and a negative b2 for one byte, so F5 sends minor 85
		// with no data and Control+Down sends 'd' alone.
		Assert.Equal(b1 < 0 ? new byte[0] : b2 < 0 ? new byte[] { (byte) b1 } : new byte[] { (byte) b1, (byte) b2 }, d);
		App.Disconnect(h);
	}

	[Fact]
	public void TypedKeysAreSentAsKeysWithEnterAsLineFeedAndNumpadPlusAsSelect()
	{
		TestHandheld h = ConnectWithScreen("Palm");
		App.Call(App.Form, "OnKeyDown", new KeyEventArgs(Keys.Add));
		App.Call(App.Form, "OnKeyPress", new KeyPressEventArgs('+'));
		App.Call(App.Form, "OnKeyPress", new KeyPressEventArgs('h'));
		App.Call(App.Form, "OnKeyPress", new KeyPressEventArgs('\r'));
		// Numpad plus goes out as key 'c' under minor 78; the typed 'h' and the Enter, as line
		// feed 10, follow under minor 122.
		Assert.Equal(new byte[] { (byte) 'c' }, h.Expect(78));
		Assert.Equal(new byte[] { (byte) 'h' }, h.Expect(122));
		Assert.Equal(new byte[] { 10 }, h.Expect(122));
		App.Disconnect(h);
	}

	[Theory]
	[InlineData("App1Button", 86, 0x02, 0x04)]
	[InlineData("UpButton", 78, 'u', -1)]
	public void SkinButtonsSendTheirKey(string button, int minor, int b1, int b2)
	{
		TestHandheld h = ConnectWithScreen("Palm");
		SkinForm f = (SkinForm) App.Form;
		Control c = App.Get<Panel>(f, "skinPanel").Controls[button];
		App.Call(f, "buttonPress", c, EventArgs.Empty);
		Assert.Equal(b2 < 0 ? new byte[] { (byte) b1 } : new byte[] { (byte) b1, (byte) b2 }, h.Expect(minor));
		App.Disconnect(h);
	}

	[Fact]
	public void TheWheelTurnsTheJogDialOfASonyHandheld()
	{
		TestHandheld h = ConnectWithScreen("Sony");
		Assert.True(RemoteMain.hasJogDial);
		App.Call(App.Form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
		// A wheel delta of -120 becomes a jog down under minor 86; hasJogDial is set for the Sony
		// connection and cleared on disconnect.
		Assert.Equal(new byte[] { 0x17, (byte) JogType.Down }, h.Expect(86));
		App.Disconnect(h);
		Assert.False(RemoteMain.hasJogDial);
	}
}
