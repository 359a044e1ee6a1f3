/*
 * Queues Palm database files, checks their headers, and streams them one at a time to the
 * connected handheld, showing per-file progress in a grid. A background thread sleeps until
 * interrupted. When a row is waiting and no file is open, it opens that row's file and sends a
 * DBPresent query holding four header bytes and the stored name. The public methods carry each
 * file through the rest of the exchange: receiveFileExists may delete the old copy and then sends
 * FTStart with the length; transferData sends each requested chunk and adds it to a running
 * checksum; transferChecksum sends that checksum; transferComplete, transferAbort or transferError
 * close the file, advance curIndex and wake the thread. The rows, curIndex, fileCount and the
 * current-file fields are shared by that thread and the UI handlers and are guarded by lock(this).
 */
#pragma warning disable 1591

namespace Remote
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Collections;
	using System.Threading;
	using System.ComponentModel;
	using System.Data;
	using System.Windows.Forms;

	public class FileTransfer : Form
	{
		/// <summary>
		/// The four delegate signatures match addTransfers, receiveFileExists, transferData and
		/// transferError.
		/// </summary>
		public delegate void AddTransfersDelegate(string[] files);
		public delegate void ReceiveFileExistsDelegate(byte[] lid);
		public delegate void TransferDelegate(uint len);
		public delegate void TransferErrorDelegate(string message);

		#region Database Constants
		/// <summary>
		/// Bytes per entry in the header's record list: 8 when the entries are records, 10 when
		/// they are resources. canTransferFile checks the list length against both sizes.
		/// </summary>
		private const uint PDB_REC_LEN = 8;	// Record List Data Length
		private const uint PRC_REC_LEN = 10;	// Record List Data Length
		#endregion

		private Thread thread;
		private bool stop;

		private ScrollableDataGrid transferGrid;
		private DataSet transferDataSet;
		private DataTable transferTable;
		private DataColumn colState;
		private DataColumn colFile;
		private DataColumn colSize;
		private DataColumn colCompleted;
		private DataGridTableStyle dataGridTableStyle;
		private DataGridLabelColumn colStateStyle;
		private DataGridLabelColumn colFileStyle;
		private DataGridLabelColumn colSizeStyle;
		private DataGridLabelColumn colCompletedStyle;
		private Button closeButton;
		private Button removeButton;
		private CheckBox closeBox;
		private System.ComponentModel.Container components = null;
		private Button clearButton;

		// transfer info
		private int fileCount = 0;
		/// <summary>
		/// Index of the row being transferred. Rows below it are finished, whether completed,
		/// aborted or in error, and rows from it up to fileCount are still pending.
		/// </summary>
		private int curIndex = 0;
		private string curName = null;
		private long curSent = 0;
		private long curLength = 0;
		/// <summary>
		/// Non-null only while a file is between its DBPresent query and its completion, abort or
		/// error. run opens a new file only when this is null.
		/// </summary>
		private Stream curFile = null;
		/// <summary>
		/// Set by the Abort/Cancel button. The next transferData call then sends an abort control
		/// packet instead of file data.
		/// </summary>
		private bool abort = false;
		/// <summary>
		/// Running sums modulo 65521, reset to 1 and 0 at the start of each file.
		/// </summary>
		private uint checksum1 = 0;
		private uint checksum2 = 0;
		private net network;

		public FileTransfer(net network)
		{
			this.network = network;
			InitializeComponent();
			this.Icon = new System.Drawing.Icon(RemoteMain.APPICON);
			this.transferGrid.MouseUp += new MouseEventHandler(transferGrid_MouseUp);
			this.transferGrid.CurrentCellChanged += new EventHandler(transferGrid_CurrentCellChanged);
			this.stop = false;
			// Starts the transfer thread. It is a background thread, so it does not keep the
			// process alive, and it runs until Dispose sets stop.
			this.thread = new Thread(new ThreadStart(this.run));
			this.thread.Name = "FileTransfer";
			this.thread.IsBackground = true;
			this.thread.Start();
		}

		/// <summary>
		/// Writes one cell and commits it with AcceptChanges. It then re-selects the row that was
		/// current before the write, so progress updates leave the user's selection, which the
		/// Abort/Cancel button acts on, in place.
		/// </summary>
		private void setValue(int row, DataColumn col, object val)
		{
			lock (this)
			{
				int curRow = this.transferGrid.CurrentRowIndex;
				DataRow dr = this.transferTable.Rows[row];
				dr[col] = val;
				dr.AcceptChanges();
				if (curRow > -1)
				{
					this.transferGrid.Select(curRow);
				}
			}
		}
		/// <summary>
		/// Loops until stop is set. Each pass starts at most one file and then sleeps with no
		/// timeout; only Thread.Interrupt from addTransfers, transferComplete or Dispose wakes it.
		/// </summary>
		private void run()
		{
			while (!(this.stop))
			{
				lock (this)
				{
					if ((this.curIndex < this.fileCount) && (this.curFile == null))
					{
						this.transferGrid.ScrollToRow(this.curIndex);
						this.setValue(this.curIndex, this.colState, "starting...");
						DataRow dr = this.transferTable.Rows[this.curIndex];
						this.curName = (string)dr[this.colFile];
						this.curLength = (long)dr[this.colSize];
						try
						{
							// Opens a buffered stream that stays open across the later
							// transferData calls until transferComplete closes it.
							this.curFile = new BufferedStream(File.OpenRead(this.curName), 8192);

							// setup file name
							byte[] b = new byte[37];
							// The name is copied from the first 32 bytes into b[4..35]. If a zero
							// byte is found it is copied too and the loop stops. If none is found,
							// b[36] stays zero, so the payload always ends with a terminator.
							char[] d = new char[32];
							int i;
							for (i=0; i < 32; i++)
							{
								byte val = (byte)this.curFile.ReadByte();
								b[i+4] = val;
								if (val == 0)
								{
									break;
								}
								d[i] = (char)val;
							}
							this.curName = new String(d, 0, i);
							// Puts the four bytes at file offset 64 into b[0..3]. In the header
							// layout read by canTransferFile, that offset is the creator field.
							this.curFile.Seek(64, SeekOrigin.Begin);
							this.curFile.Read(b, 0, 4);
							this.network.send(new CommandToHandheldPacket(MinorMessageType.DBPresent, b));
							// Rewinds the stream so the data chunks start at byte 0 of the file,
							// header included.
							this.curFile.Seek(0, SeekOrigin.Begin);
							this.curSent = 0;
							this.checksum1 = 1;
							this.checksum2 = 0;
							this.abort = false;
						}
						catch (Exception e)
						{
							this.transferError(e.Message);
							System.Console.Error.WriteLine(e.StackTrace);
							// transferError has already advanced past this row and interrupted the
							// thread, so the loop goes straight on to the next row without
							// sleeping.
							continue;
						}
					}
				}
				try
				{
					Thread.Sleep(Timeout.Infinite);
				}
				catch (ThreadInterruptedException)
				{
					// nothing to do here, just move along
				}
			}
		}

		/// <summary>
		/// The control payload is one byte with value 3 followed by the combined checksum stored
		/// from offset 1.
		/// </summary>
		public void transferChecksum()
		{
			lock (this)
			{
				this.setValue(this.curIndex, this.colState, "validating...");
			}
			byte[] b1 = new byte[5];
			b1[0] = 3;
			net.storeint32B(b1, 1, this.getChecksum());
			CommandPacket outPacket = new CommandPacket(MajorMessageType.FileTransferControl, MinorMessageType.None);
			outPacket.SetDataValues(b1);
			this.network.send(outPacket);
		}

		public void transferComplete()
		{
			this.transferComplete("finished");
		}
		/// <summary>
		/// Finishes the current row with the given state and a completion time, then resets the
		/// per-file fields and closes the stream. It hides the form if the queue is drained and the
		/// checkbox is ticked, and it wakes the thread to start the next row.
		/// </summary>
		private void transferComplete(String state)
		{
			lock (this)
			{
				this.setValue(this.curIndex, this.colState, state);
				this.setValue(this.curIndex, this.colCompleted, DateTime.Now);
				this.curIndex++;
				this.curName = null;
				this.curLength = 0;
				this.curSent = 0;
				this.abort = false;

				if (this.curFile != null)
				{
					this.curFile.Close();
					this.curFile = null;
				}

				this.updateButtons();

				// close if everything is completed
				if ((this.curIndex == this.fileCount) && (this.closeBox.Checked))
				{
					this.Hide();
				}

				// restart the transfer thread to transfer the next file
				this.thread.Interrupt();
			}
		}
		public void transferAbort()
		{
			this.transferComplete("aborted");
		}
		/// <summary>
		/// When the form is hidden the error is routed to RemoteMain.ShowError instead of a message
		/// box owned by this form. In either case the row is then ended with state "error".
		/// </summary>
		public void transferError(string msg)
		{
			if (this.Visible)
			{
				System.Console.WriteLine(msg);
				MessageBox.Show(this, msg, "Transfer Error");
			}
			else
			{
				RemoteMain.ShowError(msg);
			}
			this.transferComplete("error");
		}

		/// <summary>
		/// len is the chunk size requested. The packet is a 2-byte length followed by up to len
		/// file bytes. The length written is the count Read actually returned, which is less than
		/// len near the end of the file.
		/// </summary>
		public void transferData(uint len)
		{
			if (RemoteMain.isConnected())
			{
				byte[] b = null;
				CommandPacket outPacket = null;
				if (this.abort)
				{
					// The abort control payload is four bytes, the first set to 1 and the rest
					// zero.
					b = new byte[4];
					b[0] = 1;
					b[1] = 0;
					b[2] = 0;
					b[3] = 0;
					outPacket = new CommandPacket(MajorMessageType.FileTransferControl, MinorMessageType.None);
				}
				else
				{
					b = new byte[len+2];
					len = (uint)curFile.Read(b, 2, (int)len);

					net.storeint16B(b, 0, len);
					this.updateChecksum(b, 2, len);
					outPacket = new CommandPacket(MajorMessageType.FileTransferData, MinorMessageType.None);
				}
				try
				{
					outPacket.SetDataValues(b);
					this.network.send(outPacket);
					if (!(this.abort))
					{
						lock (this)
						{
							this.curSent += len;
							// Progress is shown as an integer percentage. For example, 4096 of
							// 16384 bytes gives "25 %". Files added through addTransfers passed
							// the 80-byte minimum, so curLength is not zero.
							string state = (this.curSent*100/this.curLength) + " %";
							this.setValue(this.curIndex, this.colState, state);
						}
					}
				}
				catch (Exception e)
				{
					this.transferError(e.Message);
					System.Console.Error.WriteLine(e.StackTrace);
				}
			}
			else
			{
				MessageBox.Show(this, "File transfers aborted: device disconnected");
			}
		}
		/// <summary>
		/// The reply counts as "exists" if any byte of lid is nonzero. On Yes, a delete for that id
		/// is sent before the start command; any other answer aborts the row.
		/// </summary>
		public void receiveFileExists(byte[] lid)
		{
			//Find if the file exists
			bool fileExists = false;
			foreach (byte abyte in lid)
			{
				if (abyte != 0)
				{
					fileExists = true;
				}
			}
			if(fileExists)
			{
				DialogResult result = MessageBox.Show(this, "The file '" + this.curName + "' already exists on your device.\nDo you want to overwrite it?", "Overwrite File?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
				switch (result)
				{
					case DialogResult.Yes:
						this.sendDeleteFile(lid);
						this.startTransfer();
						break;
					default:
						this.transferAbort();
						break;
				}
			}
			else
			{
				this.startTransfer();
			}
		}

		/// <summary>
		/// Tells the handheld the file length as a 4-byte value. Data is sent later, as
		/// transferData is called.
		/// </summary>
		private void startTransfer()
		{
			try
			{
				byte[] b = new byte[4];
				lock (this)
				{
					net.storeint32B(b, 0, (uint)this.curLength);
				}
				this.network.send(new CommandToHandheldPacket(MinorMessageType.FTStart, b));
			}
			catch (Exception e)
			{
				this.transferError(e.Message);
				System.Console.Error.WriteLine(e.StackTrace);
			}
		}

		/// <summary>
		/// Every path is checked first, and the invalid ones are reported together in one error.
		/// Valid files are appended as "pending" rows with their current size, fileCount grows,
		/// Close is disabled, and the thread is woken in case it is idle.
		/// </summary>
		public void addTransfers(string[] files)
		{
			ArrayList fileList = new ArrayList();
			string failedFiles = "The following files are not valid Palm database files and cannot be transferred:";
			foreach (string file in files)
			{
				if (this.canTransferFile(file))
				{
					fileList.Add(file);
				}
				else
				{
					failedFiles = failedFiles + "\n   > " + file;
				}
			}
			if (fileList.Count != files.Length)
			{
				RemoteMain.ShowError(failedFiles);
			}
			if (fileList.Count > 0)
			{
				lock (this)
				{
					int curRow = this.transferGrid.CurrentRowIndex;
					for (int i=0; i < fileList.Count; i++)
					{
						string file = (string)fileList[i];
						DataRow dr = this.transferTable.NewRow();
						dr[this.colState] = "pending";
						dr[this.colFile] = file;
						dr[this.colSize] = new FileInfo(file).Length;
						this.transferTable.Rows.Add(dr);
					}
					this.transferTable.AcceptChanges();
					if (curRow > -1)
					{
						this.transferGrid.Select(curRow);
					}
					this.fileCount += fileList.Count;
					this.closeButton.Enabled = false;
				}
				this.thread.Interrupt();
			}
		}
		/// <summary>
		/// Drops every row and closes any open stream. No abort or completion packet is sent.
		/// </summary>
		public void clearTransfers()
		{
			lock (this)
			{
				this.transferTable.Clear();
				this.transferTable.AcceptChanges();
				this.fileCount = 0;
				this.curName = null;
				if (this.curFile != null) this.curFile.Close();
				this.curFile = null;
				this.curIndex = 0;
				this.curSent = 0;
				this.curLength = 0;
			}
		}

		/// <summary>
		/// lid is copied into a 4-byte buffer. An id longer than four bytes makes Array.Copy throw,
		/// and that is reported through transferError.
		/// </summary>
		private void sendDeleteFile(byte[] lid)
		{
			try
			{
				byte[] b = new byte[4];
				System.Array.Copy(lid, 0, b, 0, lid.Length);
				this.network.send(new CommandToHandheldPacket(MinorMessageType.DeleteDB, b));
			}
			catch (Exception e)
			{
				this.transferError(e.Message);
			}
		}

		/// <summary>
		/// Close becomes enabled only once every queued row is finished. It is not disabled here;
		/// addTransfers does that.
		/// </summary>
		private void updateButtons()
		{
			lock (this)
			{
				// check to enable the close button
				if (this.curIndex == this.fileCount)
				{
					this.closeButton.Enabled = true;
				}

				this.removeButton.Enabled = this.transferTable.Rows.Count > 0;
			}
		}

		#region Database Content Checking

		/// <summary>
		/// Reads the whole file and parses the 78-byte header plus the first record-list field. It
		/// accepts the file only if the record list's size fits where the header says the data
		/// begins. Any exception, including a bad character or a read past the end, means
		/// rejection.
		/// </summary>
		private bool canTransferFile(string f)
		{
			FileInfo info = null;
			Stream file = null;
			DatabaseHdrType db;
			byte[] inData = null;
			int index = 0, tmpi;

			try
			{
				info = new FileInfo(f);
				if (info.Length < 80)
				{
					return false;
				}
				inData = new byte[info.Length];

				file = File.OpenRead(f);
				file.Read(inData, 0, inData.Length);
				file.Close();

				// info len = 32+2+2+4+4+4+4+4+4+4+2+2
				index += this.readString(inData, index, 32, out db.name);
				index += this.readUInt16(inData, index, out db.attributes);
				index += this.readUInt16(inData, index, out db.version);
				index += this.readUInt32(inData, index, out db.creationDate);
				index += this.readUInt32(inData, index, out db.modificationDate);
				index += this.readUInt32(inData, index, out db.lastBackupDate);
				index += this.readUInt32(inData, index, out db.modificationNumber);
				index += this.readUInt32(inData, index, out db.appInfoID);
				index += this.readUInt32(inData, index, out db.sortInfoID);
				index += this.readChars(inData, index, 4, out db.type);
				index += this.readChars(inData, index, 4, out db.creator);
				index += this.readUInt32(inData, index, out db.uniqueIDSeed);

				// info.recordList; len = 4+2
				index += this.readUInt32(inData, index, out db.recordList.nextRecordListID);
				index += this.readUInt16(inData, index, out db.recordList.numRecords);
				// firstEntry is read without advancing index, so index stays at 78, the offset
				// where record entries begin.
				tmpi = this.readUInt16(inData, index, out db.recordList.firstEntry);

				// resource database exception
				if ((new String(db.type)).TrimEnd('\0').Equals("pqa") && (new String(db.creator)).Equals("clpr"))
				{
					return true;
				}

				// Empty database
				if (db.recordList.numRecords == 0)
				{
					// An empty database passes if its length is exactly 80 bytes (78 + 2), or if
					// it has an app-info or sort-info block.
					return index == inData.Length-2 || db.appInfoID != 0 || db.sortInfoID != 0;
				}

				// end of record list != app info/sort info
				uint recEnd;
				uint recCount = db.recordList.numRecords;
				if (db.appInfoID != 0 || db.sortInfoID != 0)
				{
					recEnd = (db.appInfoID != 0) ? db.appInfoID : db.sortInfoID;
					// The first block after the list must start right after the entries. For
					// example, 3 entries gives 78+24=102 for records or 78+30=108 for resources.
					if (index + recCount*PDB_REC_LEN != recEnd && index + recCount*PRC_REC_LEN != recEnd)
					{
						return false;
					}
				}
				else
				{
					// With no info blocks, the first entry's data offset is checked, allowing a
					// 2-byte gap after the list. For 2 entries that is 96 at index for records.
					// For resources it is 100, read at index+6 because the offset follows a 4-byte
					// type and a 2-byte id.
					this.readUInt32(inData, index, out recEnd);
					if (index + recCount*PDB_REC_LEN + 2 != recEnd)
					{
						this.readUInt32(inData, index+6, out recEnd);
						if (index + recCount*PRC_REC_LEN + 2 != recEnd)
						{
							return false;
						}
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}
		#endregion

		#region Checksum
		/// <summary>
		/// Adds each byte to checksum1 and each new checksum1 to checksum2, both modulo 65521.
		/// These are the two Adler-32 sums.
		/// </summary>
		private void updateChecksum(byte[] b, uint off, uint len)
		{
			uint end = off + len;
			while (off < end)
			{
				this.checksum1 = (this.checksum1 + b[off]) % 65521;
				this.checksum2 = (this.checksum2 + this.checksum1) % 65521;
				off++;
			}
		}
		private uint getChecksum()
		{
			// Packs checksum1 into the high 16 bits and checksum2 into the low 16 bits.
			return this.checksum1 * 65536 + this.checksum2;
		}
		#endregion

		#region Database Reading Functions
		/// <summary>
		/// Reads a big-endian value. Bytes 0x01 0x02 give 0x0102. It returns the byte count so
		/// callers can advance their index.
		/// </summary>
		private int readUInt16(byte[] b, int offset, out ushort val)
		{
			int len = 2;
			val = 0;
			for (int i = 0; i < len; i++)
			{
				val = (ushort)(val | (ushort)(b[offset+i] << (8 * (len - i - 1))));
			}
			return len;
		}
		private int readUInt32(byte[] b, int offset, out uint val)
		{
			int len = 4;
			val = 0;
			for (int i = 0; i < len; i++)
			{
				val = val | (uint)(b[offset+i] << (8 * (len - i - 1)));
			}
			return len;
		}
		/// <summary>
		/// Rejects any byte outside printable ASCII 32..126 other than zero. It stops copying after
		/// the first zero but still returns the full field length.
		/// </summary>
		private int readChars(byte[] b, int offset, int len, out char[] val)
		{
			val = new char[len];
			byte curVal = 1;
			for (int i = 0; i < len && curVal > 0; i++)
			{
				curVal = b[offset+i];
				if (curVal != 0 && (curVal < 32 || curVal >= 127))
				{
					throw new Exception("illegal character found '" + curVal + "'");
				}
				val[i] = (char)curVal;
			}
			return len;
		}
		/// <summary>
		/// Because readChars stops at the first zero, the last character is non-zero only if all
		/// len bytes were non-zero. Only a field with no terminator at all is rejected.
		/// </summary>
		private int readString(byte[] b, int offset, int len, out char[] val)
		{
			this.readChars(b, offset, len, out val);
			if (val[len-1] != 0)
			{
				throw new Exception("expected string terminator, found '" + val[len-1] + "'");
			}
			return len;
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Sets stop before interrupting so the woken thread leaves its loop.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			this.stop = true;
			this.thread.Interrupt();
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The close is always cancelled, so the form and its thread stay alive. The window hides
		/// only when no transfer is pending; otherwise the close request is ignored.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			e.Cancel = true;
			if (this.curIndex == this.fileCount)
			{
				// hide window instead of closing
				this.Hide();
			}
		}

		/// <summary>
		/// On the row being transferred, this only raises the abort flag, and the row ends when the
		/// abort completes. Any other row is deleted. curIndex shifts down when the deleted row was
		/// before it: with curIndex 3, removing row 1 gives 2, so it still points at the same row.
		/// </summary>
		private void removeButton_Click(object sender, System.EventArgs e)
		{
			lock (this)
			{
				int row = this.transferGrid.CurrentRowIndex;
				if (row >= 0 && row < this.transferTable.Rows.Count)
				{
					// abort current transfer or just remove from transfer list
					if (row == this.curIndex && this.curIndex < this.fileCount)
					{
						this.abort = true;
					}
					else
					{
						this.transferTable.Rows[row].Delete();
						this.transferTable.AcceptChanges();
						this.fileCount--;
						if (this.curIndex > row)
						{
							this.curIndex--;
						}
						this.updateButtons();
					}
				}
			}
		}
		/// <summary>
		/// Deletes the finished rows from last to first so earlier indices stay valid. For example,
		/// with curIndex 3 and fileCount 5, rows 2, 1 and 0 go, leaving fileCount 2 and curIndex 0.
		/// </summary>
		private void clearButton_Click(object sender, System.EventArgs e)
		{
			lock (this)
			{
				// remove all non-pending transfers
				if (this.curIndex > 0)
				{
					DataRowCollection rows = this.transferTable.Rows;
					for (int i = this.curIndex-1; i >= 0; i--)
					{
						rows[i].Delete();
					}
					this.transferTable.AcceptChanges();
					this.fileCount -= this.curIndex;
					this.curIndex = 0;
					this.updateButtons();
				}
			}
		}
		private void closeButton_Click(object sender, System.EventArgs e)
		{
			this.Hide();
		}

		/// <summary>
		/// A click on any cell selects its whole row.
		/// </summary>
		private void transferGrid_MouseUp(object sender, MouseEventArgs e)
		{
			DataGrid.HitTestInfo hti = this.transferGrid.HitTest(e.X, e.Y);
			if (hti.Type == DataGrid.HitTestType.Cell)
			{
				this.transferGrid.Select(hti.Row);
			}
		}
		private void transferGrid_CurrentCellChanged(object sender, EventArgs e)
		{
			this.updateButtons();
		}

		/// <summary>
		/// Builds the grid, its four-column table and label-only column styles, the buttons and the
		/// close-after-transfers checkbox, and wires the click and drag-drop handlers.
		/// </summary>
		private void InitializeComponent()
		{
            transferGrid = new ScrollableDataGrid();
            transferDataSet = new DataSet();
            transferTable = new DataTable();
            colState = new DataColumn();
            colFile = new DataColumn();
            colSize = new DataColumn();
            colCompleted = new DataColumn();
            dataGridTableStyle = new DataGridTableStyle();
            colStateStyle = new DataGridLabelColumn();
            colFileStyle = new DataGridLabelColumn();
            colSizeStyle = new DataGridLabelColumn();
            colCompletedStyle = new DataGridLabelColumn();
            closeButton = new Button();
            removeButton = new Button();
            closeBox = new CheckBox();
            clearButton = new Button();
            ((ISupportInitialize)transferGrid).BeginInit();
            ((ISupportInitialize)transferDataSet).BeginInit();
            ((ISupportInitialize)transferTable).BeginInit();
            SuspendLayout();
            // 
            // transferGrid
            // 
            transferGrid.AllowDrop = true;
            transferGrid.AllowSorting = false;
            transferGrid.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right));
            transferGrid.CaptionVisible = false;
            transferGrid.DataMember = "TransferTable";
            transferGrid.DataSource = transferDataSet;
            transferGrid.HeaderForeColor = SystemColors.ControlText;
            transferGrid.Location = new Point(8, 8);
            transferGrid.Name = "transferGrid";
            transferGrid.ReadOnly = true;
            transferGrid.RowHeadersVisible = false;
            transferGrid.Size = new Size(538, 147);
            transferGrid.TabIndex = 0;
            transferGrid.TableStyles.AddRange(new DataGridTableStyle[] {
            dataGridTableStyle});
            transferGrid.DragDrop += new DragEventHandler(dragDrop);
            transferGrid.DragEnter += new DragEventHandler(dragEnter);
            // 
            // transferDataSet
            // 
            transferDataSet.DataSetName = "TransferDataSet";
            transferDataSet.Locale = new System.Globalization.CultureInfo("en-US");
            transferDataSet.Tables.AddRange(new DataTable[] {
            transferTable});
            // 
            // transferTable
            // 
            transferTable.Columns.AddRange(new DataColumn[] {
            colState,
            colFile,
            colSize,
            colCompleted});
            transferTable.TableName = "TransferTable";
            // 
            // colState
            // 
            colState.Caption = "State";
            colState.ColumnName = "colState";
            // 
            // colFile
            // 
            colFile.Caption = "File";
            colFile.ColumnName = "colFile";
            // 
            // colSize
            // 
            colSize.Caption = "Size";
            colSize.ColumnName = "colSize";
            colSize.DataType = typeof(long);
            // 
            // colCompleted
            // 
            colCompleted.Caption = "Completed";
            colCompleted.ColumnName = "colCompleted";
            colCompleted.DataType = typeof(DateTime);
            // 
            // dataGridTableStyle
            // 
            dataGridTableStyle.AllowSorting = false;
            dataGridTableStyle.DataGrid = transferGrid;
            dataGridTableStyle.GridColumnStyles.AddRange(new DataGridColumnStyle[] {
            colStateStyle,
            colFileStyle,
            colSizeStyle,
            colCompletedStyle});
            dataGridTableStyle.HeaderForeColor = SystemColors.ControlText;
            dataGridTableStyle.MappingName = "TransferTable";
            dataGridTableStyle.PreferredColumnWidth = 100;
            dataGridTableStyle.ReadOnly = true;
            dataGridTableStyle.RowHeadersVisible = false;
            // 
            // colStateStyle
            // 
            colStateStyle.Format = "";
            colStateStyle.FormatInfo = null;
            colStateStyle.HeaderText = "State";
            colStateStyle.MappingName = "colState";
            colStateStyle.Width = 75;
            // 
            // colFileStyle
            // 
            colFileStyle.Format = "";
            colFileStyle.FormatInfo = null;
            colFileStyle.HeaderText = "File";
            colFileStyle.MappingName = "colFile";
            colFileStyle.Width = 275;
            // 
            // colSizeStyle
            // 
            colSizeStyle.Format = "";
            colSizeStyle.FormatInfo = null;
            colSizeStyle.HeaderText = "Size";
            colSizeStyle.MappingName = "colSize";
            colSizeStyle.Width = 75;
            // 
            // colCompletedStyle
            // 
            colCompletedStyle.Format = "";
            colCompletedStyle.FormatInfo = null;
            colCompletedStyle.HeaderText = "Completed";
            colCompletedStyle.MappingName = "colCompleted";
            colCompletedStyle.NullText = "";
            colCompletedStyle.Width = 107;
            // 
            // closeButton
            // 
            closeButton.Anchor = AnchorStyles.Bottom;
            closeButton.Location = new Point(238, 238);
            closeButton.Name = "closeButton";
            closeButton.TabIndex = 2;
            closeButton.Text = "Close";
            closeButton.Click += new EventHandler(closeButton_Click);
            // 
            // removeButton
            // 
            removeButton.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left));
            removeButton.Location = new Point(8, 163);
            removeButton.Name = "removeButton";
            removeButton.Size = new Size(108, 23);
            removeButton.TabIndex = 3;
            removeButton.Text = "Abort/Cancel";
            removeButton.Click += new EventHandler(removeButton_Click);
            // 
            // closeBox
            // 
            closeBox.Anchor = AnchorStyles.Bottom;
            closeBox.Location = new Point(156, 208);
            closeBox.Name = "closeBox";
            closeBox.Size = new Size(257, 24);
            closeBox.TabIndex = 4;
            closeBox.Text = "Close window after transfers have completed";
            closeBox.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // clearButton
            // 
            clearButton.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left));
            clearButton.Location = new Point(136, 163);
            clearButton.Name = "clearButton";
            clearButton.Size = new Size(114, 23);
            clearButton.TabIndex = 5;
            clearButton.Text = "Clear Completed";
            clearButton.Click += new EventHandler(clearButton_Click);
            // 
            // FileTransfer
            // 
            AcceptButton = closeButton;
            AutoScaleBaseSize = new Size(5, 13);
            ClientSize = new Size(552, 272);
            Controls.Add(clearButton);
            Controls.Add(closeBox);
            Controls.Add(removeButton);
            Controls.Add(closeButton);
            Controls.Add(transferGrid);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Name = "FileTransfer";
            StartPosition = FormStartPosition.CenterParent;
            Text = "DalveVan HandShare - FileTransfer";
            ((ISupportInitialize)transferGrid).EndInit();
            ((ISupportInitialize)transferDataSet).EndInit();
            ((ISupportInitialize)transferTable).EndInit();
            ResumeLayout(false);

		}

		/// <summary>
		/// A drop is accepted only for file lists, and only while a device is connected.
		/// </summary>
		private void dragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop) && RemoteMain.isConnected())
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}
		private void dragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop) && RemoteMain.isConnected())
			{
			    this.addTransfers((string[])e.Data.GetData(DataFormats.FileDrop));
			    this.updateButtons();
			}
		}
		#endregion
	}

	/// <summary>
	/// Text column whose Edit override does nothing, so cells display values but never open an
	/// editor.
	/// </summary>
	public class DataGridLabelColumn : DataGridTextBoxColumn
	{
		public DataGridLabelColumn()
		{}

		protected override void Edit(System.Windows.Forms.CurrencyManager source, int rowNum, System.Drawing.Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
		{}
	}
}
#pragma warning restore 1591
