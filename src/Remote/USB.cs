/*
 * Static P/Invoke bindings to a native USB library: start, restart and stop calls, connection and
 * status queries, HotSync control, and reads and writes. The pointer-based read and write imports
 * are private and are reached through overloads that take a managed byte array.
 */
using System.Runtime.InteropServices;

namespace Remote
{
	public class USB
	{
		public const string DLLNAME = "HandShareUSB.dll";

		// Methods

		[DllImport(DLLNAME)]
		public static extern int usbStartIni();

		[DllImport(DLLNAME)]
		public static extern int usbStart( bool termHotSync, uint readTO, uint writeTO, bool sony, bool debug );

		[DllImport(DLLNAME)]
		public static extern void usbStop(); 

		[DllImport(DLLNAME)]
		public static extern int usbRestart(); 

		[DllImport(DLLNAME)]
		public static extern bool usbAccept();

		[DllImport(DLLNAME)]
		public static extern void usbIgnoreNextAttach();

		[DllImport(DLLNAME)]
		public static extern void usbDisconnect(); 

		[DllImport(DLLNAME)]
		public static extern bool usbIsRunning(); 

		[DllImport(DLLNAME)]
		public static extern bool usbIsConnected(); 

		[DllImport(DLLNAME)]
		unsafe private static extern int usbRead( byte* buf, int offset, int maxLength );	

		[DllImport(DLLNAME)]
		unsafe private static extern int usbWrite( byte* buf, int offset, int length, bool push );	

		[DllImport(DLLNAME)]
		public static extern int usbStartHotSync(); 

		[DllImport(DLLNAME)]
		public static extern int usbStopHotSync();

		// nice wrappers to the prototypes above
		unsafe public static int usbRead(byte[] buf, int offset, int maxLength)
		{
			int bytesRead= 0;

			// A zero or negative maxLength skips the native call and returns 0.
			if (maxLength > 0)
			{
				// fixed pins the array for the call; the pointer is to element 0, and offset is
				// passed to the native side separately.
				fixed (byte* p = &buf[0])
				{
					bytesRead= usbRead( p, offset, maxLength );
				}
			}

			return bytesRead;
		}

		unsafe public static void usbWrite(byte[] buf, int offset, int length, bool push)
		{
			if (length > 0)
			{
				fixed (byte* p = &buf[0])
				{
					usbWrite( p, offset, length, push );
				}
			}
		}
	}
}
