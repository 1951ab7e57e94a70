using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using ZENMEZO.Common.TouchControls;
using ZENMEZO.Data;

namespace ZENMEZO.Tests
{
	// Jobs 7, 8, 9, 11 and 18: billing, order status, technician and settings, maintenance and
	// database change, exit. Each job runs through MainForm on the sample configuration.
	public class StatusTests
	{
		/// <summary>
		/// The setup needs the first form laid out, so SetUp runs right after the constructor has
		/// shown and activated MainForm.
		/// </summary>
		static ProgramRun NewRun()
		{
			ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm());
			Run.SetUp();
			return Run;
		}

		// The rows of a select, columns joined by ',', rows by ';'.
		static string Rows(ProgramRun Run, string Fields, string Table, string Where)
		{
			// q stays null if the select fails; DisposeReader is still called, and a failed select
			// gives the same "" as an empty result.
			SqlCeDataReader q = null;
			List<string> l = new List<string>();
			if (Run.App.DB1.SQLSelect(Fields, Table, Where, "", ref q))
				while (q.Read())
				{
					// The reader's columns are numbered from 1, so i + 1 is used for the result
					// and i for the array; with Fields "FeldId,FeldValue" a row becomes, for
					// example, "9,01.002".
					string[] c = new string[SQLUtilsCE.GetQueryColumns(q)];
					for (int i = 0; i < c.Length; i++)
						c[i] = SQLUtilsCE.GetQueryResultString(q, i + 1);
					l.Add(string.Join(",", c));
				}
			SQLUtilsCE.DisposeReader(q);
			return string.Join(";", l);
		}

		/// <summary>
		/// The cast throws InvalidCastException if the control with number CTyp has another type,
		/// so a changed step layout fails here at once.
		/// </summary>
		static T Get<T>(ProgramRun Run, int CTyp) where T : Control
		{
			return (T)Run.App.CurrentForm.GetControl(CTyp);
		}

		// Order list -> open (the first order, 1003) -> order menu (step 30) -> button.
		static void OrderMenu(ProgramRun Run, int Button)
		{
			Run.Click(305);
			Run.Click(321);
			Run.Click(Button);
		}

		static string Export(ProgramRun Run, string FeldIds)
		{
			// FeldIds goes into the IN list as it is, for example "8,9". ORDER BY Id gives the
			// expected strings a fixed row order.
			return Rows(Run, "FeldId,FeldValue", "ExportData", "AuftragId=1003 AND FeldId IN (" + FeldIds + ") ORDER BY Id");
		}

		// Job 7: list view (59), touch list (60), checked items (58) and several positions (67).
		[Fact]
		public void BillingPositionsGoToExportDataAndMData()
		{
			using (ProgramRun Run = NewRun())
			{
				OrderMenu(Run, 336);
				Get<ListView>(Run, 601).Items[1].Selected = true;
				Run.App.CurrentForm.GetControl(201).Text = "2";
				Run.Click(305);
				Assert.Equal(20, Run.App.CurrentStep);
				Assert.StartsWith("Abrechnung: Arbeitszeit (2,00 ME, ", Run.App.StepResults[0].ToString());
				Get<ListView>(Run, 601).Items[0].Selected = true;
				Get<CheckBox>(Run, 901).Checked = true;
				Run.Click(305);
				Assert.Equal(26, Run.App.CurrentStep);
				Assert.StartsWith("Abrechnung: Anfahrtspauschale (1 ME", Run.Text(101));

				Run.Click(311);
				OrderMenu(Run, 337);
				TouchListDefaultBox TL = Get<TouchListDefaultBox>(Run, 651);
				TL.SelectedIndex = 2;
				Run.Click(305);
				Assert.Equal(21, Run.App.CurrentStep);

				Run.Click(304);
				Run.Click(338);
				TL = Get<TouchListDefaultBox>(Run, 651);
				((TouchListDefaultCheckItem)TL.Items[0]).Checked = true;
				((TouchListDefaultCheckItem)TL.Items[2]).Checked = true;
				Get<TouchTextBoxDefault>(Run, 251).TextBoxText = "3";
				Run.Click(305);
				Assert.Equal(27, Run.App.CurrentStep);
				Assert.Equal("Anzahl der Abrechnungspositionen: 2", Run.Text(101));

				Run.Click(311);
				OrderMenu(Run, 339);
				Run.App.CurrentForm.GetControl(202).Text = "4";
				Run.Click(305);
				Assert.Equal(28, Run.App.CurrentStep);
				Assert.Equal("2 Abrechnungspositionen vermerkt", Run.Text(101));

				// FeldValue can itself hold a comma, as in "8,2,00", which is FeldId 8 with value
				// 2,00. The string is only compared as a whole and split on ';'.
				Assert.Equal("9,01.002;8,2,00;9,01.001;8,1;9,02.001;8,1;9,01.001;8,3,00;9,02.001;8,3,00;9,01.001;8,1;9,01.002;8,4,00",
					Export(Run, "8,9"));
				// The seven positions take the FeldIds 33000000 to 33000006 in turn, so m[0] is
				// the first position (2 units) and m[6] the last (4 units).
				string[] m = Rows(Run, "FeldId,FeldValue", "MData", "AuftragId=1003 AND FeldId>=33000000 ORDER BY FeldId").Split(';');
				Assert.Equal(7, m.Length);
				Assert.StartsWith("33000000,Arbeitszeit (2,00 ME, ", m[0]);
				Assert.StartsWith("33000006,Arbeitszeit (4,00 ME, ", m[6]);
			}
		}

		// Job 8: new appointment (62), done with the route rule (66), reset (63), on the way (61):
		// status and export rows, the SD folder backup and the send-only transfer; the status run
		// of the next start removes the reset order, the next exchange the finished one.
		[Fact]
		public void StatusMessagesWriteStatusSaveAndSend()
		{
			using (ProgramRun Run = NewRun())
			{
				string Sd = Run.DataPath + "MSMSave/1_demo/", Inbox = Run.PortalData + "demo/inbox";
				Run.Click(305);
				Run.Click(321);
				Run.App.CurrentForm.GetControl(201).Text = "20.06.2027 09:15";
				Run.Click(333);
				// The .* between the parts lets the check pass whatever date format the database
				// returns for Termin.
				Assert.Matches("^4,.*20.*2027 09:15", Rows(Run, "Status,Termin", "MAuftrag", "AuftragId=1003"));
				Assert.Equal("1,3;1,4;6,20.06.2027 09:15", Export(Run, "1,6"));
				Assert.True(File.Exists(Sd + "mobil.sdf"));
				Assert.Equal(2, Directory.GetFiles(Sd, "*mobil.sdf").Length);
				Assert.Single(Directory.GetFiles(Inbox, "ExportData_*"));
				Assert.True(Run.App.DB1.Connected);

				Run.Click(311);
				Run.Click(305);
				Run.Click(321);
				Get<CheckBox>(Run, 901).Checked = true;
				Run.Click(335);
				Assert.Equal("4", Rows(Run, "Status", "MAuftrag", "AuftragId=1003"));
				// The second row with FeldId 6 carries the time of the done message, so only its
				// digits and separators are checked.
				Assert.Matches("^6,20.06.2027 09:15;6,[0-9.]+ [0-9:]+;32,J$", Export(Run, "6,32"));

				Run.Click(311);
				OrderMenu(Run, 334);
				Assert.Equal("8", Rows(Run, "Status", "MAuftrag", "AuftragId=1003"));
				Assert.Equal("5,(durch Gerät)", Export(Run, "5"));
				Run.Close();
				// Start writes mobil.ini again for the same DataPath, so the new form opens the
				// database left by the run just closed.
				Run.Start(() => new ZENMEZO.Mobile.MSMWM6.MainForm());
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("MAuftrag", "AuftragId=1003"));
				// The restart adds a second FeldId 5 row with an empty value after the "(durch
				// Gerät)" row.
				Assert.Equal("5,(durch Gerät);5,", Export(Run, "5"));

				Run.Click(305);
				// Order 1003 is gone, so the test works on whatever order the list opens first and
				// keeps its id in A.
				string A = "AuftragId=" + Run.App.Auftrag;
				Run.Click(321);
				Run.Click(331);
				Assert.Equal("5", Rows(Run, "Status", "MAuftrag", A));
				// The portal acknowledges the finished order with status 5 in its next MAuftrag.
				string F = Run.PortalData + "demo/MAuftrag.xml";
				// Without RegexOptions.Singleline '.' does not cross a newline, so the match needs
				// AuftragId and Status on one line. ${1} is written in braces because "$15" would
				// mean group 15.
				File.WriteAllText(F, Regex.Replace(File.ReadAllText(F), "(<AuftragId>" + Run.App.Auftrag + "</AuftragId>.*?<Status>)2", "${1}5"));
				Run.Click(311);
				Run.Click(320);
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("MAuftrag", A));
				Assert.Equal(2, Run.App.DB1.SQLSelectCount("MAuftrag", "Status='3'"));
				// Inbox has five export files here, counting the ones sent earlier in this test.
				Assert.Equal(5, Directory.GetFiles(Inbox, "ExportData_*").Length);
			}
		}

		static string Sys(ProgramRun Run, string Ids)
		{
			return Rows(Run, "SysValue", "SysData", "Id IN (" + Ids + ") ORDER BY Id");
		}

		// Job 9: technician (69), system values with step variant and Outlook branch (70 -> 9 -> 75),
		// photo settings (71), automatic exchange (73); the values come back at the next start.
		[Fact]
		public void TechnicianAndSettingsAreStoredAndReadBack()
		{
			using (ProgramRun Run = NewRun())
			{
				Run.Click(321);
				Run.Click(331);
				Get<ListView>(Run, 601).Items[1].Selected = true;
				Run.Click(305);
				Assert.Equal("2;Erika Monteurin", Sys(Run, "2,7"));

				Run.Click(321);
				Run.Click(332);
				Run.App.CurrentForm.GetControl(201).Text = Run.DataPath + "sd/";
				Run.App.CurrentForm.GetControl(202).Text = "web.apn";
				Run.App.CurrentForm.GetControl(203).Text = "1234";
				Get<RadioButton>(Run, 802).Checked = true;
				Get<CheckBox>(Run, 901).Checked = true;
				Run.Click(321);
				Assert.Equal(9, Run.App.CurrentStep);
				Assert.True(Get<RadioButton>(Run, 801).Checked);
				Get<RadioButton>(Run, 803).Checked = true;
				Run.App.CurrentForm.GetControl(201).Text = "30";
				Run.Click(321);
				// Sys returns one column per row, so "1;…;30" lists the SysValues of the ids 17,
				// 23, 31, 32, 34 and 35 in Id order.
				Assert.Equal("1;" + Run.DataPath + "sd/;web.apn;1234;2;30", Sys(Run, "17,23,31,32,34,35"));
				Assert.Equal(17, Run.App.FixSteps[1]);

				Run.Click(321);
				Run.Click(333);
				Run.App.CurrentForm.GetControl(201).Text = "/fotos/";
				Run.App.CurrentForm.GetControl(202).Text = "X";
				Get<CheckBox>(Run, 901).Checked = true;
				Get<CheckBox>(Run, 902).Checked = true;
				Run.Click(321);
				Assert.Equal("/fotos/;X;2;1", Sys(Run, "8,9,10,19"));

				Run.Click(321);
				Run.Click(334);
				Assert.True(Run.App.ATimer.Enabled);
				Assert.Equal(5001, Run.App.ATimer.Interval);

				Run.Close();
				Run.Start(() => new ZENMEZO.Mobile.MSMWM6.MainForm());
				// These values come from the database at the new start, not from the state of the
				// closed form.
				Assert.Equal(new[] { 0, 17, 100 }, Run.App.FixSteps);
				Assert.Equal(2, Run.App.OutlookSync);
				Run.Click(321);
				Run.Click(332);
				Assert.True(Get<RadioButton>(Run, 802).Checked);
				Assert.Equal("web.apn", Run.Text(202));
			}
		}

		// Job 11: maintenance (97) removes the finished order older than 28 days with its photo;
		// database change (31 -> 94) swaps in the other database and asks for a restart.
		[Fact]
		public void MaintenanceAndDatabaseChange()
		{
			using (ProgramRun Run = NewRun())
			{
				Run.Click(321);
				Run.Click(333);
				Get<CheckBox>(Run, 902).Checked = true;
				Run.Click(321);
				OrderMenu(Run, 332);
				string Foto = Run.DataPath + "IMG_1.jpg";
				File.WriteAllText(Foto, "x");
				// FeldId 50 points at the photo file, so maintenance can delete it together with
				// the order.
				Run.App.DB1.ExecSQLStatement("INSERT INTO ExportData (AuftragId,FeldId,FeldValue,FeldBlob,Created,Creator) VALUES (1003,50,'" + Foto + "','3',GETDATE(),1)");
				// All rows of order 1003 are dated 30 days back, past the 28-day limit the job
				// uses.
				Run.App.DB1.ExecSQLStatement("UPDATE ExportData SET Created=" + SQLUtilsCE.SQLHKDate(System.DateTime.Now.AddDays(-30).ToString("dd.MM.yyyy HH:mm")) + " WHERE AuftragId=1003");
				Run.Click(311);
				Run.Click(321);
				Run.Click(336);
				// The counts are added, so the sum is zero only if the order is gone from
				// MAuftrag, MData and ExportData.
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("MAuftrag", "AuftragId=1003") + Run.App.DB1.SQLSelectCount("MData", "AuftragId=1003") + Run.App.DB1.SQLSelectCount("ExportData", "AuftragId=1003"));
				Assert.False(File.Exists(Foto));
				Assert.Equal(2, Run.App.DB1.SQLSelectCount("MAuftrag", "1=1"));
				Assert.Equal("0;0", Sys(Run, "13,14"));

				// A second .sdf file in the data folder gives the database change a second entry
				// to list.
				File.Copy(Run.DataPath + "mobil.sdf", Run.DataPath + "other.sdf");
				Run.Click(321);
				Run.Click(337);
				TouchListDefaultBox TL = Get<TouchListDefaultBox>(Run, 651);
				Assert.Equal("MSM Demo", ((TouchListMultilineItem)TL.Items[0]).Text);
				Assert.Equal("Neues Portal", ((TouchListMultilineItem)TL.Items[1]).Text);
				Run.Click(321);
				// The program ends there: no further step is laid out on the closed form, the database stays closed.
				Assert.Equal(new[] { "Das Programm wird beendet. Bitte starten Sie es neu!" }, Run.Messages);
				Assert.False(Run.App.DB1.Connected);
				Assert.False(Run.Form.Visible);
				Assert.True(File.Exists(Run.DataPath + "demo.sdf"));
				Assert.False(File.Exists(Run.DataPath + "other.sdf"));
			}
		}

		// Job 18: exit (308, and the control box) writes the export file, closes the database, backs up to the SD folder
		// and closes the program.
		[Fact]
		public void ExitWritesExportClosesAndBacksUp()
		{
			// The same checks run twice, each on its own fresh data folder: once for button 308,
			// once for closing the form itself.
			using (ProgramRun Run = NewRun())
			{
				Run.Click(308);
				Assert.True(File.Exists(Run.DataPath + "ExportData.xm_"));
				Assert.False(Run.App.DB1.Connected);
				Assert.Equal(2, Directory.GetFiles(Run.DataPath + "MSMSave/1_demo/", "*mobil.sdf").Length);
				Assert.False(Run.Form.Visible);
			}
			using (ProgramRun Run = NewRun())
			{
				Run.Form.Close();
				Assert.True(File.Exists(Run.DataPath + "ExportData.xm_"));
				Assert.False(Run.App.DB1.Connected);
				Assert.Equal(2, Directory.GetFiles(Run.DataPath + "MSMSave/1_demo/", "*mobil.sdf").Length);
			}
		}
	}
}
