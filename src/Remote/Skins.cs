using System;
using System.Collections;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace Remote
{
	// - Public classes --------------------------------------------------------
	public class Skins
	{
		public enum GenericSkinType
		{
			None,
			Short,
			ShortKeyboard,
			Regular,
			RegularKeyboard,
			Long,
			LongKeyboard
		}

		private const string DELIM = ":";

		public static string DIR          = "Skins" + Path.DirectorySeparatorChar;
		
		// - Public methods --------------------------------------------------------
		public static Skin DefaultSkin
		{
			get { return defaultSkin; }
			set { defaultSkin = value; }
		}
		
		/* Returns an array of all the skins suitable for the specified device.
		 * If no skin is found, an empty array is returned.
		 *
		 * Returns:
		 *  - array of Skin objects
		 *
		 * Parameters:
		 *  - company - name of device manufacturer (case insensitive)
		 *  - device - device name (null returns an empty array)
		 */
		public static Skin[] getSkins(String key)
		{
			// The Hashtable indexer yields null for a missing key, so an unknown key gives an
			// empty array; otherwise the list is copied into a new array.
			ArrayList ar = (ArrayList)skins[key];
			if (ar == null)
				return new Skin[0];
			else
				return (Skin[])ar.ToArray(typeof(Skin));
		}
		
		public static Skin[] getSkins(String company, String device)
		{
			if (skins == null || device == null)
				return new Skin[0];
			else
				return Skins.getSkins(company.ToLower() + DELIM + device);
		}
		
		public static Skin getGenericSkin(uint w, uint h, bool kb)
		{
			GenericSkinType skin = GenericSkinType.None;
			switch (w)
		    {
			// Only 160x160, 320x320 and 320x480 map to a generic type. Any other size, 240 wide
			// included, returns null.
			case 160:
				if (h == 160)
					skin = GenericSkinType.Short;
				break;
			case 320:
				if (h == 320)
					skin = GenericSkinType.Regular;
				else if (h == 480)
					skin = GenericSkinType.Long;
				break;
			case 240:
				break;
		    }
			
			if (skin == GenericSkinType.None)
				return null;
			
			// This relies on the enum order: each keyboard member directly follows its plain one.
			// For example, 320x480 with kb gives Long + 1 = LongKeyboard, looked up as
			// "pridedex:LongKeyboard".
			if (kb) skin++;
			
			String key = System.Enum.GetName(skin.GetType(), skin);
			Skin[] skins = getSkins("PrideDex", key);
			return (skins == null || skins.Length == 0) ? null : skins[0];
		}

		/* Returns an array of supported devices.
		 *
		 * Returns:
		 *  - array of Strings, where each String is a combination of 
		 *    COMPANY:DEVICE
		 *
		 * Parameters:
		 *  - n/a
		 */
		public static string[] getDevices()
		{
			String[] devices = new String[skins.Count];

			IEnumerator it = skins.Keys.GetEnumerator();
			int i = 0; 
			while (it.MoveNext())
				devices[i++] = (String)it.Current;

			Array.Sort(devices);
			return devices;
		}

		/* Returns the maximum supported scale of a skin.
		 *
		 * Returns:
		 *  - an integer >= 0
		 *
		 * Parameters:
		 *  - skin - a valid Skin object
		 */
		public static int getMaxScale(Skin skin)
		{
			Rectangle r = Screen.PrimaryScreen.Bounds;
			Size s;

			int nb = skin.GetImageCount();
			for (int i = 0; i < nb; i++)
			{
				// Images are numbered from 1. Each bitmap is disposed as soon as its size is read.
				using (Bitmap b = skin.GetImage(i + 1)) s = b.Size;
				// An image counts as too big when it exceeds the screen by more than 5% of its own
				// size. For example, a 1000-wide image on a 940-wide screen is over by 60, which
				// is more than 50. The result is the number of leading images that fit, so 0 means
				// even the first does not fit.
				if ((s.Width - r.Width > s.Width * 0.05) || 
					(s.Height - r.Height > s.Height * 0.05))
					return i;
			}

			return nb;
		}
		
		// - Private methods -------------------------------------------------------
		/* 
		 * LOADING SKINS
		 */
		
		/* Load skins from disk. Something is loaded, if wanted, even when serious
		 * errors are found. For example, if an image file is not found or loading
		 * a specific skin fails.
		 *
		 * Returns:
		 *  - String[] - if there are errors, returns an array of file names in 
		 *    which the error occurred, null means directory not found
		 * 
		 * Parameters:
		 *  - n/a
		 */
		public static String[] loadSkins()
		{
			// Each load starts from an empty table, so skins from an earlier load are dropped.
			// DefaultSkin keeps its old value unless a generic skin is found again.
			skins = new Hashtable(64);

			if (Directory.Exists(DIR))
				return loadSkins(DIR);
			else
				return null;
		}
		
		/* Load all the skins in the specified directory, recursively.
		 *
		 * Returns:
		 *  - String[] - if there are errors, returns an array of file names in 
		 *    which the error occurred
		 *
		 * Parameters:
		 *  - directory - specifies which directory to look in
		 */
		private static String[] loadSkins(String directory)
		{
			ArrayList files = new ArrayList();
			
			try
			{
				String[] names = Directory.GetFiles(directory, "*.skin");
				Skin skin = null;

				for (int i = 0; i < names.Length; i++)
				{
					try
					{
						// Any failure in this file is logged and its name recorded, and the
						// remaining files still load. A skin is registered once under every one of
						// its DeviceIDs.
						skin = loadSkin(names[i]);

						string company = skin.CompanyID.ToLower();
						string[] ids = skin.DeviceIDs;
						for (int j = 0; j < ids.Length; j++)
						{
							string key = company + DELIM + ids[j];
							ArrayList ar = (ArrayList)skins[key];
							if (ar == null)
							{
								ar = new ArrayList();
								skins.Add(key, ar);
							}
							ar.Add(skin);
						}
					}
					catch (Exception e)
					{
						System.Console.Error.WriteLine(System.DateTime.Now + ": Error loading skin '" + names[i] + "':\n" + e);
						files.Add(names[i]);
					}
				}
				
				String[] dir = Directory.GetDirectories(directory);
				for (int i = 0; i < dir.Length; i++)
				{
					// Subdirectories whose path starts with "(" are not loaded. Errors from nested
					// directories are merged into this list.
					if (!dir[i].Trim().StartsWith("("))
						files.AddRange(loadSkins(dir[i] + System.IO.Path.DirectorySeparatorChar));
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(System.DateTime.Now + ": Error loading skins: " + e);
			}

			// check for generic skins			
			Skin[] generic = getSkins("PrideDex", "Regular");
			if (generic.Length == 0)
			{
				generic = getSkins("PrideDex", "Short");
				if (generic.Length == 0)
				{
					generic = getSkins("PrideDex", "Long");
					if (generic.Length == 0)
					{
						Console.Error.WriteLine(System.DateTime.Now + ": Error loading skins: unable to find a generic skin");
						files.Add("Generic Skin File Not Found");
					}
				}
			}
			else
			{
				// fall back to the short skin if the regular one does not fit the screen
				int max = getMaxScale(generic[0]);
				// The Regular skin is replaced by Short only when a Short skin exists.
				if (max == 0)
				{
					Skin[] gen = getSkins("PrideDex", "Short");
					if (gen.Length > 0)
						generic = gen;
				}
			}
			
			if (generic.Length > 0)
				DefaultSkin = generic[0];
			
			return (String[])files.ToArray(typeof(String));
		}
		
		/* Loads skin by parsing skin file. If there are fatal parsing errors, an
		 * exception is thrown.
		 *
		 * Returns:
		 *  - the loaded skin
		 *
		 * Parameters:
		 *  - filename - skin file name for parsing
		 */
		private static Skin loadSkin(String filename)
		{
			StreamReader r = null;
			FileInfo fileInfo = null;
			char[] delim = {','};
			// create specified objects
			Hashtable parsed = new Hashtable(64);
			Skin skin = new Skin();
			
			try
			{
				fileInfo = new FileInfo(filename);
				r = File.OpenText(filename);
				
				
				String line = null;
				
				while ((line = r.ReadLine()) != null)
				{
					line = line.Trim();
					if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
						continue;
					
					int index = line.IndexOf("=");
					if (index < 0)
						throw new Exception("illegal skin attribute: " + line);
					
					String header = line.Substring(0, index).Trim();
					String[] values = (line.Substring(index+1)).Trim().Split(delim);
					if (values.Length == 0)
						throw new Exception("illegal skin attribute: " + line);
					
					for (index = 0; index < values.Length; index++)
						values[index] = values[index].Trim();
					
					// Headers are compared case-sensitively. Because File and Element are matched
					// by prefix, each line needs a distinct header, such as File1 and File2.
					// Images are added in file order, which is the order getMaxScale checks.
					if (parsed.Contains(header))
						throw new Exception("duplicate attribute '" + header + "'");
					
					parsed.Add(header, null);
					if (header.Equals("Name"))
					{
						skin.Name = values[0];
					}
					else if (header.StartsWith("File"))
					{
						skin.AddImage(fileInfo.DirectoryName + 
							Path.DirectorySeparatorChar + values[0]);
					}
					else if (header.EndsWith("Color"))
					{
						// Only BackgroundColor and HighlightColor are stored, and any other header
						// ending in Color is parsed and then dropped. Color.FromArgb throws for
						// components outside 0-255.
						if (values.Length != 3)
							throw new Exception("illegal color attribute: # of values not equal 3");
						
						int red = parseInt(values[0]);
						int green = parseInt(values[1]);
						int blue = parseInt(values[2]);
						Color c = Color.FromArgb(red, green, blue);
						
						if (header.StartsWith("Background"))
							skin.BackgroundColor = c;
						else if (header.StartsWith("Highlight"))
							skin.HighlightColor = c;
					}
					else if (header.Equals("CompanyID"))
					{
						skin.CompanyID = values[0];
					}
					else if (header.Equals("DeviceIDs"))
					{
						String[] v = new String[values.Length];
						Array.Copy(values, 0, v, 0, values.Length);
						skin.DeviceIDs = v;
					}
					else if (header.Equals("Devices"))
					{
						String[] v = new String[values.Length];
						Array.Copy(values, 0, v, 0, values.Length);
						skin.Devices = v;
					}
					else if (header.StartsWith("Element"))
					{
						int code = 0;
						Rectangle bounds = Rectangle.Empty;
						
						if (values.Length < 5 || values.Length > 7)
							throw new Exception("illegal element attribute: # of values not in range [5,6]");
						
						// check if last parameter is custom code
						if (values[values.Length - 1].StartsWith("0x"))
							code = parseInt(values[values.Length - 1]);
						
						bounds.X      = parseInt(values[1]);
						bounds.Y      = parseInt(values[2]);
						bounds.Width  = parseInt(values[3]);
						bounds.Height = parseInt(values[4]);
						
						SkinElement e;
						if (values.Length == 5)
							e = new SkinElement(values[0], bounds);
						else if (values.Length == 7)
							e = new SkinElement(values[0], values[5], code, bounds);
						else 
						{
							// With six values, a sixth value starting with "0x" becomes the code
							// and the string is null. A sixth value of "0x0" parses to 0, so it is
							// passed as the string.
							if (code == 0)
								e = new SkinElement(values[0], values[5], bounds);
							else
								e = new SkinElement(values[0], null, code, bounds);
						}
						
						skin.AddElement(e);
					}
				}
			}
			finally
			{
				// Any thrown exception aborts the whole file, but the reader is still closed.
				if (r != null) r.Close();
			}
			
			return skin;
		}
		
		/* Converts string to integer.
		 *
		 * Throw: FormatException - if conversion fails
		 *
		 * Returns:
		 *  - an integer
		 *
		 * Parameters:
		 *  - s - string representation of number
		 */
		private static int parseInt(String s)
		{
			// Only a lowercase "0x" selects hex. "0X1A" goes to the decimal parse and throws
			// FormatException.
			if (s.StartsWith("0x"))
				return Convert.ToInt32(s, 16);
			else
				return Convert.ToInt32(s);
		}

		// - Private fields -------------------------------------------------
		private static Hashtable skins = null;
		private static Skin defaultSkin = null;
	}
}
