using System;
using System.Threading;
using System.IO.Ports;

namespace Remote
{
    /**
     * A simple class to create/read/write serial ports.
     */
    public class COM
    {
        /// <summary>
        /// Guards the connection state: Start, Stop, Accept and the pin handler take it, and Accept
        /// waits on it until a device connects or Stop runs.
        /// </summary>
        static private readonly Object _lock = new Object();
        static private string comPortName;
        static private bool running;
        static private bool connected = false;
        static private int readTimeout = 0;
        static private bool debug = false;
        static private bool stoppedHS;

        /// <summary>
        /// Received bytes not yet handed to Read, always kept from index 0 with inCount valid
        /// bytes. Also the monitor the reader and the receive handler wait on for data or space.
        /// </summary>
        static private byte[] inBuf = new byte[50 * 13000];
        static private int inCount = 0;
        /// <summary>
        /// One outgoing frame: a 3-byte header plus up to 1021 payload bytes. Locking it keeps one
        /// frame from mixing with another.
        /// </summary>
        static private byte[] outBuf = new byte[1024];
        static private int seqNum = 0;

        static private byte[] comBuf = new byte[50 * 13000];
        static private int comCount = 0, needCount = 0;

        static private SerialPort serial;

        /**
         * Checks whether the server COM functionality is currently running.
         * 
         * @return true if COM is running, or false otherwise
         */
        public static bool IsRunning()
        {
            return running;
        }

        /**
         * Checks whether a device is connected to the current server COM port.
         * 
         * @return true if a device is connected, or false otherwise
         */
        public static bool IsConnected()
        {
            return connected;
        }

        /**
         * Start the server COM functionality.  Should not be called unless
         * IsRunning() returns false.
         * Synchronized.
         * 
         * @param comPortName the COM port we should use
         * @param readTimeout the read timeout to use for the server COM port or
         *                    zero for no timeout.  Depending on the OS this may
         *                    block forever anyway.
         * @param debug enable/disable debug mode
         */
        public static void Start(string comPortName, int readTimeout, bool debug)
        {
            lock (_lock)
            {
                running = true;
                COM.comPortName = comPortName;
                COM.readTimeout = readTimeout;
                COM.debug = debug;
                // stoppedHS is true only when this call stopped HotSync itself, so Stop restarts
                // it only in that case.
                if (System.Diagnostics.Process.GetProcessesByName("HotSync").Length > 0)
                    stoppedHS = USB.usbStopHotSync() == 0;
                if (debug)
                    dbg("COM Started: " + comPortName);
            }
        }

        /**
         * Stop the server COM functionality.  Should not be called unless
         * IsRunning() returns true
         * Synchronized.
         */
        public static void Stop()
        {
            lock (_lock)
            {
                if (debug)
                    dbg("COM Stopped");
                running = false;
                Disconnect();
                Monitor.Pulse(_lock);
            }
            // Runs after _lock is released.
            if (stoppedHS) USB.usbStartHotSync();
        }

        /**
         * Accept an incoming connection.  This method blocks until there is
         * a connection or until IsRunning() is false.  Instead of polling
         * do this in a separate thread.  Should not be called unless
         * IsRunning() returns true and not already connected.
         * Synchronized.
         */
        public static void Accept()
        {
            try { Thread.Sleep(3000); }
            catch (Exception) { }
            lock (_lock)
            {
                if (debug)
                    dbg("Opening Serial Port...");
                try
                {
                    serial = new SerialPort();
                    serial.PortName = comPortName;
                    serial.BaudRate = 115200;
                    serial.Open();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(DateTime.Now + ": Unable to open Serial port " +
                        comPortName + ":\n" + ex);
                    throw ex;
                }
                // Handlers are attached only after Open succeeds, so a failed open leaves none
                // registered.
                serial.DataReceived += new SerialDataReceivedEventHandler(serial_ReceivedEvent);
                serial.PinChanged += new SerialPinChangedEventHandler(serial_PinChangedEvent);
                serial.ErrorReceived += new SerialErrorReceivedEventHandler(serial_ErrorEvent);
                serial_PinChangedEvent(serial, null);   // a device attached before the port opened
                if (readTimeout > 0)
                {
                    try
                    {
                        serial.ReadTimeout = readTimeout;
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(DateTime.Now + 
                            ": Read timeout not supported by COM library:\n" + ex);
                    }
                }

                if (debug)
                    dbg("Serial Port Opened Successfully");
                if (debug)
                    dbg("Accepting...");
                // Monitor.Wait releases _lock so the pin handler can set connected and pulse. Stop
                // also pulses after clearing running, which ends the wait without a connection.
                while (!connected && running)
                {
                    try
                    {
                        Monitor.Wait(_lock);
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        /**
         * Disconnect an existing connection.  Does nothing if there is no
         * existing connection.  Causes read/write threads to throw an
         * exception.
         */
        public static void Disconnect()
        {
            if (debug)
                dbg("COM disconnect");
            // connected is cleared before the pulses so that woken waiters in Read and
            // processSerialData see it and give up.
            if (connected)
            {
                connected = false;
                lock (inBuf) {
                    Monitor.PulseAll(inBuf);
                }
                lock (outBuf) {
                    Monitor.PulseAll(outBuf);
                }
            }
            if (serial != null)
            {
                lock (serial)
                {
                    if (serial.IsOpen)
                    {
                        try
                        {
                            serial.Close();
                        }
                        catch (Exception)
                        { }
                    }
                }
                serial = null;
            }
        }

        /**
         * Read off this connection.  Blocks until there is data
         * available.
         * Only do this in a separate thread.
         *
         * @param buf the buffer to read into
         * @param off the offset to store read bytes
         * @param maxlen the maximum number of bytes to read
         * @return the actual number of bytes read, or -1 on a disconnect
         */
        public static int Read(byte[] buf, int off, int maxLen)
        {
            // A disconnected port returns -1 even when maxLen is zero.
            if (!connected)
            {
                return -1;
            }

            if (debug)
                dbg("Enter read > off=" + off + ",maxlen=" + maxLen);

            if (maxLen <= 0)
            {
                return 0;
            }

            int avail = 0;
            lock (inBuf)
            {
                while (connected && inCount == 0)
                {
                    try
                    {
                        Monitor.Wait(inBuf);
                    }
                    catch (Exception)
                    { }
                }
                if (!connected)
                {
                    avail = -1;
                }
                else
                {
                    // With 10 bytes buffered and maxLen 4, 4 are copied out and the other 6 move
                    // to the front of inBuf.
                    avail = Math.Min(maxLen, inCount);
                    Array.Copy(inBuf, 0, buf, off, avail);
                    inCount -= avail;
                    if (inCount > 0)
                    {
                        Array.Copy(inBuf, avail, inBuf, 0, inCount);
                    }
                }
                // Wakes a receive handler waiting for free space.
                Monitor.Pulse(inBuf);
            }

            if (debug)
                dbg("Exit read > len=" + avail);
            return avail;
        }

        /**
         * Write to this connection.  Does not block unless there is
         * data being written.
         * Only do this in a separate thread.
         *
         * @param buf the buffer
         * @param off the offset into the buffer to write
         * @param len the number of bytes to write
         */
        public static void Write(byte[] buf, int off, int len)
        {
            if (!connected)
            {
                return;
            }

            // With len 2500, this sends frames of 1021, 1021 and 458 bytes, in order.
            if (len > outBuf.Length - 3)
            {
                // more than a frame holds: the rest follows in frames of its own
                Write(buf, off, outBuf.Length - 3);
                Write(buf, off + outBuf.Length - 3, len - (outBuf.Length - 3));
                return;
            }

            if (debug)
                dbg("Enter write > off=" + off + ",len=" + len);
            lock (outBuf)
            {
                Array.Copy(buf, off, outBuf, 3, len);
                outBuf[0] = 0;
                // Byte 0 is always zero and bytes 1-2 hold the payload length high byte first, so
                // 300 gives 0x00 0x01 0x2C.
                outBuf[1] = (byte)((len >> 8) & 0xff);
                outBuf[2] = (byte)(len & 0xff);
                // A failed write is only logged, and the caller is not told.
                try
                {
                    lock (serial)
                    {
                        // The header is counted so the whole frame goes out.
                        len += 3;
                        serial.Write(outBuf, 0, len);
                        if (debug)
                            dbg("wrote " + len + " bytes");
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(DateTime.Now + ":\n" + ex);
                }
            }
            if (debug)
                dbg("Exit write");
        }

        /**
         * Private packet read code.
         */
        static private void readData(byte[] buf, int off, int len)
        {
            int count;
            // Repeats until all len bytes have arrived or the connection drops. An empty read
            // waits 100 ms before trying again.
            while (connected && len > 0)
            {
                lock (serial)
                {
                    count = serial.Read(buf, off, len);
                }
                if (count == 0)
                {
                    try
                    {
                        Thread.Sleep(100);
                    }
                    catch (Exception)
                    { }
                }
                else
                {
                    len -= count;
                    off += count;
                }
            }
        }

        static private void processSerialData()
        {
            try
            {
                if (!connected)
                {
                    return;
                }
                int len = serial.BytesToRead;
                lock (inBuf)
                {
                    // Waits for room for everything pending, which Read makes by draining inBuf.
                    while (connected && inBuf.Length - inCount < len)
                    {
                        try
                        {
                            Monitor.Wait(inBuf);
                        }
                        catch (Exception)
                        { }
                    }

                    if (!connected)
                    {
                        return;
                    }
                    // Read again because more bytes may have arrived during the wait. The count is
                    // capped by the free space.
                    len = Math.Min(serial.BytesToRead, inBuf.Length - inCount);
                    readData(inBuf, inCount, len);
                    inCount += len;
                    Monitor.Pulse(inBuf);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(DateTime.Now + ":\n" + ex);
                Disconnect();
            }
        }

        static private void dbg(string s)
        {
            if (debug)
                Console.WriteLine(DateTime.Now + " (" +
                    Thread.CurrentThread.Name + "): " + s);
        }

        static private void serial_ReceivedEvent(object source, SerialDataReceivedEventArgs e)
        {
            processSerialData();
        }

        static private void serial_PinChangedEvent(object source, SerialPinChangedEventArgs e)
        {
            bool holding;
            lock (_lock)
            {
                // A device counts as connected only while CTS, DSR and CD are all held. Dropping
                // any one disconnects.
                holding = serial.CtsHolding && serial.DsrHolding && serial.CDHolding;
                if (holding != connected)
                {
                    if (holding)
                    {
                        connected = true;
                        // Wakes Accept, which is waiting on _lock.
                        Monitor.Pulse(_lock);
                    }
                    else
                    {
                        Disconnect();
                    }
                }
            }
        }

        static private void serial_ErrorEvent(object source, SerialErrorReceivedEventArgs e)
        {
            dbg("Serial Error");
        }
    }
}
