/*
 * Moves the install date back and asks a TrialForm, made on the UI thread, whether it expired: 13
 * days back has not, 14 has.
 */
using System;
using Remote;
using Xunit;

[Collection("App")]
public class TrialFormTests
{
	[Theory]
	[InlineData(0, false)]
	[InlineData(13, false)]
	[InlineData(14, true)]
	public void TheTrialExpiresFourteenDaysAfterItBegan(int daysAgo, bool expired)
	{
		RemoteMain.INSTALL_DATE = DateTime.Today.AddDays(-daysAgo);
		bool isExpired = !expired;
		App.UI(delegate ()
		{
			TrialForm form = new TrialForm("TESTID");
			isExpired = form.isExpired();
			form.Dispose();
		});
		Assert.Equal(expired, isExpired);
	}
}
