using Xunit;
using ZENMEZO.Mobile;

namespace ZENMEZO.Tests
{
	// Job 2: setup against the portal stand-in downloads and imports the tables and shows the order list.
	public class ExchangeTests
	{
		[Fact]
		public void SetupImportsPortalTablesAndShowsOrderList()
		{
			using (ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm()))
			{
				Run.SetUp();
				Assert.Empty(Run.Messages);
				Assert.Equal(Run.App.FixSteps[0], Run.App.CurrentStep);
				Assert.Equal(3, Run.App.DB1.SQLSelectCount("MAuftrag", "1=1"));
				Assert.True(Run.App.DB1.SQLSelectCount("MApplication", "1=1") > 0);
				Assert.Equal("demo", Run.App.HTTPKonf);
				Assert.True(Run.App.CurrentForm.GetControl(1321).Visible);
			}
		}
	}
}
