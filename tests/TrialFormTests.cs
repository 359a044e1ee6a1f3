using System;
using Remote;
using Xunit;

public class TrialFormTests
{
	[Theory]
	[InlineData(0, false)]
	[InlineData(13, false)]
	[InlineData(14, true)]
	public void TheTrialExpiresFourteenDaysAfterItBegan(int daysAgo, bool expired)
	{
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
		RemoteMain.INSTALL_DATE = DateTime.Today.AddDays(-daysAgo);
		TrialForm form = new TrialForm("TESTID");
		Assert.Equal(expired, form.isExpired());
		form.Dispose();
	}
}
