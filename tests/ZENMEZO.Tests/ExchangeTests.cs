using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZENMEZO.Mobile;

namespace ZENMEZO.Tests
{
	// The exchange with the transfer portal (stand-in with the sample configuration).
	public class ExchangeTests
	{
		static ProgramRun NewDevice()
		{
			ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm());
			Run.SetUp();
			return Run;
		}

		static void Portal(ProgramRun Run, string File_, string Row)
		{
			File.WriteAllText(Run.PortalFile(File_), File.ReadAllText(Run.PortalFile(File_)).Replace("</NewDataSet>", Row + "</NewDataSet>"));
		}

		static void NewPortalOrder(ProgramRun Run, int Id)
		{
			Portal(Run, "MAuftrag.xml", "<MAuftrag><AuftragId>" + Id + "</AuftragId><Project>1</Project><MobilApp>100</MobilApp><AuftragBez>Neu</AuftragBez><Status>2</Status><Termin>20.06.2027 09:00</Termin><Route /><Data1>Neustadt</Data1><Data2>Ring</Data2><Data3>3</Data3><Data4 /><Data5 /></MAuftrag>");
			Portal(Run, "MData.xml", "<MData><AuftragId>" + Id + "</AuftragId><FeldId>1</FeldId><FeldValue>2</FeldValue><Status /></MData>");
		}

		static void SetPortalSysData(ProgramRun Run, int Id, string Value)
		{
			string s = File.ReadAllText(Run.PortalFile("SysData.xml"));
			int i = s.IndexOf("<Id>" + Id + "</Id>");
			int j = s.IndexOf("</SysData>", i);
			File.WriteAllText(Run.PortalFile("SysData.xml"), s.Substring(0, i) + "<Id>" + Id + "</Id><SysValue>" + Value + "</SysValue>" + s.Substring(j));
		}

		// Job 2: setup against the portal downloads and imports the tables and shows the order list.
		[Fact]
		public void SetupImportsPortalTablesAndShowsOrderList()
		{
			using (ProgramRun Run = NewDevice())
			{
				Assert.Empty(Run.Messages);
				Assert.Equal(Run.App.FixSteps[0], Run.App.CurrentStep);
				Assert.Equal(3, Run.App.DB1.SQLSelectCount("MAuftrag", "Status='3'"));
				Assert.True(Run.App.DB1.SQLSelectCount("MApplication", "MobilApp=1") > 0);
				Assert.True(Run.App.CurrentForm.GetControl(1321).Visible);
			}
		}

		// A wrong parameter or an unreachable portal ends in the program's message on the setup screen.
		[Fact]
		public void SetupWithWrongParameterOrUnreachablePortalShowsMessage()
		{
			using (ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm()))
			{
				Run.SetUp("falsch", null);
				Run.SetUp("demo", "http://127.0.0.1:1/");
				Assert.Equal(2, Run.Messages.FindAll(m => m.StartsWith("Beim Empfang der Daten ist ein Fehler aufgetreten")).Count);
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("MApplication", "1=1"));
			}
		}

		// Job 10: the full exchange (98) sends the device's rows and fetches new orders; 96 (from the menu) fetches the handbook.
		[Fact]
		public void FullExchangeSendsExportAndFetchesNewOrdersAndHandbook()
		{
			using (ProgramRun Run = NewDevice())
			{
				NewPortalOrder(Run, 1004);
				Run.Click(320);
				Assert.Equal(Run.App.FixSteps[0], Run.App.CurrentStep);
				Assert.Equal(1, Run.App.DB1.SQLSelectCount("MAuftrag", "AuftragId=1004"));
				string Sent = File.ReadAllText(Run.Inbox()[0]);
				Assert.Contains("<AuftragId>1001</AuftragId>\n    <FeldId>1</FeldId>\n    <FeldValue>3</FeldValue>", Sent.Replace("\r", ""));
				Run.Click(321);
				Run.Click(338);
				Assert.True(File.Exists(Run.DataPath + "AGGHB.sdf"));
				Assert.Empty(Run.Messages);
			}
		}

		// ImportTable: MData keeps the device's own edits, Monteure is replaced whole, an order the portal
		// deletes (status 8) is reported back; SysData for another device stops the import.
		[Fact]
		public void ImportKeepsLocalEditsReplacesTablesAndRefusesOtherDevice()
		{
			using (ProgramRun Run = NewDevice())
			{
				Assert.True(Run.App.DB1.SQLUpdate("MData", "FeldValue='lokal',Status='1'", "AuftragId=1002 AND FeldId=20"));
				File.WriteAllText(Run.PortalFile("MData.xml"), File.ReadAllText(Run.PortalFile("MData.xml")).Replace("Schlüssel beim Hausmeister", "Portal"));
				Portal(Run, "MData.xml", "<MData><AuftragId>1001</AuftragId><FeldId>20</FeldId><FeldValue>Hinweis</FeldValue><Status /></MData>");
				File.WriteAllText(Run.PortalFile("Monteure.xml"), "<NewDataSet><Monteure><MonteurId>9</MonteurId><Monteur>Neu</Monteur></Monteure></NewDataSet>");
				File.WriteAllText(Run.PortalFile("MAuftrag.xml"), File.ReadAllText(Run.PortalFile("MAuftrag.xml")).Replace("<Status>2</Status><Termin>16.06.2027", "<Status>8</Status><Termin>16.06.2027"));
				Run.Click(320);
				int Rows = 0;
				Assert.Equal("lokal", Run.App.DB1.GetSQLTableStringValue("MData", "AuftragId=1002 AND FeldId", "20", "FeldValue", ref Rows));
				Assert.Equal("Hinweis", Run.App.DB1.GetSQLTableStringValue("MData", "AuftragId=1001 AND FeldId", "20", "FeldValue", ref Rows));
				Assert.Equal(1, Run.App.DB1.SQLSelectCount("Monteure", "1=1"));
				Assert.Equal(1, Run.App.DB1.SQLSelectCount("ExportData", "AuftragId=1003 AND FeldId=5"));

				SetPortalSysData(Run, 6, "Demo-2");
				NewPortalOrder(Run, 1005);
				Run.Click(320);
				Assert.Contains("Die Importdaten sind für das Gerät Demo-2 und nicht für dieses Gerät bestimmt!", Run.Messages);
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("MAuftrag", "AuftragId=1005"));
			}
		}

		// The export file holds the marker row and the rows after the portal's LastExportId (SysData 13).
		[Fact]
		public void ExportHoldsRowsAfterLastExportId()
		{
			using (ProgramRun Run = NewDevice())
			{
				SetPortalSysData(Run, 13, "3");
				Run.Click(320);
				Run.Click(320);
				string Sent = File.ReadAllText(Run.Inbox()[Run.Inbox().Length - 1]);
				Assert.Contains("<Id>1</Id>", Sent);
				Assert.DoesNotContain("<Id>2</Id>", Sent);
				Assert.DoesNotContain("<Id>3</Id>", Sent);
				Assert.Contains("<Id>4</Id>", Sent);

				// Above the size limit (SysData 14) the export is cut before the rows of a later order.
				Run.App.DB1.SQLUpdate("SysData", "SysValue='0'", "Id=13");
				Run.App.DB1.SQLUpdate("SysData", "SysValue='" + (Sent.Length / 2) + "'", "Id=14");
				Run.App.ReadSysData();
				Run.Click(320);
				string Reduced = File.ReadAllText(Run.Inbox()[Run.Inbox().Length - 1]);
				Assert.Contains("<Id>1</Id>", Reduced);
				Assert.DoesNotContain("<AuftragId>1003</AuftragId>", Reduced);
			}
		}

		// The timed exchange (row 1101 arms timer 30000, SysData 36) and the send-only exchange after a status message.
		[Fact]
		public void TimedExchangeRunsAndSendOnlyExchangeOnlySends()
		{
			using (ProgramRun Run = NewDevice())
			{
				int Sent = Run.Inbox().Length;
				NewPortalOrder(Run, 1004);
				Run.App.AutoTransferHTTP(true);
				Assert.Equal(Sent + 1, Run.Inbox().Length);
				Assert.Equal(0, Run.App.DB1.SQLSelectCount("MAuftrag", "AuftragId=1004"));

				Run.App.UpdateDeviceData(36, "1");
				Run.App.ReadSysData();
				Run.App.ExecWinApp("/bin/true", 30000);
				Assert.True(Run.App.ATimer.Enabled);
				typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Run.App.ATimer, new object[] { EventArgs.Empty });
				Assert.Equal(1, Run.App.DB1.SQLSelectCount("MAuftrag", "AuftragId=1004"));
				Assert.False(Run.App.ATimer.Enabled);
			}
		}
	}
}
