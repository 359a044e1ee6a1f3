/*
 * Shows a Windows Forms dialog that fetches a tab-separated skin list from a remote server, lists
 * the matching skins, and downloads a chosen skin file plus every image it names into the Skins
 * folder. A background thread takes Download objects off dlQueue one at a time. It uses
 * Monitor.Wait and PulseAll on the queue, with the download field as the busy flag, so at most one
 * transfer runs, and it starts each one on the UI thread through Invoke. DownloadUpdate handles
 * each progress report: a finished list goes to ListDownloadComplete, a finished skin to
 * SkinDownloadComplete, and then DownloadComplete frees the slot. With device IDs from the command
 * line the matching skins are queued automatically and the form can close once the queue drains;
 * otherwise installed skins are compared with the list to mark updated and new ones.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using INI;

namespace SkinManager
{
	public class SkinManager : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label infoLabel;
		private System.Windows.Forms.Label statusLabel;
		private System.Windows.Forms.ListBox skinListBox;
		private System.Windows.Forms.Button downloadButton;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		/// <summary>
		/// Relative to the working directory; GetFailedSkins reads the "download" key of its
		/// "skins" section.
		/// </summary>
		internal const string 	INI_PATH = "HandShare.ini";
		/// <summary>
		/// Ends with the separator so file names can be appended directly, as in SKIN_DIR +
		/// skin.FileName.
		/// </summary>
		internal static string 	SKIN_DIR = "Skins" + Path.DirectorySeparatorChar; 
        internal const string 	SKIN_SERVER = "http://skins.example/RemoteSkins/";
		internal const string 	DOMAIN = "pridedex";
		internal const string 	PRODNAME = "HandShare SkinManager";
		/// <summary>
		/// validID accepts an ID only when its length equals this: "AB12" passes, "AB1" fails.
		/// </summary>
		internal const int 		ID_LENGTH = 4;
		internal const string 	SKIN_LIST = "SkinList.txt";
		internal const string 	USER = "YOUR_USER";
		internal const string 	PASS = "YOUR_PASSWORD";
		/// <summary>
		/// Tags each Download so DownloadUpdate knows which completion handler to run; TYPE_IMAGE
		/// downloads get no handler beyond DownloadComplete.
		/// </summary>
		internal const int 		TYPE_LIST = 1;
		internal const int 		TYPE_SKIN = 2;
		internal const int 		TYPE_IMAGE = 3;

		/// <summary>
		/// The single transfer in flight; while non-null the worker thread waits. Cancel, the abort
		/// branch of DownloadUpdate and DownloadComplete clear it under the dlQueue lock.
		/// </summary>
		private Download			    download;
		/// <summary>
		/// Keyed by the exact list box text, including the tab-and-spaces prefix or a "* Updated *"
		/// / "* New *" marker, so a selected item can be looked up directly.
		/// </summary>
		private Hashtable			    skinsByName;
		/// <summary>
		/// Maps every device ID in the list to the last skin line that declares it.
		/// </summary>
		private Hashtable			    skinsByID;
		private string[]			    deviceIDs;
		private ArrayList				dlQueue;
		private Thread					dlThread;
		/// <summary>
		/// Stays true until a list is parsed without error; _DownloadComplete only considers
		/// finishing or closing once it is false.
		/// </summary>
		private bool					needSkinList;
		/// <summary>
		/// Lets CheckForUpdates run once; downloading a marked entry sets it again.
		/// </summary>
		private bool					needUpdateCheck;
		private bool					closeOnComplete;
		/// <summary>
		/// True while ShowError's modal box is open; _DownloadComplete polls it before deciding to
		/// close.
		/// </summary>
		private bool					showingError;
		private bool					standalone; // used when used with handshare 

		/// <summary>
		/// No device IDs, so the form runs in interactive mode.
		/// </summary>
		public SkinManager() : this (false, null) {}

		private System.ComponentModel.Container components = null;

		public SkinManager(bool standalone, string[] ids)
		{
			this.standalone = standalone;
			// Must be set before the form becomes visible, because the worker thread reads it
			// first.
			DeviceIDs = ids;
			InitializeComponent();
			this.Icon = new Icon("Form.ico");
			skinsByName = new Hashtable(128);
			skinsByID = new Hashtable(256);
			progressBar.Minimum = 0;
			progressBar.Maximum = 100;
			dlQueue = new ArrayList();
			needSkinList = true;
			needUpdateCheck = true;
			showingError = false;
			
			// Nothing is fetched until the form is shown; showing starts the worker and the list
			// download, and hiding cancels the active transfer.
			VisibleChanged += new EventHandler(SkinManager_VisibleChanged);
		}

		///
		/// If exists, contains the device IDs for which we should download skins.
		///

		public string[] DeviceIDs {
			get { return deviceIDs; }
			set { deviceIDs = value; }
		}

        /// 
        /// If true, will close the form when the skin downloads complete.  Only valid
        /// if DeviceIDs exists (ie if it was invoked by the command line with handshare).
        ///
        public bool CloseOnComplete {
            get { return closeOnComplete; }
            set { closeOnComplete = value; }
        }
		
		///
		/// Initializes the download manager
		///

		public void Start()
		{
			// Each call creates a new worker thread; it is a background thread, so it does not
			// keep the process alive.
			dlThread = new Thread(new ThreadStart(NextDownload));
			dlThread.Name = "DownloadManager";
			dlThread.IsBackground = true;
			
			dlThread.Start();

			// Queuing after the thread starts is harmless either way, because the worker checks
			// the queue count before it waits.
			DownloadSkinList();
		}


		public delegate void _EmptyDelegate();

		public delegate bool _BoolDelegate();
		

		///
		/// downloads skins off a loop
		///

		private void NextDownload()  {
			// single out the ids for which we can't download
			if (deviceIDs != null && deviceIDs.Length > 0) {
                // IDs of the wrong length are gathered into one message. If some are valid the
                // user gets Yes/No to go on; if none are, only OK is offered, and since OK is not
                // Yes the form closes.
                string fail = "";
                ArrayList goodids = new ArrayList(deviceIDs.Length);
                foreach (string id in deviceIDs) {
				    if (!validID(id)) {
					    fail += "\n\t" + id;
				    } else {
                        goodids.Add(id);
                    }
                }
				
				if (fail.Length > 0) {
					MessageBoxButtons buttons = MessageBoxButtons.OK;
					if (goodids.Count > 0) {
						fail += "\n\nDo you want to continue downloading skins for the valid IDs?";
						buttons = MessageBoxButtons.YesNo;
					} else {
						fail += "\n\nNone of the IDs were valid so Skin Manager will now exit.";
					}
					DialogResult result = MessageBox.Show(
										   "The following Device IDs are invalid:" + fail,
											"Invalid Application Command",
											buttons,
											MessageBoxIcon.Error,
											MessageBoxDefaultButton.Button1);

					if (result != DialogResult.Yes) {
						try {
							Invoke(new _EmptyDelegate(Close));
						} catch (Exception) {}
						return;
					}
				}
				
                // Only the valid IDs remain, and closeOnComplete is set so the form closes after
                // the automatic downloads finish.
                DeviceIDs = (string[])goodids.ToArray(typeof (string));
                closeOnComplete = goodids.Count > 0;
			}

			// Never exits; the thread ends with the process because it is a background thread.
			while (true) {
				lock (dlQueue) {
					// Waits while the queue is empty or a transfer is active. QueueDownload,
					// Cancel, the abort branch and DownloadComplete wake it. A failed Wait is
					// swallowed and the condition is checked again.
					while (dlQueue.Count == 0 || download != null) {  // wait others to complete
						try {
							Monitor.Wait(dlQueue);
						} catch (Exception) {}
					}
				
					// The head of the queue is taken and the slot claimed inside the same lock, so
					// downloads run in FIFO order.
					download = (Download)dlQueue[0];
					dlQueue.RemoveAt(0);
				}

				// StartDownload touches controls, so it must run on the UI thread; Invoke blocks
				// until it returns, and failures such as a closed form are swallowed.
				try {
					// Start the download on the form's thread
					Invoke(new _EmptyDelegate(StartDownload));
				} catch (Exception) {
				}
			}
		}

		private void StartDownload() {
			string file = Path.GetFileName(download.URL);
			Cursor = Cursors.WaitCursor;
			statusLabel.Text = "Downloading '" + file + "'...";
			progressBar.Value = 0;
			progressBar.Visible = true;
			downloadButton.Enabled = false;
            // Cancel is offered only in interactive mode, where deviceIDs is null.
            cancelButton.Enabled = (deviceIDs == null);
			download.Start();
		}


		///
		/// Adds a download to the queue and wakes the download thread
		///

		private void QueueDownload(Download dl) {
			// Can be called from any thread; PulseAll wakes the worker, which starts the item once
			// the slot is free.
			lock (dlQueue)  {
				dlQueue.Add(dl);
				Monitor.PulseAll(dlQueue);
			}
		}


		///
		/// called on form's event thread.
		/// Cancels the Download
		///

		public void Cancel()  {
			// Only stops the running transfer; items still queued stay queued, and the worker
			// moves on to the next one.
			lock (dlQueue) {
				if (download != null)  {
					download.Abort();
					download = null;
					Monitor.PulseAll(dlQueue);
				}
			}
		}

		/// <summary>
		/// True only when the name is a known key with a skin and that skin's file exists under
		/// SKIN_DIR.
		/// </summary>
		public bool HasSkin(string name)
		{
			if (skinsByName != null) {
				Skin skin = (Skin)skinsByName[name];
				if (skin != null) {
					return File.Exists(SKIN_DIR + skin.FileName);
				}
			}
			return false;
		}


		///
		/// downloads the skin list from the server and puts it in the listbox
		///

		private void DownloadSkinList() {
			needSkinList = true;
			// The list is saved under SKIN_LIST in the working directory, where CheckForUpdates
			// reads it again through Path.GetFullPath.
			Download dl = new Download(this, TYPE_LIST, SKIN_SERVER + SKIN_LIST, SKIN_LIST, USER, PASS, DOMAIN);
			QueueDownload(dl);
		}

		

		///
		/// called on form's event thread
		///

		public void DownloadSkin(string name) {
			// The name must be a current skinsByName key, meaning the list box text with its
			// prefix or marker.
			Skin skin = (Skin)skinsByName[name];
	
			Download dl = new Download(this, TYPE_SKIN, SKIN_SERVER + skin.FileName, SKIN_DIR + skin.FileName, USER, PASS, DOMAIN);
			QueueDownload(dl);
		}


		///
		/// Called when the skin list is completely downloaded
		///

		private void ListDownloadComplete(Download dl) {
			// In interactive mode CheckForUpdates fills the list box and marks entries. With
			// device IDs, only the matching skins are listed and each one is queued.
			if (deviceIDs == null) {
				CheckForUpdates();
				return;
			}

			// Null comes back when the list could not be parsed, so nothing is queued.
			ArrayList list = UpdateSkinListBox(dl.Target);
			if (list != null) {
				infoLabel.Text = "Please wait while Skin Manager downloads the requested Skins.";
				foreach (string skinName in list) {
					DownloadSkin(skinName);
				}
			}
		}


		///
		/// Returns a list of skins with the specified device ids
		///

		private ArrayList UpdateSkinListBox(string skinList) {
			ArrayList newSkins = null;

			try  {
				// Builds the skinsByName and skinsByID hashtables which will also
				// put all skin names that need updating to the top of the listbox.
				newSkins = BuildSkinMap(skinList);
				// BuildSkinMap has already applied the device ID filter, so the list box shows
				// only what it returned, in sorted order.
				skinListBox.SuspendLayout();
				skinListBox.Enabled = true;
				skinListBox.Items.Clear();
				if (newSkins.Count > 0) {
					skinListBox.Items.AddRange(newSkins.ToArray());
					skinListBox.SelectedIndex = 0;
				}
				skinListBox.ResumeLayout(true);
				
				infoLabel.Text = "Please select a Skin to download from the list below.";
				
				// Cleared only on success, so a parse error keeps the command-line path from ever
				// treating the work as finished.
				needSkinList = false;
			} catch (Exception ex) {
				infoLabel.Text = "Error";
				Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
				ShowError("Error reading downloaded Skin list", "Error");
			}
			return newSkins;
		}

		///
		/// Called when a skin file is downloaded
		///
		
		private void SkinDownloadComplete(Download dl) {
			// Reads the downloaded .skin file. Each non-comment line starting with "File" that has
			// an "=" queues the named image: "File1 = bg.png" fetches SKIN_SERVER + "bg.png" into
			// Skins/bg.png.
			StreamReader sr = null;
			try {
				sr = new StreamReader(File.OpenRead(dl.Target));
				string line;
				while ((line = sr.ReadLine()) != null) {
					line = line.Trim();
					if (line.Length != 0 && !line.StartsWith("#")) {
						if (line.StartsWith("File")) {
							int pos = line.IndexOf('=');
							if (pos > -1) {
								line = line.Substring(pos + 1).Trim();
								// Compares full paths: a value such as "../x.png" resolves outside
								// the Skins folder and ends the parse through the catch block,
								// while images queued before it stay queued.
								if (!Path.GetFullPath(SKIN_DIR + line).StartsWith(Path.GetFullPath(SKIN_DIR))) {
									throw new Exception("'" + line + "' is outside the Skins folder");
								}
								Download d = new Download(this, 
														  TYPE_IMAGE, 
														  SKIN_SERVER + line, 
														  SKIN_DIR + line,
														  USER,
														  PASS,
														  DOMAIN);
								QueueDownload(d);
							}
						}
					}
				}
			} catch (Exception ex) {
				infoLabel.Text = "Error";
				Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
				ShowError("Error reading downloaded Skin file", "Error");
			} finally {
				if (sr != null) sr.Close();	
			}
		}

    

		///
		///	Gets called when a chunk of the download completes
		///

		public void DownloadUpdate(Download dl) {
			// Two branches: an aborted download resets the UI and frees the slot; otherwise
			// progress is updated and completion is detected.
			if (dl.Aborted) {
				
				statusLabel.Text = "Download Aborted.";
				progressBar.Value = 0;
				downloadButton.Enabled = (deviceIDs == null);
				cancelButton.Enabled = false;
				
				// An empty message is replaced by the stack trace; a non-empty one gets advice
				// about network blockers and a manual download page.
				if (dl.Error != null) {
					string error = dl.Error.Message;
					if (error == null) error = "";
					if (error.Length == 0) {
						error += dl.Error.StackTrace;
					} else {
						error += "\n\nThis program must communicate on the Internet to download the skins. ";
						error += "You may be running software (such as a firewall or security package) that is ";
						error += "blocking the operation of this program. ";

						error += "If you are not able to get this program " +
									"running successfully you can manaully download the desired skin by pointing your " +
									"Web Browser to: http://skins.example/HandShare/HandShareSkins.htm";
					}
					ShowError(error, "Download Error");

					// The wait cursor is cleared only when nothing else is queued.
					if (dlQueue.Count == 0) {
						Cursor = Cursors.Default;
					}
				}
				
				// Frees the slot and wakes the worker so the next queued item can start.
				lock (dlQueue) {
					download = null;
					Monitor.PulseAll(dlQueue);
				}

				
				// After the UI is reset and the slot freed, the error goes back to whoever
				// reported the update.
				if (dl.Error != null) throw dl.Error;

			} else {
				// Computed in double: a Progress of 512 against a Size of 2048 gives 25.
				double val = dl.Size;
				val = (dl.Progress * 100 / val);
				progressBar.Value = (int)val;

				// The completion handlers run before DownloadComplete frees the slot, so any
				// downloads they queue wait until then.
				if (dl.Progress == dl.Size) {
					if (dl.Type == TYPE_LIST) {
						ListDownloadComplete(dl);
					} else if (dl.Type == TYPE_SKIN) {
						SkinDownloadComplete(dl);
					}
					DownloadComplete();
				}
			}
		}
		
		///
		/// called when a single download is complete. 
		///

		private void DownloadComplete() {
			// Appends to the "Downloading 'x'..." text set by StartDownload.
			statusLabel.Text += "Completed";
			downloadButton.Enabled = (deviceIDs == null);
			cancelButton.Enabled = false;
			
			if (dlQueue.Count == 0) {
				Cursor = Cursors.Default;
			}
			
			// Freeing the slot lets the worker start the next item, including any images queued by
			// SkinDownloadComplete.
			lock (dlQueue) {
				download = null;
				Monitor.PulseAll(dlQueue);
			}


			// Runs on a separate thread so the two-second delay in _DownloadComplete does not
			// block the UI.
			Thread clear = new Thread(new ThreadStart(_DownloadComplete));
			clear.Name = "ProgressTimer";
			clear.IsBackground = true;
			clear.Start();
		}

		private void _DownloadComplete() {
			// wait a few seconds and reset the progress counters as long as 
			// there are no other downloads happening

			try {
				// wait before clearing status
				Thread.Sleep(2000);
			} catch (Exception) {
			}
			// If another transfer started during the delay, its status is left alone.
			if (download != null) return;  // there is a download in progress

			bool finished = false;
			try {
				Invoke(new _EmptyDelegate(ResetProgress));
			} catch (Exception) {}
			lock (dlQueue) {
				
				// Waits until the user dismisses any error box before deciding whether to close.
				while (showingError)  {
					// dont' close until the users dismisses the error message.
					// Let it hang out a bit longer waiting for the user
					try {
						Thread.Sleep(500);
					} catch (Exception) {}
				}

				// In command-line mode with a parsed list, an empty queue either closes the form
				// or shows the finished message. Otherwise CheckForUpdates runs on the UI thread
				// and returns early after its first run.
				if (deviceIDs != null && !needSkinList) {
                    if (dlQueue.Count == 0) {
                        if (closeOnComplete) {
                            finished = true;
                        }
                        if (!finished) {
						    try {
							    BeginInvoke(new _EmptyDelegate(ShowFinished));
						    } catch (Exception) {}
                        }
					}					
				} else {
					try {
						BeginInvoke(new _BoolDelegate(CheckForUpdates));
					} catch (Exception) {}
				}
			}

			// Close is invoked after the lock is released.
			if (finished)  {
				try  {
					Invoke(new _EmptyDelegate(Close));
				} catch (Exception) {}
			}
		}

		private void ShowFinished() {
			infoLabel.Text = "Skin Manager has finished downloading the requested Skins.";
		}

		private void ResetProgress() {
			progressBar.Visible = false;
			statusLabel.Text = "";
		}


		///
		/// displays the message.
		///

		private void ShowError(String message, String title) {
			// MessageBox.Show blocks until dismissed, so the flag covers the whole time the box is
			// open.
			showingError = true;
			MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
			showingError = false;
		}

		///
		/// Defines the skin name and device ids that are supported.
		/// Note the names are only stored if there are IDs that match
		/// the device IDs contained in the param deviceIDs.
		///

		private ArrayList BuildSkinMap(String skinList) {
			// Rebuilds both maps from scratch. Each line that is not blank and does not start with
			// "//" goes through Skin.Parse, and the name gets a tab-and-spaces prefix that is also
			// the list box text.
			StreamReader sr = null;
			ArrayList skins = new ArrayList();
			bool okToAdd = true;

			skinsByName.Clear();
			skinsByID.Clear();

			try {
				sr = new StreamReader(File.OpenRead(skinList));
				string line;
				while ((line = sr.ReadLine()) != null) {
					line = line.Trim();
					if (line.Length != 0 && !line.StartsWith("//")) {
						Skin skin = Skin.Parse(line);
						skin.Name = '\t' + "   " + skin.Name;
						skinsByName[skin.Name] = skin;
						// In interactive mode every skin is listed. Otherwise a skin is listed
						// only if one of its IDs is in deviceIDs: with {"AB12"}, a skin declaring
						// "AB12,CD34" is listed.
						okToAdd = (deviceIDs == null);
						foreach (string id in skin.DeviceIDs) {
							int pos;
							// Every ID is recorded whether or not the skin passes the filter.
							skinsByID[id] = skin;
							if (!okToAdd) {
								for (pos = 0; pos < deviceIDs.Length; pos++) {
									if (id.Equals(deviceIDs[pos])) {
										okToAdd = true;
										break;
									}
								}
							}
						}
						if (okToAdd) {
							// Keeps the list sorted. BinarySearch returns -(index)-1 for a missing
							// name, so -3 inserts at 2; a name already present (pos >= 0) is not
							// added again.
							int pos = skins.BinarySearch(skin.Name);  // sorted arraylist for binary search
							if (pos < 0) {
								skins.Insert(-pos-1, skin.Name);
							}
						}
					}
				}

				// check to see if one of the specified ids has a skin
				if (deviceIDs != null) {
					// IDs that no skin declares are reported together, but the skins found are
					// still returned.
					string fail = "";
					foreach (string id in deviceIDs) {
						if (!skinsByID.ContainsKey(id)) {
							fail += "\n\t'" + id + "'";
						}
					}
					if (fail.Length > 0) {
						ShowError("Skins are not available for the following Device IDs:" + fail, PRODNAME);
					}
				}
			} finally {
				if (sr != null) sr.Close();	
			}
			return skins;
		}


		///
		/// Checks for updated skins and new skins for which the user may have one of the 
		/// device ids.
		///
		/// To keep it simple this doesn't handle the case where a new skin has different
		/// name and new device ids.
		///
		
		private bool CheckForUpdates() {
			// Clearing deviceIDs switches to interactive listing before the saved list file is
			// parsed again.
			if (!needUpdateCheck) return false;
			deviceIDs = null;
			UpdateSkinListBox(Path.GetFullPath(SKIN_LIST));
			bool addedSkin = false;
			Hashtable skins = GetExistingSkins();
			string[] failedids = GetFailedSkins();
			// An installed skin whose ID maps to a listed skin with a higher version is renamed
			// with "* Updated * " and kept at the same list position. The old key stays with a
			// null value, which HasSkin treats as not present.
			foreach (string id in skins.Keys) {
				Skin existing = (Skin)skins[id];
				Skin skin = (Skin)skinsByID[id];
				// The "*" check keeps an entry from being marked twice.
				if (skin != null && skin.Version > existing.Version && !skin.Name.StartsWith("*")) {
					int pos = skinListBox.Items.IndexOf(skin.Name);
					skinsByName[skin.Name] = null;
					skin.Name = "* Updated * " + skin.Name.Trim();
					skinsByName[skin.Name] = skin;
					skinListBox.Items.RemoveAt(pos);
					skinListBox.Items.Insert(pos, skin.Name);
					addedSkin = true;
				}				
			}
			
			// IDs from the INI value whose skin is not installed get a "* New *" marker the same
			// way.
			if (failedids != null) {
				foreach (string id in failedids) {
					Skin skin = (Skin)skinsByID[id];
					if (skin != null && !skins.ContainsKey(id) && !skin.Name.StartsWith("*")) {
						int pos = skinListBox.Items.IndexOf(skin.Name);
						skinsByName[skin.Name] = null;
						skin.Name = "* New *" + '\t' + "   " + skin.Name.Trim();
						skinsByName[skin.Name] = skin;
						skinListBox.Items.RemoveAt(pos);
						skinListBox.Items.Insert(pos, skin.Name);
						addedSkin = true;
					}		
				}
			}

			needUpdateCheck = false;
			if (addedSkin) {
				// The Download button is enabled only when something was marked.
				downloadButton.Enabled = true;
			}
			return addedSkin;
		}

		///
		/// returns all skins and their device ids as a hashtable
		///

		private Hashtable GetExistingSkins() {
			// For each *.skin file, a first line like "# 3" gives version 3, and a missing or
			// non-numeric value gives 1. The first "DeviceIDs=" line supplies the comma-separated
			// IDs. A file without one contributes nothing, and a file that fails to read is logged
			// and skipped.
			Hashtable existing = new Hashtable();
			
			try {
				if (Directory.Exists(SKIN_DIR)) {
					string[] files = Directory.GetFiles(SKIN_DIR, "*.skin");
					StreamReader sr = null;
					string line = null;

					foreach (string file in files) {
						try {
							int version = 1;
							string[] ids = null;
							sr = File.OpenText(file);
							line = sr.ReadLine().Trim();
							if (line.StartsWith("#")) {
								line = line.Substring(1).Trim();
								try {
									version = Convert.ToInt32(line, 10);
								} catch (Exception) {
									version = 1;
								}
							}
							while ((line = sr.ReadLine()) != null) {
								line = line.Trim();
								if (!line.StartsWith("#") && line.StartsWith("DeviceIDs")) {
									int pos = line.IndexOf('=');
									if (pos > -1) {
										line = line.Substring(pos + 1).Trim();
										ids = line.Split(new Char[]{','});
										for (pos = 0; pos < ids.Length; pos++) {
											ids[pos] = ids[pos].Trim();
										}
										break;
									}
								}
							}

							if (ids != null) {
								Skin skin = new Skin(null, version , ids, null);
								foreach (string id in ids) {
									// All IDs of one file share one Skin; a later file that
									// declares the same ID replaces it.
									existing[id] = skin;
								}
							}
						} catch (Exception ex) {
							Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
						} finally {
							if (sr != null) sr.Close();
						}
					}
				}
			} catch (Exception ex) {
				Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
			}

			return existing;
		}


		///
		/// Returns a list of failed skin download IDs
		///

		private string[] GetFailedSkins() {
			// Null when the INI file is absent. Entries are split on commas as they stand, without
			// trimming, and an empty value yields one empty string.
			string[] failedIDs = null;
			try {
				if (File.Exists(INI_PATH)) {
					string skins = IniFile.ReadValue(INI_PATH, "skins", "download", "");
					failedIDs = skins.Split(new Char[]{','});
				}
			} catch (Exception ex) {
				Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
			}
			return failedIDs;
		}


		///
		/// Return true if the device id is valid
		///

		static bool validID(string id)  {
			// Only the length is checked.
			if (id.Length != ID_LENGTH) {
				return false;
			}
			return true;
		}

		///
		/// invoked by the command line
		/// Use SkinManager -c ID1 ID2 ...
		/// to download all skins for the specified device ids.
		/// Skins whose device-ids match the listed devices will be downloaded
		/// then SkinManager will exit.
		///

		static void Main(String[] args)
		{
			String[] ids = null;
			// "-c" must be followed by at least one ID: "-c AB12 CD34" gives {"AB12","CD34"},
			// while "-c" alone leaves interactive mode.
			if (args.Length > 1 && args[0].Equals("-c"))
            {
                ArrayList idlist = new ArrayList();
                for (int i = 1; i < args.Length; i++) {
                    idlist.Add(args[i]);
                }
				ids = (string[])idlist.ToArray(typeof(string));
			}

			SkinManager sm = new SkinManager(true, ids);
			Application.Run(sm);
		}





		#region "UI control yada"


		///
		/// Clean up any resources being used.
		/// 
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region InitializeComponent
		private void InitializeComponent()
		{
			this.infoLabel = new System.Windows.Forms.Label();
			this.statusLabel = new System.Windows.Forms.Label();
			this.skinListBox = new System.Windows.Forms.ListBox();
			this.downloadButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// infoLabel
			// 
			this.infoLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.infoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.infoLabel.Location = new System.Drawing.Point(16, 16);
			this.infoLabel.Name = "infoLabel";
			this.infoLabel.Size = new System.Drawing.Size(368, 24);
			this.infoLabel.TabIndex = 0;
			this.infoLabel.Text = "Please wait while Skin Manager gets a list of available Skins.";
			// 
			// statusLabel
			// 
			this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.statusLabel.Location = new System.Drawing.Point(32, 48);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(344, 24);
			this.statusLabel.TabIndex = 1;
			// 
			// skinListBox
			// 
			this.skinListBox.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.skinListBox.Enabled = false;
			this.skinListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.skinListBox.ItemHeight = 16;
			this.skinListBox.Location = new System.Drawing.Point(16, 104);
			this.skinListBox.Name = "skinListBox";
			this.skinListBox.Size = new System.Drawing.Size(368, 196);
			this.skinListBox.TabIndex = 2;
			// 
			// downloadButton
			// 
			this.downloadButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.downloadButton.Enabled = false;
			this.downloadButton.Location = new System.Drawing.Point(16, 312);
			this.downloadButton.Name = "downloadButton";
			this.downloadButton.TabIndex = 3;
			this.downloadButton.Text = "Download";
			this.downloadButton.Click += new System.EventHandler(this.downloadButton_Click);
			// 
			// okButton
			// 
			this.okButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.okButton.Location = new System.Drawing.Point(160, 360);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 4;
			this.okButton.Text = "Close";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.progressBar.Location = new System.Drawing.Point(24, 72);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(352, 23);
			this.progressBar.TabIndex = 5;
			this.progressBar.Visible = false;
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.cancelButton.Enabled = false;
			this.cancelButton.Location = new System.Drawing.Point(104, 312);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 6;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// SkinManager
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(400, 397);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.downloadButton);
			this.Controls.Add(this.skinListBox);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.infoLabel);
			this.Name = "SkinManager";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "HandShare Skin Manager";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SkinManager_Closing);
			this.ResumeLayout(false);

		}
		#endregion

		private void SkinManager_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Closing the form stops the active transfer.
			Cancel();
		}


		#region Button and Form events


		///
		/// event happens on skin manager's event thread
		/// invoked when user clicks "download" button
		///
		
		private void downloadButton_Click(object sender, System.EventArgs e)
		{
			// The item text is the skinsByName key, prefix or marker included.
			string name = (string) skinListBox.SelectedItem;
			if (name == null) {
				MessageBox.Show(this, "Please select a Skin from the list.",
									  "No Selection",
									  MessageBoxButtons.OK,
									  MessageBoxIcon.Information);
				return;
			}
			
			// Downloading a marked entry lets CheckForUpdates run again after the download
			// finishes.
			if (name.StartsWith("* New") || name.StartsWith("* Updated")) {
				needUpdateCheck = true;
			}

			// Updated entries skip the duplicate prompt, since replacing the installed file is the
			// point.
			if (HasSkin(name) && !name.StartsWith("* Updated")) {
				DialogResult result = MessageBox.Show(this,
										   "You already have the '" + name.Trim() + "' Skin.  Do you want to download it anyway?",
										   "Duplicate Skin",
										   MessageBoxButtons.YesNo,
										   MessageBoxIcon.Warning);

				if (result != DialogResult.Yes) {
					return;
				}
			} 
			DownloadSkin(name);
		}

		///
		/// user hit cancel.
		///
		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			Cancel();
		}

		///
		/// closes form.
		///
		private void okButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void SkinManager_VisibleChanged(object sender, System.EventArgs e)
		{
			if (Visible) {
				Start();
			} else {
				Cancel();
			}
		}
		#endregion

		#endregion
	}
}
