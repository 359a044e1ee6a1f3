/*
 * Shows per-frame compression figures in a grid. updateStats works out each frame's compression
 * percentage and adds it to a running sum and count. Only while the window is visible does it also
 * append a row to the bound DataTable, refresh the average label and scroll to the new row. The
 * table is emptied once it holds THRESHOLD rows, but the average still covers every frame counted.
 * Closing only hides the form, so the instance and its totals persist until clearStats resets
 * them.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Remote
{
	/// <summary>
	/// Window listing the statistics of received frames.
	/// </summary>
	public class Stats : System.Windows.Forms.Form
	{
		/// <summary>
		/// Row count at which the table is emptied before the next row is added.
		/// </summary>
		private const int THRESHOLD = 1000;     // number of rows to display at a time
		
		/// <summary>
		/// Has the same parameters as updateStats.
		/// </summary>
		public delegate void updateDelegate(int w, int h, byte bitDepth, UInt32 origSize, UInt32 recSize);
		
		private int count;
		private decimal sumComp = 0;
		
		private ScrollableDataGrid dataGrid1;
		private System.Data.DataSet dataSet;
		private System.Data.DataTable statsTable;
		private System.Data.DataColumn colOrder;
		private System.Data.DataColumn colResolution;
		private System.Data.DataColumn colBitDepth;
		private System.Data.DataColumn colOrigSize;
		private System.Data.DataColumn colRecSize;
		private System.Data.DataColumn colCompression;
		private System.Windows.Forms.DataGridTableStyle tableStyle;
		private System.Windows.Forms.DataGridTextBoxColumn colOrderStyle;
		private System.Windows.Forms.DataGridTextBoxColumn colResStyle;
		private System.Windows.Forms.DataGridTextBoxColumn colBitDepthStyle;
		private System.Windows.Forms.DataGridTextBoxColumn colOrigSizeStyle;
		private System.Windows.Forms.DataGridTextBoxColumn colRecSizeStyle;
		private System.Windows.Forms.DataGridTextBoxColumn colCompStyle;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label avgCompLabel;
		private System.Windows.Forms.Button clearButton;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button closeButton;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Stats()
		{
			InitializeComponent();
			this.Text = "DalveVan HandShare - Statistics";
			this.Icon = new Icon(RemoteMain.APPICON);
		}
		
		public void updateStats(int w, int h, byte bitDepth, UInt32 origSize, UInt32 recSize)
		{
			// For origSize 1000 and recSize 250: 100 - 25 = 75. A frame that grew gives a negative
			// value, which is clamped to 0. An origSize of 0 throws on the decimal division.
			decimal comp = 100.0M - (recSize * 100M / origSize);
			if (comp < 0) comp = 0;
			sumComp += comp;
			
			++count;
			
			// Hidden frames still count toward the average, but they get no grid row.
			if (!this.Visible)
				return;
			
			// clear grid
			int nst = statsTable.Rows.Count;
			// nst is the index the new row will take, and it becomes 0 after a clear.
			if (nst >= THRESHOLD) 
			{
				statsTable.Clear(); 
				nst = 0; 
			}
			
			System.Data.DataRow row = statsTable.NewRow();
			row[colOrder] = count;	
			row[colResolution] = w + "x" + h;	
			row[colBitDepth] = bitDepth;	
			row[colOrigSize] = origSize;	
			row[colRecSize] = recSize;	
			// Rounded to two places, so "100.00%" fits the column's MaxLength of 8.
			row[colCompression] = Decimal.Round(comp, 2) + "%";
			
			statsTable.Rows.Add(row);
			statsTable.AcceptChanges();
			
			// update status
			avgCompLabel.Text = (Decimal.Round(sumComp / count, 2)) + "%";
			// Scrolls to the row just added, using its index from before the add.
			dataGrid1.ScrollToRow(nst);
		}//updateStats()
		
		public void clearStats()
		{
			statsTable.Clear(); 
			statsTable.AcceptChanges();
			sumComp = 0;
			count = 0;
			avgCompLabel.Text = "0%";
		}//clearStats()
		
		protected override void OnClosing(CancelEventArgs e)
			// just hide the window instead of closing 
		{
			// Cancelling the close keeps the form and its totals for the next Show. The base call
			// still raises Closing, with Cancel already set.
			e.Cancel = true; 
			Hide();
			
			base.OnClosing(e);
		}//OnClosing()

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.dataGrid1 = new Remote.ScrollableDataGrid();
			this.dataSet = new System.Data.DataSet();
			this.statsTable = new System.Data.DataTable();
			this.colOrder = new System.Data.DataColumn();
			this.colResolution = new System.Data.DataColumn();
			this.colBitDepth = new System.Data.DataColumn();
			this.colOrigSize = new System.Data.DataColumn();
			this.colRecSize = new System.Data.DataColumn();
			this.colCompression = new System.Data.DataColumn();
			this.tableStyle = new System.Windows.Forms.DataGridTableStyle();
			this.colOrderStyle = new System.Windows.Forms.DataGridTextBoxColumn();
			this.colResStyle = new System.Windows.Forms.DataGridTextBoxColumn();
			this.colBitDepthStyle = new System.Windows.Forms.DataGridTextBoxColumn();
			this.colOrigSizeStyle = new System.Windows.Forms.DataGridTextBoxColumn();
			this.colRecSizeStyle = new System.Windows.Forms.DataGridTextBoxColumn();
			this.colCompStyle = new System.Windows.Forms.DataGridTextBoxColumn();
			this.closeButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.avgCompLabel = new System.Windows.Forms.Label();
			this.clearButton = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataSet)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.statsTable)).BeginInit();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// dataGrid1
			// 
			this.dataGrid1.AllowSorting = false;
			this.dataGrid1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.dataGrid1.CaptionVisible = false;
			this.dataGrid1.DataMember = "StatsTable";
			this.dataGrid1.DataSource = this.dataSet;
			this.dataGrid1.HeaderFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGrid1.Location = new System.Drawing.Point(8, 16);
			this.dataGrid1.Name = "dataGrid1";
			this.dataGrid1.ReadOnly = true;
			this.dataGrid1.RowHeadersVisible = false;
			this.dataGrid1.RowHeaderWidth = 15;
			this.dataGrid1.Size = new System.Drawing.Size(408, 144);
			this.dataGrid1.TabIndex = 0;
			this.dataGrid1.TabStop = false;
			this.dataGrid1.TableStyles.AddRange(new System.Windows.Forms.DataGridTableStyle[] {
																								  this.tableStyle});
			// 
			// dataSet
			// 
			this.dataSet.DataSetName = "Statistics";
			this.dataSet.Locale = new System.Globalization.CultureInfo("en-US");
			this.dataSet.Tables.AddRange(new System.Data.DataTable[] {
																		 this.statsTable});
			// 
			// statsTable
			// 
			this.statsTable.Columns.AddRange(new System.Data.DataColumn[] {
																			  this.colOrder,
																			  this.colResolution,
																			  this.colBitDepth,
																			  this.colOrigSize,
																			  this.colRecSize,
																			  this.colCompression});
			this.statsTable.TableName = "StatsTable";
			// 
			// colOrder
			// 
			this.colOrder.ColumnName = "Order";
			this.colOrder.DataType = typeof(uint);
			// 
			// colResolution
			// 
			this.colResolution.ColumnName = "Resolution";
			this.colResolution.MaxLength = 11;
			// 
			// colBitDepth
			// 
			this.colBitDepth.ColumnName = "Bit Depth";
			this.colBitDepth.DataType = typeof(byte);
			// 
			// colOrigSize
			// 
			this.colOrigSize.ColumnName = "Original Size";
			this.colOrigSize.DataType = typeof(ulong);
			// 
			// colRecSize
			// 
			this.colRecSize.ColumnName = "Received Size";
			this.colRecSize.DataType = typeof(ulong);
			// 
			// colCompression
			// 
			this.colCompression.ColumnName = "Compression";
			this.colCompression.MaxLength = 8;
			// 
			// tableStyle
			// 
			this.tableStyle.AllowSorting = false;
			this.tableStyle.DataGrid = this.dataGrid1;
			this.tableStyle.GridColumnStyles.AddRange(new System.Windows.Forms.DataGridColumnStyle[] {
																										  this.colOrderStyle,
																										  this.colResStyle,
																										  this.colBitDepthStyle,
																										  this.colOrigSizeStyle,
																										  this.colRecSizeStyle,
																										  this.colCompStyle});
			this.tableStyle.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.tableStyle.MappingName = "StatsTable";
			this.tableStyle.ReadOnly = true;
			this.tableStyle.RowHeadersVisible = false;
			this.tableStyle.RowHeaderWidth = 15;
			// 
			// colOrderStyle
			// 
			this.colOrderStyle.Format = "";
			this.colOrderStyle.FormatInfo = null;
			this.colOrderStyle.MappingName = "Order";
			this.colOrderStyle.Width = 30;
			// 
			// colResStyle
			// 
			this.colResStyle.Format = "";
			this.colResStyle.FormatInfo = null;
			this.colResStyle.HeaderText = "Resolution";
			this.colResStyle.MappingName = "Resolution";
			this.colResStyle.Width = 65;
			// 
			// colBitDepthStyle
			// 
			this.colBitDepthStyle.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
			this.colBitDepthStyle.Format = "";
			this.colBitDepthStyle.FormatInfo = null;
			this.colBitDepthStyle.HeaderText = "Bit Depth";
			this.colBitDepthStyle.MappingName = "Bit Depth";
			this.colBitDepthStyle.Width = 60;
			// 
			// colOrigSizeStyle
			// 
			this.colOrigSizeStyle.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.colOrigSizeStyle.Format = "";
			this.colOrigSizeStyle.FormatInfo = null;
			this.colOrigSizeStyle.HeaderText = "Orig. Size";
			this.colOrigSizeStyle.MappingName = "Original Size";
			this.colOrigSizeStyle.Width = 75;
			// 
			// colRecSizeStyle
			// 
			this.colRecSizeStyle.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.colRecSizeStyle.Format = "";
			this.colRecSizeStyle.FormatInfo = null;
			this.colRecSizeStyle.HeaderText = "Rec\'d. Size";
			this.colRecSizeStyle.MappingName = "Received Size";
			this.colRecSizeStyle.Width = 75;
			// 
			// colCompStyle
			// 
			this.colCompStyle.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.colCompStyle.Format = "";
			this.colCompStyle.FormatInfo = null;
			this.colCompStyle.HeaderText = "Compression";
			this.colCompStyle.MappingName = "Compression";
			this.colCompStyle.Width = 75;
			// 
			// closeButton
			// 
			this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.closeButton.Location = new System.Drawing.Point(173, 56);
			this.closeButton.Name = "closeButton";
			this.closeButton.TabIndex = 1;
			this.closeButton.Text = "Close";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(232, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(128, 23);
			this.label1.TabIndex = 2;
			this.label1.Text = "Average Compression :";
			// 
			// avgCompLabel
			// 
			this.avgCompLabel.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.avgCompLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.avgCompLabel.Location = new System.Drawing.Point(360, 8);
			this.avgCompLabel.Name = "avgCompLabel";
			this.avgCompLabel.Size = new System.Drawing.Size(48, 24);
			this.avgCompLabel.TabIndex = 3;
			this.avgCompLabel.Text = "0%";
			this.avgCompLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// clearButton
			// 
			this.clearButton.Location = new System.Drawing.Point(8, 8);
			this.clearButton.Name = "clearButton";
			this.clearButton.TabIndex = 4;
			this.clearButton.Text = "Clear";
			this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.panel1.Controls.Add(this.clearButton);
			this.panel1.Controls.Add(this.closeButton);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.avgCompLabel);
			this.panel1.Location = new System.Drawing.Point(0, 160);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(424, 88);
			this.panel1.TabIndex = 5;
			// 
			// Stats
			// 
			this.AcceptButton = this.closeButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(424, 253);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.dataGrid1);
			this.MaximizeBox = false;
			this.Name = "Stats";
			this.ShowInTaskbar = false;
			this.Text = "DalveVan HandShare - Statistics";
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataSet)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.statsTable)).EndInit();
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void clearButton_Click(object sender, System.EventArgs e)
		{
			clearStats();
		}

		private void closeButton_Click(object sender, System.EventArgs e)
		{
			Hide();
		}
	}
	
	/// <summary>
	/// Exposes DataGrid's protected vertical scrolling to callers.
	/// </summary>
	public class ScrollableDataGrid : DataGrid
	{
		public void ScrollToRow(int row)
		{
			if (base.DataSource != null)
			{
				// Sends a LargeIncrement scroll event whose new value is the row index. Without a
				// DataSource there are no rows, so nothing is sent.
				GridVScrolled(this, new ScrollEventArgs(ScrollEventType.LargeIncrement, row));
			}
		}
	}
}
