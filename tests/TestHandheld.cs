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
		// Receive times out after 15 s, so a command that never comes fails the test instead of
		// hanging it.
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
		// The length covers the major, the minor, 2 reserved bytes and the data, but not itself: 4
		// data bytes give 8.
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

	/// <summary>Identification; id is the company and device IDs, 4 characters each</summary>
	public void Identify(byte protocol, byte osMajor, byte osMinor, string id)
	{
		byte[] d = new byte[98];
		d[0] = protocol;
		d[1] = 1;
		d[20] = 1;
		d[21] = osMajor;
		d[22] = osMinor;
		// The id's 8 characters at offset 24 are followed by a 7-character name, which is EXPIRED
		// for an id ending in XPRD.
		Encoding.ASCII.GetBytes(id + (id.EndsWith("XPRD") ? "EXPIRED" : "TEST ID")).CopyTo(d, 24);
		Send(ID, d);
	}

	/// <summary>The next command (major, minor, reserved, data), or null when the PC has closed</summary>
	public byte[] Next()
	{
		byte[] len = new byte[4];
		if (!Read(len))
			return null;
		// The length prefix is consumed, so the returned bytes start at the major type.
		byte[] p = new byte[(len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]];
		return Read(p) ? p : null;
	}

	bool Read(byte[] b)
	{
		for (int have = 0; have < b.Length; )
		{
			// Receive may return fewer bytes than asked, and 0 means the PC closed the link.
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
			// Every command to the handheld has major 8, and its data starts after the major, the
			// minor and 2 reserved bytes.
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
		// Writes the low n bytes of v big-endian: Be(b, 0, 320, 2) gives 0x01, 0x40.
		for (int i = 0; i < n; i++)
			b[off + i] = (byte) (v >> (8 * (n - 1 - i)));
	}

	public void Dispose()
	{
		socket.Close();
	}
}

/// <summary>Screens as the handheld sends them: a 26-byte little-endian header, colour table, pixel data</summary>
public class TestScreen
{
	/// <summary>Colours of the table entries 0-3, and the 16-bit values that decode to them</summary>
	public static readonly System.Drawing.Color[] Colors = {
		System.Drawing.Color.FromArgb(255, 0, 0), System.Drawing.Color.FromArgb(0, 255, 0),
		System.Drawing.Color.FromArgb(0, 0, 255), System.Drawing.Color.FromArgb(0, 0, 0) };
	/// <summary>
	/// The 16-bit colours, which Units stores low byte first.
	/// </summary>
	static readonly int[] Rgb565 = { 0xF800, 0x07E0, 0x001F, 0x0000 };

	/// <summary>The packed pixel units, rows top to bottom, high bits first</summary>
	public static byte[] Units(int w, int h, int depth, Func<int, int, int> index)
	{
		// Rows are not padded, and at width 160 every row fills whole bytes at every depth. Below
		// 16 bits, pixels pack high bits first: at depth 2, pixel 1 of colour 3 shifts by 8 - 2 -
		// 2 = 4, giving 0x30.
		byte[] u = new byte[depth == 16 ? 2 * w * h : w * h * depth / 8];
		for (int i = 0; i < w * h; i++)
		{
			int c = index(i % w, i / w);
			if (depth == 16)
			{
				u[2 * i] = (byte) Rgb565[c];
				u[2 * i + 1] = (byte) (Rgb565[c] >> 8);
			}
			else
				u[i * depth / 8] |= (byte) (c << (8 - depth - (i * depth) % 8));
		}
		return u;
	}

	/// <summary>Run-length code of the units: 0,k,v for runs, 0,0,n for literals, k for k skipped units</summary>
	public static byte[] Encode(byte[] units, int unit, int skip)
	{
		MemoryStream o = new MemoryStream();
		int n = units.Length / unit;
		// Skipped units go out first as counts of at most 255: a skip of 300 gives 255, 45.
		for (int i = 0; i < skip; i += 255)
			o.WriteByte((byte) Math.Min(255, skip - i));
		for (int i = skip; i < n; )
		{
			// A run needs at least two equal units and is capped at 255.
			int run = 1;
			while (i + run < n && run < 255 && Same(units, i + run, i, unit)) run++;
			o.WriteByte(0);
			if (run > 1)
			{
				o.WriteByte((byte) run);
				o.Write(units, i * unit, unit);
			}
			else
			{
				while (i + run < n && run < 255 && !Same(units, i + run, i + run - 1, unit)) run++;
				// A literal stretch ends before the first pair of equal neighbours, or at 255
				// units.
				o.WriteByte(0);
				o.WriteByte((byte) run);
				o.Write(units, i * unit, run * unit);
			}
			i += run;
		}
		return o.ToArray();
	}

	static bool Same(byte[] u, int a, int b, int unit)
	{
		for (int k = 0; k < unit; k++)
			if (u[a * unit + k] != u[b * unit + k]) return false;
		return true;
	}

	public static byte[] Make(int w, int h, int depth, bool compressed, byte[] pixels)
	{
		// Below 16 bits the table holds 3 bytes per possible index, 3 << depth, which is 768 bytes
		// at depth 8. Only entries 0-3 are filled, blue first.
		int table = depth < 16 ? 3 << depth : 0;
		byte[] s = new byte[26 + table + pixels.Length];
		s[0] = (byte) 'B';
		s[1] = (byte) (compressed ? 'C' : 'M');
		// Le writes 4 bytes at offsets 2, 10 and 14 and 2 bytes elsewhere; offset 10 holds where
		// the pixels start.
		Le(s, 2, s.Length);
		Le(s, 10, 26 + table);
		Le(s, 14, 12);
		Le(s, 18, w);
		Le(s, 20, h);
		Le(s, 22, 1);
		Le(s, 24, depth);
		for (int i = 0; i < 4 && i < table / 3; i++)
		{
			s[26 + 3 * i] = Colors[i].B;
			s[27 + 3 * i] = Colors[i].G;
			s[28 + 3 * i] = Colors[i].R;
		}
		Array.Copy(pixels, 0, s, 26 + table, pixels.Length);
		return s;
	}

	static void Le(byte[] b, int off, int v)
	{
		b[off] = (byte) v;
		b[off + 1] = (byte) (v >> 8);
		if (off == 2 || off == 10 || off == 14)
		{
			b[off + 2] = (byte) (v >> 16);
			b[off + 3] = (byte) (v >> 24);
		}
	}
}
