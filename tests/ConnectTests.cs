/*
 * Drives connection setup against the shared running HandShare through a TestHandheld link, in
 * three cases: a normal trial connect, a handheld of another protocol version, and a trial whose
 * registry start lies 14 days back. Each test ends with App.Disconnect, so the next one finds
 * HandShare listening again.
 */
using System;
using Microsoft.Win32;
using Remote;
using Xunit;

[Collection("App")]
public class ConnectTests
{
	[Fact]
	public void AnUnregisteredHandheldIsIdentifiedAndConnectsInTrial()
	{
		TestHandheld h = App.Connect();
		Assert.True(RemoteMain.Trial);
		Assert.Equal("DalveVan HandShare (Connected)", App.Form.Text);
		Assert.Equal("TnT5", App.Get<net>("network").device);
		App.Disconnect(h);
		Assert.Equal("DalveVan HandShare (Disconnected)", App.Form.Text);
	}

	[Fact]
	public void AnotherProtocolVersionIsRefused()
	{
		TestHandheld h = App.Handheld(App.Port, false);
		// Protocol version 4, where App.Connect identifies with 3; the refusal shows a message box
		// and no connection is made.
		h.Identify(4, 5, 0, "PalmTnT5");
		Assert.Contains("does not match Handheld version 4",
			App.CloseMessage("DalveVan HandShare"));
		Assert.False(RemoteMain.isConnected());
		App.Disconnect(h);
	}

	[Fact]
	public void AnExpiredTrialIsRefused()
	{
		RegistryKey names = Registry.CurrentUser.CreateSubKey("Software\\PrideDex\\HandShare\\" +
			System.Windows.Forms.Application.ProductVersion + "\\NAMES");
		names.SetValue("EXPIRED", DateTime.Today.AddDays(-14).ToShortDateString());
		names.Close();
		TestHandheld h = App.Handheld(App.Port, false);
		h.Identify(3, 5, 0, "PalmXPRD");
		App.Close(App.Window("DalveVan HandShare - Trial"));
		h.Expect(TestHandheld.DISCONNECT);
		Assert.False(RemoteMain.isConnected());
		App.Disconnect(h);
	}
}
