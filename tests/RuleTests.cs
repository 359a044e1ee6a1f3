/*
 * Checks rules that can be tested without a live connection: packet bytes, skin file loading and
 * the choice of generic skin, skin list lines, the window region built from a bitmap, and the
 * registration helpers. Only SkinFileTests joins the App collection, since its files go under
 * App.Dir and Skins.DIR; private members are reached by reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Remote;
using Xunit;

public class PacketTests
{
	[Fact]
	public void ACommandPacketParsesFromItsBytes()
	{
		CommandPacket p = new CommandToHandheldPacket(MinorMessageType.ScreenTap, new byte[] { 0, 12, 0, 34 });
		byte[] b = p.ToByteArray();
		// The four length bytes count what follows them, 8 of the 12 here: major 8, minor 84, two
		// zero bytes, then the data.
		Assert.Equal(new byte[] { 0, 0, 0, 8, 8, 84, 0, 0, 0, 12, 0, 34 }, b);
		CommandPacket q = CommandPacket.Parse(b, 0);
		Assert.Equal(MajorMessageType.CommandToHandheld, q.MajorType);
		Assert.Equal(MinorMessageType.ScreenTap, q.MinorType);
		Assert.Equal(new byte[] { 0, 12, 0, 34 }, q.Data);
	}

	[Theory]
	[InlineData(new byte[] { 0, 0, 0, 4, 8, 84 })]
	[InlineData(new byte[] { 0, 0, 0, 9, 8, 84, 0, 0, 1, 2, 3, 4 })]
	[InlineData(new byte[] { 0, 0, 0, 3, 8, 84, 0, 0, 1, 2, 3, 4 })]
	public void ACommandPacketOfAShortOrOverlongLengthIsRefused(byte[] b)
	{
		// Lengths 4 and 9 claim more bytes than the array holds; length 3 counts fewer bytes than
		// follow it.
		Assert.Throws<ArgumentOutOfRangeException>(delegate () { CommandPacket.Parse(b, 0); });
	}

	[Fact]
	public void AResponseParsesItsCommandAndData()
	{
		ResponsePacket p = ResponsePacket.Parse(new byte[] { 9, 0, 0, 0, 6, 2, 8, 68, 0, 2, 7 }, 1);
		Assert.Equal(MajorMessageType.ErrorResponse, p.ResponseType);
		Assert.Equal(MajorMessageType.CommandToHandheld, p.CommandMajorType);
		Assert.Equal(MinorMessageType.DBList, p.CommandMinorType);
		Assert.Equal(new byte[] { 2, 7 }, p.Data);
		// Parsing starts at offset 1, so the leading 9 is skipped. The length 6 counts the
		// response type 2, the command types 8 and 68, a zero byte and the data 2,7, and
		// toByteArray gives those bytes back.
		Assert.Equal(new byte[] { 0, 0, 0, 6, 2, 8, 68, 0, 2, 7 }, p.toByteArray());
	}

	[Theory]
	[InlineData(new byte[] { 0, 0, 0, 9, 1, 8, 68, 0, 1 })]
	[InlineData(new byte[] { 0, 0, 0, 2, 1, 8, 68, 0, 1 })]
	public void AResponseOfAShortOrOverlongLengthIsRefused(byte[] b)
	{
		// Assert.Throws matches the exact type, so these must throw ArgumentException itself, not
		// the ArgumentOutOfRangeException a command packet throws.
		Assert.Throws<ArgumentException>(delegate () { ResponsePacket.Parse(b, 0); });
	}
}

[Collection("App")]
public class SkinFileTests
{
	/// <summary>
	/// Writes a 100 by 200 bitmap and a skin file that names it, then runs the private loader.
	/// TargetInvocationException is unwrapped so tests see the loader's own exception and message.
	/// </summary>
	static Skin Load(string text)
	{
		string dir = Path.Combine(App.Dir, "SkinFiles");
		Directory.CreateDirectory(dir);
		using (Bitmap b = new Bitmap(100, 200))
			b.Save(Path.Combine(dir, "test.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
		File.WriteAllText(Path.Combine(dir, "test.skin"), "File1 = test.bmp\n" + text);
		try
		{
			return (Skin) typeof(Skins).GetMethod("loadSkin", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { Path.Combine(dir, "test.skin") });
		}
		catch (TargetInvocationException e)
		{
			throw e.InnerException;
		}
	}

	[Theory]
	[InlineData("Name = A\nName = B\n", "duplicate attribute 'Name'")]
	[InlineData("Element1 = LCD, 0, 0, 10\n", "illegal element attribute: # of values not in range [5,6]")]
	[InlineData("Element1 = Antenna2, 0, 0, 10, 10\n", "unsupported element 'Antenna2'")]
	[InlineData("Element1 = LCD, 0, 0, 101, 10\n", "invalid element bounds: LCD > {X=0,Y=0,Width=101,Height=10}")]
	[InlineData("BackgroundColor = 1, 2\n", "illegal color attribute: # of values not equal 3")]
	public void ASkinFileWithAnErrorIsRefused(string text, string message)
	{
		// The LCD of width 101 fails because it is wider than the 100-pixel bitmap Load writes.
		Assert.Equal(message, Assert.ThrowsAny<Exception>(delegate () { Load(text); }).Message);
	}

	[Fact]
	public void ASkinFileGivesItsScreenButtonsAndIds()
	{
		Skin s = Load("CompanyID = Palm\nDeviceIDs = Zi72, Zi71\nElement1 = LCD, 10, 20, 80, 80\nElement2 = HomeButton, 0, 150, 20, 20, 0x0201\n");
		Assert.Equal(new Size(80, 80), s.ScreenSize);
		// The IDs are written as Zi72, Zi71 and come back sorted.
		Assert.Equal(new string[] { "Zi71", "Zi72" }, s.DeviceIDs);
		Assert.Equal(ElementType.CUSTOM, s.Elements[1].Type);
		// A HomeButton with a sixth value becomes a CUSTOM element with that value as its code,
		// and Clone keeps the code.
		Assert.Equal(0x201, s.Elements[1].CustomCode);
		Assert.Equal(0x201, ((SkinElement) s.Elements[1].Clone()).CustomCode);
	}

	[Fact]
	public void ABrokenSkinInASubfolderIsReported()
	{
		string dir = Path.Combine(Skins.DIR, "Broken");
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "broken.skin"), "Name = A\nName = B\n");
		try
		{
			Assert.Contains(Path.Combine(dir, "broken.skin"), Skins.loadSkins());
		}
		finally
		{
			// Deleting the folder and loading again restores the skin list without the broken
			// skin.
			Directory.Delete(dir, true);
			Skins.loadSkins();
		}
	}

	[Fact]
	public void TheWindowRegionCoversTheSkinsVisiblePixels()
	{
		FieldInfo path = typeof(SkinForm).GetField("gpath", BindingFlags.NonPublic | BindingFlags.Static);
		object shown = path.GetValue(null);
		// The static path is cleared before CreateFormRegion runs and put back in finally, so the
		// live window keeps its own.
		path.SetValue(null, null);
		try
		{
			using (Bitmap b = new Bitmap(8, 2))
			{
				using (Graphics g = Graphics.FromImage(b))
					g.Clear(Color.White);
				b.SetPixel(2, 0, Color.Black);
				b.SetPixel(3, 0, Color.Black);
				b.SetPixel(5, 1, Color.Black);
				typeof(SkinForm).GetMethod("CreateFormRegion", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { b });
			}
			using (Region region = new Region((System.Drawing.Drawing2D.GraphicsPath) path.GetValue(null)))
				for (int y = 0; y < 2; y++)
					for (int x = 0; x < 8; x++)
						Assert.Equal((y == 0 && (x == 2 || x == 3)) || (y == 1 && x == 5), region.IsVisible(x, y));
		}
		finally
		{
			path.SetValue(null, shown);
		}
	}

	[Theory]
	[InlineData(160, 160, "Short")]
	[InlineData(320, 320, "Regular")]
	[InlineData(320, 480, "Long")]
	[InlineData(240, 240, null)]
	[InlineData(320, 240, null)]
	public void TheGenericSkinFitsTheScreenSize(uint w, uint h, string device)
	{
		Skin s = Skins.getGenericSkin(w, h, false);
		// Of these sizes, only 160x160, 320x320 and 320x480 get a generic skin; 240x240 and
		// 320x240 give null.
		Assert.Equal(device, s == null ? null : s.DeviceIDs[0]);
	}

	[Theory]
	[InlineData("Palm Zire 72 = 2, Zi72, Zire72.skin", 2, new string[] { "Zi72" })]
	[InlineData("Palm Treo 650 = H102, D053, Treo650.skin", 1, new string[] { "H102", "D053" })]
	public void ASkinListLineGivesNameVersionIdsAndFile(string line, int version, string[] ids)
	{
		SkinManager.Skin s = SkinManager.Skin.Parse(line);
		Assert.Equal(line.Substring(0, line.IndexOf(" = ")), s.Name);
		Assert.Equal(version, s.Version);
		Assert.Equal(ids, s.DeviceIDs);
		// The version is 2 when the first value is that number, and 1 when the line has no
		// version, as when H102 comes first.
		Assert.Equal(line.Substring(line.LastIndexOf(' ') + 1), s.FileName);
	}
}

public class RegisterTests
{
	[Fact]
	public void AHotSyncIdIsCleanedToUpperCaseWithoutSpaces()
	{
		string id = "Joe's palm {7}";
		Register.CleanHotSyncID(ref id);
		// Upper case, with spaces and braces dropped and the apostrophe kept.
		Assert.Equal("JOE'SPALM7", id);
	}

	[Fact]
	public void ACodeThatIsNotTheDevicesIsRefusedAndAFutureTrialStartCountsAsExpired()
	{
		Register.Init();
		RegistryKey names = Registry.CurrentUser.CreateSubKey("Software\\PrideDex\\HandShare\\" +
			System.Windows.Forms.Application.ProductVersion + "\\NAMES");
		names.SetValue("FUTURE", DateTime.Today.AddDays(3).ToShortDateString());
		names.Close();
		DateTime start;
		Assert.False(Register.RegisterDevice("future", "A123456789", out start));
		Assert.Equal(DateTime.Today.AddDays(-14), start);
		// A trial start 3 days ahead is reported as 14 days back, and neither code registers the
		// device.
		Assert.False(Register.RegisterDevice("future", "B123456789", out start));
	}
}
