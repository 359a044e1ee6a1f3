/*
 * Checks that screens from the handheld decode to the right pixels: units built from an index
 * function are optionally run-length encoded, wrapped in a screen header and sent through
 * App.Screen, and every pixel of the returned bitmap is compared with the colour table.
 */
using System;
using System.Drawing;
using Xunit;

[Collection("App")]
public class ScreenTests
{
	static int Pattern(int x, int y)
	{
		// Gives stripes 8 pixels wide and 3 rows tall that cycle through entries 0-3; for example
		// x=17, y=7 gives (2+2)%4 = 0.
		return (x / 8 + y / 3) % 4;
	}

	static void AssertPixels(Bitmap b, Func<int, int, int> index)
	{
		Assert.Equal(new Size(160, 160), b.Size);
		for (int y = 0; y < 160; y++)
			for (int x = 0; x < 160; x++)
				Assert.Equal(TestScreen.Colors[index(x, y)].ToArgb(), b.GetPixel(x, y).ToArgb());
	}

	[Theory]
	[InlineData(1, false)]
	[InlineData(2, false)]
	[InlineData(4, false)]
	[InlineData(8, false)]
	[InlineData(16, false)]
	[InlineData(1, true)]
	[InlineData(2, true)]
	[InlineData(4, true)]
	[InlineData(8, true)]
	[InlineData(16, true)]
	public void ScreensOfEachDepthDecodeToTheirPixels(int depth, bool compressed)
	{
		Func<int, int, int> index = depth == 1 ? (Func<int, int, int>) delegate (int x, int y) { return Pattern(x, y) % 2; } : Pattern;
		byte[] units = TestScreen.Units(160, 160, depth, index);
		TestHandheld h = App.Connect();
		Bitmap b = App.Screen(h, TestScreen.Make(160, 160, depth, compressed,
			compressed ? TestScreen.Encode(units, depth == 16 ? 2 : 1, 0) : units));
		AssertPixels(b, index);
		App.Disconnect(h);
	}

	[Theory]
	[InlineData(4)]
	[InlineData(8)]
	public void SkippedPixelsOfACompressedScreenKeepTheLastOne(int depth)
	{
		Func<int, int, int> second = delegate (int x, int y) { return y < 80 ? Pattern(x, y) : 3 - Pattern(x, y); };
		TestHandheld h = App.Connect();
		App.Screen(h, TestScreen.Make(160, 160, depth, true, TestScreen.Encode(TestScreen.Units(160, 160, depth, Pattern), 1, 0)));
		byte[] units = TestScreen.Units(160, 160, depth, second);
		// The skip count covers the top 80 rows, which must keep the first screen's pixels; those
		// equal the second pattern there.
		Bitmap b = App.Screen(h, TestScreen.Make(160, 160, depth, true, TestScreen.Encode(units, 1, units.Length / 2)));
		AssertPixels(b, second);
		App.Disconnect(h);
	}
}
