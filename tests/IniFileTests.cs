/*
 * Checks the INI reader and writer on temporary files, through both the static calls and an
 * IniFile instance.
 */
using System.IO;
using INI;
using Xunit;

public class IniFileTests
{
	[Fact]
	public void ReadGivesTheDefaultForAMissingFileSectionOrKey()
	{
		string path = Path.GetTempFileName();
		File.Delete(path);
		Assert.Equal("d", IniFile.ReadValue(path, "network", "port", "d"));
		File.WriteAllText(path, "[network]\nport=7000\n");
		Assert.Equal("d", IniFile.ReadValue(path, "skins", "port", "d"));
		Assert.Equal("d", new IniFile(path).ReadValue("network", "mode", "d"));
		// Section and key names match without regard to case.
		Assert.Equal("7000", new IniFile(path).ReadValue("NETWORK", "Port", "d"));
	}

	[Fact]
	public void WriteChangesTheKeyInPlaceAndKeepsEveryOtherLine()
	{
		string path = Path.GetTempFileName();
		File.WriteAllText(path, "; settings\n[network]\nPort = 6868\nmode=1\n\n[skins]\nvisible=1\n");
		IniFile.WriteValue(path, "Network", "port", "7000");
		IniFile.WriteValue(path, "network", "debug", "1");
		new IniFile(path).WriteValue("presentation", "scale", "50");
		// The existing key keeps its place but takes the name and spacing of the write. A new key
		// goes after the section's last key, before its blank line, and a new section is appended
		// at the end.
		Assert.Equal(new string[] { "; settings", "[network]", "port=7000", "mode=1", "debug=1", "",
			"[skins]", "visible=1", "[presentation]", "scale=50" }, File.ReadAllLines(path));
	}

	[Fact]
	public void WriteCreatesAMissingFile()
	{
		string path = Path.GetTempFileName();
		File.Delete(path);
		IniFile.WriteValue(path, "skins", "download", "T650,");
		Assert.Equal("T650,", IniFile.ReadValue(path, "skins", "download", ""));
	}
}
