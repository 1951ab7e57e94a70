/*
 * Holds the shared state, SQL fragments and startup and shutdown logic of the mobile data-capture
 * application. MAppRun sets up the main and input forms and then calls MAppInit, which opens or
 * creates the local SQL Server CE database and runs the setup steps one after another, stopping at
 * the first failure. A single timer serves several background tasks, and the task is chosen by the
 * current Interval value. SelectFoto pages through ExportData rows that have photo fields and
 * links them to image files on disk. The constants give the table names, column lists and format
 * strings that the database calls fill in.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;
using ZENMEZO.Common;
using ZENMEZO.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using ZENMEZO.Common.TouchControls;
using mirabyte.Mobile.TouchControls2;


namespace ZENMEZO.Mobile
{
	public partial class MAppCommon 
	{
		#region Consts
		
		/// <summary>
		/// Appended to DBDataPath in MAppInit to form DB1.DataSource, so DBDataPath must be empty
		/// or end with a path separator.
		/// </summary>
		public const string DefaultDBName = "mobil.sdf";
		public const string XMLSuffix  = ".xml";
		public const string XMLSuffix2 = ".xm_";
		
		public const string MAppTableName = "MApplication"; 
		public const string AppOrder = "Step,ControlTyp";
		
		//order by Step,ControlTyp 
		public const string MAuftragTableName = "MAuftrag";
		public const string MDataTableName = "MData";     
		public const string EDataTableName = "ExportData";
		public const string EDataFields = "AuftragId,FeldId,FeldValue,Created,Creator";
		public const string ProjectLVTableName = "MProjectLV";
		public const string MaterialTableName = "MMaterial";
		public const string MDeviceTableName = "SysData";
		public const string MBlobTableName = "MBlob";  
        public const string MonteurTableName = "Monteure";
		public const string MValueTableName = "MValues";
		
		public const string IdFieldName = "Id";
		public const string ProjectFieldName = "Project";
		public const string AuftragIdFieldName = "AuftragId";
		public const string MobilAppFieldName = "MobilApp";
		public const string FeldValueFieldName = "FeldValue";
				
		/// <summary>
		/// Column list for MApplication rows; each row describes one control of one step of a
		/// mobile app.
		/// </summary>
		public const string MAppFields  = "Id,MobilApp,Step,NextStep,ControlTyp,PControlTyp,ControlValue,ControlLabel,ControlLeft,ControlTop,ControlWidth,ControlHeight,FontSize,FontColor,FeldId,StepResult,ControlAlign,Validation,InvalidMsg,TabOrder"; 
		public const string MAppFilterFmt2 = "(MobilApp={0})";
		/// <summary>
		/// {0} is the app number and {1} is the step, so the filter selects the controls of a
		/// single screen.
		/// </summary>
		public const string MAppFilterFmt = "(MobilApp={0}) and (Step={1})";
		
		public const string MAuftragFields = "AuftragId,Project,MobilApp,AuftragBez,Status,Termin,Route,Data1,Data2,Data3,Data4,Data5";
		/// <summary>
		/// Placeholder {3} sits directly before Termin with no comma, so the text passed for it
		/// must bring its own trailing comma or be empty.
		/// </summary>
		public const string MAuftragUpdateFmt = "Project={0},MobilApp={1},AuftragBez={2},{3}Termin={4},Route={5}";
		public const string MAuftragUpdateFmt2 = "Data1={0},Data2={1},Data3={2},Data4={3},Data5={4}";
		
		public const string MDataFields = "AuftragId,FeldId,FeldValue,Status";
		public const string MDataFields2 = "AuftragId,FeldId,FeldValue";
		public const string MDataIdField = "MDataId";
		
		public const string MValueFields  = "Id,Class,MValue,Bezeichnung,Reihe"; //Tabelle=1004
		public const string MAppReihe = "MobilApp,Step,ControlTyp";
		
		public const string SysDataFields = "Id,SysValue";
		public const string SysDataFmt1 = "SysValue={0}";
		public const string SysDataFmt2 = "Id={0}";
		public const string DeviceIdFmt = "DeviceId={0}";
		
		public const string AuftragIdFmt = "(AuftragId={0})";
		public const string ProjectIdFmt = "(ProjectId={0})";
		public const string StatusFmt = "Status={0}";
		
		public const string MDataFmt = "(AuftragId={0}) and (FeldId={1})";
		/// <summary>
		/// Limits rows to photo fields (FeldId 50 to 79, both inclusive) whose FeldBlob is NULL or
		/// in the quoted list given as {0}. SelectFoto passes "'0','1'".
		/// </summary>
		public const string EDataBlobFmt = "(FeldId BETWEEN 50 AND 79) AND ((FeldBlob IS NULL) OR (CONVERT(NVARCHAR,FeldBlob) IN({0})))";

		public const string MDeviceMonteurViewFields = "DeviceId,DeviceBez,DeviceTyp,DataExchPath,MonteurId,Monteur,Project";
		public const string MonteurFields = "MonteurId,Monteur";

		public const string ProjectLVFields = "ProjectLVId,ProjectId,Abrechnung,ProjectLVPos,Bezeichnung,ME,Menge,DetailText";
		public const string MatFields = "MatId,MatKatId,PosNr,Bezeichnung,Hersteller,ArtNr,ME,Bemerkung";

		public const string FeldValueFmt = "FeldValue={0}";
		public const string DB1UpdateFmt = "FeldValue={0},Status={1}";
		/// <summary>
		/// Positional value lists for inserts, with four and five values in the same order as the
		/// matching field constants.
		/// </summary>
		public const string DB1InsertFmt = "{0},{1},{2},{3}";
		public const string DB3InsertFmt = "{0},{1},{2},{3},{4}";
		
		/// <summary>
		/// Status codes are stored as strings; SelectFoto compares a row's FeldBlob value against
		/// Status0.
		/// </summary>
		public const string Status0 = "0"; //Offen
		public const string Status1 = "1"; //Erfasst
		public const string Status2 = "2"; //Übertragen kompplett
		public const string Status3 = "3"; //Übertragen nur Daten
		public const string Status4 = "4"; //Übertragung fehlgeschlagen
		
		#endregion
		
		#region Fields
		
		/// <summary>
		/// Soft input panel; CreateSIP sets it up in a disabled state.
		/// </summary>
		public InputPanel SIP;
		
		public MAppForm MainForm;
		public MAppForm CurrentForm;
		public MAppInputForm IForm;
		public bool SIPMode;
		public MAppConst.DeviceTyp DeviceTyp;
		public bool WinCEDevice;
		public Assembly MainAssembly;
		public int CurrentApp = 0;
		/// <summary>
		/// ATimer_Tick reads this value and refreshes the GPS display only on steps 35 and 36.
		/// </summary>
		public int CurrentStep = 0;
		public int FieldIdOffset;
		public SQLServerCE DB1;
		protected SQLServerCE DB2;
		/// <summary>
		/// Open reader for the current app form; MAppExit closes and disposes it when it is not
		/// null.
		/// </summary>
		public SqlCeDataReader QAppForm;
		protected bool WdhTransferHTTP = false;
		public int DeviceProperties;
		protected int Device;
		public int Auftrag;
		protected int Project;
		protected int Monteur;
		protected DateTime NextTransfer;
		protected int LastExportId;
		protected int FotoStampModus;
		protected int FotoDeleteModus;
		protected int MaxEDataFileSize;
		protected int GPSInterval;
		public int LizenzId;
		public int SleepTime;
		public int OutlookSync;
		public int FotoResolution;
		public bool BtnFocus;
		protected bool TransferByTimer;
		public bool DoubleClickSelection;
		
		/// <summary>
		/// Its Interval value also selects the task that ATimer_Tick runs (100, 5000, 5001, 5002 or
		/// 30000), so changing the interval changes the task, not just the timing.
		/// </summary>
		public Timer ATimer;
		
		/// <summary>
	    /// Creates the Symbol Input Panel (SIP)
	    /// </summary>
	    public void CreateSIP()
	    {
	      // The panel starts disabled and takes the first input method, so InputMethods must
	      // contain at least one entry.
	      SIP = new InputPanel();
	      SIP.Enabled = false;
	      SIP.CurrentInputMethod = SIP.InputMethods[0];
	    }

		public string DBDataPath = String.Empty;
		public string CValue0 = String.Empty;
		public ArrayList ValueList = new ArrayList();
		public ArrayList StepResults = new ArrayList();
		public ArrayList StepHistory = new ArrayList();
		
		public string ListFilter = String.Empty;
		public bool NoListFilter = true;       
		protected string QAppFormWhere = String.Empty;
		
		public int[] FixSteps = { 0, 10, 100 };
		public int NextStep = -1;
		
		public string AppPath = String.Empty;
		protected bool CanTransferHTTP = true;
		protected string DeviceName = String.Empty;
		protected string MonteurName = String.Empty;
		protected string AuftragBez = String.Empty;
		public string HTTPKonf = String.Empty;
		public string HTTPURL = String.Empty;
		public string HTTPProxy = String.Empty;
		protected string SDCardPath = String.Empty;
		public string FotoPath = String.Empty;
		public string FotoPraefix = String.Empty;
		protected string VersionStr = String.Empty;
		protected string ProduktName = String.Empty;
		protected DateTime LastTransfer = DateTime.Parse("01.01.2000");
		/// <summary>
		/// Minutes until the next transfer; MAppInit adds this to the current time, so 1440 sets
		/// NextTransfer one day ahead.
		/// </summary>
		protected int NextTransferPeriod = 1440;
		/// <summary>
		/// Starting at -1 means the first 5001 tick finds the counter at or below zero and enables
		/// a GPS read at once.
		/// </summary>
		protected int GPSIntervalCounter = -1;
		
		public string APN = "web.vodafone.de";
		public string PIN = String.Empty;
		public int OutlookReminder = 15;
		
		public string DisabledCTyp = String.Empty;
		/// <summary>
		/// Indexed parameter slots; MAppInit fills slot 15.
		/// </summary>
		public string[] MVarParams = new string[99];
		
		public bool UseTouchListAnimation = true;
		
		#endregion
		
		#region Constructor + Destructor
		
		public MAppCommon()
		{
			ValueList.Clear();
			StepResults.Clear();
			StepHistory.Clear();
		}
		
		#endregion
		
		#region Methods
		
		/// <summary>
		/// MainForm, MainAssembly, DBDataPath and DeviceTyp must already be set, because this
		/// method and MAppInit read them. The input form is owned by MainForm, uses its scale
		/// factor, and is maximized only on WinMobile devices.
		/// </summary>
		public void MAppRun()
		{
			MainForm.Text = "Datenerfassung";
			CurrentForm = MainForm;
			CurrentForm.InitForm();
			
			IForm = new MAppInputForm();
			IForm.Owner = MainForm;
			IForm.ScreenFaktor = MainForm.ScreenFaktor;
			IForm.ControlBox = false;
			IForm.MaximizeBox = false;
			IForm.MinimizeBox = false;
			if (DeviceTyp == MAppConst.DeviceTyp.WinMobile) 
			   IForm.WindowState = FormWindowState.Maximized;
			IForm.FormBorderStyle = FormBorderStyle.None;
			IForm.Modus = ZENMEZO.Common.TouchControls.TouchListEntryModus.SimpleInput;
			IForm.SetControls();
			
			// Ini
			CreateSIP();
			MAppInit();
		}
		
		/// <summary>
		/// Full shutdown that also closes the main window and exits the application.
		/// </summary>
		public void MAppExit()
		{
			MAppExit(false);
		}

		/// <summary>
		/// Pass true when the window is already closing through its control box; only the main
		/// window close and Application.Exit are then skipped.
		/// </summary>
		public void MAppExit(bool ControlBoxClose)
		{
			// An exception skips the remaining shutdown steps, except that a failed export still
			// lets the database be saved and the program is closed in any case.
			try
			{
				// The timer and GPS are stopped only when GPS tracking was configured (GPSInterval
				// not zero).
				if (GPSInterval != 0)
				{
					ATimer.Enabled = false;
					MainForm.StopGPS();
				}
				if (QAppForm != null)
				{
					QAppForm.Close();
					QAppForm.Dispose();
				}
				// The export runs while DB1 is still connected, before DisConnect and the SD-card
				// save.
				try { CreateXMLExportData(); } catch { }
				DB1.DisConnect();
				DataSaveSDCard(false);
				CurrentForm.MAppControls.ClearAll();
			} 
			catch 
			{ }
			try
			{
				if (!ControlBoxClose)
				{
					MainForm.Close();
					Application.Exit();
				}
			}
			catch
			{ }
		}
		
		/// <summary>
		/// Builds the timer and database objects and then runs the setup chain. Each step runs only
		/// when all earlier steps succeeded; InitDeviceFunktions runs on success but its result is
		/// not checked. On failure the user gets either a setup screen or an error message followed
		/// by exit.
		/// </summary>
		protected void MAppInit()
		{
			bool isOK = false;
			bool success = false;
			
			ATimer = new Timer();
			ATimer.Enabled = false;
			ATimer.Tick += new EventHandler(ATimer_Tick);
			// 5000 is the GPS display mode in ATimer_Tick; the timer stays disabled until other
			// code enables it.
			ATimer.Interval = 5000;
			
			// Initialisierung
			AppPath = ZENMEZO.Common.Sys.GetAssemblyFilePath(MainAssembly);
			VersionStr = ZENMEZO.Common.Sys.GetAssemblyVersion(MainAssembly);
			DB1 = new SQLServerCE();
			DB2 = new SQLServerCE();
			DB1.DataSource = DBDataPath + DefaultDBName;
			DB1.Password = "<DB_PASSWORD>";
			DB2.Password = "<DB_PASSWORD>";
			// The presence of the database file decides between connecting to it and creating a
			// new one.
			success = File.Exists(DB1.DataSource);
			MVarParams[15] = "***"; //##VMPW
			NextTransfer = System.DateTime.Now.AddMinutes(NextTransferPeriod);
			
			// MAppInit starten
			if (success)
				success = DB1.Connect();
			else
				success = CreateSQLDB();
			if (success)
				success = ReadSysData();
			if (success)
				success = ImportData();
			if (success)
				success = ExecAuftragStatus();
			if (success)
				MainForm.InitDeviceFunktions();
			if (success)
				success = SetForm();
			
			// MAppInit überprüfen
			if (!success)
			{
				// Connected without an SQL error means a later step failed for a non-database
				// reason. The configuration screen is shown, and isOK keeps the application open.
				if (DB1.Connected)
				{
					if (DB1.SQLExecError) 
						DB1.ShowSQLErrorMsg();
					else
					{
						// Netz noch nicht registriert, Hinweis dazu anzeigen
						isOK = true;
						CurrentForm.HideAllControls();
						Control ctl;
						// Lays out seven rows. Rows 1, 3 and 5 use labels 101, 103 and 105; rows
						// 2, 4 and 6 use input controls 201, 202 and 203 (200 + i / 2); row 7 uses
						// control 398. Each input's ArrayList Tag receives the text of the label
						// above it, and control 202 also receives "Typ:I".
						for (int i = 1; i <= 7; i++)
						{
							switch (i)
							{
								case 1: case 3: case 5: //oben
									ctl = CurrentForm.GetControl(100 + i);
									break;
								case 2: case 4: case 6:
									ctl = CurrentForm.GetControl(200 + i / 2);
									if (ctl.Tag is ArrayList)
									   (ctl.Tag as ArrayList).Add(CurrentForm.GetControl(100 + i - 1).Text);
									if (i == 4 && ctl.Tag is ArrayList)
										(ctl.Tag as ArrayList).Add("Typ:I");
									break;
								default: //unten
									ctl = CurrentForm.GetControl(398);
									ctl.Focus();
									CurrentForm.CanCallIForm = true;
									break;
							}
							
							ctl.Left = 10;
							ctl.Width = CurrentForm.Width - 20;
							// Rows are 20 units apart, and an extra 10 units goes before each
							// label/input pair. Tops for i = 1 to 7 are 20, 40, 70, 90, 120, 140
							// and 170, each multiplied by ScreenFaktor.
							ctl.Top = (int) ((20 * i + 10 * ((i - 1) / 2)) * CurrentForm.ScreenFaktor);
							ctl.Height  = (int) (20d * CurrentForm.ScreenFaktor);
							
							switch (i)
							{
								case 1: ctl.Text = "Konfigurations-URL:"   ; break;
								case 2: ctl.Text = ""                      ; break;
								case 3: ctl.Text = "Konfigurations-Parameter:"     ; break;
								case 5: ctl.Text = "Proxy-Server:"         ; break;
								case 7: ctl.Text = "Initialisierung..."     ; break;
								default: ctl.Text = ""; break;
							}
							ctl.Visible = true;
						}
					}
				} 			
				else 
					MessageDlg.ShowErrorMsg("Bitte prüfen Sie, ob die mobile Datenbank durch ein anderes Programm verwendet wird!");
				if (!isOK)
				{
					MessageDlg.ShowErrorMsg("Die Anwendung kann nicht initialisiert werden und wird beendet.");
					MAppExit();
				}
			}
		}
		
		/// <summary>
		/// Resets the system idle timer on every tick, then runs the task that matches the current
		/// Interval.
		/// </summary>
		private void ATimer_Tick(object sender, EventArgs e)
		{
			string s = String.Empty;
			
			Sys.ResetSystemIdleTimer();
			
			switch (ATimer.Interval)
			{
				case 100: //Beenden
					ATimer.Enabled = false;
					MAppExit();
					break;
					
				case 5000: //Anzeige GPS (TaskProcedure)
					ATimer.Enabled = false;
					// The timer is switched off first and switched back on only while still
					// waiting for a fix, so it keeps polling until a position arrives or the
					// attempt gives up.
					if (CurrentStep == 35 || CurrentStep == 36)
					{
						MainForm.GPSResult.Enabled = true;
						MainForm.GetGPSData();
						s = MainForm.GPSResult.Text;
						if (s != "")
						{
							// The seventh character of the GPS text is replaced with "2" before
							// the text goes into text box 201.
							s = s.Substring(0, 6) + "2" + s.Substring(7);
							(CurrentForm.GetControl(201) as TextBox).Text = s;
							(CurrentForm.GetControl(105) as Label).ForeColor = Color.DarkGreen;
							(CurrentForm.GetControl(105) as Label).Text = "GPS-Position empfangen";
							s = String.Format("Datum/Uhrzeit: {0}", MainForm.GPSResult.Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")) + "\n";
							s += String.Format("Anzahl der Satelliten: {0}", MainForm.GPSResult.SatelliteCount) + "\n";
							s += String.Format("Latitude: {0}", MainForm.GPSResult.Latitude) + "\n";
							s += String.Format("Longitude: {0}", MainForm.GPSResult.Longitude) + "\n";
							// Speed is taken as knots: multiplying by 0.51444 gives m/s and by
							// 1.852 gives km/h.
							s += String.Format("Geschwindigkeit: {0} m/s ({1} km/h)", MainForm.GPSResult.Speed * 0.51444, MainForm.GPSResult.Speed * 1.852);
							(CurrentForm.GetControl(305) as MAppButton).Visible = true;
						}
						else
						{
							// Each tick without a fix appends a space and the satellite count to
							// label 106, so the label's length acts as a retry counter. Starting
							// from an empty label with 0 satellites, each tick adds 2 characters,
							// and the 13th tick reaches 26 characters (more than 25) and gives up.
							s = (CurrentForm.GetControl(106) as Label).Text + " " + MainForm.GPSResult.SatelliteCount.ToString();
							if (s.Length > 25)
							{
								(CurrentForm.GetControl(106) as Label).ForeColor = Color.Red;
								s = "Keine GPS-Position empfangen";
								(CurrentForm.GetControl(305) as MAppButton).Visible = (CurrentStep == 36);
							}
							else
								ATimer.Enabled = true;
						}
						(CurrentForm.GetControl(106) as Label).Text = s;
					}
					// GPS is shut down whenever the timer did not get re-enabled above, on
					// success, on giving up, or outside steps 35 and 36.
					if (!ATimer.Enabled) 
					{
						MainForm.GPSResult.Enabled = false;
						MainForm.StopGPS();
					}
					break;
				case 5001: //Übertragung GPS (TaskProcedure)
					// The counter drops by 5 per tick while reading is disabled. GPS is stopped
					// while the counter is above 60 and started again below 20. At zero or below a
					// reading is taken, and a valid position resets the counter and is sent over
					// HTTP. With GPSInterval 120, the counter falls from 120 to 0 over 24 ticks.
					if (GPSInterval > 0)
					{
						if (MainForm.GPSResult == null)
							MainForm.GetGPSData();
						if (GPSIntervalCounter > 60)
						{
							MainForm.StopGPS();
						}
						else if (GPSIntervalCounter < 20)
						{
							MainForm.GetGPSData();
						}
						MainForm.GPSResult.Enabled = (GPSIntervalCounter <= 0);
						if (MainForm.GPSResult.Enabled)
						{
							MainForm.GetGPSData();
							if (MainForm.GPSResult.Valid)
							{
								GPSIntervalCounter = GPSInterval;
								GPSTransferHTTP();
							}
						}
						else
							GPSIntervalCounter -= 5;
					}
					break;

				// Stops GPS and the timer together.
				case 5002: //StopProcedure
					ATimer.Enabled = false;
					MainForm.GPSResult.Enabled = false;
					MainForm.StopGPS();
					break;

				// Runs one data exchange; the timer stays off until some other code restarts it.
				case 30000: //Datenübertragung per Timer
					ATimer.Enabled = false;
					if (TransferByTimer)
						DataExchange(2);
					break;
			}
		}
		
		/// <summary>
		/// Runs the photo-assignment screen. The clicked button code sets the comparison operator,
		/// sort order and an optional extra filter. One ExportData row is then loaded relative to
		/// CExportId, a file is matched to it, and the labels, picture and buttons are refreshed.
		/// </summary>
		private void SelectFoto()
		{
			string BlobValues = "'0','1'";
			string CompOp = ">";
			string SortOrder = String.Empty;
			string UpdateFmt = "FeldValue={0},FeldBlob={1}";
			string WhereFmt = "(Id{0}{1}) and {2}";
			string SelectFields = "TOP (1) Id,AuftragId,FeldId,FeldValue,FeldBlob," + SQLUtilsCE.SQLDateTimeSelectString("Created") + ",Created";
			string s = String.Empty;
			int FileMatch = 0;
			SqlCeDataReader FotoRS = null;
			FileInfo fi = null;
			
			switch (CurrentForm.CTypClicked)
			{
				// Setting CExportId to 0 makes the default ">" query start from the first matching
				// row.
				case 319: //Anzeigen
					MainForm.FotoResult.CExportId = 0;
					break;
    				
				case 310: // OK (mit Skalierung wenn MaxWidth>0)
				  	// The photo is copied into MSMFotos under the personal folder, then converted
				  	// and saved as a copy with "_C" before the extension. The row then stores the
				  	// converted file path and FeldBlob '0'.
				  	s = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\MSMFotos\\";
					Directory.CreateDirectory(s); // Wenn Verzeichnis noch nicht existiert - anlegen
					fi = new FileInfo(MainForm.FotoResult.FotoFile);
					MainForm.FotoResult.DateStr = SysUtils.DateTimeToStr(fi.LastWriteTime);
					s += fi.Name;
					// The row is updated only when the converted photo was written; otherwise the
					// error is shown and the view stays on this photo.
					bool FotoSaved = false;
					try
					{
						fi.CopyTo(s, true);
						FotoConverter fc;
						fc = new FotoConverter(s);
						fc.MaxSize = FotoResolution;
						fc.FotoStampModus = FotoStampModus;
						fc.FotoDateTime = MainForm.FotoResult.DateStr;
						fc.FotoTyp = MainForm.FotoResult.FeldId;
						fc.Convert();
						MainForm.FotoResult.FotoFile = s.Replace(fi.Extension,"_C" + fi.Extension);
						fc.Save(MainForm.FotoResult.FotoFile);
						FotoSaved = true;
					}
					catch
					{
						MessageDlg.ShowErrorMsg("Beim Speichern des Fotos ist ein Fehler aufgetreten!");
						// With "=" the same row is loaded again after the error.
						CompOp = "=";
					}
					if (FotoSaved && !DB1.SQLUpdate(MAppCommon.EDataTableName, 
					   String.Format(UpdateFmt, SQLUtilsCE.SQLHKString(MainForm.FotoResult.FotoFile),SysUtils.HKString("0")), 
						String.Format(SysDataFmt2, MainForm.FotoResult.CExportId)))
								DB1.ShowSQLErrorMsg();
					// Must be cleared because s is appended to the select's WHERE clause
					// below; CompOp stays ">", so after saving, the view moves on to the next photo
					// row.
					s = String.Empty;
					break;
				case 313: // <<
					CompOp = "<";
					SortOrder = " DESC";
					break;
				case 314: case 315: // =
					CompOp = "=";
					if (CurrentForm.CTypClicked == 315)
					{
						if (MessageBox.Show("Wollen Sie die Foto-Zuordnung löschen und danach ein anderes Foto zuordnen?", "Foto-Zuordnung löschen?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
						{
							fi = new FileInfo(MainForm.FotoResult.FotoFile);
							s = fi.Name;
							s = s.Replace(fi.Extension,"");
							s = s.Replace(FotoPraefix,"");
							// Characters are trimmed from the end until the rest parses as a
							// positive number. For example, with prefix "IMG", the file
							// "IMG0012a.jpg" gives "0012a" and then "0012". That number is written
							// back as FeldValue and FeldBlob is set to null, which makes the row
							// unassigned again.
							while (s.Length > 0)
							{
								if (SysUtils.StrToIntDef(s, 0) > 0) break;
								s = s.Substring(0, s.Length - 1); 
							}
							if (!DB1.SQLUpdate(MAppCommon.EDataTableName, 
								String.Format(UpdateFmt, SQLUtilsCE.SQLHKString(s), "null"), 
								String.Format(SysDataFmt2, MainForm.FotoResult.CExportId)))
								DB1.ShowSQLErrorMsg();
						}
						s = String.Empty;
					}
					break;
				case 316: // OHNE
					CompOp = ">";
					s = " and (FeldBlob IS NULL)";
					break;
				case 312: // >>
					break;
				// Any other button reloads the current row or, failing that, the next one.
				default: 
					CompOp = ">=";
					break;
			}
			
			// Datenermittlung
			MainForm.FotoResult.NExportId = 0;
			MainForm.FotoResult.PExportId = 0;
			MainForm.FotoResult.Status = String.Empty;
			MainForm.FotoResult.FotoFile = String.Empty;
			(CurrentForm.GetControl(105) as Label).Text = "";
			// Comparison operator and sort order pick the neighbouring row: ">" ascending gives
			// the next, "<" DESC the previous, "=" the current. The text in s is appended to the WHERE
			// clause, so every case except 316 must leave it empty.
			MainForm.FotoResult.Valid = DB1.SQLSelect(SelectFields, MAppCommon.EDataTableName, 
			  String.Format(WhereFmt, CompOp, MainForm.FotoResult.CExportId, 
				String.Format(EDataBlobFmt, BlobValues)) + s, 
				MAppCommon.IdFieldName + SortOrder, ref FotoRS);
			if (MainForm.FotoResult.Valid)
			{
				MainForm.FotoResult.Valid = FotoRS.Read();
				if (MainForm.FotoResult.Valid)
				{
					// Reader columns are 1-based in SelectFields order: 1 Id, 2 AuftragId, 3
					// FeldId, 4 FeldValue, 5 FeldBlob (kept in Status), 6 formatted Created, 7 raw
					// Created.
					MainForm.FotoResult.CExportId = SQLUtilsCE.GetQueryResultInt(FotoRS, 1);
					MainForm.FotoResult.FeldId = SQLUtilsCE.GetQueryResultInt(FotoRS,3);
					MainForm.FotoResult.FotoFile = SQLUtilsCE.GetQueryResultString(FotoRS, 4);
					MainForm.FotoResult.Status = SQLUtilsCE.GetQueryResultString(FotoRS, 5);
					MainForm.FotoResult.DateStr = SQLUtilsCE.GetQueryResultString(FotoRS, 6);
					// FileMatch: 2 means the stored file exists, 1 means a file was matched by time, 0
					// means none was found.
					if (File.Exists(MainForm.FotoResult.FotoFile))
						FileMatch = 2;
					if (FileMatch == 0) // Vorgabe Dateiname wird nicht gefunden -> ähnliche in FotoPath suchen
					{
						// Searches FotoPath for jpg files written before the row's Created time
						// and within the last seven days. dt2 moves forward to the newest such
						// file, and a file counts as a match only when it was written at most 60
						// seconds before Created.
						DateTime CreatedDate = SQLUtilsCE.GetQueryResultDateTime(FotoRS, 7);
						DateTime dt2 = DateTime.Now.AddDays(-7);
						try
						{
							string[] PotentialFotos = Directory.GetFileSystemEntries(FotoPath, "*.jpg");
							foreach (string ss in PotentialFotos)
							{
								fi = new FileInfo(ss);
								if (fi.LastWriteTime < CreatedDate && fi.LastWriteTime > dt2)
								{
									dt2 = fi.LastWriteTime;
									if (dt2.AddSeconds(60) >= CreatedDate) 
									{
										MainForm.FotoResult.FotoFile = ss; //potentielles Foto gefunden
										FileMatch = 1;
									}
								}
							}
							
						}
						catch 
						{}
					}
					// With no match, FeldValue is treated as a photo number: it is zero-padded to
					// 8 minus the prefix length and wrapped in FotoPath, prefix and ".jpg". For
					// example, prefix "IMG_" and value 12 give "IMG_0012.jpg". A non-numeric value
					// leaves FotoFile as it was.
					if (FileMatch == 0)
					{
						try
						{
							MainForm.FotoResult.FotoFile = Convert.ToInt32(MainForm.FotoResult.FotoFile).ToString().Trim();
							MainForm.FotoResult.FotoFile = MainForm.FotoResult.FotoFile.PadLeft(8 - FotoPraefix.Length, '0');
						  	MainForm.FotoResult.FotoFile = FotoPath + FotoPraefix + MainForm.FotoResult.FotoFile + ".jpg";
						}
						catch {}
					}

					// Infos aufbereiten und ausgeben
					if (DB1.SQLSelect(MAuftragFields, MAppCommon.MAuftragTableName, 
						String.Format(AuftragIdFmt, SQLUtilsCE.GetQueryResultInt(FotoRS, 2)), 
						String.Empty, ref FotoRS) && FotoRS.Read())
					{
						// Column 4 of MAuftrag is AuftragBez; text longer than 60 characters is
						// cut to 57 characters plus "...".
						s = SQLUtilsCE.GetQueryResultString(FotoRS, 4);
						if (s.Length > 60)
							s = s.Substring(0, 57) + "...";
						(CurrentForm.GetControl(103) as Label).Text = s;
					}
					// MValues of class 1006 map a FeldId to a display name, read from column 4
					// (Bezeichnung).
					if (DB1.SQLSelect(MAppCommon.MValueFields, MAppCommon.MValueTableName, 
						String.Format("Class=1006 AND MValue={0}", SysUtils.HKString(SysUtils.IntToStr(MainForm.FotoResult.FeldId))), 
						String.Empty, ref FotoRS) && FotoRS.Read())
					{
						s = SQLUtilsCE.GetQueryResultString(FotoRS, 4);
						((Label) CurrentForm.GetControl(101)).Text = String.Format("Foto ({0}) vom {1}", s, MainForm.FotoResult.DateStr);	
					}
					// "TOP (1) Id" is the first 10 characters of SelectFields, enough to find the next
					// and previous Ids that drive the << and >> buttons.
					s = SelectFields.Substring(0, 10);
					if (DB1.SQLSelect(s, MAppCommon.EDataTableName, 
					    String.Format(WhereFmt, ">", MainForm.FotoResult.CExportId, String.Format(EDataBlobFmt, 
						                                                          		BlobValues)), 
						MAppCommon.IdFieldName, ref FotoRS) && FotoRS.Read())
						MainForm.FotoResult.NExportId = SQLUtilsCE.GetQueryResultInt(FotoRS, 1);
					if (DB1.SQLSelect(s, MAppCommon.EDataTableName, 
					    String.Format(WhereFmt, "<", MainForm.FotoResult.CExportId, String.Format(EDataBlobFmt, 
						                                                          		BlobValues)), 
						"Id DESC", ref FotoRS) && FotoRS.Read())
						MainForm.FotoResult.PExportId = SQLUtilsCE.GetQueryResultInt(FotoRS, 1);
					if (FileMatch == 0)
						s = "nicht gefunden"; 
					else
						s = "";
					(CurrentForm.GetControl(104) as Label).Text = String.Format("Foto-Datei {0} {1}", MainForm.FotoResult.FotoFile, s);
				}
				else
				{
					MainForm.FotoResult.CExportId = 0;
					((Label) CurrentForm.GetControl(101)).Text = "Es gibt keine (weiteren) zuzuordnenden Fotos!"; 
					(CurrentForm.GetControl(103) as Label).Text = ""; 
					(CurrentForm.GetControl(104) as Label).Text = ""; 
				}
			}
			{
				// For button 314 the user picks a file by hand. The row stays valid only if that
				// file exists, and clearing Status keeps the time check and the 314 button
				// available.
				if (CurrentForm.CTypClicked == 314)
				{
					Cursor.Current = Cursors.Default;
					if (DeviceTyp != MAppConst.DeviceTyp.Embedded) Cursor.Hide();
					OpenFileDialog FotoDialog = new OpenFileDialog();
					FotoDialog.InitialDirectory = FotoPath;
					FotoDialog.Filter = "Fotos|*.jpg|Alle Dateien|*.*";
					if (FotoDialog.ShowDialog() == DialogResult.OK)
					{
						MainForm.FotoResult.FotoFile = FotoDialog.FileName;
						MainForm.FotoResult.Valid = (MainForm.FotoResult.Valid && File.Exists(MainForm.FotoResult.FotoFile));
						MainForm.FotoResult.Status = String.Empty;
					}
				}
				
				if (MainForm.FotoResult.Valid && File.Exists(MainForm.FotoResult.FotoFile))
				{
					try
					{
						// Mono: GDI+ does not map the backslashes of an assigned photo's path (MONO_IOMAP covers System.IO only).
						Bitmap ABitmap = new Bitmap(MainForm.FotoResult.FotoFile.Replace('\\', Path.DirectorySeparatorChar));
						// The previous image is disposed before it is replaced, so its bitmap
						// handle is released.
						if ((CurrentForm.GetControl(1201) as PictureBox).Image != null)
							(CurrentForm.GetControl(1201) as PictureBox).Image.Dispose();
						(CurrentForm.GetControl(1201) as PictureBox).Image = ABitmap;
						(CurrentForm.GetControl(1201) as PictureBox).Visible = true;
						(CurrentForm.GetControl(104) as Label).Text = String.Format("{0} ({1}x{2})", MainForm.FotoResult.FotoFile, ABitmap.Width, ABitmap.Height);
						if (MainForm.FotoResult.Status == "")
						{
							fi = new FileInfo(MainForm.FotoResult.FotoFile);
							s = SysUtils.DateTimeToStr(fi.LastWriteTime);
							// If the file's write time differs from the row's date by more than 10
							// minutes, the time label is shown in red; otherwise it is green.
							if (Math.Abs(SysUtils.StrToDateTime(s).Subtract(SysUtils.StrToDateTime(MainForm.FotoResult.DateStr)).TotalMinutes) > 10)
							{
								(CurrentForm.GetControl(105) as Label).ForeColor = Color.Red;
							}
							else
							{
								(CurrentForm.GetControl(105) as Label).ForeColor = Color.Green;
							}
							(CurrentForm.GetControl(105) as Label).Text = s;
						}
					}
					catch 
					{
						((Label) CurrentForm.GetControl(101)).Text = "Foto kann nicht angezeigt werden!"; 
					}
				}
				
				(CurrentForm.GetControl(312) as MAppButton).Visible = (MainForm.FotoResult.NExportId > 0);
				(CurrentForm.GetControl(313) as MAppButton).Visible = (MainForm.FotoResult.PExportId > 0);
				(CurrentForm.GetControl(310) as MAppButton).Visible = MainForm.FotoResult.Valid && File.Exists(MainForm.FotoResult.FotoFile) && (FileMatch != 2);
				(CurrentForm.GetControl(314) as MAppButton).Visible = MainForm.FotoResult.Valid && ((!File.Exists(MainForm.FotoResult.FotoFile)) || MainForm.FotoResult.Status == "");
				(CurrentForm.GetControl(315) as MAppButton).Visible = (MainForm.FotoResult.Valid && File.Exists(MainForm.FotoResult.FotoFile) && (FileMatch == 2) && (MainForm.FotoResult.Status == Status0));
			    (CurrentForm.GetControl(316) as MAppButton).Visible = (CurrentForm.GetControl(315) as MAppButton).Visible;
				SQLUtilsCE.DisposeReader(FotoRS);
			}
		}
		
		/// <summary>
		/// Defaults are item height 40, left text space 5 and color code 0.
		/// </summary>
		protected TouchListClickItem CreateTouchListClickItem(TouchListDefaultBox ATListBox, string ItemText, string ItemValue)
		{
			return CreateTouchListClickItem(ATListBox, ItemText, ItemValue, 40, 5);
		}
		
		protected TouchListClickItem CreateTouchListClickItem(TouchListDefaultBox ATListBox, string ItemText, string ItemValue, int Height, int LeftSpace)
		{
			return CreateTouchListClickItem(ATListBox, ItemText, ItemValue, Height, LeftSpace, 0); 
		}
		
		/// <summary>
		/// Height and left space are multiplied by ScreenFaktor, so with a factor of 2 the default
		/// item is 80 pixels high. The item is added to the list box and returned; any exception
		/// gives null, so callers must check for it.
		/// </summary>
		protected TouchListClickItem CreateTouchListClickItem(TouchListDefaultBox ATListBox, string ItemText, string ItemValue, int Height, int LeftSpace, int AColor)
		{
			try
			{
				TouchListClickItem ATLItem;
			    //Native Winform Item
				ATLItem = new TouchListClickItem(ATListBox);
				ATLItem.Height = System.Convert.ToInt32(Height * CurrentForm.ScreenFaktor);
				ATLItem.TextPosition.LeftSpace = System.Convert.ToInt32(LeftSpace * CurrentForm.ScreenFaktor);
				ATLItem.TextFontColor = CurrentForm.GetColor(AColor);
				ATLItem.TextFont = ATListBox.Font;
				ATLItem.Text = ItemText;
				ATLItem.ItemValue = ItemValue;
				ATListBox.Items.Add(ATLItem);
				return ATLItem;
			}
			catch { return null; }
		}

		/// <summary>
		/// Parameterless form of SetForm, which passes false.
		/// </summary>
		public bool SetForm() { return SetForm(false); }
		
		#endregion
	}	
}
