using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZENMEZO.Mobile;

namespace ZENMEZO.Tests
{
	// Jobs 12-15 and 17: photos, GPS, barcode, Outlook appointments and a step's external actions, through
	// the device functions (step 44) that an order's "Geräte" button (388) opens.
	public class DeviceJobTests
	{
		static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/";

		// Sets up against the portal, opens the first order (order list "Öffnen") and its step 44.
		static ProgramRun OpenDevices(Func<MAppForm> NewMainForm)
		{
			ProgramRun Run = new ProgramRun(NewMainForm);
			Run.SetUp();
			Run.Click(305);
			Run.Click(388);
			Assert.Equal(44, Run.App.CurrentStep);
			return Run;
		}

		// Lets the program's timers and posted events run until Done or Seconds pass.
		static bool Wait(Func<bool> Done, int Seconds)
		{
			DateTime End = DateTime.Now.AddSeconds(Seconds);
			while (!Done() && DateTime.Now < End)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
			return Done();
		}

		// A stand-in's input file (MSM_..._FILE) for the duration of a test.
		static string DeviceFile(ProgramRun Run, string Variable, string Text)
		{
			string f = Run.DataPath + Variable + ".txt";
			File.WriteAllText(f, Text);
			Environment.SetEnvironmentVariable(Variable, f);
			return f;
		}

		// A device setting as the portal or a settings step leaves it (ReadSysData also reloads the step).
		static void SetSysData(ProgramRun Run, int Id, string Value)
		{
			int Step = Run.App.CurrentStep;
			Run.App.DB1.SQLUpdate("SysData", "SysValue='" + Value + "'", "Id=" + Id);
			Run.App.ReadSysData();
			Run.App.CurrentStep = Step;
		}

		[Fact]
		public void PhotoTakenShownStoredAssignedAndSent()
		{
			using (ProgramRun Run = OpenDevices(() => new ZENMEZO.Mobile.MSMWM6.MainForm()))
			{
				SetSysData(Run, 30, "1280");
				SetSysData(Run, 8, Home);
				Run.Click(321);
				Assert.Equal(90, Run.App.CurrentStep);
				string Foto = Run.Form.FotoResult.FotoFile, Moved = Foto.Replace(".jpg", "x.jpg"), Assigned = Home + "MSMFotos/" + Path.GetFileName(Moved).Replace(".jpg", "_C.jpg");
				try
				{
					Assert.Equal(new System.Drawing.Size(1280, 960), (Run.App.CurrentForm.GetControl(1201) as PictureBox).Image.Size);
					Thread.Sleep(1100);
					Run.Click(310);
					Assert.Equal(44, Run.App.CurrentStep);
					Assert.Equal(1, Run.App.DB1.SQLSelectCount("ExportData", "FeldId=50 AND FeldBlob='1' AND FeldValue='" + Foto + "'"));

					// The file was moved: 91 finds it in FotoPath by its time and 310 assigns it, scaled to 640.
					File.Move(Foto, Moved);
					SetSysData(Run, 30, "640");
					SetSysData(Run, 10, "2");
					Run.Click(322);
					Assert.Equal(91, Run.App.CurrentStep);
					Assert.Contains(Moved, Run.Text(104));
					Assert.True(Run.App.CurrentForm.GetControl(310).Visible);
					Run.Click(310);
					Assert.Equal(1, Run.App.DB1.SQLSelectCount("ExportData", "FeldBlob='0' AND FeldValue='" + Assigned.Replace("/MSMFotos/", "\\MSMFotos\\") + "'"));
					using (System.Drawing.Image i = System.Drawing.Image.FromFile(Assigned))
						Assert.Equal(640, i.Width);
					// Shown again in 91 from its stored (backslash) path.
					Run.Click(304);
					Run.Click(322);
					Assert.Contains("(640x480)", Run.Text(104));

					// Sent with the exchange and marked sent.
					Run.Click(304);
					Run.Click(304);
					Run.Click(311);
					Run.Click(320);
					Assert.Equal(0, Run.App.CurrentStep);
					Assert.Equal(1, Run.App.DB1.SQLSelectCount("ExportData", "FeldBlob='2' AND FeldValue LIKE '%_C.jpg'"));
					Assert.Single(Directory.GetFiles(Run.PortalData + "demo/inbox", "Foto_*_50_*.jpg"));
				}
				finally
				{
					File.Delete(Foto);
					File.Delete(Moved);
					if (Directory.Exists(Home + "MSMFotos")) Directory.Delete(Home + "MSMFotos", true);
				}
			}
		}

		[Fact]
		public void GpsPositionShownOrGivenUpAndReported()
		{
			using (ProgramRun Run = OpenDevices(() => new ZENMEZO.Mobile.MSMWM6.MainForm()))
			{
				DeviceFile(Run, "MSM_GPS_FILE", "name=Test-GPS\n2025-06-13 08:30:00;48.137154;11.576124;9;6;10\n");
				Run.Click(323);
				Assert.Equal(35, Run.App.CurrentStep);
				Assert.True(Wait(() => Run.Text(105) == "GPS-Position empfangen", 12));
				Assert.Equal("13.06.2025 " + new DateTime(2025, 6, 13, 8, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm:ss") + "#6#48.137154,11.576124", Run.Text(201));
				Assert.Contains("Anzahl der Satelliten: 6", Run.Text(106));

				// Three satellites are no fix: the step gives up after its retries.
				DeviceFile(Run, "MSM_GPS_FILE", ";48.1;11.5;9;3;0\n");
				Run.Click(304);
				Run.Click(323);
				Assert.True(Wait(() => Run.Text(106) == "Keine GPS-Position empfangen", 15));
				Assert.False(Run.App.CurrentForm.GetControl(305).Visible);

				// With SysData 27 set, step 73 (list menu "Autom. Austausch") reports positions to the portal (timer 5001).
				DeviceFile(Run, "MSM_GPS_FILE", ";48.2;11.6;9;5;1\n");
				SetSysData(Run, 27, "30");
				Run.Click(304);
				Run.Click(304);
				Run.Click(311);
				Run.Click(321);
				Run.Click(334);
				Run.Click(314);
				Assert.Equal("Auftragsnummer:", Run.Text(101));
				Assert.True(Wait(() => File.Exists(Run.PortalData + "demo/gps.log"), 15));
				Assert.Contains("1,1,", File.ReadAllText(Run.PortalData + "demo/gps.log"));
				Assert.Contains("#5#48.2,11.6".Replace("#", ","), File.ReadAllText(Run.PortalData + "demo/gps.log"));
				Run.App.ATimer.Enabled = false;
				Run.Form.StopGPS();
				Environment.SetEnvironmentVariable("MSM_GPS_FILE", null);
			}
		}

		// A fix in the south and west keeps its minus signs, in both programs' GPS readers.
		[Fact]
		public void GpsFixWithNegativeCoordinatesKeepsItsSigns()
		{
			string f = Path.GetTempFileName();
			File.WriteAllText(f, "2025-06-13 08:30:00;-33.8;-70.6;9;6;0\n");
			Environment.SetEnvironmentVariable("MSM_GPS_FILE", f);
			try
			{
				var Wm6 = new ZENMEZO.Mobile.MSMWM6.GPSWM6();
				var Motorola = new ZENMEZO.Mobile.MSMMotorola.GPSWM6();
				Wm6.Init();
				Motorola.Init();
				Wm6.Start();
				Motorola.Start();
				Assert.True(Wait(() => Wm6.Valid && Motorola.Valid, 5));
				Wm6.Stop();
				Motorola.Stop();
				Assert.EndsWith("#6#-33.8,-70.6", Wm6.Text);
				Assert.EndsWith("#6#-33.8,-70.6", Motorola.Text);
			}
			finally
			{
				Environment.SetEnvironmentVariable("MSM_GPS_FILE", null);
				File.Delete(f);
			}
		}

		[Fact]
		public void BarcodeScannedIntoTextBoxOrRefused()
		{
			using (ProgramRun Run = OpenDevices(() => new ZENMEZO.Mobile.MSMMotorola.MainForm()))
			{
				DeviceFile(Run, "MSM_BARCODE_FILE", "1234567890\n123\n");
				Run.Click(325);
				Assert.Equal(46, Run.App.CurrentStep);
				Run.Click(329);
				Assert.Equal(46, Run.App.CurrentStep);
				Assert.True(Wait(() => Run.Form.BarcodeTextBox.Text == "1234567890", 3));
				Assert.True(Run.Form.BarcodeTextBox.Parent.Height > Run.Form.BarcodeTextBox.Height);
				Run.Click(329);
				Assert.True(Wait(() => Run.Form.BarcodeTextBox.Text == "Fehler: 00000002", 3));
				Environment.SetEnvironmentVariable("MSM_BARCODE_FILE", null);
			}
		}

		[Fact]
		public void OutlookAppointmentsCreatedAndDeletedWhenFinished()
		{
			string File0 = Home + "appointments.xml", Saved = File.Exists(File0) ? File.ReadAllText(File0) : null;
			try
			{
				using (ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMMotorola.MainForm()))
				{
					Run.SetUp();
					SetSysData(Run, 34, "2");
					Run.Click(320);
					string a = File.ReadAllText(File0);
					Assert.Contains("Categories=\"MSM1/1002\" Start=\"2027-06-15T10:30:00\"", a);
					Assert.Contains("Zeitfenster: 07:30-20:00", a);
					Assert.Contains("ReminderMinutesBeforeStart=\"15\"", a);
					// The order finished (status 5, as steps 61/64 write it): the next exchange deletes it.
					Run.App.DB1.SQLUpdate("MAuftrag", "Status='5'", "AuftragId=1002");
					Run.Click(320);
					Assert.DoesNotContain("MSM1/1002", File.ReadAllText(File0));
					Assert.Contains("MSM1/1003", File.ReadAllText(File0));
				}
			}
			finally
			{
				if (Saved == null) File.Delete(File0); else File.WriteAllText(File0, Saved);
			}
		}

		[Fact]
		public void ExternalActionsRunProgramMeasureAndNavigate()
		{
			using (ProgramRun Run = OpenDevices(() => new ZENMEZO.Mobile.MSMWM6.MainForm()))
			{
				// 1102: the A600 reading goes into the order's field 90 (FeldId 9 and offset 0).
				DeviceFile(Run, "MSM_A600_FILE", "CO2=9.8;O2=5.1;T=165\n");
				Run.Click(326);
				Assert.Equal(1, Run.App.DB1.SQLSelectCount("MData", "FeldId=90 AND FeldValue='CO2=9.8;O2=5.1;T=165' AND AuftragId=" + Run.App.Auftrag));
				Assert.Equal(1, Run.App.DB1.SQLSelectCount("ExportData", "FeldId=90"));
				Environment.SetEnvironmentVariable("MSM_A600_FILE", null);

				// 1105 without a navigation program set up says so; 1101 runs MSMTool.exe from AppPath.
				Run.Click(304);
				Run.Click(327);
				Assert.Contains("Es ist kein Navigationsprogramm eingerichtet!", Run.Messages);
				string Tool = Run.App.AppPath + "MSMTool.exe", Mark = Run.DataPath + "tool.txt";
				File.WriteAllText(Tool, "#!/bin/sh\necho ran > " + Mark + "\n");
				try
				{
					Process.Start("chmod", "+x " + Tool).WaitForExit();
					Run.Click(304);
					Run.Click(328);
					Assert.True(Wait(() => File.Exists(Mark), 5));
				}
				finally { File.Delete(Tool); }
			}
		}
	}
}
