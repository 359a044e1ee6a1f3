/*
 * Holds one device skin: an ordered list of image file paths, the elements placed on the images,
 * two colours, and the company and device identifiers. AddImage records the first image's width
 * and height, and AddElement checks each element against them, so images must be added before
 * elements. AddElement also marks the skin as having a keyboard when a ReturnButton arrives and
 * takes the screen size from an LCD element. Images are kept only as paths and decoded into new
 * Bitmaps on every read of Images or GetImage.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;

namespace Remote
{
	// - Public classes --------------------------------------------------------
	public class Skin
	{
		// - Public methods --------------------------------------------------------
		public Skin()
		{
			pImages = new ArrayList();
			// ElementType.COUNT is only the starting capacity; the list still grows past it.
			pElements = new ArrayList((int) ElementType.COUNT);
		}
		
		public String CompanyID
		{
			get { return companyID; }
			set { companyID = value; }
		}
		
		public bool Keyboard
		{
			get { return hasKeyboard; }
		}
		
		public String Name
		{
			get { return name; }
			set { name = value; }
		}
		
		public Size ScreenSize
		{
			get { return screenSize; }
		}
		
		public Bitmap[] Images
		{
			get
			{
				// Each read decodes every file again, and the caller owns the returned bitmaps.
				Bitmap[] images = new Bitmap[pImages.Count];
				for (int i = 0; i < pImages.Count; i++)
					images[i] = new Bitmap((String)pImages[i]);
				
				return images;
			}
		}
		
		public Color BackgroundColor
		{
			get { return backgroundColor; }
			set { backgroundColor = value; }
		}
		
		public Color HighlightColor
		{
			get { return highlightColor; }
			set { highlightColor = value; }
		}
		
		public String[] DeviceIDs
		{
			get { return deviceIDs; }
			set
			{
				deviceIDs = value;
				// Sorts the passed array in place, so the caller's array is reordered as well.
				System.Array.Sort(deviceIDs);
			}
		}
		
		public String[] Devices
		{
			get { return devices; }
			set
			{
				devices = value;
				System.Array.Sort(devices);
			}
		}
		
		public SkinElement[] Elements
		{
			get
			{
				return (SkinElement[])pElements.ToArray(typeof(SkinElement));
			}
		}
		
		public void AddImage(String f)
		{
			if (!File.Exists(f))
				throw new FileNotFoundException("unable to find image file '" + f + "'"); 
			
			pImages.Add(f);
			Bitmap b = new Bitmap(f);
			// Only the first image sets the bounds used by AddElement; later images do not change
			// them.
			if (pImages.Count == 1)
			{
				pWidth = b.Width;
				pHeight = b.Height;
			}
			b.Dispose();
		}
		
		public Bitmap GetImage(int scale)
		{
			// The scale is 1-based: GetImage(1) returns the first added image, and 0 is out of
			// range.
			return new Bitmap((string)pImages[scale - 1]);
		}

		public int GetImageCount()
		{
			return pImages.Count;
		}

		public void AddElement(SkinElement e)
		{
			// With a 160x160 first image, bounds (150,0,20,10) reach 170 and throw, while
			// (140,0,20,10) reach exactly 160 and pass. Before any image is added the limits are
			// 0, so any element with a nonzero size is rejected.
			if (e.Bounds.X < 0 || e.Bounds.Y < 0 ||
				(e.Bounds.X + e.Bounds.Width) > pWidth ||
				(e.Bounds.Y + e.Bounds.Height) > pHeight)
				throw new Exception("invalid element bounds: " + e.Name + " > " + e.Bounds);
			
			pElements.Add(e);
			if (e.Type == ElementType.ReturnButton)
				hasKeyboard = true;
			else if (e.Type == ElementType.LCD)
				screenSize = e.Bounds.Size;
		}

		// - Private fields --------------------------------------------------------
		private bool    hasKeyboard;
		private Size    screenSize;
		private string  name;
		private ArrayList pImages;
		private Color   backgroundColor;
		private Color   highlightColor;
		private string  companyID;
		private string[] devices;
		private string[] deviceIDs;
		private ArrayList pElements;          // contains SkinElement objects
		private int     pWidth, pHeight;
	}
}
