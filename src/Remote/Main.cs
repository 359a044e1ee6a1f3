/*
 * Runs the desktop side of the handheld link as one static hub. Main redirects console output to
 * files, loads registration, reseller, ini and skin settings, creates the network object and the
 * windows, starts the network and runs the message loop on the chosen form. Handlers such as
 * connected, disconnected, loadBitmap and the fill methods then route work to curForm, marshalling
 * onto its UI thread with Invoke or BeginInvoke when InvokeRequired is true. curForm, the cached
 * bitmap and the accepted screen size curW and curH are shared by these paths, and pickForm
 * decides whether the default, skinned or presentation window shows the screen. Settings changed
 * at run time, such as compression and declined skin downloads, are written back to the ini file.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using INI;
using System.Security;

namespace Remote
{
    public class RemoteMain
    {
        /// <summary>
        /// Default reseller name; getReseller replaces it with the first line of the pinfo file
        /// when that file exists.
        /// </summary>
        public static String RESELLER = "www.PrideDex.com";
        internal static String Company = "Unknown";
        internal static String LicenseDescription = "";
        internal static int LicensedUsers = 0;
        internal static DateTime Expires = DateTime.Now;
        public static bool Trial = false;
        public static String MiscRegister = "0";
        public static string NoSiteSplash = "0";
        /// <summary>
        /// Starts equal to RESELLER; getReseller sets it to the second pinfo line when present,
        /// otherwise to the first.
        /// </summary>
        public static String RESELLER_LINK = RESELLER;
        /// <summary>
        /// Stays null unless plogo.bmp exists when getReseller runs.
        /// </summary>
        public static Bitmap RESELLER_LOGO = null;
        /// <summary>
        /// Overwritten through the out parameter of Register.RegisterDevice in registerDevice.
        /// </summary>
        public static DateTime INSTALL_DATE = DateTime.Today;

        public const int TRIAL_PERIOD = 14;

        public const string APPNAME = "DalveVan HandShare";
        public const string INI_PATH = "HandShare.ini";
        public const string APPLOGO = "Logo.bmp";
        public const string APPICON = "Form.ico";
        public const string PRODUCTLEVEL = "1";
        public const int MAX_MESSAGE_LENGTH = 46;
        public const byte COMPRESS_8_2 = 1;
        public const byte COMPRESS_16_2 = 2;

        #region members
        /// <summary>
        /// Device flags set by loadBitmap when the screen size changes and cleared on disconnect;
        /// while sony4Handling is set, later size changes keep the size first recorded.
        /// </summary>
        public static bool sony4Handling = false;
        public static bool garminHandling = false;
        public static bool hasJogDial = false;
        /// <summary>
        /// Set after the user agrees to a skin download, so pickForm asks at most once per
        /// connection; connected resets it.
        /// </summary>
        public static bool retriedSkin = false;
        public static bool Debug = false;
        public static bool SkinsVisible = false;
        /// <summary>
        /// Device ids for which no download prompt is shown, loaded from and saved to the
        /// skins/download ini key as a comma-joined list.
        /// </summary>
        public static System.Collections.ArrayList noSkinDownload = new System.Collections.ArrayList();
        public static string InitialSkinCompany = "PrideDex";
        public static string InitialSkinDevice = "Regular";
        
        private static FileTransfer fileTransfer = null;
        /// <summary>
        /// Handheld screen size as last accepted by loadBitmap; zeroed on disconnect so the next
        /// frame goes through the size-change path.
        /// </summary>
        private static uint curW = 0, curH = 0;
        private static byte compression = 0;
        private static Stats stats;
        /// <summary>
        /// Set by connected and cleared by disconnected; isConnected needs it as well as a live
        /// network.
        /// </summary>
        private static bool authorized = false;
        private static bool disconnecting = false;
        /// <summary>
        /// The windows are created once in Main and reused; once Main has run, curForm refers to
        /// one of them and also owns the dialogs.
        /// </summary>
        private static Form1 defForm;
        private static SkinForm skinForm;
        private static PresentationForm presForm;
        private static RemoteForm curForm;
        /// <summary>
        /// Hosts the presentation window; setPresentationMode attaches curForm to it and detaches
        /// it again.
        /// </summary>
        private static Backdrop backdrop;
        private static bool presentationMode = false;
        private static bool keyboard = false;
        /// <summary>
        /// Feature flags read by the Ftr accessors at indexes 0 to 6; updateFeatures replaces the
        /// whole array.
        /// </summary>
        private static bool[] features = new bool[32];
        /// <summary>
        /// Last full screen image; overlays are drawn into it, and setPresentationMode redraws from
        /// it.
        /// </summary>
        private static Bitmap bitmap;
        private static net network;
        /// <summary>
        /// Set once by exit, so a second exit call returns early and disconnected skips its UI
        /// reset during shutdown.
        /// </summary>
        private static bool exiting = false;
        /// <summary>
        /// Pending BeginInvoke result from the previous loadBitmap; it is ended under loadLock
        /// before the next frame, so at most one asynchronous load is outstanding.
        /// </summary>
        private static IAsyncResult loadRes = null;
        private static readonly object loadLock = new object();
        #endregion

        #region accessors
        /// <summary>
        /// Setting goes through setCompression, which also persists the value and tells a connected
        /// handheld.
        /// </summary>
        public static byte Compression
        {
            get
            {
                return compression;
            }
            set
            {
                setCompression(value);
            }
        }
        /// <summary>
        /// Setting switches windows through setPresentationMode, which moves onto the UI thread
        /// when needed.
        /// </summary>
        public static bool PresentationMode
        {
            get
            {
                return presentationMode;
            }
            set
            {
                setPresentationMode(value);
            }
        }
        public static Backdrop Backdrop
        {
            get
            {
                return backdrop;
            }
        }
        /// <summary>
        /// Each accessor reads a fixed slot of features; before updateFeatures runs, they return
        /// false from the initial 32-entry array.
        /// </summary>
        public static bool FtrPenMove
        {
            get
            {
                return features[0];
            }
        }
        public static bool FtrDatabaseChange
        {
            get
            {
                return features[1];
            }
        }
        public static bool FtrFileTransfer
        {
            get
            {
                return features[2];
            }
        }
        public static bool FtrHotSync
        {
            get
            {
                return features[3];
            }
        }
        public static bool FtrReset
        {
            get
            {
                return features[4];
            }
        }
        public static bool FtrUnlock
        {
            get
            {
                return features[5];
            }
        }
        public static bool FtrTestingAPI
        {
            get
            {
                return features[6];
            }
        }
        #endregion

        private delegate DialogResult DialogDelegate(IWin32Window owner);

        #region delegation wrappers
        /// <summary>
        /// Accepts only an exact match with net.PROTOCOL_VERSION. For example, PC version 3 against
        /// handheld version 4 reports that the PC application is out of date and returns false,
        /// while 5 against 4 points at the handheld instead.
        /// </summary>
        public static bool checkVersion(byte devVersion)
        {
            byte myVersion = net.PROTOCOL_VERSION;
            String extra = "DalveVan HandShare PC version " + myVersion + " does not match Handheld version " + devVersion + ".\n";
            if (myVersion < devVersion)
            {
                RemoteMain.ShowError(extra + "Please install the latest version of your PC application.");
                return false;
            }
            else if (myVersion > devVersion)
            {
                RemoteMain.ShowError(extra + "Please install the latest version of your Handheld application.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when Register.RegisterDevice accepts the license. Otherwise it shows the
        /// trial dialog modally and returns true only while the trial has not expired; any
        /// exception shows an error and returns false.
        /// </summary>
        public static bool registerDevice(string id, string license)
        {
            bool valid = true;
            try
            {
                if (Register.RegisterDevice(id, license, out INSTALL_DATE))
                {
                    Trial = false;
                    // Success is persisted under Misc/Register, so the next start reads
                    // MiscRegister as "1".
                    IniFile.WriteValue(INI_PATH, "Misc", "Register", "1");
                    MiscRegister = "1";
                }
                else
                {
                    Trial = true;
                    TrialForm form = new TrialForm(id);
                    form.ShowDialog(curForm);
                    valid = !form.isExpired();
                    form.Dispose();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
                RemoteMain.ShowError("Unable to register device with application.");
                return false;
            }
            return valid;
        }


        /// <summary>
        /// Reads pinfo line by line: with lines A and B, RESELLER becomes A and RESELLER_LINK
        /// becomes B; with only A, both become A. Without the file, the defaults stay.
        /// </summary>
        private static void getReseller() 
        {
            if (File.Exists("pinfo")) 
            {
                StreamReader input = File.OpenText("pinfo");
                String line = input.ReadLine();
                if (line != null) {
                    RESELLER = RESELLER_LINK = line;
                }
                line = input.ReadLine();
                if (line != null) {
                    RESELLER_LINK = line;
                }
                input.Close();
            }
            if (File.Exists("plogo.bmp")) {
                RESELLER_LOGO = new Bitmap("plogo.bmp");
            }
        }

        public static bool isConnected()
        {
            return (network != null) && network.isConnected() && authorized;
        }

        /// <summary>
        /// Marks the session authorized, clears per-session flags, lets all three windows update,
        /// and re-sends the compression setting when osMajor is below 5.
        /// </summary>
        public static void connected()
        {
            authorized = true;
            disconnecting = false;
            retriedSkin = false;
            defForm.connected();
            skinForm.connected();
            presForm.connected();
            if (network.osMajor < 5) {
                // authorized is already true here, so isConnected passes inside setCompression and
                // the setting is actually sent.
                setCompression(compression);
            }
        }

        private delegate void FormDelegate();

        /// <summary>
        /// Resets session state and falls back to the default or skinned window; during exit it
        /// only clears the session flags.
        /// </summary>
        public static void disconnected()
        {
            authorized = false;
            disconnecting = true;
            if (!exiting)
            {
                sony4Handling = false;
                garminHandling = false;
                hasJogDial = false;
                // Zeroing the size makes the next loadBitmap treat its frame as a size change and
                // pick a window again.
                curW = curH = 0;
                if (presentationMode)
                {
                    // curW and curH are already zero and authorized is false, so pickForm gets 0x0
                    // and no redraw is attempted.
                    setPresentationMode(false);
                }
                try
                {
                    if (defForm != null)
                    {
                        defForm.Invoke(new FormDelegate(defForm.disconnected));
                    }
                    if (skinForm != null)
                    {
                        skinForm.Invoke(new FormDelegate(skinForm.disconnected));
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
                }
                if (bitmap != null)
                {
                    bitmap.Dispose();
                    bitmap = null;
                }
                // DefaultSkin, last set by loadSkins or pickForm, decides which window is shown
                // while disconnected.
                RemoteForm oldForm = curForm;
                if (Skins.DefaultSkin == null )
                {
                    curForm = defForm;
                }
                else 
                {
                    curForm = skinForm;
                    skinForm.Invoke(
                        new SkinForm.setSkinDelegate(skinForm.setSkin),
                        Skins.DefaultSkin, 1, false);
                }
                if ((oldForm != curForm) && oldForm.Visible)
                {
                    oldForm.Invoke(new RemoteForm.visibleDelegate(oldForm.RemoteVisible), false);
                }
                if (!curForm.Visible)
                {
                    try
                    {
                        curForm.Invoke(new RemoteForm.visibleDelegate(curForm.RemoteVisible), true);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Calls the default and skinned windows directly, without marshalling.
        /// </summary>
        public static void setLbl1(string s)
        {
            defForm.setLbl1(s);
            skinForm.setLbl1(s);
        }
        public static void setLbl2(string s)
        {
            defForm.setLbl2(s);
            skinForm.setLbl2(s);
        }
        public static void keyListAck()
        {
            defForm.keyListAck();
            skinForm.keyListAck();
        }

        /// <summary>
        /// Applies one frame: a 0x0 frame clears the display, an overlay is copied into the cached
        /// bitmap at (x, y), and any other frame replaces the bitmap from the stream. On a size
        /// change, device flags are updated and pickForm may swap windows; the image then goes to
        /// curForm, asynchronously when called off its UI thread.
        /// </summary>
        public static void loadBitmap(uint x, uint y, uint w, uint h, byte bd, System.IO.MemoryStream ms, bool overlay, bool close)
        {
            Point location = new Point(0, 0);
            RemoteForm saveForm = curForm;
            // loadLock serialises frames; ending the previous BeginInvoke first keeps frames in
            // order and keeps the shared bitmap from changing while the UI draws it.
            lock (loadLock)
            {
                if (loadRes != null)
                {
                    curForm.EndInvoke(loadRes);
                    loadRes = null;
                }
                if ((w == 0) && (h == 0))
                {
                    curForm.noBitmap();
                    return;
                }
                // A non-square frame larger than the accepted size in either direction drops the
                // cache and asks the form for a fresh update instead of drawing.
                if ((bitmap != null) && (w != h))
                {
                    if ((w > curW) || (h > curH))
                    {
                        bitmap.Dispose();
                        bitmap = null;
                        curForm.sendUpdate();
                        return;
                    }
                }
                if ((overlay) && (bitmap != null))
                {
                    Graphics g = null;

                    // add new rect to bitmap
                    Bitmap bitmap2 = null;
                    int xoff = 0, yoff = 0;
                    try
                    {
                        // Width is checked against int.MaxValue / 4 so the w * 4 row stride fits
                        // in int after casting, and the stream must hold 26 leading bytes plus
                        // w*4*h pixel bytes; for w = h = 2 that is 26 + 16 = 42 bytes.
                        if ((w > int.MaxValue / 4) || (h > int.MaxValue)
                            || (ms.Length < 26 + (long)w * 4 * h))
                        {
                            throw new ArgumentException("Overlay data does not match the image size " + w + "x" + h);
                        }
                        Rectangle rect = new Rectangle(0, 0, (int)w, (int)h);
                        bitmap2 = new Bitmap((int)w, (int)h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                        System.Drawing.Imaging.BitmapData bitmapData = bitmap2.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly,
                           bitmap2.PixelFormat);
                        IntPtr ptr = bitmapData.Scan0;
                        unsafe
                        {
                            byte* p = (byte*)ptr.ToPointer();

                            byte[] buf = ms.GetBuffer();
                            // Rows are copied bottom-up, so output row 0 takes source row h-1. For
                            // w = h = 2 (stride 8), the first output row copies buffer bytes 34 to
                            // 41, byte for byte, into the 32-bit ARGB bitmap.
                            for (yoff = (int)h - 1; yoff >= 0; yoff--)
                            {
                                for (xoff = 0; xoff < (w * 4); xoff++, p++)
                                {
                                    *p = buf[yoff * (w * 4) + xoff + 2 + 24];
                                }
                            }
                        }
                        bitmap2.UnlockBits(bitmapData);
                    }
                    catch (System.Exception e)
                    {
                        // A failed copy is only logged; drawing still goes ahead below.
                        System.Console.WriteLine("Overlay error at pixel " + xoff + "," + yoff);
                        System.Console.Error.WriteLine(System.DateTime.Now + ":\n" + e);
                    }

                    try
                    {
                        g = System.Drawing.Graphics.FromImage(bitmap);
                        g.DrawImageUnscaled(bitmap2, (int)x, (int)y);
                    }
                    catch { return; }
                    if (g != null)
                    {
                        g.Dispose();
                    }
                    bitmap2.Dispose();
                    // The overlay keeps the cached size, so the size-change block below is
                    // skipped; close is forced to false.
                    w = curW;
                    h = curH;
                    close = false;
                }
                else 
                {
                    bitmap = new Bitmap(ms);
                }
                if ((h != curH) || (w != curW))
                {
                    bool keepSize = false;
                    // The company string is compared in lower case; a null company matches neither
                    // code and clears both handling flags.
                    string companyStr = network.company == null ? "" : network.company.ToLower();
                    if (companyStr.Equals("grmn"))
                    {
                        garminHandling = true;
                    }
                    else if (companyStr.Equals("sony")) 
                    {
                        hasJogDial = true;
                        // With osMajor 4, the first size change sets sony4Handling and, for a
                        // square frame, records 320x320. For example, a 160x160 frame sets curW =
                        // curH = 320, and every later size change keeps that size because keepSize
                        // is then true.
                        if (network.osMajor == 4)
                        {
                            if (sony4Handling)
                            {
                                keepSize = true;
                            }
                            else
                            {
                                sony4Handling = true;
                                if (w == h)
                                { // newer Sony models cannot rotate
                                    w = h = 320;
                                }
                            }
                        }
                    }
                    else 
                    {
                        sony4Handling = false;
                        garminHandling = false;
                    }
                    if (!keepSize)
                    {
                        curW = w;
                        curH = h;
                        saveForm = pickForm(w, h);
                        // Moving to a different window carries the old window's screen location
                        // over; both visibility changes are queued with BeginInvoke and run later
                        // on the UI thread.
                        if (curForm != saveForm)
                        {
                            location = curForm.Location;
                            curForm.BeginInvoke(new RemoteForm.visibleDelegate(curForm.RemoteVisible), false);
                            curForm = saveForm;
                            curForm.Location = location;
                            curForm.BeginInvoke(new RemoteForm.visibleDelegate(curForm.RemoteVisible), true);
                        }
                    }
                }
                // Height is passed before width, matching the argument order of every loadBitmap
                // call in this class.
                if (curForm.InvokeRequired)
                {
                    loadRes = curForm.BeginInvoke(new RemoteForm.loadBitmapDelegate(curForm.loadBitmap), curH, curW, bitmap, close);
                }
                else
                {
                    curForm.loadBitmap(curH, curW, bitmap, close);
                }
            }
        }

        /*
         * This function returns the image encoder for the given MIME type
         */ 
        private static System.Drawing.Imaging.ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            System.Drawing.Imaging.ImageCodecInfo[] encoders;
            encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            // Matching is an exact string comparison on MimeType; the first match is returned, or
            // null when none matches.
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Invoke waits for the form's fillDB to return before this method does; fillSync and
        /// fillInfo follow the same pattern.
        /// </summary>
        public static void fillDB(byte[] b, int off, int len)
        {
            if (curForm.InvokeRequired)
            {
                curForm.Invoke(new RemoteForm.fillDelegate(curForm.fillDB),
                    new object[] { b, off, len });
            }
            else
            {
                curForm.fillDB(b, off, len);
            }
        }
        public static void fillSync(byte[] b, int off, int len)
        {
            if (curForm.InvokeRequired)
            {
                curForm.Invoke(new RemoteForm.fillDelegate(curForm.fillSync),
                    new object[] { b, off, len });
            }
            else
            {
                curForm.fillSync(b, off, len);
            }
        }
        public static void fillInfo(byte[] b, int off, int len)
        {
            if (curForm.InvokeRequired)
            {
                curForm.Invoke(new RemoteForm.fillDelegate(curForm.fillInfo),
                    new object[] { b, off, len });
            }
            else
            {
                curForm.fillInfo(b, off, len);
            }
        }

        /// <summary>
        /// network.unblock is called only when the dialog reports a change and no connection
        /// exists.
        /// </summary>
        public static void showOptions()
        {
            Options d = new Options();
            d.ShowDialog(curForm);
            if (d.Changed)
            {
                if (!network.isConnected())
                {
                    network.unblock();
                }
            }
        }

        public static void updateFeatures(bool[] features)
        {
            RemoteMain.features = features;
        }
        /// <summary>
        /// A disposed statistics window is recreated, and the update runs on curForm's UI thread
        /// through Invoke.
        /// </summary>
        public static void updateStats(int w, int h, byte bitDepth, uint origSize, uint recSize)
        {
            if ((stats == null) || stats.IsDisposed)
            {
                stats = new Stats();
            }
            curForm.Invoke(new Stats.updateDelegate(stats.updateStats), w, h, bitDepth, origSize, recSize);
        }

        /// <summary>
        /// Chooses the window for a w x h screen and, for the skinned window, installs the skin
        /// with its rotation; it falls back to defForm when no skin fits.
        /// </summary>
        private static RemoteForm pickForm(uint w, uint h)
        {
            RemoteForm newForm = curForm;
            // Presentation mode uses presForm unless the backdrop border is Skin: no window border
            // for BorderMode.None, a tool-window border otherwise.
            if (presentationMode && (backdrop.Border != BorderMode.Skin))
            {
                if (backdrop.Border == BorderMode.None)
                {
                    presForm.FormBorderStyle = FormBorderStyle.None;
                }
                else
                {
                    presForm.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                }
                newForm = presForm;
            }
            else
            {
                Skin[] skins;
                bool rot90 = false;
                bool found = false;

                // Loops only to look again after a download. Yes downloads and sets retriedSkin,
                // so a second miss breaks out; No records the device so it is not asked again; a
                // device already in noSkinDownload breaks at once.
                while(true) 
                {
                    skins = Skins.getSkins(network.company, network.device);
                    if ((skins != null) && (skins.Length > 0) ) 
                    {
                        found = true;
                        break;
                    }
                    if (!retriedSkin && !noSkinDownload.Contains(network.device))
                    {
                        DialogResult dr = MessageBox.Show(curForm,
                            "DalveVan HandShare was unable to find a skin for your device.\n" +
                            "Select 'Yes' if you would like the Skin Manager to try to download\n" +
                            "a skin for your device.  Otherwise, select 'No' to continue with a \n" +
                            "generic skin.",
                            "Download Skin?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (dr == DialogResult.Yes)
                        {
                            downloadSkin(network.company, network.device);
                            retriedSkin = true;
                        }
                        else
                        {
                            updateNoSkinDownload(network.device);
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // Without a device skin, a generic one is tried for w x h and then for h x w with
                // rotation; for example, no generic 480x320 skin but a 320x480 one gives rot90.
                if (!found)
                {
                    Console.WriteLine("skin not found for device: " + network.company + " / " + network.device);
                    Skin skin = null;
                    skin = Skins.getGenericSkin(w, h, keyboard);
                    if (skin == null)
                    {
                        rot90 = true;
                        skin = Skins.getGenericSkin(h, w, keyboard);
                    }
                    if (skin != null)
                    {
                        skins = new Skin[] { skin };
                    }
                }
                if ((skins != null) && (skins.Length > 0)) {
                    // A non-square frame is also rotated when the skin's screen matches it swapped
                    // in either dimension: w = 320 and h = 480 with a skin screen 480 wide sets
                    // rot90.
                    if ((w != h) && ((skins[0].ScreenSize.Width == h || skins[0].ScreenSize.Height == w)))
                    {
                        rot90 = true;
                    }
                    // The chosen skin becomes DefaultSkin, which disconnected later reuses.
                    Skins.DefaultSkin = skins[0];
                    skinForm.Invoke(
                        new SkinForm.setSkinDelegate(skinForm.setSkin),
                        skins[0], 1, rot90);
                    newForm = skinForm;
                }
                else
                {
                    Console.WriteLine("Generic skin not found (" + w + "x" + h + ")");
                    newForm = defForm;
                }
            }
            return newForm;
        }

        /// <summary>
        /// Rewrites the whole list each time with a trailing comma, e.g. "a" and "b" become "a,b,";
        /// readIni splits that back into "a", "b" and an empty entry.
        /// </summary>
        private static void updateNoSkinDownload(string id)
        {
            noSkinDownload.Add(id);
            string list = "";
            foreach (string str in noSkinDownload)
            {
                list += str + ",";
            }
            IniFile.WriteValue(INI_PATH, "skins", "download", list);
        }

        /**
         * Launch the skin manager
         */
        private static void downloadSkin(string cid, string did)
        {
            // After the dialog closes, all skins are reloaded; if the device now has a skin, its
            // id is also added to noSkinDownload. Any exception is logged and shown instead of
            // propagating.
            try
            {
                SkinManager.SkinManager dialog;
                dialog = new SkinManager.SkinManager(false, new string[] { did });
                dialog.ShowDialog(curForm);
                if (!dialog.IsDisposed)
                {
                    dialog.Dispose();
                }
                dialog = null;
                loadSkins();
                Skin[] skins = Skins.getSkins(cid, did);
                if ( (skins != null) && (skins.Length > 0) )
                {
                    updateNoSkinDownload(did);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(DateTime.Now + ":\n" + e);
                RemoteMain.ShowError("DalveVan HandShare was unable to start the Skin Manager:\n" + e.Message);
            }
        }

        /// <summary>
        /// Stores and persists the value even when offline; the handheld is sent the new setting
        /// with sendAndWait only while a form exists and the session is connected.
        /// </summary>
        private static void setCompression(byte comp)
        {
            compression = comp;
            IniFile.WriteValue(INI_PATH, "network", "compression", Convert.ToString(compression));
            if (curForm != null && isConnected())
            {
                curForm.sendAndWait(new CommandToHandheldPacket(MinorMessageType.Compression,
                    new byte[]{ comp }));
            }
        }

        /// <summary>
        /// Calls to these conditional methods are kept only where the calling code defines the
        /// ENTERPRISE symbol; each one runs the matching fileTransfer method through Invoke.
        /// </summary>
        [System.Diagnostics.Conditional("ENTERPRISE")]
        public static void receiveFileExists(byte[] lid)
        {
            fileTransfer.Invoke(new FileTransfer.ReceiveFileExistsDelegate(fileTransfer.receiveFileExists), lid);
        }
        [System.Diagnostics.Conditional("ENTERPRISE")]
        public static void transferRead(uint len)
        {
            fileTransfer.Invoke(new FileTransfer.TransferDelegate(fileTransfer.transferData), len);
        }
        [System.Diagnostics.Conditional("ENTERPRISE")]
        public static void transferChecksum()
        {
            fileTransfer.Invoke(new RemoteMain.FormDelegate(fileTransfer.transferChecksum));
        }
        [System.Diagnostics.Conditional("ENTERPRISE")]
        public static void transferComplete()
        {
            fileTransfer.Invoke(new RemoteMain.FormDelegate(fileTransfer.transferComplete));
        }
        /// <summary>
        /// Reports handled = false when the transfer window is hidden, leaving the error to the
        /// caller. Otherwise a null message aborts the transfer and any other message is shown by
        /// the window.
        /// </summary>
        public static void transferError(byte errCode, string message, out bool handled)
        {
            if (!fileTransfer.Visible)
            {
                handled = false;
                return;
            }
            handled = true;
            if (message == null)
            {
                fileTransfer.Invoke(new RemoteMain.FormDelegate(fileTransfer.transferAbort));
            }
            else
            {
                fileTransfer.Invoke(new FileTransfer.TransferErrorDelegate(fileTransfer.transferError), message);
            }
        }

        /// <summary>
        /// Recreates a closed statistics window before showing it and bringing it to the front.
        /// </summary>
        public static void showStats()
        {
            if ((stats == null) || stats.IsDisposed)
            {
                stats = new Stats();
            }
            stats.Show();
            stats.BringToFront();
        }

        /// <summary>
        /// Re-enters itself on the UI thread when needed. Turning off detaches and hides the
        /// backdrop first, then pickForm chooses by the current size; the new window goes onto the
        /// backdrop when turning on, or is shown when turning off, and a connected session is
        /// redrawn from the cached bitmap or asked for a fresh update.
        /// </summary>
        private static void setPresentationMode(bool on)
        {
            if (curForm.InvokeRequired)
            {
                curForm.Invoke(new RemoteForm.visibleDelegate(setPresentationMode), on);
                return;
            }
            presentationMode = on;
            RemoteForm oldForm = curForm;
            if (!on)
            {
                backdrop.setScreen(null);
                backdrop.Hide();
            }
            curForm = pickForm(curW, curH);
            if ((oldForm != curForm) && oldForm.Visible)
            {
                oldForm.RemoteVisible(false);
            }
            if (on)
            {
                backdrop.setScreen(curForm);
            }
            else
            {
                curForm.RemoteVisible(true);
            }
            if (isConnected())
            {
                if (bitmap != null)
                {
                    curForm.loadBitmap(curH, curW, bitmap, false);
                }
                else
                {
                    curForm.sendUpdate();
                }
            }
        }

        /// <summary>
        /// Guarded by exiting, so repeated calls do nothing; the network is stopped before the UI
        /// thread is asked to end its message loop.
        /// </summary>
        public static void exit()
        {
            if (exiting)
            {
                return;
            }
            exiting = true;
            network.stop();
            if (curForm != null && curForm.InvokeRequired)
            {
                curForm.BeginInvoke(new FormDelegate(Application.ExitThread));
            }
            else
            {
                Application.ExitThread();
            }
        }

        public static void showShortcuts()
        {
            ShortcutsDialog c = new ShortcutsDialog();
            c.ShowDialog(curForm);
        }
        public static void showAbout()
        {
            About d = new About(false);
            d.ShowDialog(curForm);
            d.Dispose();
        }

        public static void disconnect()
        {
            // Closes only an authorized live connection; errors while closing are ignored.
            if (isConnected())
            {
                try
                {
                    network.closeConnection(true);
                }
                catch (Exception e)
                {
                    // doesn't matter, disconnection is expected
                }
            }
        }
        #endregion

        #region main
        [STAThread]
        static void Main()
        {
            bool didSleep = true;
            // Redirects standard output to a fresh output.txt and errors to an appended
            // errors.txt. A SecurityException ends the program; any other failure waits one second
            // and retries once, and a second failure waits again and carries on with whatever
            // redirection took effect.
            while (true)
            {
                try {
                    StreamWriter output = File.CreateText("output.txt");
                    output.AutoFlush = true;
                    Console.SetOut(output);
                    StreamWriter error = null;
                    if (File.Exists("errors.txt"))
                        error = File.AppendText("errors.txt");
                    else
                        error = File.CreateText("errors.txt");
                    error.AutoFlush = true;
                    Console.SetError(error);
                }
                catch (SecurityException e) {
                    ShowError("This program should be run from a local hard disk");
                    return;
                }
                catch (Exception e) {
                    System.Threading.Thread.Sleep(1000);
                    if (didSleep)
                    {
                        didSleep = false;
                        continue;
                    }
                }
                break;
            }

            // Order matters: readIni sets InitialSkinCompany and InitialSkinDevice before
            // loadSkins uses them, the network exists before the forms that take it, and it is
            // started last.
            try {
                Register.Init();
                getReseller();
                readIni();
                loadSkins();

                network = new net();
                stats = new Stats();
                defForm = new Form1(network);
                skinForm = new SkinForm(network);
                presForm = new PresentationForm(network);
                backdrop = new Backdrop();

                network.start();
            }
            catch (SecurityException e) {
                ShowError("This program should be run from a local hard disk");
                return;
            }
            catch (System.Net.Sockets.SocketException e) {
                ShowError
                (
                    "Error initializing DalveVan HandShare:\n" +
                    "You may have another copy of HandShare running\n\n" +
                     e.Message + "\n" + e.StackTrace
                );
                Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
                return;
            }
            catch (Exception e) {
                ShowError("Error initializing DalveVan HandShare:\n" + e.Message + "\n" + e.StackTrace);
                Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
                return;
            }
            skinForm.StartPosition = FormStartPosition.CenterScreen;

            // Preload the forms
            stats.Handle.ToInt32();
            // Reading each Handle creates the window handles now, which Invoke and BeginInvoke
            // from other threads need before the forms are shown.
            skinForm.Handle.ToInt32();
            defForm.Handle.ToInt32();
            presForm.Handle.ToInt32();
            backdrop.Handle.ToInt32();
            // The first window is the skinned one when loadSkins found a DefaultSkin, otherwise
            // the default form.
            if (Skins.DefaultSkin != null)
            {
                curForm = skinForm;
            }
            else
            {
                curForm = defForm;
            }
            Rectangle ScreenSize = Screen.PrimaryScreen.WorkingArea;
            // Centres the first window in the primary screen's working area.
            curForm.Location = new Point((ScreenSize.Width - curForm.Width) / 2, (ScreenSize.Height - curForm.Height) / 2);
            Application.Run(curForm);
        }

        /// <summary>
        /// Any read or parse failure, such as a compression value above 255, shows one error and
        /// skips the remaining settings.
        /// </summary>
        private static void readIni()
        {
            try
            {
                string val;
                INI.IniFile parser = new INI.IniFile(INI_PATH);
                val = parser.ReadValue("network", "debug", "0");
                Debug = ((val != null) && val.Equals("1"));
                val = parser.ReadValue("network", "compression", "0");
                if ((val != null) && (val.Length > 0))
                {
                    // Goes through setCompression, so the value is written back to the ini file;
                    // curForm is still null here, so nothing is sent.
                    Compression = Convert.ToByte(val, 10);
                }
                MiscRegister = parser.ReadValue("Misc", "Register","0");
                val = parser.ReadValue("skins", "visible", "0");
                SkinsVisible = ((val != null) && val.Equals("1"));
                val = parser.ReadValue("skins", "download", "");
                string[] toks = val.Split(',');
                foreach (string str in toks)
                {
                    noSkinDownload.Add(str);
                }
                InitialSkinCompany = parser.ReadValue("skins", "curCompany", InitialSkinCompany);
                InitialSkinDevice = parser.ReadValue("skins", "curDevice", InitialSkinDevice);
            }
            catch (Exception e)
            {
                ShowError("Error loading configuration settings:\n" + e.Message);
            }
        }

        /** load the skins **/
        private static void loadSkins()
        {
            // All load failures are gathered into one message. The first skin found for the
            // initial company and device then becomes DefaultSkin; if none is found, DefaultSkin
            // stays as it was.
            string[] errorSkins = Skins.loadSkins();
            if (errorSkins != null && errorSkins.Length > 0)
            {
                string message = "The following skins could not be loaded:\n";
                for (int i = 0; i < errorSkins.Length; i++)
                {
                    message += errorSkins[i] + "\n";
                }
                ShowError(message, "Skin Error");
            }
            Skin[] skins = Skins.getSkins(InitialSkinCompany, InitialSkinDevice);
            if (skins.Length > 0)
            {
                Skins.DefaultSkin = skins[0];
            }
        }
        #endregion

        /// <summary>
        /// Prefixes the title with APPNAME unless it already starts with it, e.g. "Skin Error"
        /// becomes APPNAME + " - Skin Error", and an empty title becomes APPNAME; returns true only
        /// when Retry is pressed.
        /// </summary>
        public static bool ShowRetryCancel(string message, string title)
        {
            if (title == null || title.Length == 0)
            {
                title = APPNAME;
            }
            else if (!title.StartsWith(APPNAME))
            {
                title = APPNAME + " - " + title;
            }
            return DialogResult.Retry == MessageBox.Show(RemoteMain.curForm, message, title,
                MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
        }

        public static void ShowError(string message)
        {
            ShowError(message, APPNAME);
        }

        /// <summary>
        /// Same title rule as ShowRetryCancel; before curForm is set, as with start-up errors, the
        /// box is shown without an owner window.
        /// </summary>
        public static void ShowError(string message, string title)
        {
            if (title == null || title.Length == 0)
            {
                title = APPNAME;
            }
            else if (!title.StartsWith(APPNAME))
            {
                title = APPNAME + " - " + title;
            }
            MessageBox.Show(RemoteMain.curForm, message, title,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowEnterpriseMessage(string feature)
        {
            MessageBox.Show(curForm,
                "The '" + feature + "' feature is only available in the Enterprise version of " + APPNAME + ".",
                "Enterprise Feature!");
        }

        private static void fileTransfer_VisibleChanged(object sender, EventArgs e)
        {

        }
    }
}
