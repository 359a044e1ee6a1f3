// Stand-in for the Palm handheld that runs the HandShare handheld application (a device).
// It connects to HandShare.exe over TCP (or over the USB stand-in with --usb), identifies
// itself from its options, sends its screen made from the image files given, answers the
// PC's commands from its options and a folder of Palm database files, and prints every
// command it receives, decoded, on its standard output.
// The formats are the ones the PC code reads (src/Remote/Remote/net.cs and the forms).
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Handheld
{
	public class Handheld
	{
		const string USAGE =
			"Handheld.exe [options] image [image ...]\n" +
			"  --port N          PC port (6868; with --usb HANDSHARE_USB_PORT or 6869)\n" +
			"  --usb             connect through the USB stand-in\n" +
			"  --protocol N      protocol version (3)\n" +
			"  --code CODE       registration code (none)\n" +
			"  --os M.N          Palm OS version (5.4)\n" +
			"  --company ID      company ID (Palm)\n" +
			"  --device ID       device ID (TnT5)\n" +
			"  --hotsync NAME    HotSync ID (HandShare Tester)\n" +
			"  --user NAME       user (Tester)\n" +
			"  --features BITS   one 0/1 per feature: pen move, database change, file transfer,\n" +
			"                    HotSync, reset, unlock, testing API (1100000)\n" +
			"  --depth N         screen depth 1, 2, 4, 8 or 16 (8)\n" +
			"  --compress        send compressed screens\n" +
			"  --db DIR          folder of .pdb/.prc files for the database list (.)\n" +
			"  --clipboard TEXT  the handheld's clipboard\n" +
			"  --serial TEXT     serial number (none)\n" +
			"  --memory BYTES    total memory (16777216)\n" +
			"  --last-sync DATE  last HotSync (never)\n" +
			"  --sync-log TEXT   HotSync log";

		const int MAJOR_GOOD = 1, MAJOR_ERROR = 2, MAJOR_IMAGE = 7, MAJOR_COMMAND = 8, MAJOR_ID = 9, MAJOR_FEATURES = 23;
		const uint dmErrCantFind = 0x207;
		static readonly DateTime PALM_EPOCH = new DateTime(1904, 1, 1);

		static int port = -1;
		static bool usb = false;
		static byte protocol = 3;
		static string code = "";
		static byte osMajor = 5, osMinor = 4;
		static string company = "Palm", device = "TnT5";
		static string hotSyncID = "HandShare Tester", user = "Tester";
		static string features = "1100000";
		static int depth = 8;
		static bool compress = false;
		static string dbDir = ".";
		static string clipboard = "";
		static string serial = null;
		static uint memory = 16777216;
		static DateTime lastSync = PALM_EPOCH;
		static string syncLog = "";
		static ArrayList images = new ArrayList();

		static Socket socket;
		static int current = 0;
		static byte compression = 0;
		static byte[] lastUnits = null;		// the last compressed screen sent, for skip runs

		public static int Main(string[] args)
		{
			try
			{
				for (int i = 0; i < args.Length; i++)
				{
					string a = args[i];
					switch (a)
					{
						case "--port": port = int.Parse(args[++i]); break;
						case "--usb": usb = true; break;
						case "--protocol": protocol = byte.Parse(args[++i]); break;
						case "--code": code = args[++i]; break;
						case "--os":
							string[] v = args[++i].Split('.');
							osMajor = byte.Parse(v[0]);
							osMinor = v.Length > 1 ? byte.Parse(v[1]) : (byte) 0;
							break;
						case "--company": company = args[++i]; break;
						case "--device": device = args[++i]; break;
						case "--hotsync": hotSyncID = args[++i]; break;
						case "--user": user = args[++i]; break;
						case "--features": features = args[++i]; break;
						case "--depth": depth = int.Parse(args[++i]); break;
						case "--compress": compress = true; break;
						case "--db": dbDir = args[++i]; break;
						case "--clipboard": clipboard = args[++i]; break;
						case "--serial": serial = args[++i]; break;
						case "--memory": memory = uint.Parse(args[++i]); break;
						case "--last-sync": lastSync = DateTime.Parse(args[++i]); break;
						case "--sync-log": syncLog = args[++i]; break;
						default:
							if (a.StartsWith("--")) throw new ArgumentException("unknown option " + a);
							images.Add(new Bitmap(a));
							break;
					}
				}
				if (images.Count == 0 || Array.IndexOf(new int[] { 1, 2, 4, 8, 16 }, depth) < 0)
					throw new ArgumentException("an image file and a depth of 1, 2, 4, 8 or 16 are needed");
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message + "\n" + USAGE);
				return 2;
			}
			if (port < 0)
			{
				string env = Environment.GetEnvironmentVariable("HANDSHARE_USB_PORT");
				port = !usb ? 6868 : (env != null && env.Length > 0 ? int.Parse(env) : 6869);
			}

			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect("127.0.0.1", port);
			Console.WriteLine("Connected to 127.0.0.1:" + port + (usb ? " (USB)" : ""));
			if (usb)
			{
				// USB connect message, skipped by the PC: byte 4 'U', byte 10 the write-push flag
				byte[] m = new byte[12];
				store32(m, 0, 8);
				m[4] = (byte) 'U';
				socket.Send(m);
			}
			sendIdentification();
			byte[] f = new byte[features.Length];
			for (int i = 0; i < f.Length; i++)
				f[i] = (byte) (features[i] == '1' ? 1 : 0);
			send(MAJOR_FEATURES, 0, f);
			sendScreen(true);

			byte[] len = new byte[4];
			while (true)
			{
				if (!receive(len, 4))
					break;
				byte[] p = new byte[load32(len, 0)];
				if (!receive(p, p.Length))
					break;
				if (!command(p))
					break;
			}
			Console.WriteLine("Disconnected");
			socket.Close();
			return 0;
		}

		// returns false when the PC has closed the connection
		static bool receive(byte[] b, int len)
		{
			int have = 0;
			while (have < len)
			{
				int n = 0;
				try { n = socket.Receive(b, have, len - have, SocketFlags.None); }
				catch (SocketException) { }
				if (n <= 0) return false;
				have += n;
			}
			return true;
		}

		// handles one command from the PC (major, minor, 2 reserved bytes, data); false ends the session
		static bool command(byte[] p)
		{
			if (p.Length < 4 || p[0] != MAJOR_COMMAND)
			{
				Console.WriteLine("Unknown message " + BitConverter.ToString(p));
				return true;
			}
			int minor = p[1];
			byte[] d = new byte[p.Length - 4];
			Array.Copy(p, 4, d, 0, d.Length);
			switch (minor)
			{
				case 85:
					Console.WriteLine("Update");
					sendScreen(true);
					break;
				case 84:
				case 97:
					Console.WriteLine((minor == 84 ? "ScreenTap" : "PenDown") + " x=" + load16(d, 0) + " y=" + load16(d, 2));
					nextScreen();
					break;
				case 98:
					Console.WriteLine("PenUp");
					nextScreen();
					break;
				case 122:
					Console.WriteLine("Key " + quote(((char) d[0]).ToString()));
					nextScreen();
					break;
				case 86:
					Console.WriteLine("VKey 0x" + d[0].ToString("x2") + " 0x" + d[1].ToString("x2"));
					nextScreen();
					break;
				case 78:
					Console.WriteLine("NavigationKey " + (char) d[0]);
					nextScreen();
					break;
				case 75:
					Console.WriteLine("KeyList " + quote(Encoding.UTF8.GetString(d, 1, d[0])));
					respond(minor, new byte[0]);
					break;
				case 77:
					Console.WriteLine("Display " + quote(Encoding.UTF8.GetString(d, 1, d[0])));
					break;
				case 121:
					compression = d[0];
					Console.WriteLine("Compression " + compression);
					sendScreen(true);
					break;
				case 80: Console.WriteLine("Pause"); break;
				case 81: Console.WriteLine("Continue"); break;
				case 102:
					Console.WriteLine("Flush");
					socket.Send(Encoding.ASCII.GetBytes("!*ABC123="));
					sendScreen(true);
					break;
				case 90:
					Console.WriteLine("Disconnect");
					return false;
				case 68:
					Console.WriteLine("DBList");
					databaseList();
					break;
				case 73:
					Console.WriteLine("DeviceInfo");
					respond(minor, deviceInfo());
					break;
				case 76:
					Console.WriteLine("HSInfo");
					respond(minor, syncInfo());
					break;
				case 99:
					Console.WriteLine("Clipboard");
					respond(minor, Encoding.UTF8.GetBytes(clipboard));
					break;
				case 101:
				case 119:
					Console.WriteLine((minor == 101 ? "DBAttr" : "DeleteDB") + " lid=" + load32(d, 0) + " " + BitConverter.ToString(d));
					break;
				default:
					Console.WriteLine("Command " + minor + " " + BitConverter.ToString(d));
					break;
			}
			return true;
		}

		static string quote(string s)
		{
			return "\"" + s.Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
		}

		#region messages
		// 4 bytes big-endian length of what follows, the major type, the minor type, 2 reserved bytes, the data
		static void send(int major, int minor, byte[] data)
		{
			byte[] m = new byte[8 + data.Length];
			store32(m, 0, (uint) (4 + data.Length));
			m[4] = (byte) major;
			m[5] = (byte) minor;
			Array.Copy(data, 0, m, 8, data.Length);
			socket.Send(m);
		}

		// response: the response type, the command's major and minor, one reserved byte, the data
		static void respond(int minor, byte[] data)
		{
			respond(MAJOR_GOOD, minor, data);
		}

		static void respond(int type, int minor, byte[] data)
		{
			byte[] m = new byte[8 + data.Length];
			store32(m, 0, (uint) (4 + data.Length));
			m[4] = (byte) type;
			m[5] = MAJOR_COMMAND;
			m[6] = (byte) minor;
			Array.Copy(data, 0, m, 8, data.Length);
			socket.Send(m);
		}

		static void sendIdentification()
		{
			byte[] d = new byte[98];
			d[0] = protocol;
			d[1] = 1;		// Palm
			putString(d, 2, code, 18);
			d[20] = 1;		// info version
			d[21] = osMajor;
			d[22] = osMinor;
			d[23] = 1;		// fix version
			putString(d, 24, company, 4);
			putString(d, 28, device, 4);
			putString(d, 32, hotSyncID, 40);
			putString(d, 73, user, 24);
			send(MAJOR_ID, 0, d);
		}

		static byte[] deviceInfo()
		{
			Bitmap first = (Bitmap) images[0];
			uint used = 0;
			if (Directory.Exists(dbDir))
				foreach (string f in databaseFiles())
					used += (uint) new FileInfo(f).Length;
			byte[] d = new byte[116];
			store32(d, 0, memory);
			store32(d, 4, memory - Math.Min(used, memory));
			store32(d, 8, memory - Math.Min(used, memory));
			putString(d, 12, hotSyncID, 40);
			if (serial == null) d[53] = 255;
			else putString(d, 53, serial, 24);
			putString(d, 78, company, 4);
			putString(d, 82, device, 4);
			store16(d, 102, 1);				// build
			store16(d, 104, (uint) first.Width);
			store16(d, 106, (uint) first.Height);
			d[108] = (byte) depth;
			d[109] = (byte) (depth >= 8 ? 1 : 0);	// color
			d[110] = 1;						// info version
			d[111] = osMajor;
			d[112] = osMinor;
			d[113] = 0;						// fix
			d[114] = 3;						// release stage
			d[115] = 0;						// pixel sampling
			return d;
		}

		static byte[] syncInfo()
		{
			byte[] log = Encoding.UTF8.GetBytes(syncLog);
			byte[] d = new byte[73 + log.Length];
			putString(d, 0, hotSyncID, 40);
			putDate(d, 41, lastSync);
			putDate(d, 55, lastSync);
			store16(d, 69, 0);
			store16(d, 71, (uint) log.Length);
			Array.Copy(log, 0, d, 73, log.Length);
			return d;
		}

		static string[] databaseFiles()
		{
			ArrayList files = new ArrayList(Directory.GetFiles(dbDir, "*.pdb"));
			files.AddRange(Directory.GetFiles(dbDir, "*.prc"));
			files.Sort();
			return (string[]) files.ToArray(typeof(string));
		}

		// the count and a 100-byte entry per database, read from the Palm database headers
		static void databaseList()
		{
			if (!Directory.Exists(dbDir))
			{
				byte[] err = new byte[4];
				store16(err, 0, dmErrCantFind);
				respond(MAJOR_ERROR, 68, err);
				return;
			}
			string[] files = databaseFiles();
			byte[] d = new byte[2 + 100 * files.Length];
			store16(d, 0, (uint) files.Length);
			for (int i = 0; i < files.Length; i++)
			{
				byte[] h = new byte[78];
				FileStream fs = File.OpenRead(files[i]);
				int n = fs.Read(h, 0, h.Length);
				fs.Close();
				int o = 2 + 100 * i;
				Array.Copy(h, 0, d, o, 32);				// name (32 bytes, zero-ended)
				store32(d, o + 36, (uint) (i + 1));		// local ID
				Array.Copy(h, 64, d, o + 40, 4);		// creator
				Array.Copy(h, 60, d, o + 44, 4);		// type
				store32(d, o + 48, load16(h, 76));		// records
				store32(d, o + 52, (uint) new FileInfo(files[i]).Length);
				Array.Copy(h, 32, d, o + 56, 2);		// attributes
				putDate(d, o + 58, PALM_EPOCH.AddSeconds(load32(h, 36)));
				putDate(d, o + 72, PALM_EPOCH.AddSeconds(load32(h, 40)));
				putDate(d, o + 86, PALM_EPOCH.AddSeconds(load32(h, 44)));
				Console.WriteLine("  " + Encoding.ASCII.GetString(h, 0, 32).TrimEnd('\0') + (n < 78 ? " (short header)" : ""));
			}
			respond(68, d);
		}
		#endregion

		#region screen
		static void nextScreen()
		{
			current = (current + 1) % images.Count;
			sendScreen(false);
		}

		// the order in which the PC unpacks pixels (net.processPalmInfo and the 2-bit case of processHandheldImage)
		static bool lowBitsFirst(int d)
		{
			bool isPalm = company.ToLower().Equals("palm");
			bool isSony = company.ToLower().Equals("sony");
			bool reverse = false;
			if (osMajor > 4)
			{
				if (isPalm)
					reverse = (osMajor != 5 || osMinor != 0) && !device.Equals("Zi21");
				else if (!device.Equals("XP20"))
					reverse = true;
				else if (!isSony)
					reverse = (osMajor != 5 || osMinor != 0);
			}
			if (d == 2 && osMajor != 4 && !isSony && (osMajor != 5 || osMinor != 0))
				reverse = !reverse;
			return reverse;
		}

		static byte[] colorTable(int d)
		{
			int n = 1 << d;
			byte[] t = new byte[3 * n];
			for (int i = 0; i < n; i++)
			{
				int r, g, b;
				if (d < 8)
					r = g = b = 255 - i * 255 / (n - 1);
				else if (i < 216)
				{
					r = (i / 36) * 51;
					g = ((i / 6) % 6) * 51;
					b = (i % 6) * 51;
				}
				else
					r = g = b = (i - 216) * 255 / 39;
				t[3 * i] = (byte) b;
				t[3 * i + 1] = (byte) g;
				t[3 * i + 2] = (byte) r;
			}
			return t;
		}

		static int nearest(byte[] table, int r, int g, int b)
		{
			int best = 0, bestDist = int.MaxValue;
			for (int i = 0; i < table.Length / 3; i++)
			{
				int db = table[3 * i] - b, dg = table[3 * i + 1] - g, dr = table[3 * i + 2] - r;
				int dist = dr * dr * 3 + dg * dg * 6 + db * db;
				if (dist < bestDist)
				{
					bestDist = dist;
					best = i;
				}
			}
			return best;
		}

		// sends the current image; full: no skip runs (the PC may hold no earlier screen)
		static void sendScreen(bool full)
		{
			Bitmap first = (Bitmap) images[0];
			int w = first.Width, h = first.Height;
			int d = depth;
			if ((d == 8 && (compression & 1) != 0) || (d == 16 && (compression & 2) != 0))
				d = 2;

			Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
			Graphics gr = Graphics.FromImage(bmp);
			gr.DrawImage((Bitmap) images[current], 0, 0, w, h);
			gr.Dispose();
			BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			int[] argb = new int[w * h];
			Marshal.Copy(bd.Scan0, argb, 0, argb.Length);
			bmp.UnlockBits(bd);
			bmp.Dispose();

			// the pixels, rows top to bottom, packed as the PC unpacks them
			byte[] table = d < 16 ? colorTable(d) : new byte[0];
			byte[] units = new byte[d == 16 ? 2 * w * h : (w * h * d + 7) / 8];
			int unit = d == 16 ? 2 : 1;
			bool low = lowBitsFirst(d);
			Hashtable cache = new Hashtable();
			for (int i = 0; i < argb.Length; i++)
			{
				int r = (argb[i] >> 16) & 0xff, g = (argb[i] >> 8) & 0xff, b = argb[i] & 0xff;
				if (d == 16)
				{
					uint v = (uint) (((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3));
					units[2 * i] = (byte) (osMajor == 4 ? v >> 8 : v);
					units[2 * i + 1] = (byte) (osMajor == 4 ? v : v >> 8);
					continue;
				}
				object c = cache[argb[i]];
				if (c == null)
					cache[argb[i]] = c = nearest(table, r, g, b);
				int per = 8 / d, k = i % per;
				int shift = low ? k * d : 8 - d - k * d;
				units[i / per] |= (byte) ((int) c << shift);
			}

			// skipped pixels keep the last screen only for these screens
			bool keeps = d < 8 || osMajor > 4;
			byte[] prev = (compress && keeps && !full && lastUnits != null && lastUnits.Length == units.Length) ? lastUnits : null;
			byte[] pixels = compress ? encode(units, unit, prev) : units;
			lastUnits = compress ? units : null;

			byte[] s = new byte[26 + table.Length + pixels.Length];
			s[0] = (byte) 'B';
			s[1] = (byte) (compress ? 'C' : 'M');
			store32L(s, 2, (uint) (26 + table.Length + units.Length));
			store32L(s, 10, (uint) (26 + table.Length));
			store32L(s, 14, 12);
			store16L(s, 18, (uint) w);
			store16L(s, 20, (uint) h);
			store16L(s, 22, 1);
			store16L(s, 24, (uint) d);
			Array.Copy(table, 0, s, 26, table.Length);
			Array.Copy(pixels, 0, s, 26 + table.Length, pixels.Length);
			send(MAJOR_IMAGE, 0, s);
			Console.WriteLine("Screen " + (current + 1) + ": " + w + "x" + h + " at " + d + " bits" +
				(compress ? ", compressed " + pixels.Length + " of " + units.Length + " bytes" : ""));
		}

		// run-length code of net.Decomp8Bit: 0,0,n then n units; 0,k,v k copies of v; k (not 0) skips k units
		static byte[] encode(byte[] units, int unit, byte[] prev)
		{
			MemoryStream o = new MemoryStream();
			int n = units.Length / unit;
			int i = 0;
			while (i < n)
			{
				int run = 1;
				if (prev != null && same(units, i, prev, i, unit))
				{
					while (i + run < n && run < 255 && same(units, i + run, prev, i + run, unit)) run++;
					o.WriteByte((byte) run);
					i += run;
					continue;
				}
				while (i + run < n && run < 255 && same(units, i + run, units, i, unit)) run++;
				if (run >= 3)
				{
					o.WriteByte(0);
					o.WriteByte((byte) run);
					o.Write(units, i * unit, unit);
					i += run;
					continue;
				}
				// literal units until a run or a skip starts
				int lit = 0;
				while (i + lit < n && lit < 255)
				{
					int j = i + lit;
					if (prev != null && same(units, j, prev, j, unit)) break;
					if (j + 2 < n && same(units, j + 1, units, j, unit) && same(units, j + 2, units, j, unit)) break;
					lit++;
				}
				if (lit == 0) lit = 1;
				o.WriteByte(0);
				o.WriteByte(0);
				o.WriteByte((byte) lit);
				o.Write(units, i * unit, lit * unit);
				i += lit;
			}
			return o.ToArray();
		}

		static bool same(byte[] a, int i, byte[] b, int j, int unit)
		{
			for (int k = 0; k < unit; k++)
				if (a[i * unit + k] != b[j * unit + k]) return false;
			return true;
		}
		#endregion

		#region bytes
		static void putString(byte[] b, int off, string s, int max)
		{
			byte[] t = Encoding.UTF8.GetBytes(s);
			Array.Copy(t, 0, b, off, Math.Min(t.Length, max));
		}

		// Palm DateTimeType: second, minute, hour, day, month, year, weekday (read by net.makedate)
		static void putDate(byte[] b, int off, DateTime t)
		{
			uint[] v = { (uint) t.Second, (uint) t.Minute, (uint) t.Hour, (uint) t.Day, (uint) t.Month, (uint) t.Year, (uint) t.DayOfWeek };
			for (int i = 0; i < v.Length; i++)
				store16(b, off + 2 * i, v[i]);
		}

		static void store32(byte[] b, int off, uint v)
		{
			b[off] = (byte) (v >> 24); b[off + 1] = (byte) (v >> 16); b[off + 2] = (byte) (v >> 8); b[off + 3] = (byte) v;
		}
		static void store16(byte[] b, int off, uint v)
		{
			b[off] = (byte) (v >> 8); b[off + 1] = (byte) v;
		}
		static void store32L(byte[] b, int off, uint v)
		{
			b[off] = (byte) v; b[off + 1] = (byte) (v >> 8); b[off + 2] = (byte) (v >> 16); b[off + 3] = (byte) (v >> 24);
		}
		static void store16L(byte[] b, int off, uint v)
		{
			b[off] = (byte) v; b[off + 1] = (byte) (v >> 8);
		}
		static uint load32(byte[] b, int off)
		{
			return ((uint) b[off] << 24) | ((uint) b[off + 1] << 16) | ((uint) b[off + 2] << 8) | b[off + 3];
		}
		static uint load16(byte[] b, int off)
		{
			return ((uint) b[off] << 8) | b[off + 1];
		}
		#endregion
	}
}
