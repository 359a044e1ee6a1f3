using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Remote
{
	/// <summary>
	/// Form used to show handheld screen during presentation mode
	/// </summary>
	public class PresentationForm : RemoteForm
	{
		private float pScale = 1.0f;
		private float pRatio = 1.0f;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Designer generated constructor
		/// </summary>
		public PresentationForm()
		{
            // Both constructors finish the same way: size the window, show the disconnected state,
            // then create the drawing layer.
            finishInitialization();
		}

		/// <summary>
		/// Programatically generated constructor
		/// </summary>
		public PresentationForm(net network) : base(network)
		{
            finishInitialization();
		}

		/// <summary>
		/// Default property: User set scale
		/// </summary>
		public float PresentationScale
		{
			get { return pScale;  }
			set {pScale = value; resizeScreen(); }
		}

		/// <summary>
		/// End session. Restore notify icon
		/// </summary>
		public void terminate()
		{
			// restore notifyIcon and re-enable menu items
			RemoteMain.PresentationMode = false;
		}

		/// <summary>
		/// GUI specific initializations for this form
		/// </summary>
        protected override void InitializeGUI()
		{
            base.InitializeGUI();

            // With useFixedSize off, loadBitmap leaves scale alone and the window size follows
            // pScale instead.
            useFixedSize = false;
            screen.Size = new Size(320, 320);
            screen.SizeMode = PictureBoxSizeMode.StretchImage;
            screen.BackColor = Color.White;

            InitializeComponent();

			Icon = new Icon(RemoteMain.APPICON);
            Text = "DalveVan HandShare - Handheld Screen";
            Controls.Add(screen);
		}

		protected override void resizeScreen()
		{
			pRatio = pScale;
			Point p = Location;
			int bw=0, bh=0;
			float sw, sh;

			// A scale of 0 means fit the primary screen and centre. E.g. 1024x768 screen, 320x320
			// preview, 3 px border: ratio = min(1024/323, 768/323) ≈ 2.38, giving a 761x761 client
			// area at (128, 0).
			if (pScale == 0)
			{
				Size s = Screen.PrimaryScreen.Bounds.Size;

				if (FormBorderStyle != FormBorderStyle.None)
				{
					bw = SystemInformation.FixedFrameBorderSize.Width;
					bh = SystemInformation.FixedFrameBorderSize.Height;
				}

				sw = (float) s.Width / (prevW + bw);
				sh = (float) s.Height / (prevH + bh);
				pRatio = Math.Min(sw, sh);

				p = new Point((int) (s.Width - (pRatio*(prevW+bw)))/2,
						      (int) (s.Height - (pRatio*(prevH+bh)))/2);
			}

			// The client area is the preview size times the ratio, e.g. 320 at 1.5 gives 480.
			Size r = new Size((int)(prevW*pRatio), (int) (prevH*pRatio));
			screen.Size = r;
			ClientSize = r;
			Location = p;

			// The annotation layer is rescaled rather than cleared so strokes stay aligned. The
			// old image is the draw source, so it is disposed only after copying.
			if (image != null)
			{
				Image img = image;
                image = new Bitmap(r.Width, r.Height);
				graphics.Dispose();
				graphics = Graphics.FromImage(image);
				graphics.DrawImage(img, 0, 0, r.Width, r.Height);
				img.Dispose();
			}
		}

		public override void toDeviceCoordinates(ref Point p, float scale)
		{
            // Folds in pRatio so a click on the enlarged window maps back to device pixels, e.g.
            // scale 1 and ratio 2 turn x=200 into 100.
            base.toDeviceCoordinates(ref p, scale * pRatio);
		}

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
			this.screen.Name = "screen";

			this.AutoScale = false;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(320, 320);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.MaximizeBox = false;
			this.Name = "PresentationForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.PresentationForm_Closing);

		}
		#endregion

		private void PresentationForm_Closing(object sender, 
											  System.ComponentModel.CancelEventArgs e)
		{
			// Closing never destroys this form; it only leaves presentation mode.
			e.Cancel=true;

			terminate();
		}
    }
}
