/*
 * Starts the WM6 main form on a fresh data folder and checks the database, setup screen and
 * tables, then restarts with the Motorola form on the same folder to show it reopens that database
 * without any message box.
 */
using System.Data.SqlServerCe;
using System.IO;
using Xunit;
using ZENMEZO.Data;
using ZENMEZO.Mobile;

namespace ZENMEZO.Tests
{
	// Job 1: the first activation of MainForm runs MAppRun; a new device gets mobil.sdf and the setup screen.
	public class StartTests
	{
		[Fact]
		public void NewDeviceCreatesDatabaseAndShowsSetupThenReopensIt()
		{
			using (ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm()))
			{
				Assert.True(File.Exists(Run.DataPath + "mobil.sdf"));
				Assert.Equal("Konfigurations-URL:", Run.Text(101).Trim());
				Assert.Equal("Konfigurations-Parameter:", Run.Text(103).Trim());
				Assert.Equal("Proxy-Server:", Run.Text(105).Trim());
				Assert.Equal("Initialisierung...", Run.Text(398).Trim());
				foreach (int CTyp in new[] { 201, 202, 203, 398 })
					Assert.True(Run.App.CurrentForm.GetControl(CTyp).Visible);
				foreach (string Table in new[] { "MApplication", "MAuftrag", "MData", "Monteure", "SysData", "MProjectLV", "MMaterial", "MValues", "ExportData" })
				{
					// The count is discarded; only SQLExecError shows whether the table exists.
					Run.App.DB1.SQLSelectCount(Table, "1=1");
					Assert.False(Run.App.DB1.SQLExecError, Table);
				}
				Assert.True(Run.App.DB1.ExecSQLStatement("CREATE TABLE Probe (x INT)"));
				Run.Close();

				Run.Start(() => new ZENMEZO.Mobile.MSMMotorola.MainForm());
				// Probe exists only in the first start's database, so counting it checks that the
				// second start reopened that file.
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("Probe", "1=1"));
				Assert.Empty(Run.Messages);
			}
		}
	}
}
