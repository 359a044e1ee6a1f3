using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

/// <summary>
/// The handheld's side of the link, in a few lines: messages are 4 bytes big-endian length
/// of what follows, the major type, the minor type, 2 reserved bytes, the data.
/// </summary>
public class TestHandheld : IDisposable
{
	public const int GOOD = 1, ERROR = 2, IMAGE = 7, ID = 9, FEATURES = 23;
	public const int CONTINUE = 81, UPDATE = 85, DISCONNECT = 90;

	Socket socket;

	public TestHandheld(int port, bool usb)
	{
		socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		socket.Connect("127.0.0.1", port);
		socket.ReceiveTimeout = 15000;
		if (usb)
			socket.Send(new byte[] { 0, 0, 0, 8, (byte) 'U', 0, 0, 0, 0, 0, 0, 0 });
	}

	public void Send(int major, byte[] data)
	{
		Send(major, 0, data);
	}

	public void Send(int major, int minor, byte[] data)
	{
		byte[] m = new byte[8 + data.Length];
		Be(m, 0, 4 + data.Length, 4);
		m[4] = (byte) major;
		m[5] = (byte) minor;
		Array.Copy(data, 0, m, 8, data.Length);
		socket.Send(m);
	}

	/// <summary>A response to a command: response type, command major 8, its minor, reserved, data</summary>
	public void Respond(int type, int minor, byte[] data)
	{
		byte[] m = new byte[8 + data.Length];
		Be(m, 0, 4 + data.Length, 4);
		m[4] = (byte) type;
		m[5] = 8;
		m[6] = (byte) minor;
		Array.Copy(data, 0, m, 8, data.Length);
		socket.Send(m);
	}

	public void Identify(byte protocol, byte osMajor, byte osMinor, string device)
	{
		byte[] d = new byte[98];
		d[0] = protocol;
		d[1] = 1;
		d[20] = 1;
		d[21] = osMajor;
		d[22] = osMinor;
		Encoding.ASCII.GetBytes("Palm" + device + (device == "XPRD" ? "EXPIRED" : "TEST ID")).CopyTo(d, 24);
		Send(ID, d);
	}

	/// <summary>The next command (major, minor, reserved, data), or null when the PC has closed</summary>
	public byte[] Next()
	{
		byte[] len = new byte[4];
		if (!Read(len))
			return null;
		byte[] p = new byte[(len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]];
		return Read(p) ? p : null;
	}

	bool Read(byte[] b)
	{
		for (int have = 0; have < b.Length; )
		{
			int n = socket.Receive(b, have, b.Length - have, SocketFlags.None);
			if (n <= 0)
				return false;
			have += n;
		}
		return true;
	}

	/// <summary>The data of the next command of this minor type; others before it are passed over</summary>
	public byte[] Expect(int minor)
	{
		byte[] p;
		while ((p = Next()) != null)
		{
			Assert.Equal(8, p[0]);
			if (p[1] == minor)
			{
				byte[] d = new byte[p.Length - 4];
				Array.Copy(p, 4, d, 0, d.Length);
				return d;
			}
		}
		throw new EndOfStreamException("closed while waiting for command " + minor);
	}

	public static void Be(byte[] b, int off, long v, int n)
	{
		for (int i = 0; i < n; i++)
			b[off + i] = (byte) (v >> (8 * (n - 1 - i)));
	}

	public void Dispose()
	{
		socket.Close();
	}
}
