/*
 * Runs a background thread that accepts one handheld connection over USB, TCP or a serial port,
 * splits the incoming byte stream into length-prefixed messages, and dispatches each one by its
 * major type to handlers that forward results to RemoteMain. Screen images arrive as bitmap
 * headers followed by packed, 8-bit or 16-bit pixels, which may be run-length compressed; they are
 * expanded to 32 bits per pixel through the shared colorTable, their rows are reversed in order,
 * and they are passed to RemoteMain.loadBitmap. start() launches workLoop, which reads settings,
 * waits for a connection and runs read() until the link ends, then repeats until stop() sets the
 * static abort flag. The values reverse, osMajor and osMinor come from the identification message
 * and steer the pixel converters, and send() writes packets over whichever transport mode selects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace Remote
{
	/// <summary>
	/// This class implements the network connection and interface between the remote
	/// control and handheld device.
	/// </summary>
	public class net
	{
#region constants
		public const byte PROTOCOL_VERSION=3;		// set this to increment the network protocol
		public const byte INFO_VERSION=1;		// set this to increment the device info protocol
		public const byte FIX_VERSION=1;		// set this to increment the device hi-resolution version byte
		/// <summary>
		/// Fixed width of the version-string field in the identification message: processHandheldID
		/// scans at most 17 bytes of it for a terminating zero, then skips all 18.
		/// </summary>
		public const int MAX_SEND_LENGTH=18;
		/// <summary>
		/// After read() sends a Flush command it discards input until this byte sequence appears,
		/// so framing can restart at a known point.
		/// </summary>
		private const string FLUSH_KEY="!*ABC123=";
		private const int HOTSYNCNAMELIMIT=10;

		/// <summary>
		/// Static, so it is shared by every instance; while true, dbg() writes to the console and
		/// the log file, and image handling dumps its intermediate buffers under Debug/.
		/// </summary>
		public static bool debug=false;
		/// <summary>
		/// Default TCP listen port; workLoop overwrites it from the INI key network/port on each
		/// pass.
		/// </summary>
		public static int port=6868;
		private const string DEBUG_DIR="Debug/", DEBUG_FILE=DEBUG_DIR+"debug.txt";

		/// <summary>
		/// Selects the transport used by read, send, isConnected, closeConnection and unblock;
		/// workLoop reloads it from the INI file and switches it to TCP when the serial port fails.
		/// </summary>
		public static ConnectionMode mode=ConnectionMode.USB;
		/// <summary>
		/// Set by stop(); workLoop, read() and read's inner loop check it to end the thread.
		/// </summary>
		public static bool abort=false;
		/// <summary>
		/// Taken from byte 10 of the first USB message and passed to every USB write.
		/// </summary>
		public static bool usbWritePush=false;
		public static string comPortName="COM1";
		public static int comReadTimeout=0;

		/// <summary>
		/// Enum.Parse on the decimal text of the byte accepts any number, so the IsDefined check is
		/// what rejects unknown codes; read() catches the exception and starts flush recovery.
		/// </summary>
		public static MajorMessageType GetMajorType(byte b)
		{
			MajorMessageType m=(MajorMessageType)Enum.Parse(typeof(MajorMessageType),b.ToString());
			if (!Enum.IsDefined(typeof(MajorMessageType),m))
				throw new ArgumentException("undefined major message type '"+b+"'");
			return m;
		}
		/// <summary>
		/// No IsDefined check is made here, so an unknown byte yields an unnamed enum value instead
		/// of an exception.
		/// </summary>
		public static MinorMessageType GetMinorType(byte b)
		{
			return (MinorMessageType)Enum.Parse(typeof(MinorMessageType),b.ToString());
		}

		/// <summary>
		/// Little-endian read: bytes 01 02 03 04 at off give 0x04030201; off+3 must be inside the
		/// array.
		/// </summary>
		public static uint makeint32L(byte[] b,int off)
		{
            uint res = (uint)b[off + 3] << 24;
			res+=(uint)b[off+2]<<16;
			res+=(uint)b[off+1]<<8;
			res+=(uint)b[off];
			return res;
		}
		/// <summary>
		/// Little-endian read: bytes 34 12 at off give 0x1234.
		/// </summary>
		public static uint makeint16L(byte[] b,int off)
		{
            uint res = (uint)b[off + 1] << 8;
			res+=(uint)b[off];
			return res;
		}

		/// <summary>
		/// Big-endian read: bytes 01 02 03 04 at off give 0x01020304; used for the message length
		/// prefix.
		/// </summary>
		public static uint makeint32B(byte[] b,int off)
		{
            uint res = (uint)b[off] << 24;
			res+=(uint)b[off+1]<<16;
			res+=(uint)b[off+2]<<8;
			res+=(uint)b[off+3];
			return res;
		}
		/// <summary>
		/// Big-endian read: bytes 12 34 at off give 0x1234; used for lengths and codes inside
		/// packet data.
		/// </summary>
		public static uint makeint16B(byte[] b,int off)
		{
			uint res=(uint)b[off]<<8;
			res+=(uint)b[off+1];
			return res;
		}
		/// <summary>
		/// Reads five big-endian 16-bit fields (minute, hour, day, month, year) starting 2 bytes
		/// past off, so it reads off+2 through off+11. Only the minute is zero-padded: minute 5 and
		/// hour 14 print as "14:05". The sentinel checked below yields "Never".
		/// </summary>
		public static string makedate(byte[] b,int off)
		{
			uint min,hr,day,mon,year;
			int of=2;

			min=makeint16B(b,off+of);
			of+=2;
			hr=makeint16B(b,off+of);
			of+=2;
			day=makeint16B(b,off+of);
			of+=2;
			mon=makeint16B(b,off+of);
			of+=2;
			year=makeint16B(b,off+of);
			if (year==1904 && mon==1 && day==1)
				return "Never";
			if (min<10)
				return mon+"/"+day+"/"+year+"  "+hr+":0"+min;
			return mon+"/"+day+"/"+year+"  "+hr+":"+min;
		}

		/// <summary>
		/// Inverse of makeint16L: writes the low byte first; only the low 16 bits of val are kept.
		/// </summary>
		public static void storeint16L(byte[] b,int off,uint val)
		{
			b[off+1]=(byte)((val >> 8) & 0xff);
			b[off]=(byte)((val) & 0xff);
		}
		/// <summary>
		/// Inverse of makeint32L; writes the least significant byte at off.
		/// </summary>
		public static void storeint32L(byte[] b,int off,uint val)
		{
			b[off+3]=(byte)((val >> 24) & 0xff);
			b[off+2]=(byte)((val >> 16) & 0xff);
			b[off+1]=(byte)((val >> 8) & 0xff);
			b[off]=(byte)((val) & 0xff);
		}

		/// <summary>
		/// Inverse of makeint32B; writes the most significant byte at off.
		/// </summary>
		public static void storeint32B(byte[] b,int off,uint val)
		{
			b[off]=(byte)((val >> 24) & 0xff);
			b[off+1]=(byte)((val >> 16) & 0xff);
			b[off+2]=(byte)((val >> 8) & 0xff);
			b[off+3]=(byte)((val) & 0xff);
		}
		/// <summary>
		/// Inverse of makeint16B; writes the high byte at off.
		/// </summary>
		public static void storeint16B(byte[] b,int off,uint val)
		{
			b[off]=(byte)((val >> 8) & 0xff);
			b[off+1]=(byte)((val) & 0xff);
		}
		/// <summary>
		/// Database error codes that the handheld sends in error responses; errorFromHandheld gives
		/// a few of them fixed text.
		/// </summary>
		private const uint dmErrorClass                   =512;	// 0x200
		private const uint dmErrMemError                  =dmErrorClass|1;	// 0x201
		private const uint dmErrIndexOutOfRange           =dmErrorClass|2;	// 0x202
		private const uint dmErrInvalidParam              =dmErrorClass|3;	// 0x203
		private const uint dmErrReadOnly                  =dmErrorClass|4;	// 0x204
		private const uint dmErrDatabaseOpen              =dmErrorClass|5;	// 0x205
		private const uint dmErrCantOpen                  =dmErrorClass|6;	// 0x206
		private const uint dmErrCantFind                  =dmErrorClass|7;	// 0x207
		private const uint dmErrRecordInWrongCard         =dmErrorClass|8;	// 0x208
		private const uint dmErrCorruptDatabase           =dmErrorClass|9;	// 0x209
		private const uint dmErrRecordDeleted             =dmErrorClass|10;	// 0x20a
		private const uint dmErrRecordArchived            =dmErrorClass|11;	// 0x20b
		private const uint dmErrNotRecordDB               =dmErrorClass|12;	// 0x20c
		private const uint dmErrNotResourceDB             =dmErrorClass|13;	// 0x20d
		private const uint dmErrROMBased                  =dmErrorClass|14;	// 0x20e
		private const uint dmErrRecordBusy                =dmErrorClass|15;	// 0x20f
		private const uint dmErrResourceNotFound          =dmErrorClass|16;	// 0x210
		private const uint dmErrNoOpenDatabase            =dmErrorClass|17;	// 0x211
		private const uint dmErrInvalidCategory           =dmErrorClass|18;	// 0x212
		private const uint dmErrNotValidRecord            =dmErrorClass|19;	// 0x213
		private const uint dmErrWriteOutOfBounds          =dmErrorClass|20;	// 0x214
		private const uint dmErrSeekFailed                =dmErrorClass|21;	// 0x215
		private const uint dmErrAlreadyOpenForWrites      =dmErrorClass|22;	// 0x216
		private const uint dmErrOpenedByAnotherTask       =dmErrorClass|23;	// 0x217
		private const uint dmErrUniqueIDNotFound          =dmErrorClass|24;	// 0x218
		private const uint dmErrAlreadyExists             =dmErrorClass|25;	// 0x219
		private const uint dmErrInvalidDatabaseName       =dmErrorClass|26;	// 0x21a
		private const uint dmErrDatabaseProtected         =dmErrorClass|27;	// 0x21b
		private const uint dmErrDatabaseNotProtected      =dmErrorClass|28;	// 0x21c

		/// <summary>
		/// Text sent by the handheld takes precedence; only when msg is null is the text chosen
		/// from err, with unlisted codes shown by number. The error is always shown to the user and
		/// is also logged while debugging.
		/// </summary>
		private void errorFromHandheld(uint err,string msg) {
			if (msg == null) {
				switch (err) {
					case dmErrROMBased: msg = "Operation failed, database is in ROM"; break;
					case dmErrReadOnly: msg = "Operation failed, database is read only"; break;
					case dmErrDatabaseProtected: msg = "Operation failed, database is protected"; break;
					case dmErrDatabaseOpen: case dmErrOpenedByAnotherTask:  msg = "Operation failed, database is open"; break;
					case dmErrInvalidParam: msg = "Database Operation failed, invalid parameter"; break;
					case dmErrCantFind: msg = "Operation failed, cannot find database"; break;
					default: msg = "Operation failed, Error=" + err; break;

				}
			}
			RemoteMain.ShowError(msg,"Error From Handheld "+err);
			if (debug && dbgOut != null) dbgOut.WriteLine("!!! Error From Handheld: " + msg);

		}
		/// <summary>
		/// Used for debug dumps only: replaces any existing file and swallows every I/O exception,
		/// so a dump failure does not stop image handling.
		/// </summary>
		private void writeFile(string name,byte[] b,int off,int len) {
			try {
				try { File.Delete(name); }
				catch (Exception) { }
				FileStream fs = new FileStream(name,FileMode.Create);
				fs.Write(b,off,len);
				fs.Close();
			} 
			catch (Exception) { }
		}

#endregion

		/// <summary>
		/// Counts received images; numbers the debug dump files and appears in recovery log lines.
		/// </summary>
		int imageCount;
		/// <summary>
		/// Sets the pixel order inside each packed byte for BM1Bit, BM2Bit and BM4Bit: true takes
		/// the least significant pixel first. Set by processPalmInfo and briefly flipped around
		/// 2-bit conversion.
		/// </summary>
		public bool reverse = false;
		/// <summary>
		/// Set true at the start of processPalmInfo and cleared there for particular device codes.
		/// </summary>
		public bool divideMouse=false;
		public bool isPalm=false;
		public bool isSony=false;

		public net() {
			imageCount=0;
		}

		/// <summary>
		/// Converts a 1-bit bitmap in b at off into a 32-bit bitmap in x: it copies the 26-byte
		/// header, sets the data offset to 26 and the depth to 32, then expands each bit through
		/// colorTable into three color bytes plus alpha 255. It returns the bytes written, for
		/// example 26 + 160*160*4 = 102426 for a 160x160 image.
		/// </summary>
		private int BM1Bit(byte[] b,byte[] x,int off,ref int columns,int ml) {
			int of,i,j,k,m;

			of = (int)makeint32L(b,off+10);
			Array.Copy(b,off,x,0,26);
			storeint16L(x,10,26);
			storeint16L(x,24,32);
			k = (int)makeint16L(x,20);
			// When the width is 160 and ml exceeds 12800 (320*320/8), width and height are doubled
			// in the header and in the ref columns, so the caller works with the new width.
			if (columns == 160 && ml > 12800) {
				columns = columns * 2;
				k *= 2;
				storeint16L(x,18,(uint)columns);
				storeint16L(x,20,(uint)k);
			}

			// i counts source bytes at 8 pixels each; j is the new size field, 4 bytes per pixel
			// plus the 26-byte header.
			i = columns * k / 8;
			j = (columns * k * 4 + 26);
			storeint32L(x,2,(uint)j);
			off += of;
			of = 26;

			// Both loops map a bit value of 0 or 1 to colorTable offset 0 or 3; only the direction
			// through the bits differs.
			if (reverse) {
				for (int ii=0;ii<i;ii++) {
					for (int jj=0;jj<8;jj++) {
						m = 3 * (1&(b[off+ii]>>jj));
						x[of++] = colorTable[m];
						x[of++] = colorTable[m+1];
						x[of++] = colorTable[m+2];
						x[of++] = 255;
	}	}	}
			else {
				for (int ii=0;ii<i;ii++) {
					for (int jj=7;jj>=0;jj--) {
						m = 3 * (1&(b[off+ii]>>jj));
						x[of++] = colorTable[m];
						x[of++] = colorTable[m+1];
						x[of++] = colorTable[m+2];
						x[of++] = 255;
	}	}	}	
				return(of);
		}
		/// <summary>
		/// Same as BM1Bit for 2 bits per pixel: four pixels per byte, each value 0 to 3 selecting a
		/// colorTable entry, with a doubling threshold of 25600 (320*320/4).
		/// </summary>
		private int BM2Bit(byte[] b,byte[] x,int off,ref int columns,int ml) {
			int of,i,j,k,m;

			of = (int)makeint32L(b,off+10);
			Array.Copy(b,off,x,0,26);
			storeint16L(x,10,26);
			storeint16L(x,24,32);
			k = (int)makeint16L(x,20);
			if (columns == 160 && ml > 25600) {
				columns = columns * 2;
				k *= 2;
				storeint16L(x,18,(uint)columns);
				storeint16L(x,20,(uint)k);
			}

			i = columns * k / 4;
			j = (columns * k * 4 + 26);
			storeint32L(x,2,(uint)j);
			off += of;
			of = 26;

			if (reverse) {
				for (int ii=0;ii<i;ii++) {
					// With reverse the two-bit fields are read from bit 0 upward; otherwise from
					// bits 6-7 downward.
					for (int jj=0;jj<8;jj+=2) {
						m = 3 * (3&(b[off+ii]>>jj));
						x[of++] = colorTable[m];
						x[of++] = colorTable[m+1];
						x[of++] = colorTable[m+2];
						x[of++] = 255;
	}	}	}
			else {
				for (int ii=0;ii<i;ii++) {
					for (int jj=6;jj>=0;jj-=2) {
						m = 3 * (3&(b[off+ii]>>jj));
						x[of++] = colorTable[m];
						x[of++] = colorTable[m+1];
						x[of++] = colorTable[m+2];
						x[of++] = 255;
	}	}	}

			return(of);
		}
		/// <summary>
		/// Same as BM1Bit for 4 bits per pixel: two pixels per byte, with reverse taking the low
		/// nibble first and a doubling threshold of 51200 (320*320/2).
		/// </summary>
		private int BM4Bit(byte[] b,byte[] x,int off,ref int columns,int ml) {
			int of,i,j,k;
			uint size;

			of = (int)makeint32L(b,off+10);
			Array.Copy(b,off,x,0,26);
			storeint16L(x,10,26);
			storeint16L(x,24,32);
			k = (int)makeint16L(x,20);
			if (columns == 160 && ml > 51200) {
				columns = columns * 2;
				k *= 2;
				storeint16L(x,18,(uint)columns);
				storeint16L(x,20,(uint)k);
			}

			i = columns * k / 2;
			size = (uint)(columns * k * 4 + 26);
			storeint32L(x,2,size);
			off += of;
			of = 26;

			if (reverse) { 
				for (int ii=0;ii<i;ii++) {
					// A nibble value of 5 selects colorTable bytes 15 to 17.
					j = 3 * (b[off+ii] & 15);
					x[of++] = colorTable[j];
					x[of++] = colorTable[j+1];
					x[of++] = colorTable[j+2];
					x[of++] = 255;
					j = 3 * ((b[off+ii]>>4) & 15);
					x[of++] = colorTable[j];
					x[of++] = colorTable[j+1];
					x[of++] = colorTable[j+2];
					x[of++] = 255;
			}	}
			else {
				for (int ii=0;ii<i;ii++) {
					j = 3 * ((b[off+ii]>>4) & 15);
					x[of++] = colorTable[j];
					x[of++] = colorTable[j+1];
					x[of++] = colorTable[j+2];
					x[of++] = 255;
					j = 3 * (b[off+ii] & 15);
					x[of++] = colorTable[j];
					x[of++] = colorTable[j+1];
					x[of++] = colorTable[j+2];
					x[of++] = 255;
			}	}	

			return(of);
		}
		/// <summary>
		/// Same header handling for 8-bit indexed pixels, one byte each, with a doubling threshold
		/// of 102400 (320*320); reverse has no effect at this depth.
		/// </summary>
		private int BM8Bit(byte[] b,byte[] x,int off,ref int columns,int ml) {
			int of,i,k;
			int size;

			of = (int)makeint32L(b,off+10);
			Array.Copy(b,off,x,0,26);
			storeint16L(x,10,26);
			storeint16L(x,24,32);
			k = (int)makeint16L(x,20);
			if (columns == 160 && ml > 102400) {
				columns = columns * 2;
				k *= 2;
				storeint16L(x,18,(uint)columns);
				storeint16L(x,20,(uint)k);
			}

			i = columns * k;
			size = 26 + i * 4;
			storeint32L(x,2,(uint)size);

			off += of;

			of = 26;
			for (int ii=0;ii<i;ii++) {
				int m = 3 * b[off+ii];
				x[of++] = colorTable[m];
				x[of++] = colorTable[m+1];
				x[of++] = colorTable[m+2];
				x[of++] = 255;
			}
			return(of);
		}
		/// <summary>
		/// Unlike the indexed converters, this copies the whole header up to its data offset, keeps
		/// that offset, sets the depth byte to 32, and writes a size of offset + width*height*4. It
		/// then turns each 2-byte pixel into B, G, R and alpha through decode16. columns is not
		/// changed here.
		/// </summary>
		private int BM16Bit(byte[] b,byte[] x,int off,ref int columns) {
			int of,i,j,k;

			of = (int)makeint32L(b,off+10);
			Array.Copy(b,off,x,0,of);
			k = (int)makeint16L(x,20);
			x[24] = 32;

			i = columns * k * 2;
			j = of + columns * k * 4;
			storeint32L(x,2,(uint)j);
			
			off += of;

			for (int ii=0;ii<i;ii+=2) {
				byte a;
				// On OS major 4 the two pixel bytes are swapped in the source buffer itself before
				// decoding.
				if (osMajor == 4) {
					a = b[off+ii];
					b[off+ii] = b[off+ii+1];
					b[off+ii+1] = a;
				}
				decode16(b[off+ii],b[off+ii+1],out x[of],out x[of+1],out x[of+2]);
				x[of+3] = 255;
				of+=4;
				
			}

			return(of);
		}
		/// <summary>
		/// Run-length decodes an 8-bit image straight to 32-bit pixels, starting output at offset
		/// 26 after a header rewritten to depth 32, offset 26 and size 26 + width*height*4. Codes:
		/// 00 00 n is followed by n literal indices; 00 n v repeats index v n times; any non-zero
		/// byte n writes n zeroed pixels. For example, 00 03 07 gives three copies of entry 7, and
		/// 00 00 02 05 09 gives entries 5 and 9. Decoding stops at msgLen.
		/// </summary>
		private int Decomp8Bit(byte[] b,byte[] x,int off,int msgLen)
		{
			int of=0;
			byte k;
			int im;

			uint rowsize=makeint16L(b,off+18) * makeint16L(b,off+20);
			int datastart=(int)makeint32L(b,off+10);
			Array.Copy(b,off,x,0,26);
			x[24]=32;
			storeint32L(x,10,26);
			storeint32L(x,2,26+rowsize*4);
			of=26;
			off+=datastart;
			for (;off<msgLen;off++) {
				k=b[off];
				if (k==0) {
					off++;
					k=b[off++]; //Next byte is 0
					if (k==0) {
						k=b[off++];
						for (int ii=0;ii<k;ii++) {
							im=3 * (int)b[off++];
							x[of++] = colorTable[im];
							x[of++] = colorTable[im + 1];
							x[of++] = colorTable[im + 2];
							x[of++] = 255;
						}
						// Steps back one so the for loop's increment lands on the next code byte.
						off--;
					}
					else  {
						// off stays on the value byte; the for loop's increment moves past it.
						im = 3 * (int)b[off];
						for (int ii=0;ii<k;ii++) {
							x[of++] = colorTable[im];
							x[of++] = colorTable[im + 1];
							x[of++] = colorTable[im + 2];
							x[of++] = 255;
						}
					}
				}
				else {
					// Four output bytes per skipped pixel, all cleared to zero.
					int l = (k << 2);//k*4
					Array.Clear(x,of,l);
					of+=l;
				}
			}	
			return(of);
		}
		/// <summary>
		/// The packed depths share one byte-oriented decoder; its output stays packed and is
		/// expanded later by the matching BM converter.
		/// </summary>
		private int Decomp1Bit(byte[] b,byte[] x,int off,int msgLen) {
			return DecompPacked(b,x,off,msgLen);
		}
		private int Decomp2Bit(byte[] b,byte[] x,int off,int msgLen) {
			return DecompPacked(b,x,off,msgLen);
		}
		private int Decomp4Bit(byte[] b,byte[] x,int off,int msgLen) {
			return DecompPacked(b,x,off,msgLen);
		}
		// run-length decoding of packed 1, 2 or 4 bit pixels; skipped bytes keep the previous frame
		private int DecompPacked(byte[] b,byte[] x,int off,int msgLen) {
			int of;
			byte k;

			int datastart=(int)makeint32L(b,off+10);
			// Copies the header together with any color table, so the output keeps the original
			// data offset and stays in packed form.
			Array.Copy(b,off,x,0,datastart);
			of=datastart;
			off+=datastart;
			// A non-zero code byte advances the output position without writing, leaving those
			// bytes of ibuf unchanged.
			for (;off<msgLen;off++) {
				k=b[off];
				if (k==0) {
					off++;
					k=b[off++];
					if (k==0) {
						k=b[off++];
						// 00 00 n: n literal bytes copied; off moves ahead n-1 because the loop
						// adds one more.
						Array.Copy(b,off,x,of,k);
						of+=k;
						off+=k-1;
					}
					else {
						// 00 n v: byte v written n times; off already points at v.
						for (int ii=0;ii<k;ii++) x[of++]=b[off];
					}
				}
				else of+=k;
			}
			return(of);
		}
		/// <summary>
		/// Same code scheme as Decomp8Bit but with two-byte pixel values, decoded by decode16 into
		/// 32-bit pixels and byte-swapped first on OS major 4. The header is copied up to its data
		/// offset with the size set to that offset + width*height*4, while pixel output starts at
		/// 26.
		/// </summary>
		private int Decomp16Bit(byte[] b,byte[] x,int off,int msgLen) {
			int of,datastart;
			byte r, g, bl, t;
			int ii;
			byte b1,b2;

			uint rowsize=makeint16L(b,off+18) * makeint16L(b,off+20);
			datastart=(int)makeint32L(b,off+10);
			// The depth byte is set in the source before the copy, so the copied header already
			// reads 32.
			b[off+24] = 32;
			Array.Copy(b,off,x,0,datastart);
			storeint32L(x,2,(uint)datastart+rowsize*4);
			of=26;
			off+=datastart;
			for (;off<msgLen;off++) {
				ii=(int)b[off];
				if (ii==0) {
					off++;
					ii=(int)b[off++];
					if (ii==0) {
						ii=(int)b[off++];
						for (int jj=0;jj<ii;jj++) {
							b1=b[off++];
							b2=b[off++];
							if (osMajor == 4) {
								t = b1;
								b1 = b2;
								b2 = t;
							}
							decode16(b1,b2,out x[of],out x[of+1],out x[of+2]);
							x[of+3] = 255;
							of+=4;
							
						}			
						off--;
					}
					else  {
						// For a run, the two-byte value is decoded once and its three channels are
						// repeated ii times.
						b1=b[off++];
						b2=b[off];
						if (osMajor == 4) {
							t = b1;
							b1 = b2;
							b2 = t;
						}
						decode16(b1,b2,out bl,out g,out r);
						for (int jj=0;jj<ii;jj++) {
							x[of++] = bl;
							x[of++] = g;
							x[of++] = r;
							x[of++] = 255;
						}

					}
				}
				else {
					// A non-zero code byte writes that many pixels of four zero bytes.
					for (int jj=0;jj<ii;jj++) for (int i=0;i<4;i++) x[of++] = 0;

				}
				
			}	
			
			return(of);
		}

		/// <summary>
		/// Unpacks a 5-6-5 pixel held as low byte c1 and high byte c2: blue is the low 5 bits of
		/// c1, green is the low 3 bits of c2 above the top 3 bits of c1, and red is the top 5 bits
		/// of c2. Each channel is moved to the top of a byte, and a full value (0xf8, or 0xfc for
		/// green) becomes 0xff so white stays 255. For example, c1=0x1f and c2=0x00 give b=0xff,
		/// g=0, r=0.
		/// </summary>
		private void decode16(byte c1,byte c2,out byte b,out byte g,out byte r)
		{
			r =(byte)(c2 & 0xf8);
			if (r == 0xf8) r = 0xff;
			// first 5 bits are blue
			b = (byte)(c1 & 0x1f);
			b = (byte)(b << 3);
			if (b == 0xf8) b = 0xff;
			// next 6 bits are green
			g = (byte)((c2 & 0x07) << 5);
			g = (byte) (g | (byte) ((c1 & 0xe0) >> 3));
			if (g == 0xfc) g = 0xff;
		}
		/// <summary>
		/// Fills buf from the current transport, splits messages by a 4-byte big-endian length
		/// prefix (total length = prefix + 4), and passes each complete one to processMessage. It
		/// returns when a read gives no data or fails, when abort is set, or after an error it
		/// cannot recover from; while retryCount is below 3 an error instead sends a Flush command
		/// and enters discard mode.
		/// </summary>
		private void read() {
			byte[] buf=new byte[650000];
			byte[] nextBuf=new byte[650000];
			int len=-1,have=0,expect=0;
			bool usbConnect=false;
			MajorMessageType mtype=MajorMessageType.Unknown;
			bool unblock=false;
			int retryCount=0;
			bool firstRead=true,usbConnecting=false;
			SocketFlags sockFlags=0;

			// On NT-based Windows the TCP receive uses SocketFlags.Partial; on other platforms no
			// flags are used.
			if (System.Environment.OSVersion.Platform==PlatformID.Win32NT) {
				sockFlags=SocketFlags.Partial;
			}

			have=0;
			expect=0;
			usbConnect=false;
			// Cleared for each connection, so the first palette image must carry its own color
			// table.
			colorTable=null;
			while (!abort) {
				try {
					// A full buffer without a complete message becomes len = -1 below and ends
					// read().
					if (have==buf.Length) throw new Exception("Network read buffer is full");
					switch(mode) {
						case ConnectionMode.USB:	len=USB.usbRead(buf,have,buf.Length-have); break;
						// Asks for the queued bytes plus one, so the call blocks for at least one
						// byte when nothing is queued.
						case ConnectionMode.TCP:	len=socket.Receive(buf,have,socket.Available+1,sockFlags); break;
						case ConnectionMode.COM:	len=COM.Read(buf,have,buf.Length-have); break;
					}
				} catch (Exception e) {
					Console.Error.WriteLine(DateTime.Now+":\n"+e);
					len=-1;
				}
				// Zero means the peer closed the link and negative means the read threw; either
				// way control returns to workLoop.
				if (len<=0) return;

				have+=len;

				if (unblock) {
					// If there's a connection problem during upload, we send a flushPacket,
					// and ignore packets until see a "flush key", which is a byte sequence (here in
					// ASCII just because it looks pretty).  We force these
					// characters by reducing the second-order protocol to ASCII.

					int flushIndex=0;
					bool keyFound=false;
					// Looks for FLUSH_KEY as one unbroken run. On a match, the bytes after it move
					// to the front: if the key ends at index 20 and have is 30, i becomes 21 and
					// the 9 remaining bytes start the next message.
					for (int i=0;i<have;i++) {
						if (buf[i]==FLUSH_KEY[flushIndex]) {
							flushIndex++;
							if (flushIndex==FLUSH_KEY.Length) {
								dbg("flush key found");
								unblock=false; i++; have-=i;
								if (have>0) {
									Array.Copy(buf,i,buf,0,have);
									keyFound=true;
								}
								break;
						}	}
						else flushIndex=0;
					}
					if (!keyFound) {
						// Keeps only the last FLUSH_KEY.Length bytes, so a key split across two
						// reads is still found.
						if (unblock && have>FLUSH_KEY.Length) {
							// save possibly partial key, drop the rest
							Array.Copy(buf,have-FLUSH_KEY.Length,buf,0,FLUSH_KEY.Length);
							have=FLUSH_KEY.Length;
						}
						continue;
					}
				}
				// Handles every complete message now in buf: each pass either finishes the
				// expected message or reads a new header and sets expect, and it breaks when more
				// bytes are needed.
				while (true) {
					if (abort) return;

					try {
						if (expect>0) {
							if (have>=expect) {
								// Surplus bytes belong to the next message and are moved to
								// nextBuf before processMessage runs, because the image handler
								// writes into buf; the buffers are swapped afterward so the next
								// message starts at index 0.
								if (have>expect) {
									Array.Copy(buf,expect,nextBuf,0,have-expect);
									usbConnect = true;
								}
								// The first USB message is only consumed and is never dispatched.
								if (!usbConnecting) processMessage(buf,expect,mtype);
								else usbConnecting=false;
								dbg("<<<");
								have-=expect; expect=0; mtype=MajorMessageType.Unknown; retryCount=0;
								if (usbConnect) {
									byte[] b=buf; buf=nextBuf; nextBuf=b;
									usbConnect=false;
								}
							}
							else break;
						}

						// Eight bytes hold the length prefix and the type byte at index 4.
						if (have>=8) {
							if (firstRead) {
								firstRead=false;
								// If bytes 2 to 4 of the very first message are ':OS', it is a
								// version notice: the ASCII digit at index 5 minus 48 is passed to
								// checkVersion and the session ends.
								if (buf[2]==(byte)':' && buf[3]=='O' && buf[4]=='S') {
									RemoteMain.checkVersion((byte)(buf[5]-48));
									RemoteMain.disconnect();
									return;
								}
								// A 'U' type byte in the first message marks a USB connect
								// message; its byte 10 sets usbWritePush and the message is
								// skipped.
								if (buf[4]==(byte)'U') {
									usbConnecting=true;
									usbWritePush = (buf[10]!=0);
									dbg("USB Connect Message Ignored");
								}
							}

							// The prefix excludes its own 4 bytes: a prefix of 4 gives expect 8, a
							// message with only a header.
							expect=(int)makeint32B(buf,0)+4;
							if (expect>buf.Length) throw new Exception("Invalid message length received: "+expect);
							if (!usbConnecting) mtype=GetMajorType(buf[4]);
							dbg("\n>>> "+mtype+"["+buf[4]+"] ("+expect+" bytes)");
							continue;
						}
					}
					catch (Exception e) {
						// Resets all framing state. If not already flushing and fewer than three
						// retries have happened since the last good message, it sends Flush, turns
						// on discard mode and leaves the inner loop to read more; otherwise it
						// reports the error and disconnects.
						if (!abort) {
							have=0; expect=0; mtype=MajorMessageType.Unknown; usbConnect=false;
							if (!unblock && retryCount<3) {
								dbg("Recovering from Network Error (image# "+imageCount+"):");
								dbg(e.Message+"\n"+e.StackTrace);
								try {
									send(new CommandToHandheldPacket(MinorMessageType.Flush));
									unblock=true;
									retryCount++;
									break;
								}
								catch (Exception) {}
							}
							RemoteMain.ShowError("DalveVan HandShare must end this session:\n"+e.Message+"\n"+e.StackTrace,"Network Error");
							RemoteMain.disconnect();
						}
						return;
					}
					break;
				}
			}
		}
		/// <summary>
		/// buf holds the whole message starting at its length prefix, and len is its full length;
		/// an unlisted type throws, which read() treats as a stream error.
		/// </summary>
		private void processMessage(byte[] buf,int len,MajorMessageType msgType) {
			switch (msgType) {
				case MajorMessageType.FileTransferControl:
					processFTControl(buf,len);
					break;
				case MajorMessageType.FileTransferData:
					processFTData(buf,len);
					break;
				case MajorMessageType.FileTransferRead:
					processFTRead(buf,len);
					break;
				case MajorMessageType.DebugFromHandheld:
					processDebug(buf,len);
					break;
				case MajorMessageType.KeepAliveFromHandheld:
					processKeepAlive(buf,len);
					break;
				case MajorMessageType.HandheldIdentification:
					processHandheldID(buf,len);
					break;
				case MajorMessageType.ImageFromHandheld:
					processHandheldImage(buf,len);
					break;
				case MajorMessageType.ErrorResponse:
					processErrorResponse(buf,len);
					break;
				case MajorMessageType.GoodResponse:
					processGoodResponse(buf,len);
					break;
				case MajorMessageType.FeaturesSupported:
					processFeaturesSupported(buf,len);
					break;
				default:
					throw new Exception("invalid message type '"+msgType+"'");
			}

		}
		/// <summary>
		/// The first data byte picks the subtype; any other value is ignored.
		/// </summary>
		private void processFTControl(byte[] buf,int len) {
			CommandPacket p=CommandPacket.Parse(buf,0);
			dbg("\t"+p);
			int subType=p.Data[0];
			switch (subType) {
				case 1:
					processFTError(p);
					break;
				case 2:
					processFTChecksumRequest(p);
					break;
				case 3:
					processFTChecksumResponse(p);
					break;
				case 4:
					processFTComplete(p);
					break;
			}
		}
		/// <summary>
		/// Layout read here: an error byte at data offset 1, then a big-endian 16-bit text length
		/// and that many UTF-8 bytes.
		/// </summary>
		private void processFTError(CommandPacket p) {
			byte[] buf=p.Data;
			int offset=1;
			byte err=buf[offset]; offset++;
			uint len=makeint16B(buf,offset); offset+=2;
			string s;
			if (len>0) s=Encoding.UTF8.GetString(buf,offset,(int)len);
			else if (err!=0) s="Unknown error "+err;
		}
		private void processFTChecksumRequest(CommandPacket p) {
		}
		private void processFTChecksumResponse(CommandPacket p) {
			uint pilotSum=makeint32B(p.Data,0);
		}
		private void processFTComplete(CommandPacket p) {
		}

		private void processFTData(byte[] buf,int len) {
			CommandPacket p=CommandPacket.Parse(buf,0);
			int offset=0;
			uint chunkLen=makeint16B(p.Data,offset); offset+=2;
		}
		private void processFTRead(byte[] buf,int len) {
			CommandPacket p=CommandPacket.Parse(buf,0);
			uint chunkLen=makeint16B(p.Data,0);
		}
		/// <summary>
		/// Data is a big-endian 16-bit length followed by UTF-8 text, which goes to the debug log
		/// while debugging and to standard output otherwise.
		/// </summary>
		private void processDebug(byte[] buf,int len) {
			CommandPacket p=CommandPacket.Parse(buf,0);
			buf=p.Data;
			int offset=0;
			len=(int)makeint16B(buf,offset); offset+=2;
			string s=Encoding.UTF8.GetString(buf,offset,len);
			if (debug) dbg(s);
			else Console.WriteLine(s);
		}
		private void processKeepAlive(byte[] buf,int len) {
			CommandPacket p=CommandPacket.Parse(buf,0);
		}
		/// <summary>
		/// Handheld OS version from identification; osMajor 4 turns on byte swapping of 16-bit
		/// pixels, and both values feed the reverse logic in processPalmInfo and the 2-bit path.
		/// </summary>
		public byte osMajor;
		public byte osMinor;
		public string company;
		public string device;
		public byte protocolVersion;
		public byte infoVersion;
		public byte fixVersion;
		/// <summary>
		/// Layout after the 8-byte header: protocol version, device type, an 18-byte
		/// zero-terminated version string, then type-specific info. A failed version check or
		/// unknown device type disconnects; a refused registration closes the connection after
		/// telling the handheld to disconnect; success calls RemoteMain.connected.
		/// </summary>
		private void processHandheldID(byte[] b,int len) {
			int of=8;

			protocolVersion=b[of++];
			if (!RemoteMain.checkVersion(protocolVersion)) {
				RemoteMain.disconnect();
				return;
			}
			DeviceType dt=DeviceType.Palm;
			try { dt=(DeviceType)Enum.Parse(typeof(DeviceType),b[of].ToString());} 
			catch (Exception) {
				RemoteMain.ShowError("Unknown Device Type: "+b[of]);
				RemoteMain.disconnect();
				return;
			}
			of++;
			int vlen=0;
			for (;vlen<17;vlen++) {
				if (b[of+vlen]==0) break;
			}
			string ver=Encoding.UTF8.GetString(b,of,vlen);
			of+=MAX_SEND_LENGTH;

			string id=null;
			// Only one device type yields an id here; for any other type, id stays null when
			// passed to registerDevice.
			switch (dt) {
			case DeviceType.Palm: id=processPalmInfo(b,of,len); break;
			}
			if (!RemoteMain.registerDevice( id,ver)) {
				closeConnection(true);
				return;
			}

			RemoteMain.connected();
		}

		/// <summary>
		/// Reads the info version, OS major and minor, fix version, two 4-character codes (company
		/// and device), a 41-byte id field (up to 40 characters before a zero) and a 25-byte user
		/// field (up to 24 characters), then returns the id. The codes and OS version then set
		/// reverse and divideMouse.
		/// </summary>
		private string processPalmInfo(byte[] b,int off, int len) {
			int i;
			divideMouse=true;
			infoVersion=0;
			fixVersion=0;
			infoVersion=b[off++];
			osMajor=b[off++];
			osMinor=b[off++];
			fixVersion=b[off++];
			company=Encoding.UTF8.GetString(b,off,4);
			off+=4;
			device=Encoding.UTF8.GetString(b,off,4);
			off+=4;
			for (i=0;i<40 && b[off+i]!=0;i++) ;
			string id=Encoding.UTF8.GetString(b,off,i);
			off+=41;
			for (i=0;i<24 && b[i+off]!=0;i++) ;
			string usr=Encoding.UTF8.GetString(b,off,i);
			off+=25;
			reverse=false;
			isPalm=company.ToLower().Equals("palm");
			isSony=company.ToLower().Equals("sony");
			if (osMajor > 4) {

				if (isPalm) {
					// For this company code on OS above 4, reverse is set unless the OS is exactly
					// 5.0 or the device code is the one listed.
					if ((osMajor != 5 || osMinor != 0) && !device.Equals("Zi21")) reverse = true;
				}
				else if (!device.Equals("XP20")) {
					reverse = true;			// All non-palm handhelds except Clie XP20
				}
				else if (!isSony) {
					divideMouse=false;
					if (osMajor != 5 || osMinor != 0) {
						reverse = true;		// Osmia/ACEReader/ImageViewer uses reverse images for all but OS 5.0
					}
				}
			}
			else if (isPalm && device.CompareTo("atc1")==0) divideMouse=false;
			return(id);
		}
		/// <summary>
		/// Scratch buffer for image conversion; processHandheldImage may swap it with the message
		/// buffer while working and restores the original reference in its finally block.
		/// </summary>
		private byte[] ibuf = new byte[650000];
		/// <summary>
		/// An 8-byte message has no image and clears the display through a zero-sized loadBitmap.
		/// Otherwise the body at offset 8 is a bitmap header (size at 2, x/y origin at 6 and 8,
		/// data offset at 10, width and height at 18 and 20, pixel format at 22, depth at 24). It
		/// is normalized, decompressed if needed, converted to 32 bits per pixel, row-reversed, and
		/// passed on with the origin.
		/// </summary>
		private void processHandheldImage(byte[] b,int len)
		{
			if (len == 8) {
				RemoteMain.loadBitmap(0,0,0,0,0,null,false,false);
				return;
			}
			imageCount++;
			int off = 8, l, orig = 0;
			int origLen, bitDepth, orig_bitdepth = 0;
			byte[] buffer=ibuf;
			bool over=false;
			bool colorEncoded=false;
			bool dblBuffered=false;

			// origLen and orig keep the received length and the header's size field for
			// updateStats.
			origLen = len - off;
			orig = (int)makeint32L(b, off + 2);
			bitDepth = orig_bitdepth = (int)makeint16L(b, off + 24);
			// The original pixel format is saved before being overwritten, because the 2-bit path
			// checks it.
			uint old_pf=makeint16L(b, off + 22);
			storeint16L(b, off + 22, 0x0001);	// pixel format

			over = false;
			// The origin is read and then zeroed in the header, and it travels separately to
			// loadBitmap.
			int xo=(int)makeint16L(b,off+6);
			int yo=(int)makeint16L(b,off+8);
			storeint32L(b,off+6,0);		// bounding rectangle

			if (bitDepth == 16) b[off + 24] = 24;
			else if (orig_bitdepth <  16) {
				// A data offset above 26 means a color table sits between the header and the
				// pixels, and it replaces colorTable; for example, an offset of 74 gives 48 bytes,
				// 16 entries of 3. Without one, the table from an earlier image is reused, and
				// with no table at all the image throws.
				uint tblsz = makeint32L(b, off + 10);
				if (tblsz>26) {
					colorTable = new byte[tblsz-26];
					Array.Copy(b,off+26,colorTable,0,colorTable.Length);
				}
				else if (colorTable == null) throw new Exception("missing color table");
			}
			colorEncoded = (b[off + 1] == 0x4b);	// 'K'
			dblBuffered = (b[off + 1] == 0x43) || colorEncoded;	// 'C' or 'K'

			try { 
				// Decompress bitmap
				if (dblBuffered) {
					if (debug) {
						writeFile("Debug/compressed"+imageCount+".dat",b,off,len-off);
					}
					// The decompressors write into ibuf and return its used length; 8- and 16-bit
					// output is already 32-bit, so bitDepth becomes 32 and the data passes through
					// the default case below, while over is set for OS above 4.
					switch (bitDepth) {
						case 1:		len=Decomp1Bit(b,ibuf,off,len); break;
						case 2:		len=Decomp2Bit(b,ibuf,off,len); break;
						case 4:		len=Decomp4Bit(b,ibuf,off,len); break;
						case 8:		len=Decomp8Bit(b,ibuf,off,len); break;
						case 16:	len=Decomp16Bit(b,ibuf,off,len); break;
						default: throw new Exception("unhandled bitdepth = "+bitDepth);
					}
					if (bitDepth >= 8)  {
						bitDepth = 32;
						over = osMajor>4;
					}
					off = 0;
					if (debug) writeFile("Debug/decompressed"+imageCount+".dat",ibuf,off,len-off);
					// Sets the uncompressed signature byte so the conversion step below accepts
					// the decoded data.
					ibuf[off+1]=0x4d;
				}
				else {
					// Uncompressed input: the swap makes ibuf the received message and b the
					// scratch buffer, matching the compressed path where converters read ibuf and
					// write b.
					byte[] t=b; b=ibuf; ibuf=t;
				}
				// Only data carrying the uncompressed signature is converted and displayed;
				// anything else is dropped without a message.
				if (ibuf[off+1] == 0x4d) {
					// Read before conversion, because the converters may double it through ref.
					int columns = (int)makeint16L(ibuf,off+18);
					switch (bitDepth) {
						case 1: len = BM1Bit(ibuf,b,off,ref columns,len); break;
						case 2: 
							// For 2-bit images whose original pixel format was not 2, on an OS
							// other than major 4 or exactly 5.0, and from a company code other
							// than the one in isSony, reverse is flipped for this conversion and
							// restored afterward.
							if (old_pf != 2 && osMajor != 4 && !isSony) {
								if (osMajor != 5 || osMinor != 0) reverse=!reverse;
							}
							len = BM2Bit(ibuf,b,off,ref columns,len); 

							if (old_pf != 2 && osMajor != 4 && !isSony) {
								if (osMajor != 5 || osMinor != 0) reverse=!reverse;
							}
							break;
						case 4: len = BM4Bit(ibuf,b,off,ref columns,len); break;
						case 8: len = BM8Bit(ibuf,b,off,ref columns,len); break;
						case 16: len = BM16Bit(ibuf,b,off,ref columns); break;
						// Data already at 32 bits, or true 24-bit data, arrives here unconverted;
						// for 24-bit images the origin fields are read again in big-endian order
						// and over is set, and the swap puts the data in b for the shared code
						// below.
						default: // 24 bit
							if (bitDepth == 24 && orig_bitdepth == 24) {
								over = true;
								xo=(int)makeint16B(ibuf,off+6);
								yo=(int)makeint16B(ibuf,off+8);
								storeint32L(ibuf,off+6,0);		// bounding rectangle
							}
							byte[] t=b; b=ibuf; ibuf=t;
							break;
					}
					// Every path now holds 32-bit pixels in b with the header at offset 0.
					bitDepth = 32;
					off = 0;
					uint offset = makeint32L(b,off+10);
					int jj = (int)makeint16L(b,off+20);
					// Row length rounded up to whole bytes; at 32 bits it is columns*4, so 320
					// columns give 1280 bytes.
					l = (int)((columns * bitDepth) >> 3);
					if ((columns * bitDepth) % 8 != 0) l++;
					RemoteMain.setLbl2("Image info size.  rows = "+jj+" rowsize = "+l);

					byte[] newBuf=new byte[len];
					Array.Copy(b,off,newBuf,0,offset);
					if (debug) writeFile("Debug/screen"+imageCount+"~.bmp",b,off,len);
					// row data is stored 'upside-down' so we flip it first
					for (int ii=0,jjj = jj - 1; ii < jj; ii++,jjj--) 
					{
						// Source row jjj lands in row ii: with 3 rows, row 2 becomes row 0, row 1
						// stays, and row 0 becomes row 2.
						Array.Copy(b,off+jjj*l+(int)offset,newBuf,ii*l+(int)offset,l);
					}
					if (debug) writeFile("Debug/screen"+imageCount+".bmp",b,off,len);
					// The stream wraps newBuf writably with its buffer exposed, and loadBitmap
					// receives it along with the origin, size, depth 32 and the over flag.
					MemoryStream msi = new MemoryStream(newBuf,0,newBuf.Length,true,true);
					dbg(
						"xo=" + xo +
						",yo=" + yo +
						",col=" + columns +
						",row="+jj +
						",bd=" + bitDepth +
						",over="+over+
						",od=" + orig_bitdepth+
						",len=" + orig +
						",olen=" + origLen);
					RemoteMain.loadBitmap((uint)xo,(uint)yo,(uint)columns,(uint)jj,(byte)bitDepth,msi,over,true);
					RemoteMain.updateStats(columns,jj,(byte)orig_bitdepth,(uint)orig,(uint)origLen);
				}

			}
			finally {
				// Restores the scratch reference even if conversion threw, because the swaps above
				// may have pointed ibuf at the message buffer.
				ibuf=buffer;
			}
		}
		/// <summary>
		/// Data is a big-endian 16-bit error code, a 16-bit text length and optional UTF-8 text,
		/// all handed to errorFromHandheld.
		/// </summary>
		private void processErrorResponse(byte[] buf,int len) {
			ResponsePacket p=ResponsePacket.Parse(buf,0);
			uint err,msgLen;
			string msg=null;

			int offset=0;
			buf=p.Data;
			err=makeint16B(buf,offset); offset+=2;
			msgLen=makeint16B(buf,offset); offset+=2;
			if (msgLen>0) {
				msg=Encoding.UTF8.GetString(buf,offset,(int)msgLen); offset+=(int)msgLen;
			}
			if (p.CommandMajorType==MajorMessageType.CommandToHandheld && p.CommandMinorType==MinorMessageType.DeleteDB) {
				bool isRom = false;
				if (isRom) return;
			}
			errorFromHandheld(err,msg);
		}
		/// <summary>
		/// Only replies to CommandToHandheld commands are acted on, routed by the command's minor
		/// type; every other reply is only logged.
		/// </summary>
		private void processGoodResponse(byte[] buf,int len) {
			ResponsePacket p=ResponsePacket.Parse(buf,0);
			if (p.CommandMajorType==MajorMessageType.CommandToHandheld) {
				switch (p.CommandMinorType) {
					case MinorMessageType.DBList:
						processDBList(p); break;
					case MinorMessageType.HSInfo:
						processHSInfo(p); break;
					case MinorMessageType.DeviceInfo:
						processDeviceInfo(p); break;
					case MinorMessageType.Clipboard:
						processClipboard(p); break;
					case MinorMessageType.KeyList:
						processKeyListAck(p); break;
					default:
						dbg("ignore response for minor type "+p.CommandMinorType);
						break;
				}
			}
			else dbg("ignore response for major type "+p.CommandMajorType);
		}

		/// <summary>
		/// Each byte after the 8-byte header is one flag, non-zero meaning supported; a 33rd byte
		/// throws an index exception, which read() treats as a stream error. Continue is sent once
		/// the flags are stored.
		/// </summary>
		private void processFeaturesSupported(byte[] buf,int len) {
			bool[] features=new bool[32];
			int fi=0;
			for (int i=8;i<len;i++) {
				features[fi]=(buf[i]!=0);
				fi++;
			}
			RemoteMain.updateFeatures(features);
			send(new CommandToHandheldPacket(MinorMessageType.Continue));
		}

		private void processDBList(ResponsePacket p) {
			RemoteMain.fillDB(p.Data,0,(int)p.DataLength);
		}
		private void processHSInfo(ResponsePacket p) {
			RemoteMain.fillSync(p.Data,0,(int)p.DataLength);
		}
		private void processDeviceInfo(ResponsePacket p) {
			RemoteMain.fillInfo(p.Data,0,(int)p.DataLength);
		}
		private delegate void ClipboardDelegate(object data,bool copy);
		/// <summary>
		/// Line endings are changed in three steps: CRLF and a lone LF both become CR, then every
		/// CR becomes CRLF, so "a\nb\r\nc" ends as "a\r\nb\r\nc". The clipboard call goes through
		/// Backdrop.Invoke so it runs on that control's UI thread.
		/// </summary>
		private void processClipboard(ResponsePacket p) {
			string s=Encoding.UTF8.GetString(p.Data,0,(int)p.DataLength);
			// Massage device data into Windows format;
			s=s.Replace("\r\n","\r");
			s=s.Replace("\n","\r");
			s=s.Replace("\r","\r\n");
			try { RemoteMain.Backdrop.Invoke(new ClipboardDelegate(System.Windows.Forms.Clipboard.SetDataObject),s,true); }
			catch (Exception e) {
				Console.Error.WriteLine(DateTime.Now+":\n"+e);
				RemoteMain.ShowError("Error copying device clipboard to PC clipboard:"+e.Message);
			}
		}
		private void processKeyListAck(ResponsePacket p) {
			RemoteMain.keyListAck();
		}
		private void processDBPresent(ResponsePacket p) {
			byte[] b=new byte[4];
			Array.Copy(p.Data,0,b,0,4);
		}
#region Network Stuff
		/// <summary>
		/// acceptSocket listens for a single TCP client and is closed once it accepts one; socket
		/// is the accepted connection used by read, send and closeConnection.
		/// </summary>
		private Socket acceptSocket,socket;
		private IPEndPoint endPoint;
		public bool isConnected() {
			switch (mode) {
			case ConnectionMode.USB: return USB.usbIsConnected();
			case ConnectionMode.TCP: return socket != null && socket.Connected;
			case ConnectionMode.COM: return COM.IsConnected();
			}
			return false;
		}
		/// <summary>
		/// When asked, it sends Disconnect and waits two seconds so the message can be delivered
		/// before the transport closes.
		/// </summary>
		public void closeConnection(bool sendDisconnect) {
			if (sendDisconnect) {
				send(new CommandToHandheldPacket(MinorMessageType.Disconnect));
				try { Thread.Sleep(2000); }	// wait for disconnect message
				catch (Exception) {}
			}
			switch (mode) {
			case ConnectionMode.USB: USB.usbDisconnect(); break;
			case ConnectionMode.TCP:
				if (socket!=null) {
					try { socket.Close(); }
					catch (Exception) {}
				}
				break;
			
			case ConnectionMode.COM:
				COM.Disconnect();
				break;
			}
		}

		private Thread rt=null;
		/// <summary>
		/// Runs workLoop on a new thread named Network, which keeps accepting connections until
		/// stop() is called.
		/// </summary>
		public void start() {
			rt=new Thread(new ThreadStart(workLoop));
			rt.Name="Network";
			rt.Start();
		}
		/// <summary>
		/// Acts only on the first call: sets abort, tells a connected handheld to disconnect, then
		/// unblocks any pending accept or read so the thread notices abort.
		/// </summary>
		public void stop() {
			if (!abort) {
				abort=true;
				if (connected) closeConnection(true);
				unblock();
			}
		}
		public bool connected=false;
		private byte[] colorTable=null;

		/// <summary>
		/// Closes the TCP listener or stops the USB or serial layer so that a blocked accept or
		/// read returns; the 100 ms sleep gives it time to do so.
		/// </summary>
		public void unblock() {
			switch (mode) {
			case ConnectionMode.USB: USB.usbStop(); break;
			case ConnectionMode.TCP:
				if (acceptSocket!=null) {
					try { acceptSocket.Close(); }
					catch (Exception) {}
				}
				break;
			case ConnectionMode.COM:
				COM.Stop();
				break;
			}
			try { Thread.Sleep(100); }
			catch (Exception) {}
		}
		/// <summary>
		/// Turning debug on deletes every file in Debug/ whose path does not end with the log path,
		/// then appends to or creates the log; turning it off writes a closing line and closes the
		/// writer. It is synchronized with dbg, so the writer is not closed during a write.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void setDebug(bool on) {
			if (on!=debug) {
				if (on) {
					if (Directory.Exists(DEBUG_DIR)) {
						string[] f=Directory.GetFiles(DEBUG_DIR);
						for (int i=0;i<f.Length;i++) {
							if (!f[i].EndsWith(DEBUG_FILE)) {
								File.Delete(f[i]);
							}
						}
					}
					else Directory.CreateDirectory(DEBUG_DIR);	
					if (File.Exists(DEBUG_FILE)) dbgOut=File.AppendText(DEBUG_FILE);
					else dbgOut=File.CreateText(DEBUG_FILE);
					dbgOut.WriteLine("----- Debug started "+DateTime.Now+" -----");
				}
				else if (dbgOut!=null) {
					dbgOut.WriteLine("----- Debug stopped "+DateTime.Now+" -----");
					dbgOut.Flush();
					dbgOut.Close();
					dbgOut=null;
				}
				debug=on;
			}
		}
		/// <summary>
		/// Each pass of the recovery loop rereads mode, port and serial port name from the INI
		/// file, starts the chosen transport, waits for one connection and runs read() until it
		/// returns; the finally block reports the disconnect and closes the transport before the
		/// next pass. Once abort ends the loop, the USB and serial layers are stopped and debug
		/// logging is closed.
		/// </summary>
		private void workLoop() {
			INI.IniFile w = new INI.IniFile(RemoteMain.INI_PATH);
			string s=null;
			bool tryHalfSecUSB=true;
			while (!abort) {  // recovery loop
				s=w.ReadValue("network","mode",((int)mode).ToString()); 
				mode=(ConnectionMode)Enum.Parse(typeof(ConnectionMode),s);
				s=w.ReadValue("network","port",port.ToString());
				if (s!=null && s.Length>0) port=Convert.ToInt32(s,10);
				s=w.ReadValue("network","comPort",comPortName);
				if (s!=null && s.Length>0) comPortName=s;

				if (mode==ConnectionMode.USB) {
					int e;
					// Retry on Runtime Busy error;
					while (true) {
						if (USB.usbIsRunning()) e=USB.usbRestart();
						else e=USB.usbStartIni();
						if (e==0) break;
						if (!tryHalfSecUSB || e!=-5 /*Lib_Busy*/) {
							s=null;
							switch(e) {
								case -1: s="USB library already started"; break;
								case -2: s="Unable to locate Palm Desktop software"; break;
								case -3:
									if (System.Environment.OSVersion.Version.Major>=6) s="Unable to load USBPort.dll\nSet this programs compatability mode to Windows XP and restart the program.";
									else s="Unable to load USB DLL";
									break;
								case -4: s="Incompatible version of USBPort.DLL";break;
								case -5: s="Another process is using the USB port"; break;
								default: s="Unknown"; break;
							}
							Console.Error.WriteLine(s);
							RemoteMain.ShowError("USB Error: "+s+".\n");
							return;
						}
						tryHalfSecUSB=false;
						Thread.Sleep(5000);
					}
				}
				// A serial port that will not start switches the saved mode to TCP, so later
				// passes listen on the network.
				if (mode==ConnectionMode.COM && !COM.IsRunning()) {
					try { COM.Start(comPortName,comReadTimeout,debug); }
					catch (Exception e) {
						mode=ConnectionMode.TCP;
						w.WriteValue("network","mode",((int)mode).ToString());
						Console.Error.WriteLine(e);
						RemoteMain.ShowError("DalveVan HandShare COM Error: "+e.Message+".\nSerial connections will not be available until the problem is resolved.\nPlease go to the Help - About menu for Customer Support contact information.");
					}
				}

				try {
					// Each case blocks until a handheld connects: USB polls usbAccept while the
					// library runs, TCP binds to every local address with a backlog of one, and
					// serial calls COM.Accept.
					switch (mode) {
					case ConnectionMode.USB:
						while (!abort && USB.usbIsRunning() && !USB.usbAccept()) ;
						break;
					case ConnectionMode.TCP:
						try {
							acceptSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
							endPoint=new IPEndPoint(IPAddress.Any,port);
							acceptSocket.Bind(endPoint);
							acceptSocket.Listen(1);
						}
						catch (Exception e) {
							if (acceptSocket!=null) acceptSocket.Close();
							acceptSocket=null;
							if (!abort) {
								// Retry restarts the pass; Cancel exits and rethrows, and the
								// outer catch shows the error only when connected is already true.
								if (RemoteMain.ShowRetryCancel("Error listening on TCP port "+port+": "+e.Message+"\nPress 'Retry' to try again or 'Cancel' to exit DalveVan HandShare",null)) continue;
								RemoteMain.exit();
								throw;
							}
						}
						socket=acceptSocket.Accept();
						socket.SetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.Debug, 1);
						// The listener closes once a client is accepted, so only one connection
						// exists; the next pass creates a new listener.
						acceptSocket.Close();
						break;
					case ConnectionMode.COM:
						if (abort || !COM.IsRunning()) break;
						try { 
							COM.Accept(); 
						}
						catch (Exception e) {
							Console.Error.WriteLine(e);
							RemoteMain.ShowError("DalveVan HandShare COM Error: "+e.Message+".\nSerial connections will not be available until the problem is resolved.\nPlease go to the Help - About menu for Customer Support contact information.");
							mode = ConnectionMode.TCP;
							w.WriteValue("network","mode",((int)mode).ToString());
							COM.Stop();
							// A serial accept failure saves TCP as the mode and restarts the pass,
							// which then listens on the network.
							continue;
						}
						break;
					}
					if (!abort) {
						connected=true;
						read();
					}
				}
				catch (Exception e) {
					if (!abort && connected) 
						RemoteMain.ShowError(e.Message+"\r\n"+e.StackTrace,"Exception in net.workLoop");
				}
				finally {
					// Runs after every connection attempt, successful or not, so RemoteMain is
					// told and the transport closes before the loop retries.
					RemoteMain.disconnected();
					closeConnection(false);
					connected=false;
				}
			}  // recovery loop
			if (USB.usbIsRunning()) USB.usbStop();
			if (COM.IsRunning()) COM.Stop();
			if (debug) setDebug(false);
		}
#endregion
	#region Debug Stuff
		private StreamWriter dbgOut=null;
		[MethodImpl(MethodImplOptions.Synchronized)]	// with setDebug, which closes dbgOut
		public void dbg(string s) {
			if (debug) {
				s=DateTime.Now+": "+s;
				Console.WriteLine(s);
				if (dbgOut!=null) dbgOut.WriteLine(s);
			}
		}
		#endregion
	
		/// <summary>
		/// Serializes the packet and writes it over the current transport; TCP mode needs socket
		/// from an accepted connection. It is called from the network thread and from stop(), and
		/// transport exceptions go to the caller.
		/// </summary>
		public void send(CommandPacket p) {
			dbg("\n----SEND----\n"+p);
			byte[] b=p.ToByteArray();
			switch (mode) {
			case ConnectionMode.USB:
				USB.usbWrite(b,0,b.Length,usbWritePush);
				break;
			case ConnectionMode.TCP:
				socket.Send(b);
				break;
			case ConnectionMode.COM:
				COM.Write(b,0,b.Length);
				break;
			}
		}
	}
}
