using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZENMEZO.Mobile;

// Windows Forms and the shared mobil.ini: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENMEZO.Tests
{
	// Starts a device program's MainForm as Program.Main and the first activation do, on a fresh data
	// folder: mobil.ini in the Personal folder (kept and put back afterwards) points DBDataPath there.
	// The program's message boxes are answered with Answer and their texts kept in Messages.
	public sealed class ProgramRun : IDisposable
	{
		static readonly string Ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "mobil.ini");
		readonly string SavedIni;
		readonly Timer Closer = new Timer { Interval = 100 };
		public readonly string DataPath = Path.Combine(Path.GetTempPath(), "zrun" + Guid.NewGuid().ToString("N")) + "/";
		public readonly List<string> Messages = new List<string>();
		public DialogResult Answer = DialogResult.OK;
		public MAppForm Form;
		public MAppCommon App { get { return Form.MAppObject; } }
		// The portal stand-in, started by SetUp on a copy of the sample data (PortalData/demo).
		public string PortalData, PortalURL;
		Process Portal;

		public ProgramRun(Func<MAppForm> NewMainForm)
		{
			Directory.CreateDirectory(DataPath);
			SavedIni = File.Exists(Ini) ? File.ReadAllText(Ini) : null;
			Closer.Tick += delegate { AnswerMessageBoxes(); };
			Start(NewMainForm);
		}

		// A second start of a program on the same data folder.
		public void Start(Func<MAppForm> NewMainForm)
		{
			File.WriteAllText(Ini, "DBDataPath=" + DataPath + "\n");
			Closer.Start();
			Form = NewMainForm();
			Form.Show();
			// Under Xvfb there is no window manager that activates the form: raise the activation.
			typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { EventArgs.Empty });
			Application.DoEvents();
		}

		void AnswerMessageBoxes()
		{
			List<Form> Open = new List<Form>();
			foreach (Form f in Application.OpenForms)
				Open.Add(f);
			foreach (Form f in Open)
			{
				FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null && f.Visible)
				{
					Messages.Add((string)text.GetValue(f));
					f.DialogResult = Answer;
				}
			}
		}

		// Starts the portal stand-in on a free port of 127.0.0.1 with a copy of the sample configuration
		// (SysData 22 pointed at that port), then runs the setup screen's "Initialisierung..." with its URL.
		public void SetUp()
		{
			SetUp("demo", null);
		}

		// The setup screen with the parameter Konf and the URL (null: the portal stand-in's).
		public void SetUp(string Konf, string URL)
		{
			if (Portal == null)
				StartPortal();
			App.CurrentForm.GetControl(201).Text = URL ?? PortalURL;
			App.CurrentForm.GetControl(202).Text = Konf;
			Click(398);
		}

		void StartPortal()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int Port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			PortalURL = "http://127.0.0.1:" + Port + "/";
			PortalData = DataPath + "portal/";
			string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/MSMTransfer/data/demo");
			Directory.CreateDirectory(PortalData + "demo");
			foreach (string f in Directory.GetFiles(Sample))
				File.Copy(f, PortalData + "demo/" + Path.GetFileName(f));
			File.WriteAllText(PortalData + "demo/SysData.xml", File.ReadAllText(PortalData + "demo/SysData.xml").Replace("http://127.0.0.1:8088/", PortalURL));
			Portal = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSMTransfer.exe") + " " + Port + " " + PortalData) { UseShellExecute = false, RedirectStandardOutput = true });
			Portal.StandardOutput.ReadLine();
			Portal.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
		}

		public void Click(int CTyp)
		{
			Form.MAppButton_Click(App.CurrentForm.GetControl(CTyp), EventArgs.Empty);
			Application.DoEvents();
		}

		// A file of the portal's sample configuration, to read or change between exchanges.
		public string PortalFile(string Name)
		{
			return PortalData + "demo/" + Name;
		}

		// The export files the portal received, oldest first.
		public string[] Inbox()
		{
			string[] Files = Directory.Exists(PortalFile("inbox")) ? Directory.GetFiles(PortalFile("inbox"), "ExportData_*.xml") : new string[0];
			Array.Sort(Files);
			return Files;
		}

		// The text of the control CTyp on the current form, as the step laid it out.
		public string Text(int CTyp)
		{
			return App.CurrentForm.GetControl(CTyp).Text;
		}

		public void Close()
		{
			Closer.Stop();
			if (Form != null && Form.MAppObject != null && Form.MAppObject.DB1 != null)
				Form.MAppObject.DB1.DisConnect();
			if (Form != null)
				Form.Dispose();
		}

		public void Dispose()
		{
			Close();
			if (Portal != null)
				Portal.Kill();
			if (SavedIni == null)
				File.Delete(Ini);
			else
				File.WriteAllText(Ini, SavedIni);
			try { Directory.Delete(DataPath, true); } catch { }
		}
	}
}
