/*
 * Runs a table-driven data-entry client on a local SQL Server CE database. Form rows from
 * MApplication are loaded per step by SetForm and read back by UpdateData, GetControlValue and
 * ExecControlValue into MData and ExportData, while StepHistory, NextStep and the three FixSteps
 * entries steer navigation between steps. Startup runs MAppRun, then MAppInit, which opens or
 * creates the database and then runs ReadSysData, ImportData, ExecAuftragStatus and SetForm; the
 * same import chain runs again after each HTTP exchange. DataExchangeHTTP uploads a compressed
 * ExportData XML file and pending photo files and downloads per-table XML files, which ImportTable
 * merges into the local tables. Settings are Id/SysValue rows in SysData: ReadSysData copies them
 * into fields and UpdateDeviceData writes them back. A single ATimer serves several jobs, chosen
 * by its Interval value.
 */
using System;
using System.Collections;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Text;
using ZENMEZO.Data;
using ZENMEZO.Common;
using ZENMEZO.Common.TouchControls;

namespace ZENMEZO.Mobile
{
	/// <summary>
	/// Defaultklasse für Multi-Service-Mobile (MSM)
	/// </summary>
	public class MAppCommon
	{
		/// <summary>
		/// File name of the main database under DBDataPath. DataSaveSDCard reuses the same name for
		/// its SD-card copies.
		/// </summary>
		public const string DefaultDBName = "mobil.sdf";
		public const string XMLSuffix = ".xml";
		/// <summary>
		/// Suffix of the compressed form. CreateXMLExportData compresses ExportData.xml into
		/// ExportData.xm_ for upload. Downloads are first written to a .xm_ file, and
		/// DecompressFile turns them into the .xml file that ImportXMLData reads.
		/// </summary>
		public const string XMLSuffix2 = ".xm_";

		public const string MAppTableName = "MApplication";
		/// <summary>
		/// SetForm and UpdateData both read form rows in this order, so the row SetForm reads first
		/// is the one UpdateData skips. SetForm checks that row's version and never passes it to
		/// SetControl.
		/// </summary>
		public const string AppOrder = "Step,ControlTyp";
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

		// DB1
		public const string MAppFields = "Id,MobilApp,Step,NextStep,ControlTyp,PControlTyp,ControlValue,ControlLabel,ControlLeft,ControlTop,ControlWidth,ControlHeight,FontSize,FontColor,FeldId,StepResult,ControlAlign,Validation,InvalidMsg,TabOrder";
		/// <summary>
		/// Reader columns are addressed by 1-based position in MAppFields throughout this class: 4
		/// NextStep, 5 ControlTyp, 6 PControlTyp, 7 ControlValue, 15 FeldId, 16 StepResult, 18
		/// Validation, 19 InvalidMsg and 20 TabOrder.
		/// </summary>
		public const string MAppFilterFmt2 = "(MobilApp={0})";
		/// <summary>
		/// Takes CurrentApp plus the 0–3 device code computed in SetForm, and the step number. For
		/// example, app 1200 on a WinMobile device (code 1) at step 23 gives "(MobilApp=1201) and
		/// (Step=23)".
		/// </summary>
		public const string MAppFilterFmt = "(MobilApp={0}) and (Step={1})";
		public const string MAuftragFields = "AuftragId,Project,MobilApp,AuftragBez,Status,Termin,Route";
		/// <summary>
		/// Slot {3} is either empty or a complete "Status=...," fragment, trailing comma included.
		/// This lets ImportTable leave Status untouched without breaking the SET list.
		/// </summary>
		public const string MAuftragUpdateFmt = "Project={0},MobilApp={1},AuftragBez={2},{3}Termin={4},Route={5}";
		public const string MDataFields = "AuftragId,FeldId,FeldValue,Status";
		public const string MDataFields2 = "AuftragId,FeldId,FeldValue";
		public const string MDataIdField = "MDataId";
		public const string MValueFields = "Id,Class,MValue,Bezeichnung,Reihe";
		public const string MAppReihe = "MobilApp,Step,ControlTyp";

		// DB1 Templates
		public const string SysDataFields = "Id,SysValue";
		public const string SysDataFmt1 = "SysValue={0}";
		public const string SysDataFmt2= "Id={0}";
		public const string DeviceIdFmt= "DeviceId={0}";
		public const string AuftragIdFmt = "(AuftragId={0})";
		public const string ProjectIdFmt = "(ProjectId={0})";
		public const string StatusFmt = "Status={0}";

		// DB1 Filters
		public const string MDataFmt = "(AuftragId={0}) and (FeldId={1})";
		/// <summary>
		/// Selects ExportData rows with FeldId 50–79 whose FeldBlob is NULL or in the given list.
		/// FeldBlob works as a state marker in this class: '0' and '1' are pending for SelectFoto
		/// and upload, '2' follows a successful upload, and '3' comes from the MBlob import and is
		/// used by DeleteBlobFiles.
		/// </summary>
		public const string EDataBlobFmt = "(FeldId BETWEEN 50 AND 79) AND ((FeldBlob IS NULL) OR (CONVERT(NVARCHAR,FeldBlob) IN({0})))";

		// Views 
		public const string MDeviceMonteurViewFields = "DeviceId,DeviceBez,DeviceTyp,DataExchPath,MonteurId,Monteur,Project";
		public const string MonteurFields = "MonteurId,Monteur";
		public const string ProjectLVFields = "ProjectLVId,ProjectId,Abrechnung,ProjectLVPos,Bezeichnung,ME,Menge,DetailText";
		public const string MatFields = "MatId,MatKatId,PosNr,Bezeichnung,Hersteller,ArtNr,ME,Bemerkung";

		public const string FeldValueFmt = "FeldValue={0}";
		public const string DB1UpdateFmt = "FeldValue={0},Status={1}";
		/// <summary>
		/// Placeholder order matches MDataFields (AuftragId, FeldId, FeldValue, Status). Callers
		/// pass values that are already formatted as SQL literals.
		/// </summary>
		public const string DB1InsertFmt = "{0},{1},{2},{3}";
		/// <summary>
		/// Placeholder order matches EDataFields. Callers that also write FeldBlob append it as an
		/// extra value after the fifth placeholder.
		/// </summary>
		public const string DB3InsertFmt = "{0},{1},{2},{3},{4}";
		public const string Status0 = "0";
		public const string Status1 = "1";
		public const string Status2 = "2";
		public const string Status3 = "3";
		public const string Status4 = "4";

		/// <summary>
		/// Prefix for every local file path. It is concatenated directly with file names, so it has
		/// to end with a directory separator.
		/// </summary>
		public string DBDataPath = string.Empty;
		public MAppForm MainForm;
		public MAppForm CurrentForm;
		public MAppInputForm IForm;
		public bool SIPMode;
		public MAppConst.DeviceTyp DeviceTyp;
		public bool WinCEDevice;
		public Assembly MainAssembly;
		/// <summary>
		/// MobilApp number of the active Auftrag. When no form rows exist for it, SetForm falls
		/// back to its hundreds and then its thousands base.
		/// </summary>
		public int CurrentApp;
		/// <summary>
		/// Besides real step numbers, -1 is used while an exchange runs. If it is still negative
		/// afterwards, the import chain did not complete.
		/// </summary>
		public int CurrentStep;
		/// <summary>
		/// Set from a FeldId 14 input and capped at 99. ExecControlValue and GetFieldValue append
		/// it as decimal digits to FeldIds in certain ranges.
		/// </summary>
		public int FieldIdOffset;
		public string CValue0 = string.Empty;
		/// <summary>
		/// Shared scratch list. GetAppTableValue fills it from a query's second column and
		/// StrToValueList from a '|'-separated text. GetControlValue clears it on entry, so its
		/// content is valid only while one control row is processed.
		/// </summary>
		public ArrayList ValueList = new ArrayList();
		/// <summary>
		/// Values taken from the StepResult column during UpdateData. SetForm's step handlers read
		/// them by position, and ReplaceDefaultParams exposes them as %StepResult1%, %StepResult2%
		/// and so on.
		/// </summary>
		public ArrayList StepResults = new ArrayList();
		/// <summary>
		/// Stack of earlier step numbers, stored as strings. SetNextStep pushes onto it, while
		/// SetPrevStep and several SetForm branches pop from its end.
		/// </summary>
		public ArrayList StepHistory = new ArrayList();
		public string ListFilter = string.Empty;
		public bool NoListFilter = true;
		/// <summary>
		/// WHERE clause chosen by SetForm and reused by UpdateData, so input is read from exactly
		/// the rows that built the current form.
		/// </summary>
		protected string QAppFormWhere = string.Empty;
		/// <summary>
		/// Start, close and per-Auftrag steps. SetForm maps requests for steps 0, 10 and 100 onto
		/// these entries. SysData Id 17 or the settings steps 70 and 74 switch them to {0,17,100}
		/// or {2,19,108}.
		/// </summary>
		public int [] FixSteps = new int[3] {0,10,100};
		/// <summary>
		/// -1 means no target step has been chosen yet. UpdateData then advances by 10, and
		/// SetNextStep resets it to -1 after each move.
		/// </summary>
		public int NextStep = -1;
		/// <summary>
		/// Set by GetControlValue to the integer values on either side of the selected ValueList
		/// entry. The value is -1 at the list ends or when the entry is not a number.
		/// </summary>
		public int VListValue = -1;
		public int NListValue = -1;

		public string AppPath = string.Empty;

		public SQLServerCE DB1;
		/// <summary>
		/// Secondary connection used only by GetAppTableValue for "ESQL:" queries against another
		/// .sdf file in DBDataPath. It is disconnected again after such a query.
		/// </summary>
		protected SQLServerCE DB2;
		/// <summary>
		/// Reader over the current form's MApplication rows. SetForm opens it and UpdateData
		/// reopens it. GetControlValue, ExecControlValue and GetFieldValue read columns of whatever
		/// row it currently stands on.
		/// </summary>
		public SqlCeDataReader QAppForm;

		protected bool CanTransferHTTP = true;
		/// <summary>
		/// Set by ExecAuftragStatus when it wrote new ExportData rows during an import. Step 98
		/// then runs a second upload so those rows leave in the same session.
		/// </summary>
		protected bool WdhTransferHTTP = false;

		protected string DeviceName = string.Empty;
		protected string MonteurName = string.Empty;
		protected string AuftragBez = string.Empty;
		/// <summary>
		/// Bit flags read from SysData Id 26. Bit 1 allows initial focus on WinMobile, bit 2
		/// licenses WinCE devices at the close step, and bit 128 enables upload-only transfers
		/// before the next scheduled exchange.
		/// </summary>
		public int DeviceProperties = 0;
		protected int Device = 0;
		public int Auftrag = 0;
		protected int Project = 0;
		protected int Monteur = 0;
		public string HTTPKonf = string.Empty;
		public string HTTPURL = string.Empty;
		public string HTTPProxy = string.Empty;

		protected string SDCardPath = string.Empty;
		public string FotoPath = string.Empty;
		public string FotoPraefix = string.Empty;

		protected string VersionStr = string.Empty;
		protected string ProduktName = string.Empty;

		protected DateTime NextTransfer;
		/// <summary>
		/// Minutes between automatic exchanges. The default of 1440 is one day, and SysData Id 15
		/// can replace it.
		/// </summary>
		protected int NextTransferPeriod = 1440;
		protected DateTime LastTransfer = DateTime.Parse("01.01.2000");
		/// <summary>
		/// Export watermark: CreateXMLExportData exports rows with an Id above it plus the (0,0)
		/// header row. SystemMaintenance resets it to 0 together with SysData Id 13.
		/// </summary>
		protected int LastExportId = 0;
		protected int FotoStampModus = 0;
		protected int FotoDeleteModus = 0;
		/// <summary>
		/// Upper bound in bytes for the export XML file. 0 disables the split into partial exports.
		/// </summary>
		protected int MaxEDataFileSize = 0;
		protected int GPSInterval = 0;
		/// <summary>
		/// Seconds left until the next periodic GPS report. Starting at -1 makes the first tick at
		/// interval 5001 take a fix at once.
		/// </summary>
		protected int GPSIntervalCounter = -1;

		public int LizenzId = 0;
		public int SleepTime = 0;
		public int FotoResolution = 0;
		public bool BtnFocus = false;
		public System.Windows.Forms.Timer ATimer;
		public InputPanel SIP;
		public string APN = "web.vodafone.de";
		public string PIN = string.Empty;
		public int OutlookSync = 0;
		public int OutlookReminder = 15;
		public string DisabledCTyp = string.Empty;

		/// <summary>
		/// Values for %MVarParam0%, %MVarParam1% and so on, filled from class 20xx controls at
		/// index CTyp % 100. ReplaceDefaultParams stops substituting after the first slot holding
		/// "***".
		/// </summary>
		protected string [] MVarParams = new string [99];


		public MAppCommon()
		{
			ValueList.Clear();
			StepResults.Clear();
			StepHistory.Clear();
		}


		#region MAppFormular-Funktionen

		/// <summary>
		/// Expects MainForm, MainAssembly, DBDataPath and DeviceTyp to be assigned beforehand,
		/// because MAppInit reads them. The shared input form IForm is built before the database is
		/// opened, so it exists even when initialisation fails.
		/// </summary>
		public void MAppRun()
		{
			this.MainForm.Text = "Datenerfassung";
			this.CurrentForm = this.MainForm;
			this.CurrentForm.InitForm();		
			this.IForm = new MAppInputForm();
			this.IForm.Owner = this.MainForm;
			this.IForm.ScreenFaktor = this.MainForm.ScreenFaktor;
			this.IForm.ControlBox = false;
			this.IForm.MaximizeBox = false;
			this.IForm.MinimizeBox = false;
			// Maximized only on WinMobile. Other device types keep the form's default window
			// state.
			if( this.DeviceTyp == MAppConst.DeviceTyp.WinMobile )
			{
				this.IForm.WindowState = FormWindowState.Maximized;
			}
			this.IForm.FormBorderStyle = FormBorderStyle.None;
			this.IForm.Modus = 1;
			this.IForm.SetControls();	
			this.CreateSIP();	
			this.MAppInit();			
		}

		public void MAppExit ()
		{
			MAppExit( false );
		}
		
		/// <summary>
		/// Shutdown runs in a fixed order. GPS and the timer stop first, then the form reader
		/// closes, and pending ExportData is written to XML while DB1 is still connected. Only
		/// after DB1 is closed can DataSaveSDCard copy the database file. Any exception ends the
		/// sequence silently at that point.
		/// </summary>
		public void MAppExit ( bool ControlBoxClose )
		{
			try
			{
				if( this.GPSInterval != 0 )
				{
					this.ATimer.Enabled = false;
					this.MainForm.StopGPS();
				}
				if( this.QAppForm != null )
				{
					this.QAppForm.Close();
					this.QAppForm.Dispose();
				}
				this.CreateXMLExportData();
				this.DB1.DisConnect();
				this.DataSaveSDCard( false );
				this.CurrentForm.MAppControls.ClearAll();
				// A close through the window's control box is already closing MainForm, so only
				// the explicit exit path closes it and ends the message loop.
				if( !ControlBoxClose )
				{
					this.MainForm.Close();
					System.Windows.Forms.Application.Exit();
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Each initialisation stage runs only if all earlier ones succeeded. The stages are
		/// connect or create the database, read settings, import downloaded XML, apply Auftrag
		/// status rules, set up device functions and load the first form.
		/// </summary>
		protected void MAppInit()
		{
			System.Windows.Forms.Control c;
			bool success = false;
			
			// Created disabled with interval 5000. Later code changes the interval to pick the job
			// ATimer_Tick performs.
			this.ATimer = new System.Windows.Forms.Timer();
			this.ATimer.Enabled = false;
		    this.ATimer.Tick += new EventHandler(ATimer_Tick);
			this.ATimer.Interval = 5000;
			
			this.AppPath = Sys.GetAssemblyFilePath( this.MainAssembly );
			this.VersionStr = Sys.GetAssemblyVersion( this.MainAssembly );			
			this.DB1 = new SQLServerCE();
			this.DB2 = new SQLServerCE();
			this.DB1.DataSource = this.DBDataPath + DefaultDBName;
			this.DB2.Password = "<db-password>";
			this.DB1.Password = "<db-password>";
			// Sentinel that makes ReplaceDefaultParams stop after slot 15.
			this.MVarParams[15] = "***";
			// Default next exchange one NextTransferPeriod from now. ReadSysData can replace it
			// with the stored value from SysData Id 16.
			this.NextTransfer = System.DateTime.Now.AddMinutes( this.NextTransferPeriod );
			// A missing database file is created with the full table set. An existing file is only
			// opened.
			if( File.Exists( this.DB1.DataSource ) )
			{
				success = this.DB1.Connect();
			}
			else
			{
				success = this.CreateSQLDB();
			}
			if( success )
			{
				success = this.ReadSysData();
			}
			if( success )
			{
				success = this.ImportData();
			}
			if( success )
			{
				success = this.ExecAuftragStatus();
			}
			if( success )
			{
				this.MainForm.InitDeviceFunktions();
			}
			if( success )
			{
				success = this.SetForm();
			}
					
			// If initialisation failed but DB1 is connected and no SQL error occurred, the current
			// form is turned into a configuration entry screen instead of exiting. This is
			// typically the case when no settings or forms have been imported yet.
			if( !success )
			{
				if( this.DB1.Connected )
				{
					if( !this.DB1.SQLExecError )
					{
						success = true;
						// Seven controls are laid out. Odd i uses labels 101, 103 and 105, even i
						// uses inputs 201, 202 and 203, and i = 7 is control 398, which takes the
						// focus and enables the input form.
						for( int i=1; i<=7; i++)
						{
							switch(i)
							{
								case 1: case 3: case 5: 
									c = this.CurrentForm.GetControl(100+i);
									break;
								case 2: case 4: case 6:
									c = this.CurrentForm.GetControl(200+(i/2));
									// The input's Tag list receives the caption of the label above
									// it. The label for i = 2 is 101, for i = 4 it is 103, and for
									// i = 6 it is 105.
									if( c.Tag is ArrayList )
									{
										(c.Tag as ArrayList).Add(this.CurrentForm.GetControl( 100+(i-1) ).Text);
									}
									// Only the second input (control 202) receives the extra
									// "Typ:I" entry.
									if( i==4 && c.Tag is ArrayList )
									{
										(c.Tag as ArrayList).Add("Typ:I");
									}
									break;
								default:
									c = this.CurrentForm.GetControl(398);
									c.Focus();
									this.CurrentForm.CanCallIForm=true;
									break;
							}
							c.Left		= 10;
							c.Width		= this.CurrentForm.Width - 20;
							// Inputs sit 20 units below their label, and each pair starts a
							// further 10 units lower. With ScreenFaktor 1 the tops are 20, 40, 70,
							// 90, 120, 140 and 170 for i = 1 to 7.
							c.Top		= (int)((20*i + 10*((i-1)/2))*this.CurrentForm.ScreenFaktor);
							c.Height	= (int)(20 * this.CurrentForm.ScreenFaktor);			
							switch(i)
							{
								case 1:
									c.Text = "Konfigurations-URL:";
									break;
								case 2:
									c.Text = "";
									break;
								case 3:
									c.Text = "Konfigurations-Parameter:";
									break;
								case 5:
									c.Text = "Proxy-Server:";
									break;	
								case 7:
									c.Text = "Initialisierung...";
									break;
								default:
									c.Text = "";
									break;
							}
							c.Visible = true;
						}
					}
					else
					{
					    this.DB1.ShowSQLErrorMsg();
					}
				}
				else
				{
					MessageDlg.ShowErrorMsg("Bitte prüfen Sie, ob die mobile Datenbank durch ein anderes Programm verwendet wird!");
				}

				// Reached when the database is locked or an SQL error occurred, so the application
				// shuts down.
				if( !success )
				{
					MessageDlg.ShowErrorMsg("Die Anwendung kann nicht initialisiert werden und wird beendet.");
					this.MAppExit();
				}
			}
		}

		/// <summary>
		/// The timer's Interval doubles as a mode selector. 100 exits, 5000 takes a one-shot
		/// position for steps 35 and 36, 5001 runs periodic GPS reporting and 5002 shuts GPS down.
		/// Other intervals, such as 20000 from step 98, only reset the idle timer.
		/// </summary>
		private void ATimer_Tick(object sender, EventArgs e)
		{
			string SN = string.Empty;
			// Runs on every tick whatever the interval, which keeps the device from idling while
			// the timer is enabled.
			Sys.ResetSystemIdleTimer();
			switch( this.ATimer.Interval )
			{
				case 100:
				{
					this.ATimer.Enabled = false;
					this.MAppExit();
					break;
				}
				case 5000:
				{
					this.ATimer.Enabled = false;
					// The one-shot fix is only evaluated on steps 35 and 36. On other steps the
					// timer stays off, and GPS is stopped below.
					if( this.CurrentStep==35 || this.CurrentStep==36)
					{
						this.MainForm.GPSResult.Enabled = true;
						this.MainForm.GetGPSData();
						SN = this.MainForm.GPSResult.Text;
						if( SN != "" )
						{
							// Replaces the character at index 6 of the position text with '2'
							// before it is shown in control 201.
							SN = SN.Substring(0,6)+"2"+SN.Substring(7);
							(this.CurrentForm.GetControl(201) as TextBox).Text = SN;
							(this.CurrentForm.GetControl(105) as Label).ForeColor = System.Drawing.Color.DarkGreen;
							(this.CurrentForm.GetControl(105) as Label).Text = "GPS-Position empfangen";
							SN = string.Format("Datum/Uhrzeit: {0}", this.MainForm.GPSResult.Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")) + "\n";
							SN += string.Format("Anzahl der Satelliten: {0}", (this.MainForm.GPSResult.SatelliteCount)) + "\n";
							SN += string.Format("Latitude: {0}", this.MainForm.GPSResult.Latitude) + "\n";
							SN += string.Format("Longitude: {0}", this.MainForm.GPSResult.Longitude) + "\n";
							SN += string.Format("Geschwindigkeit: {0} m/s ({1} km/h)", (this.MainForm.GPSResult.Speed * 0.51444),(this.MainForm.GPSResult.Speed * 1.852));
							(this.CurrentForm.GetControl(305) as MAppButton).Visible = true;
						}
						else
						{
							// Each tick without a fix appends the current satellite count to label
							// 106. Once the text exceeds 25 characters the search gives up, so a
							// short caption allows several retries at 5-second spacing.
							SN = (this.CurrentForm.GetControl(106) as Label).Text + " " + this.MainForm.GPSResult.SatelliteCount.ToString();
							if(SN.Length > 25)
							{
								(this.CurrentForm.GetControl(106) as Label).ForeColor = System.Drawing.Color.Red;
								SN = "Keine GPS-Position empfangen";
								(this.CurrentForm.GetControl(305) as MAppButton).Visible = this.CurrentStep == 36;
							}
							else
							{
								this.ATimer.Enabled = true;
							}
						}
						(this.CurrentForm.GetControl(106) as Label).Text = SN;
					}
					// GPS is stopped whenever this tick did not re-enable the timer, that is after
					// a fix, after giving up or outside steps 35 and 36.
					if(!this.ATimer.Enabled)
					{
						this.MainForm.GPSResult.Enabled = false;
						this.MainForm.StopGPS();	
					}
					break;
				}
				case 5001:
				{
					// Periodic reporting runs only with a positive GPSInterval from SysData Id 27.
					// The timer keeps running between ticks.
					if( this.GPSInterval>0 )
					{
						if( this.MainForm.GPSResult == null )
						{
							this.MainForm.GetGPSData();
						}
						// Duty cycle for a GPSInterval of 300 seconds: after a report the counter
						// is 300 and drops by 5 per tick. GPS is stopped while the counter is
						// above 60 and requested again below 20. A fix is taken once the counter
						// reaches 0 or less, and if that fix is invalid the next tick tries again
						// without counting down.
						if( this.GPSIntervalCounter>60 )
						{
							this.MainForm.StopGPS();	
						}
						else if ( this.GPSIntervalCounter<20 )
						{
							this.MainForm.GetGPSData();
						}
						this.MainForm.GPSResult.Enabled = this.GPSIntervalCounter <= 0;
						if( this.MainForm.GPSResult.Enabled )
						{
							this.MainForm.GetGPSData();
							if( this.MainForm.GPSResult.Valid )
							{
								// A valid fix restarts the countdown before sending, so a failed
								// send does not trigger immediate retries.
								this.GPSIntervalCounter = this.GPSInterval;
								this.GPSTransferHTTP();
							}
						}
						else
						{
							// Interval 5001 divided by 1000 is 5 in integer arithmetic, so each
							// tick counts down 5 seconds.
							this.GPSIntervalCounter -= (this.ATimer.Interval/1000);
						}
					}
					break;
				}
				case 5002:
				{
					this.ATimer.Enabled = false;
					this.MainForm.GPSResult.Enabled = false;
					this.MainForm.StopGPS();	
					break;
				}
			}
		}

		/// <summary>
		/// Drives the photo-assignment screen. CurrentForm.CTypClicked picks how to move relative
		/// to FotoResult.CExportId. One ExportData photo row is then loaded and its file located,
		/// the previous and next rows are looked up, and buttons 310 to 316 are shown or hidden
		/// from the result.
		/// </summary>
		private void SelectFoto()
		{
			string FilterIn = "'0','1'";
			string CompOp = ">";
			string SortOp = string.Empty;
			string UpdAdd = string.Empty;
			string UpdFmt = "FeldValue={0},FeldBlob={1}";
			// Filled with the comparison operator, the current CExportId and the FeldBlob filter.
			// Further conditions can be appended after it.
			string FmtIn = "(Id{0}{1}) and {2}";
			string Fields = "TOP (1) Id,AuftragId,FeldId,FeldValue,FeldBlob," + SQLUtils.SQLDateTimeSelectString("Created");
			string GetNextPhoto = string.Empty;
			SqlCeDataReader R = null;
			FileInfo FI;
			bool bln = false;
			FotoConverter C;
			FileInfo FG;
			OpenFileDialog OD;
			System.Drawing.Bitmap BMP;
			FileInfo FL;

			switch( this.CurrentForm.CTypClicked )
			{
				// Clears the current position, so the default ">" operator finds the first pending
				// photo.
				case 319:
				{
					this.MainForm.FotoResult.CExportId = 0;
					break;
				}
				// Copies the current photo file into a local MSMFotos folder, converts it with the
				// configured resolution and stamp mode, and stores the result beside the copy with
				// "_C" before the extension. The ExportData row then points to that converted file
				// with FeldBlob '0'.
				case 310:
				{
					GetNextPhoto = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\MSMFotos\";
					Directory.CreateDirectory(GetNextPhoto);
					FI = new FileInfo( this.MainForm.FotoResult.FotoFile );
					this.MainForm.FotoResult.DateStr = SysUtils.DateTimeToStr(FI.LastWriteTime);
					GetNextPhoto += FI.Name;
					bool FotoSaved = false;
					try
					{
						FI.CopyTo( GetNextPhoto, true );
						C = new FotoConverter( GetNextPhoto );
						C.MaxSize = this.FotoResolution;
						C.FotoStampModus = this.FotoStampModus;
						C.FotoDateTime = this.MainForm.FotoResult.DateStr;
						C.FotoTyp = this.MainForm.FotoResult.FeldId;
						C.Convert();
						this.MainForm.FotoResult.FotoFile = GetNextPhoto.Replace( FI.Extension, "_C" + FI.Extension);
						C.Save( this.MainForm.FotoResult.FotoFile );
						FotoSaved = true;
					}
					catch
					{
						MessageDlg.ShowErrorMsg( "Beim Speichern des Fotos ist ein Fehler aufgetreten!" );
						// On failure the same row is reloaded with "=". After success CompOp stays
						// ">" and the screen moves on to the next photo.
						CompOp = "=";
					}
					// SysDataFmt2 is reused here as an "Id={0}" filter on ExportData.
					if( FotoSaved && !this.DB1.SQLUpdate( EDataTableName, string.Format(UpdFmt, SQLUtils.SQLHKString(this.MainForm.FotoResult.FotoFile), SysUtils.HKString("0")), string.Format(SysDataFmt2, this.MainForm.FotoResult.CExportId)) )
					{
						this.DB1.ShowSQLErrorMsg();
					}
					GetNextPhoto = string.Empty;
					break;
				}
				// Previous photo: the highest Id below the current one.
				case 313:
				{
					CompOp = "<";
					SortOp = " DESC";
					break;
				}
				case 314:
				{
					CompOp = "=";
					break;
				}
				// After confirmation, the stored path is reduced to the photo number, and FeldBlob
				// is set to NULL so the row counts as unassigned again.
				case 315:
				{
					CompOp = "=";
					if( MessageBox.Show( "Wollen Sie die Foto-Zuordnung löschen und danach ein anderes Foto zuordnen?", "Foto-Zuordnung löschen?",MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button2) == DialogResult.Yes) 
					{
						FL = new FileInfo(this.MainForm.FotoResult.FotoFile);
						GetNextPhoto = FL.Name;
						GetNextPhoto = GetNextPhoto.Replace( FL.Extension, "" );
						GetNextPhoto = GetNextPhoto.Replace( this.FotoPraefix, "" );
						// Trims trailing characters until the remainder parses as a positive
						// number. For prefix "P" and file "P0000042_C.jpg" the name becomes
						// "0000042_C", then "0000042_", then "0000042", which is stored.
						while( GetNextPhoto.Length > 0 )
						{
							if( SysUtils.StrToIntDef(GetNextPhoto, 0)>0 )
							{
								break;
							}
							GetNextPhoto = GetNextPhoto.Substring(0,GetNextPhoto.Length-1);
						}
						if( !this.DB1.SQLUpdate( EDataTableName, string.Format(UpdFmt, SQLUtils.SQLHKString(GetNextPhoto), "null"), string.Format(SysDataFmt2, this.MainForm.FotoResult.CExportId)) )
						{
							this.DB1.ShowSQLErrorMsg();
						}
					}
					GetNextPhoto = string.Empty;
					break;
				}
				// Next row that has no FeldBlob value yet, skipping rows already assigned.
				case 316:
				{
					CompOp = ">";
					GetNextPhoto = " and (FeldBlob IS NULL)";
					break;
				}
				case 312:
				{
					break;
				}
				// Any other trigger, including opening the screen, reloads the current row or
				// moves to the next one.
				default:
				{
					CompOp = ">=";
					break;
				}
			}
			this.MainForm.FotoResult.NExportId = 0;
			this.MainForm.FotoResult.PExportId = 0;
			this.MainForm.FotoResult.Status = string.Empty;
			this.MainForm.FotoResult.FotoFile = string.Empty;
			(this.CurrentForm.GetControl(105) as Label).Text = "";
			// With ">" and CExportId 12, the filter reads "(Id>12) and (FeldId BETWEEN 50 AND 79)
			// AND ..." ordered by Id, and TOP (1) returns the next row. With "<", the order
			// becomes Id DESC.
			this.MainForm.FotoResult.Valid = this.DB1.SQLSelect( Fields, EDataTableName, 
				string.Format(FmtIn, CompOp, this.MainForm.FotoResult.CExportId, string.Format(EDataBlobFmt, FilterIn)) + GetNextPhoto, IdFieldName+SortOp, ref R);
			if( this.MainForm.FotoResult.Valid )
			{
				this.MainForm.FotoResult.Valid = R.Read();
				if( this.MainForm.FotoResult.Valid )
				{
					this.MainForm.FotoResult.CExportId = SQLUtils.GetQueryResultInt(R, 1);
					this.MainForm.FotoResult.FeldId = SQLUtils.GetQueryResultInt(R, 3);
					this.MainForm.FotoResult.FotoFile = SQLUtils.GetQueryResultString(R, 4);
					// bln records whether FeldValue already named an existing file. Button
					// visibility below depends on it.
					bln = File.Exists( this.MainForm.FotoResult.FotoFile );
					if( !bln )
					{
						try
						{
							// A non-existing FeldValue is treated as a photo number. For prefix
							// "P" and value 42, the number is padded to 7 digits, giving FotoPath
							// + "P0000042.jpg". A non-numeric value leaves the path unchanged.
							this.MainForm.FotoResult.FotoFile = Convert.ToInt32(this.MainForm.FotoResult.FotoFile).ToString().Trim();
							this.MainForm.FotoResult.FotoFile = this.MainForm.FotoResult.FotoFile.PadLeft( 8-this.FotoPraefix.Length, '0');
							this.MainForm.FotoResult.FotoFile = this.FotoPath + this.FotoPraefix + this.MainForm.FotoResult.FotoFile + ".jpg";
						}
						catch
						{
						}
					}
					this.MainForm.FotoResult.Status = SQLUtils.GetQueryResultString(R, 5);
					this.MainForm.FotoResult.DateStr = SQLUtils.GetQueryResultString(R, 6);
					// Reuses R for the Auftrag lookup. Column 4 of MAuftragFields is AuftragBez,
					// which is cut to 57 characters plus "..." when it is longer than 60.
					if( this.DB1.SQLSelect( MAuftragFields, MAuftragTableName, 
							string.Format( AuftragIdFmt, SQLUtils.GetQueryResultInt(R, 2)),
							"", ref R ) && R.Read() )
					{
						GetNextPhoto = SQLUtils.GetQueryResultString(R, 4);
						if( GetNextPhoto.Length > 60 )
						{
							GetNextPhoto = GetNextPhoto.Substring(0,57) + "...";
						}
						(this.CurrentForm.GetControl(103) as Label).Text = GetNextPhoto;
					}
					// MValues rows of Class 1006 with MValue equal to the photo's FeldId supply
					// the caption shown in label 101.
					if( this.DB1.SQLSelect( MValueFields, MValueTableName, string.Format("Class=1006 AND MValue={0}", SysUtils.HKString(SysUtils.IntToStr(this.MainForm.FotoResult.FeldId))), "", ref R ) && R.Read() )
					{
						GetNextPhoto = SQLUtils.GetQueryResultString(R, 4);
						(this.CurrentForm.GetControl(101) as Label).Text = string.Format("Foto ({0}) vom {1}", GetNextPhoto, this.MainForm.FotoResult.DateStr);
					}
					// "TOP (1) Id" — the first 10 characters of Fields — is enough to look up only
					// the Id of the next and previous rows.
					GetNextPhoto = Fields.Substring(0,10);
					if( this.DB1.SQLSelect( GetNextPhoto, EDataTableName, 
							string.Format( FmtIn, ">", this.MainForm.FotoResult.CExportId, string.Format(EDataBlobFmt, FilterIn)), 
							IdFieldName, ref R) && R.Read() )
					{
						this.MainForm.FotoResult.NExportId = SQLUtils.GetQueryResultInt(R, 1);
					}
					if( this.DB1.SQLSelect( GetNextPhoto, EDataTableName, 
							string.Format( FmtIn, "<", this.MainForm.FotoResult.CExportId, string.Format(EDataBlobFmt, FilterIn)), 
							IdFieldName+" DESC", ref R) && R.Read() )
					{
						this.MainForm.FotoResult.PExportId = SQLUtils.GetQueryResultInt(R, 1);
					}
					if( bln )
					{
						GetNextPhoto = "";
					}
					else
					{
						GetNextPhoto = "nicht gefunden";
					}
					(this.CurrentForm.GetControl(104) as Label).Text = string.Format("Foto-Datei {0} {1}", this.MainForm.FotoResult.FotoFile, GetNextPhoto );
				}
				else
				{
					this.MainForm.FotoResult.CExportId = 0;
					(this.CurrentForm.GetControl(101) as Label).Text = "Es gibt keine (weiteren) zuzuordnenden Fotos!";
					(this.CurrentForm.GetControl(103) as Label).Text = "";
					(this.CurrentForm.GetControl(104) as Label).Text = "";
				}
			}
			// Lets the user pick a file manually. Status is cleared, so the file-time check and
			// the assign button treat it as a new choice.
			if( this.CurrentForm.CTypClicked == 314 )
			{
				System.Windows.Forms.Cursor.Current = Cursors.Default;
				if( this.DeviceTyp != MAppConst.DeviceTyp.Win32 )
				{
					System.Windows.Forms.Cursor.Hide();
				}
				OD = new OpenFileDialog();
				OD.InitialDirectory = this.FotoPath;
				OD.Filter = "Fotos|*.jpg|Alle Dateien|*.*";
				if(OD.ShowDialog() == DialogResult.OK)
				{
					this.MainForm.FotoResult.FotoFile = OD.FileName;
					this.MainForm.FotoResult.Valid = this.MainForm.FotoResult.Valid && File.Exists( this.MainForm.FotoResult.FotoFile );
					this.MainForm.FotoResult.Status = string.Empty;
				}
			}
			// The previous image is disposed before it is replaced, which releases its bitmap
			// while photos are browsed.
			if( this.MainForm.FotoResult.Valid && File.Exists( this.MainForm.FotoResult.FotoFile) )
			{
				BMP = new System.Drawing.Bitmap( this.MainForm.FotoResult.FotoFile);
				if( ( this.CurrentForm.GetControl(1201) as PictureBox).Image != null )
				{
					( this.CurrentForm.GetControl(1201) as PictureBox).Image.Dispose();
				}
				( this.CurrentForm.GetControl(1201) as PictureBox).Image = BMP;
				(this.CurrentForm.GetControl(104) as Label).Text = string.Format("{0} ({1}x{2})", this.MainForm.FotoResult.FotoFile, BMP.Width, BMP.Height);
				// Status is empty for unassigned rows and hand-picked files. A file time more than
				// 10 minutes away from the row's Created time turns the timestamp red.
				if( this.MainForm.FotoResult.Status == "" )
				{
					FG = new FileInfo( this.MainForm.FotoResult.FotoFile);
					GetNextPhoto = SysUtils.DateTimeToStr( FG.LastWriteTime );
					if( Math.Abs(SysUtils.StrToDateTime(GetNextPhoto).Subtract(SysUtils.StrToDateTime(this.MainForm.FotoResult.DateStr)).TotalMinutes)>10 )
					{
						(this.CurrentForm.GetControl(105) as Label).ForeColor = System.Drawing.Color.Red;
					}
					else
					{
						(this.CurrentForm.GetControl(105) as Label).ForeColor = System.Drawing.Color.Green;
					}
					(this.CurrentForm.GetControl(105) as Label).Text = GetNextPhoto;
				}
			}
			( this.CurrentForm.GetControl(312) as MAppButton).Visible = this.MainForm.FotoResult.NExportId > 0;
			( this.CurrentForm.GetControl(313) as MAppButton).Visible = this.MainForm.FotoResult.PExportId > 0;
			( this.CurrentForm.GetControl(310) as MAppButton).Visible = 
				this.MainForm.FotoResult.Valid && File.Exists( this.MainForm.FotoResult.FotoFile) && !bln;
			( this.CurrentForm.GetControl(314) as MAppButton).Visible = 
				this.MainForm.FotoResult.Valid && ( !File.Exists( this.MainForm.FotoResult.FotoFile) || this.MainForm.FotoResult.Status == "" );
			( this.CurrentForm.GetControl(315) as MAppButton).Visible = 
				this.MainForm.FotoResult.Valid && File.Exists( this.MainForm.FotoResult.FotoFile) && bln != false && this.MainForm.FotoResult.Status == Status0;
			( this.CurrentForm.GetControl(316) as MAppButton).Visible = 
				( this.CurrentForm.GetControl(315) as MAppButton).Visible;
			// R was reused for every query in this method and is released once here. The button
			// visibility above follows the result: next and previous only when those Ids exist,
			// assign (310) only for files found through the number fallback or the dialog, and
			// unassign (315/316) only for stored paths with FeldBlob '0'.
			SQLUtils.DisposeReader(R);
		}

        public bool SetForm()
        {
			return SetForm(false);
		}

		/// <summary>
		/// Handles the step the user just arrived at and then builds that step's form. Unless
		/// NoRefresh is set, built-in steps run first: settings, Auftrag creation, billing, photos,
		/// barcode and data exchange. These often change CurrentStep and may return early. Next the
		/// matching MApplication rows are selected, the controls are configured row by row, and
		/// step-specific controls are filled. It returns false when no rows were found or an
		/// exception occurred, which callers pass to StepError.
		/// </summary>
		public bool SetForm(bool NoRefresh)
		{
			bool Success;
			int i;
			int j;
			int k = 0;
			int DeviceTyp = 0;
			string gNextStr, gNS = string.Empty;
			bool IsQALF = true;
			bool IsWinCEAppFW = this.DeviceTyp == MAppConst.DeviceTyp.WinMobile;
			SqlCeDataReader R = null;
			ListView ListView = null;
			TouchListDefaultBox TLBox = null;
	
			// Device code 0–3 added to the MobilApp number, so each app keeps separate form rows
			// per device type.
			switch(this.DeviceTyp)
			{
				case MAppConst.DeviceTyp.WinMobile:
				{
					DeviceTyp = 1;
					break;
				}
				case MAppConst.DeviceTyp.WinCE:
				{
					DeviceTyp = 2;
					break;
				}
				case MAppConst.DeviceTyp.Win32:
				{
					DeviceTyp = 3;
					break;
				}
				default:
				{
					DeviceTyp = 0;
					break;
				}
			}
			try
			{
				if( !NoRefresh)
				{
					System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
					System.Windows.Forms.Cursor.Show();
					// Outside step 11, an unfiltered list is reset to the always-true "0=0"
					// clause, so only step 11 keeps a filter built in step 52.
					if( this.CurrentStep != 11 )
					{
						if(this.NoListFilter)
						{
							this.ListFilter = "0=0";
						}
					}
					// History is kept for steps 20–49, 89–92 and 100 and above. Steps 59, 60, 65,
					// 67 and 94 pop their return step into k, defaulting to 20. All other low
					// steps clear the history.
					if( this.CurrentStep < 100 )
					{
						if(this.CurrentStep < 20 || this.CurrentStep > 49)
						{
							if(this.CurrentStep < 89 || this.CurrentStep > 92)
							{
								if( new ArrayList( new int[] { 59, 60, 65, 67, 94 } ).Contains( this.CurrentStep  ) )
								{
									k = SysUtils.StrToIntDef(this.StepHistory[this.StepHistory.Count-1].ToString(), 20);
									this.StepHistory.RemoveAt( this.StepHistory.Count-1 );
								}
								else
								{
									this.StepHistory.Clear();
								}
							}
						}
					}
					// Requests for steps 0, 10 and 100 are redirected to the configured FixSteps,
					// so the checks below compare against the mapped values.
					switch(this.CurrentStep)
					{
						case 0:
						{
							this.CurrentStep = this.FixSteps[0];
							break;
						}
						case 10:
						{
							this.CurrentStep = this.FixSteps[1];
							break;
						}
						case 100:
						{
							this.CurrentStep = this.FixSteps[2];
							break;
						}
					}
					if( this.CurrentStep == this.FixSteps[0] )
					{
						// Starten
						this.Auftrag = 0;
					}
					else if( this.CurrentStep == 1 )
					{
						// Beenden
						this.ATimer.Enabled = false;
						this.CurrentApp = 0;
						this.CurrentStep = this.FixSteps[0];
						this.Auftrag = 0;
						this.NoListFilter = true;
					}
					else if( this.CurrentStep == this.FixSteps[1] )
					{
						// Abschluss
						this.AutoTransferHTTP();
						if( this.ATimer.Enabled && this.ATimer.Interval == 5001 )
						{
							this.ATimer.Enabled = false;
							this.MainForm.GPSResult.Enabled = false;
							this.MainForm.StopGPS();
						}
					}
					else
					{
						switch(this.CurrentStep)
						{
							// StepResults[0] holds the chosen Auftrag id. 0 returns to the close
							// step, while any other id opens the per-Auftrag step with that
							// Auftrag's app.
							case 50:
							{
								if( this.StepResults.Count > 0 )
								{
									this.Auftrag = SysUtils.StrToIntDef(this.StepResults[0].ToString(), 0);
								}
								if( this.Auftrag == 0 )
								{
									this.CurrentStep = this.FixSteps[1];
								}
								else
								{
									this.CurrentStep = this.FixSteps[2];
									this.CurrentApp = GetAppForAuftrag(this.Auftrag);
								}
								break;
							}
							// Auftragkatalog filtern
							case 52:
							{
								this.CurrentStep = 11;
								gNextStr = this.CurrentForm.GetControl( 201 ).Text;
								if( gNextStr == "" )
								{
									this.ListFilter = "(1=1)";
								}
								else
								{
									this.ListFilter = string.Format("(AuftragBez like {0})", SysUtils.HKString("%" + gNextStr + "%"));
								}
								for( i=202; i<=203; i++)
								{
									gNextStr = this.CurrentForm.GetControl( i ).Text;
									if( gNextStr != "" )
									{
										try
										{
											DateTime.Parse(gNextStr).ToString();
										}
										catch
										{
											gNextStr = "";
										}
										if( gNextStr != "" )
										{
											if(i==202)
											{
												// SQL Server CONVERT style 104 reads day.month.year
												// text.
												gNextStr = "(Termin>=CONVERT(datetime," + SysUtils.HKString(gNextStr) + ",104))";
											}
											else
											{
												// A 10-character end date gets " 23:59" appended, so
												// the whole last day falls inside the range.
												if(gNextStr.Length == 10)
												{
													gNextStr = gNextStr + " 23:59";
												}
												gNextStr = "(Termin<=CONVERT(datetime," + SysUtils.HKString(gNextStr) + ",104))";
											}
											this.ListFilter = this.ListFilter + " and " + gNextStr;
										}
									}
								}
								for( i=802; i<=804; i++)
								{
									if( (this.CurrentForm.GetControl( i ) as RadioButton ).Checked )
									{
										gNextStr = string.Format("(Status={0})", SysUtils.HKString(SysUtils.IntToStr(i-799)));
										this.ListFilter = this.ListFilter + " and " + gNextStr;
										break;
									}
								}
								this.NoListFilter = !(this.CurrentForm.GetControl( 901 ) as CheckBox).Checked;
								break;
							}
							// Auftrag anlegen
							case 55:
							{
								this.CurrentStep = FixSteps[1];
								if( this.CurrentForm.GetControl( 201 ).Text != "" )
								{
									CreateAuftrag(0);
								}
								else
								{
									MessageDlg.ShowErrorMsg("Bitte geben Sie eine Auftragsbezeichnung ein!");
									this.CurrentStep = 26;
								}
								break;
							}
							// Folgeauftrag anlegen
							case 56:
							{
								this.CurrentStep = 40;
								CreateAuftrag(this.Auftrag);
								break;
							}
							// Positionen abrechnen (Liste)
							// Material hinzufügen (Liste)
							case 59: case 60:
							{
								if( this.CurrentStep == 59 )
								{
									ListView = this.CurrentForm.GetControl(601) as ListView;
								}
								else
								{
									TLBox = this.CurrentForm.GetControl(651) as TouchListDefaultBox;
								}
								if( ( this.CurrentStep == 59 && ListView.SelectedIndices.Count == 0 ) ||
									( this.CurrentStep == 60 && TLBox.SelectedIndex < 0 ) )
								{
									this.CurrentStep = k + 5;
								}
								else
								{
									if( this.StepResults.Count > 0 )
									{
										gNS = SysUtils.DateTimeToStr(DateTime.Now);
										// Writes ExportData rows FeldId 9 (the selected key) and
										// FeldId 8 (the quantity). It also adds a readable MData
										// line so the booking appears in the Auftrag data.
										if( !this.InsertExportData( this.Auftrag, 9, this.StepResults[0].ToString() ) )
										{
											this.DB1.ShowSQLErrorMsg();
										}
										gNextStr = this.CurrentForm.GetControl( 201 ).Text.Replace(".", ",");
										try
										{
											gNextStr = SysUtils.FloatToStr2( Convert.ToDouble(gNextStr) );
										}
										catch
										{
											gNextStr = "1";
										}
										if( !this.InsertExportData( this.Auftrag, 8, gNextStr ) )
										{
											this.DB1.ShowSQLErrorMsg();
										}
										// Booking lines get FeldIds from 33000000 upward. With two
										// existing lines, the next one is 33000002.
										j = this.DB1.SQLSelectCount( MDataTableName, 
											string.Format("(AuftragId={0}) and FeldId>="+SysUtils.IntToStr(33000000), this.Auftrag) );
										if( this.CurrentStep == 59 )
										{
											gNextStr = string.Format("{0} ({1} ME, {2})", ListView.Items[ListView.SelectedIndices[0]].Text, gNextStr, gNS); 
										}
										else
										{
											gNextStr = string.Format("{0} ({1} ME, {2})", (TLBox.Items[TLBox.SelectedIndex] as TouchListMultilineItem).Text, gNextStr, gNS); 
										}
										this.StepResults.Clear();
										this.StepResults.Add( string.Format( "Abrechnung: {0}", gNextStr ) );
										if( !this.DB1.SQLInsert( MDataTableName, MDataFields, 
											string.Format( DB1InsertFmt, this.Auftrag, 33000000+j, SQLUtils.SQLHKString(gNextStr), SysUtils.HKString("1") ) ) )
										{
											this.DB1.ShowSQLErrorMsg();
										}
									}
									// With checkbox 901 ticked and return step 20, the flow
									// continues at step 26 instead.
									if( (this.CurrentForm.GetControl( 901 ) as CheckBox).Checked && k == 20 )
									{
										this.CurrentStep = 26;
									}
									else
									{
										this.CurrentStep = k;
									}
								}
								break;
							}
							// In Bearbeitung auf aktiv ändern
							case 61:
							{
								this.DB1.SQLUpdate( MAuftragTableName, 
									string.Format(StatusFmt, SysUtils.HKString("5")), 
									string.Format(AuftragIdFmt, this.Auftrag) );
								this.CurrentStep = FixSteps[1];
								this.DataSaveSDCard( true );
								this.AutoTransferHTTP( true );
								break;
							}
							// Termin ändern
							case 62:
							{
								gNS = this.CurrentForm.GetControl( 201 ).Text;
								this.DB1.SQLUpdate( MAuftragTableName, 
									string.Format(StatusFmt, SysUtils.HKString("4")) + ",Termin=" + SQLUtils.SQLHKDate(gNS),
									string.Format(AuftragIdFmt, this.Auftrag) );
								if( !this.InsertExportData(this.Auftrag, 6, gNS) )
								{
									this.DB1.ShowSQLErrorMsg();
								}
								this.CurrentStep = FixSteps[1];
								this.DataSaveSDCard( true );
								this.AutoTransferHTTP( true );
								break;
							}
							// Auftrag zurücksetzen
							case 63:
							{
								this.DB1.SQLUpdate( 
									MAuftragTableName, 
									string.Format(StatusFmt, SysUtils.HKString("8")), 
									string.Format(AuftragIdFmt, this.Auftrag) );
								this.InsertExportData(this.Auftrag, 5, "(durch Gerät)");
								this.CurrentStep = FixSteps[1];
								break;
							}
							// Terminabschluss
							case 66:
							{
								gNextStr = this.CurrentForm.GetControl( 1311 ).Text;
								this.DB1.SQLUpdate( MAuftragTableName, 
									string.Format(StatusFmt, SysUtils.HKString("4")) + ",Termin=" + SQLUtils.SQLHKDate(gNextStr),
									string.Format(AuftragIdFmt, this.Auftrag) );
								if( !this.InsertExportData(this.Auftrag, 6, gNextStr) )
								{
									this.DB1.ShowSQLErrorMsg();
								}
								if( (this.CurrentForm.GetControl( 901 ) as CheckBox).Checked )
								{
									if( !this.InsertExportData(this.Auftrag, 32, "J") )
									{
										this.DB1.ShowSQLErrorMsg();
									}
									this.DB1.SQLUpdate( MAuftragTableName, 
										"Route=" + SysUtils.HKString("T"),
										string.Format(AuftragIdFmt, this.Auftrag) + " AND Route IS NULL"  );
									this.DB1.SQLUpdate( MAuftragTableName, 
										"Route=" + SysUtils.HKString("MT"),
										string.Format(AuftragIdFmt, this.Auftrag) + " AND Route=" + SysUtils.HKString("M")  );
									this.ExecAuftragStatus();
								}
								this.CurrentStep = FixSteps[1];
								this.DataSaveSDCard( true );
								this.AutoTransferHTTP( true );
								break;
							}
							// Positionen abrechnen
							// Material hinzufügen
							case 67:
							{
								this.CurrentStep = k + 5;
								for( i=0; i<this.StepResults.Count; i++)
								{
									gNS = SysUtils.DateTimeToStr(DateTime.Now);
									if( !this.InsertExportData( this.Auftrag, 9, this.StepResults[i].ToString() ) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
									gNextStr = this.CurrentForm.GetControl( 201 + i ).Text.Replace(".", ",");
									try
									{
										gNextStr = SysUtils.FloatToStr2( Convert.ToDouble(gNextStr) );
									}
									catch
									{
										gNextStr = "1";
									}
									if( !this.InsertExportData( this.Auftrag, 8, gNextStr ) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
									j = this.DB1.SQLSelectCount( MDataTableName, 
										string.Format("(AuftragId={0}) and FeldId>="+SysUtils.IntToStr(33000000), this.Auftrag) );
									gNextStr = string.Format("{0} ({1} ME, {2})", this.CurrentForm.GetControl( 601 + i ).Text, gNextStr, gNS); 
									if( !this.DB1.SQLInsert( MDataTableName, MDataFields, 
										string.Format( DB1InsertFmt, this.Auftrag, 33000000+j, SQLUtils.SQLHKString(gNextStr), SysUtils.HKString("1") ) ) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
								}
								gNextStr = SysUtils.IntToStr(this.StepResults.Count);
								this.StepResults.Clear();
								this.StepResults.Add( string.Format( "{0} Abrechnungspositionen vermerkt", gNextStr ) );
								break;
							}
							// Einstellungen - Monteurwahl
							case 69:
							{
								// Applies the selection only when a list row is selected and
								// UpdateData produced a MonteurId. The id and name are then stored
								// in SysData Ids 2 and 7.
								i = (this.CurrentForm.GetControl( 601 ) as ListView).SelectedIndices.Count - 1;
								if( i >= 0 && this.StepResults.Count > 0 )
								{
									if( this.DB1.SQLSelect( MonteurFields, MonteurTableName, 
										string.Format( "MonteurId={0}", this.StepResults[0].ToString() ),
										"", ref R ) && R.Read() )
									{
										this.Monteur = SQLUtils.GetQueryResultInt(R, 1);
										this.MonteurName = SQLUtils.GetQueryResultString(R, 2);
									    this.UpdateDeviceData( 2, SysUtils.IntToStr( this.Monteur) );
										this.UpdateDeviceData( 7, MonteurName );
									}
								}
								this.CurrentStep = FixSteps[0];
								break;
							}
							// Einstellungen - Datenpfade
							case 70:
							{
								this.SDCardPath = this.CurrentForm.GetControl( 201 ).Text;
								this.UpdateDeviceData( 23, this.SDCardPath );
								if( this.CurrentForm.GetControl( 202 ).Visible )
								{
									this.APN = this.CurrentForm.GetControl( 202 ).Text;
									this.UpdateDeviceData( 31, this.APN );
									this.PIN = this.CurrentForm.GetControl( 203 ).Text;
									this.UpdateDeviceData( 32, this.PIN );
								}
								this.FixSteps[0] = 0;
								this.FixSteps[1] = 10;
								this.FixSteps[2] = 100;
								gNextStr = "0";
								if( this.DeviceTyp == MAppConst.DeviceTyp.Win32 )
								{
									if( this.CurrentForm.GetControl( 901 ).Visible && ( this.CurrentForm.GetControl( 901 ) as CheckBox).Checked )
									{
										gNextStr = "1";
									}
									BtnFocus = gNextStr == "1";
									this.HTTPProxy = this.CurrentForm.GetControl( 204 ).Text;
									this.UpdateDeviceData( 24, this.HTTPProxy );
									if( this.CurrentForm.GetControl( 902 ).Visible && ( this.CurrentForm.GetControl( 902 ) as CheckBox).Checked )
									{
										this.HTTPProxy = string.Empty;
										this.UpdateDeviceData( 25, "1" );
									}
									else
									{
										this.UpdateDeviceData( 25, string.Empty );
									}		
								}
								else
								{
									for( i=801; i<804; i++)
									{
										if( this.CurrentForm.GetControl( i ).Visible && ( this.CurrentForm.GetControl( i ) as RadioButton).Checked )
										{
											gNextStr = SysUtils.IntToStr( i-801 );
											switch( i )
											{
												case 802:
												{
													this.FixSteps[1] = 17;
													break;
												}
												case 803:
												{
													this.FixSteps[0] = 2;
													this.FixSteps[1] = 19;
													this.FixSteps[2] = 108;
													break;
												}
											}
											break;
										}
									}
									// Checkbox 901 continues to step 9, where the Outlook radios
									// are pre-set, instead of returning to start.
									if( this.CurrentForm.GetControl( 901 ).Visible && ( this.CurrentForm.GetControl( 901 ) as CheckBox).Checked )
									{
										this.CurrentStep = 9;
									}
								}
								this.UpdateDeviceData( 17, gNextStr );
								if( this.CurrentStep != 9 )
								{
									this.CurrentStep = FixSteps[0];
								}
								break;
							}
							// Einstellungen - Fotos
							case 71:
							{
								this.FotoPath = this.CurrentForm.GetControl( 201 ).Text;
								this.UpdateDeviceData( 8, this.FotoPath );
								this.FotoPraefix = this.CurrentForm.GetControl( 202 ).Text;
								this.UpdateDeviceData( 9, this.FotoPraefix );
								if( this.CurrentForm.GetControl( 901 ).Visible )
								{
									if( (this.CurrentForm.GetControl( 901 ) as CheckBox).Checked )
									{
										this.FotoStampModus = 2;
									}
									else
									{
										this.FotoStampModus = 0;
									}
									this.UpdateDeviceData( 10, SysUtils.IntToStr(this.FotoStampModus) );
									if( (this.CurrentForm.GetControl( 902 ) as CheckBox).Checked )
									{
										this.FotoDeleteModus = 1;
									}
									else
									{
										this.FotoDeleteModus = 0;
									}
									this.UpdateDeviceData( 19, SysUtils.IntToStr(this.FotoDeleteModus) );
								}
								this.CurrentStep = FixSteps[0];
								break;
							}
							// Letzte Transferdaten anzeigen
							case 72:
							{
								gNextStr = this.CurrentForm.GetControl( 201 ).Text;
								this.UpdateDeviceData( 18, gNextStr );
								this.CurrentStep = FixSteps[0];
								break;
							}
							// GPS-Position ermitteln
							case 73:
							{
								this.ATimer.Interval = 5001;
								this.ATimer.Enabled = true;
								this.CurrentStep = FixSteps[0];
								break;
							}
							// Einstellungen - Auftraggeber
							case 74:
							{
								this.FixSteps[0] = 0;
								this.FixSteps[1] = 10;
								this.FixSteps[2] = 100;
								if( this.StepResults.Count > 0 )
								{
									gNextStr = this.StepResults[0].ToString();
									this.UpdateDeviceData( 17, gNextStr );
									switch( SysUtils.StrToIntDef(gNextStr, 0) )
									{
										case 1:
										{
											this.FixSteps[1] = 17;
											break;
										}
										case 2:
										{
											this.FixSteps[0] = 2;
											this.FixSteps[1] = 19;
											this.FixSteps[2] = 108;
											break;
										}
									}
								}
								TLBox = this.CurrentForm.GetControl( 651 ) as TouchListDefaultBox;
								if( TLBox.Items.Count > 8 && TLBox.Items[8] is TouchListTextBoxItem )
								{
									this.SDCardPath = ( (TLBox.Items[8] as TouchListTextBoxItem).ItemControl as TouchTextBoxDefault ).TextBox.Text;
									this.UpdateDeviceData( 23, this.SDCardPath );
								}
								this.CurrentStep = FixSteps[0];
								break;
							}
							// Outlook-Kontakte synchronieren
							case 75:
							{
								for( i=801; i<804; i++)
								{
									if( this.CurrentForm.GetControl( i ).Visible && ( this.CurrentForm.GetControl( i ) as RadioButton).Checked )
									{
										this.OutlookSync = i-801;
										this.UpdateDeviceData( 34, SysUtils.IntToStr(this.OutlookSync) );
										gNextStr = this.CurrentForm.GetControl( 201 ).Text;
										this.OutlookReminder = SysUtils.StrToIntDef(gNextStr, 0);
										this.UpdateDeviceData( 35, SysUtils.IntToStr(this.OutlookReminder) );
										break;
									}
								}
								this.CurrentStep = FixSteps[0];
								break;
							}
							// Barcode scannen
							case 89:
							{
								if( this.CurrentForm.BarcodeTextBox != null )
								{
									this.CurrentForm.BarcodeTextBox.Text = "";
									if( this.CurrentForm.BarcodeTextBox.Focused)
									{
										(this.CurrentForm.GetControl(396) as MAppButton).Focus();
									}
									this.CurrentForm.ScanBarcode();
								}
								if( this.StepHistory.Count > 1 )
								{
									this.CurrentStep = SysUtils.StrToIntDef(this.StepHistory[this.StepHistory.Count-1].ToString(), 0);
									this.StepHistory.RemoveAt( this.StepHistory.Count-1 );
								}
								System.Windows.Forms.Cursor.Current = Cursors.Default;
								if( this.DeviceTyp != MAppConst.DeviceTyp.Win32 )
								{
									System.Windows.Forms.Cursor.Hide();
								}
								return true;
							}
							// Foto speichern
							case 90:
							{
								try
								{
									if( this.MainForm.FotoResult != null && this.MainForm.FotoResult.Valid )
									{
										this.DB1.SQLInsert( EDataTableName, 
											"AuftragId,FeldId,FeldValue,Created,Creator,FeldBlob", 
											string.Format(DB3InsertFmt, this.Auftrag, this.MainForm.FotoResult.FeldId, 
											SQLUtils.SQLHKString(this.MainForm.FotoResult.FotoFile), 
											this.DB1.SQLNow, this.Monteur.ToString() + "," + SQLUtils.SQLHKString(Status1) ) );
									}
									if( this.StepHistory.Count > 1 )
									{
										this.CurrentStep = SysUtils.StrToIntDef(this.StepHistory[this.StepHistory.Count-1].ToString(), 0);
										this.StepHistory.RemoveAt( this.StepHistory.Count-1 );
									} 
									else
									{
										this.CurrentStep = FixSteps[0];
									}
								}
								catch
								{
								}
								break;
							}
							// Foto gestartet
							case 91:
							{
								if( this.MainForm.FotoResult == null )
								{
									this.MainForm.FotoResult = new MAppForm.FotoData();
								}
								break;
							}
							// Foto erstellen
							case 92:
							{
								try
								{
									this.MainForm.CreateFoto(this.FotoResolution);
									this.MainForm.FotoResult.FeldId = 50;
									if(this.StepResults.Count>0)
									{
										this.MainForm.FotoResult.FeldId = SysUtils.StrToIntDef( this.StepResults[0].ToString(), 50 );
									}
									(this.CurrentForm.GetControl(1201) as PictureBox).Image = null;
									if( !this.MainForm.FotoResult.Valid )
									{
										MessageDlg.ShowErrorMsg("Kein Foto erstellt!");
									}
								}
								catch
								{
									MessageDlg.ShowErrorMsg("Kein Foto erstellt!");
								}
								this.CurrentStep = 90;
								break;
							}
							// Beenden, damit neue Anwendung geladen werden kann
							case 93:
							{
								this.CurrentStep = -1;
								this.UpdateApplication();
								return true;
							}
							// Datenbank wechseln
							case 95:
							{
								i = this.ChangeDB();
								if( i == 1 )
								{
									this.DB1.ShowSQLErrorMsg();
								}
								if( i == 0 )
								{
									this.CurrentStep = FixSteps[0];
									break;
								}
								MessageDlg.ShowMessage("Das Programm wird beendet. Bitte starten Sie es neu!");
								this.MAppExit();
								return true;
							}
							//Update
							case 96:
							{
								this.CurrentStep = -1;
								this.CurrentForm.SetInfoLabel( "Datenaustausch - bitte warten ..." );
								this.DataExchangeHTTP((byte)1,true,(byte)1);
								this.CurrentStep = FixSteps[0];
								break;
							}
							//Wartung
							case 97:
							{
								this.CurrentStep = -1;
								if( !this.SystemMaintenance() )
								{
									this.DB1.ShowSQLErrorMsg();
								}
								this.CurrentStep = FixSteps[0];
								break;
							}
							// Full exchange. The timer at 20000 matches no tick case and only
							// keeps the device awake, except on Win32. CurrentStep stays -1 unless
							// the import chain succeeds, and that negative value is the error
							// signal checked at the end.
							case 98:
							{
								this.ATimer.Interval = 20000;
								this.ATimer.Enabled = this.DeviceTyp != MAppConst.DeviceTyp.Win32;
								this.CurrentStep = -1;
								this.CreateXMLExportData();
								this.CurrentForm.SetInfoLabel( "Datenaustausch - bitte warten ..." );
								this.DataExchangeHTTP((byte)0, true);
								this.CurrentForm.SetInfoLabel( "Importdaten werden verarbeitet - bitte warten ..." );
								if( this.ImportData() && this.ReadSysData() && this.ExecAuftragStatus() )
								{
									this.CurrentStep = FixSteps[0];
								}
								if( this.WdhTransferHTTP )
								{
									this.CreateXMLExportData();
									this.DataExchangeHTTP((byte)2, true);
								}
								this.ATimer.Enabled = false;
								if( this.CurrentStep < 0 )
								{
									this.CurrentStep = FixSteps[0];
									this.DB1.ShowSQLErrorMsg();
								}
								break;
							}
						}
					}
				}
				// Form lookup with fallbacks. For CurrentApp 1234 on device code 1 it tries
				// MobilApp 1235, then 1201, then 1001. If none of these has rows for the step it
				// tries MobilApp 1 (device only), and finally step 99 of that device.
				QAppFormWhere = string.Format(MAppFilterFmt, this.CurrentApp + DeviceTyp, this.CurrentStep);
				k = this.DB1.SQLSelectCount( MAppTableName, QAppFormWhere );
				if( k < 1 && CurrentApp > 100 )
				{
					QAppFormWhere = string.Format(MAppFilterFmt, this.CurrentApp / 100 * 100 + DeviceTyp, this.CurrentStep);
					k = this.DB1.SQLSelectCount( MAppTableName, QAppFormWhere );
					if( k < 1 && CurrentApp > 1000 )
					{
						QAppFormWhere = string.Format(MAppFilterFmt, this.CurrentApp / 1000 * 1000 + DeviceTyp, this.CurrentStep);
						k = this.DB1.SQLSelectCount( MAppTableName, QAppFormWhere );
					}
				}
				if( k == 0 )
				{
					QAppFormWhere = string.Format(MAppFilterFmt, DeviceTyp, this.CurrentStep);
					if( this.DB1.SQLSelectCount( MAppTableName, QAppFormWhere ) < 1 )
					{
						QAppFormWhere = string.Format(MAppFilterFmt, DeviceTyp, 99);
					}
				}
				Success = this.DB1.SQLSelect( MAppFields,
					MAppTableName, QAppFormWhere, AppOrder, ref this.QAppForm );
				// Even with NoRefresh the rows are selected, so QAppFormWhere and QAppForm match
				// the current step for UpdateData.
				if( !NoRefresh)
				{
					k = 1;
					TLBox = null;
					this.CurrentForm.ResetActiveControl();

					while(this.QAppForm.Read())
					{
						// The first row of the start step carries a minimum version in column 18.
						// An older assembly shows the column-19 message, and UpdateApplication
						// runs once the form is finished.
						if( k == 1 && this.CurrentStep == FixSteps[0] && 
							this.MainAssembly.GetName().Version < new Version(SQLUtils.GetQueryResultString(this.QAppForm,18)))
						{
							MessageDlg.ShowErrorMsg( SQLUtils.GetQueryResultString(this.QAppForm,19) );
							IsQALF = false;
						}
						else if( k > 1)
						{
							this.CurrentForm.SetControl();
						}
						k++;
						// ControlTyp 651–699 marks a touch list. It is made visible and animated
						// only after all rows are set.
						i = SQLUtils.GetQueryResultInt(this.QAppForm,5);
						Control c = this.CurrentForm.GetControl( i );
						if(i > 650 && i < 700 )
						{
							TLBox = c as TouchListDefaultBox;
						}
						if( i >= 200 && i <= 1400 ) 
						{
							// TabOrder 1000 marks the focus control and the remainder mod 1000
							// gives the tab index. Touch text boxes are skipped for the tab index.
							j = SQLUtils.GetQueryResultInt(this.QAppForm,20);
							if( j > -1 && !(c is TouchTextBoxDefault) )
							{
								c.TabIndex = j % 1000;
							}
							if( IsQALF && j == 1000 )
							{
								// On WinMobile, focus follows TabOrder only with DeviceProperties
								// bit 1. Otherwise buttons 305 or 310 take the focus.
								if( !IsWinCEAppFW || (DeviceProperties&1)==1 )
								{
									c.Focus();
									IsWinCEAppFW = false;
								}
							}
							if( IsWinCEAppFW )
							{
								if( i == 305 || i == 310 )
								{
									c.Focus();
								}
							}
						}
					}
					// A form counts as loaded only if at least one row was read.
					Success = Success && k > 1;
					if( TLBox != null )
					{
						TLBox.Visible = true;
						TLBox.UpdateAnimationList();
					}
				}
				if( this.CurrentStep == 7 )
				{
					(this.CurrentForm.GetControl(901) as CheckBox).Checked = this.OutlookSync > 0;
				}
				if( this.CurrentStep == 9 )
				{
					for(i=0; i<3; i++)
					{
						(this.CurrentForm.GetControl(801+i) as RadioButton).Checked = this.OutlookSync == i;
					}
				}
				// The photo file may still be locked right after capture, so loading is retried up
				// to 5 times one second apart. The fifth failure is rethrown into the outer
				// handler, which shows "no photo" buttons.
				if( this.CurrentStep == 90 )
				{
					try
					{
						(this.CurrentForm.GetControl( 308 ) as MAppButton).Visible = !this.MainForm.FotoResult.Valid;
						(this.CurrentForm.GetControl( 310 ) as MAppButton).Visible = this.MainForm.FotoResult.Valid;
						(this.CurrentForm.GetControl( 1201 ) as PictureBox).Visible = this.MainForm.FotoResult.Valid; 
						if( this.MainForm.FotoResult.Valid )
						{
							i = 0;
							while( i<5 )
							{
								try
								{
									(this.CurrentForm.GetControl( 1201 ) as PictureBox).Image = 
										new System.Drawing.Bitmap( this.MainForm.FotoResult.FotoFile);
									i = 5;
								}
								catch
								{
									Thread.Sleep( 1000 );
									i++;
									if( i==5)
									{
										throw;
									}
								}
							}
						}
						else
						{
							(this.CurrentForm.GetControl( 101 ) as Label).Text = "Kein Foto erstellt!";
						}
					}
					catch
					{
						(this.CurrentForm.GetControl( 308 ) as MAppButton).Visible = true;
						(this.CurrentForm.GetControl( 310 ) as MAppButton).Visible = false;
						(this.CurrentForm.GetControl( 1201 ) as PictureBox).Visible = false; 
						(this.CurrentForm.GetControl( 101 ) as Label).Text = "Kein Foto erstellt!";
					}
				}
				if( this.CurrentStep == 91 )
				{
					this.SelectFoto();
				}
			}
			catch
			{
				Success = false;
			}
			this.QAppForm.Close( );
			SQLUtils.DisposeReader(R);
			System.Windows.Forms.Cursor.Current = Cursors.Default;
			if( this.DeviceTyp != MAppConst.DeviceTyp.Win32 )
			{
				System.Windows.Forms.Cursor.Hide();
			}
			// Deferred until the reader is closed, because UpdateApplication downloads and exits.
			if( !IsQALF )
			{
				this.UpdateApplication();
			}
			// On WinCE devices the close step requires DeviceProperties bit 2. Without it the
			// program exits.
			if( this.CurrentStep == this.FixSteps[1] && this.WinCEDevice && (this.DeviceProperties & 2) == 0)
			{
				MessageDlg.ShowErrorMsg("Das Programm ist f" + '\x00fc' + "r die vorliegende Betriebssystem-Version nicht lizenziert.");
				this.MAppExit();
			}
			return Success;
		}

		/// <summary>
		/// Reads every input of the current form back into the database. The first row is skipped
		/// to match SetForm, and the first failing row stops the loop. On failure NextStep is
		/// pinned to CurrentStep, so the user stays on the form. Without a target it advances by
		/// 10, for example from step 23 to step 33.
		/// </summary>
		public bool UpdateData(int BtnTyp)
		{
			bool Success = true;
			this.StepResults.Clear();
			this.QAppForm.Close();
			Success = this.DB1.SQLSelect( MAppFields, MAppTableName, QAppFormWhere, AppOrder, ref this.QAppForm );
			if( Success )
			{
				this.QAppForm.Read();
			}
			while( Success && this.QAppForm.Read() )
			{
				Success = this.ExecControlValue( BtnTyp );
			}
			if( !Success )
			{
				this.NextStep = this.CurrentStep;
			}
			if( this.NextStep < 0 )
			{
				this.NextStep = this.CurrentStep + 10;
			}
			this.QAppForm.Close();
			return Success;
		}

		/// <summary>
		/// Handles one form row. It first gets the control's value and validity, then maps the
		/// FeldId through FieldIdOffset. The value is upserted into MData, and each saved value is
		/// also appended to ExportData as a change record. A false result stops UpdateData.
		/// </summary>
		public bool ExecControlValue(int BtnTyp)
		{
			bool Success = true;
			bool Valid = true;
			bool SaveExport = true;
			bool UseOffset;
			int FeldId = SQLUtils.GetQueryResultInt(this.QAppForm, 15);
			string CValue = this.GetControlValue( BtnTyp, ref Valid );
			string FilterStr;
			string StatusStr = SysUtils.HKString("1");

			if( FeldId == 14 )
			{
				if( Valid )
				{
					this.FieldIdOffset = SysUtils.StrToIntDef(CValue, 0);
				}
				// Caps the offset at 99, so appending it adds one or two digits.
				if( this.FieldIdOffset > 99 )
				{
					this.FieldIdOffset = 99;
				}
			}
			else
			{
				// Only these FeldId ranges are offset. For FeldId 2650 with offset 3 the text
				// "2650" + "3" gives 26503, and with offset 12 it gives 265012.
				UseOffset = ( FeldId >= 2600 && FeldId <= 2999 ) || ( FeldId >= 6100 && FeldId <= 6899 ) ||
					( FeldId >= 7100 && FeldId <= 7999 ) || ( FeldId >= 8200 && FeldId <= 8899 ) ||
					( FeldId >= 10000 && FeldId <= 10999 );
				if( UseOffset && this.FieldIdOffset > 0 )
				{
					FeldId = SysUtils.StrToIntDef(SysUtils.IntToStr(FeldId) + SysUtils.IntToStr(this.FieldIdOffset), FeldId);
				}
			}
			// Invalid mandatory inputs (ControlTyp 200–799, no button context) fail the row. Other
			// invalid rows are ignored.
			if( !Valid && FeldId > 0 && BtnTyp == 0 && SQLUtils.GetQueryResultInt(this.QAppForm, 5) > 199 && SQLUtils.GetQueryResultInt(this.QAppForm, 5) < 800 )
			{
				Success = false;
			}
			if( Success )
			{
				if( Valid && FeldId > 0 )
				{
					CValue = SQLUtils.SQLHKString(CValue);
					FilterStr = string.Format(MDataFmt, this.Auftrag, FeldId);
					// FeldIds 50–79 are not kept in MData. Only a non-null value goes to
					// ExportData, and SysData Id 11 records it.
					if( FeldId > 49 && FeldId < 80 )
					{
						SaveExport = CValue != "null";
					}
					else
					{
						// Insert when no MData row exists for the Auftrag and FeldId, otherwise
						// update it with Status '1'. A null value never creates a new row.
						if( this.DB1.SQLSelectCount( MDataTableName, FilterStr ) == 0 )
						{
							if( CValue == "null" )
							{
								SaveExport = false;
							}
							else
							{
								Success = this.DB1.SQLInsert( MDataTableName, MDataFields, 
									string.Format( DB1InsertFmt, this.Auftrag, FeldId, CValue, StatusStr ) );
							}
						}
						else
						{
							Success = this.DB1.SQLUpdate( MDataTableName, string.Format(DB1UpdateFmt, CValue, StatusStr), FilterStr );
						}
					}
					if( Success && SaveExport )
					{
						// For the signature control 1099 with FeldId 80, the signature data goes
						// into FeldBlob alongside the value.
						if( FeldId == 80 && SQLUtils.GetQueryResultInt(this.QAppForm, 5) == 1099 )
						{
							Success = this.DB1.SQLInsert( EDataTableName, 
								"AuftragId,FeldId,FeldValue,Created,Creator,FeldBlob", 
								string.Format(DB3InsertFmt, this.Auftrag, FeldId, CValue, this.DB1.SQLNow, this.Monteur) + "," + 
								SQLUtils.SQLHKString( (this.CurrentForm.GetControl(1099) as MAppSignumBox).SignumData.ToString() ) );
						}
						else
						{
							Success = this.DB1.SQLInsert( EDataTableName, EDataFields, 
								string.Format(DB3InsertFmt, this.Auftrag, FeldId, CValue, this.DB1.SQLNow, this.Monteur) );
						}
						// CValue is already quoted, so HKConvert is false.
						if( Success && FeldId > 49 && FeldId < 80 )
						{
							Success = this.UpdateDeviceData( 11, CValue, false, false );
						}
					}
				}
			}
			return Success;
		}
		
		#endregion

		#region HTTP-Funktionen

		public void CreateSIP()
		{
			this.SIP = new InputPanel();
			this.SIP.Enabled = false;
		}

		public bool DataExchangeHTTP(byte Mode, bool NoSilent)
		{
			return DataExchangeHTTP(Mode, NoSilent, 0);
		}

		/// <summary>
		/// Runs one exchange over a fixed list of slots i = -1 to 20. Slot -1 syncs the clock, slot
		/// 0 uploads, and the rest download one file each. Mode 0 does both directions, Mode 1 only
		/// downloads and Mode 2 only uploads (slots -1 and 0). UpdateMode 1 limits the run to slot
		/// 9 and UpdateMode 2 to slot 10, and otherwise both are left out. It returns false after
		/// any failed slot.
		/// </summary>
		public bool DataExchangeHTTP(byte Mode, bool NoSilent, byte UpdateMode)
		{
			bool Success = true;
			int i, j, k = 0;
			string HTTPAgent = "_WebTransfer";
			string Filename;
			string UploadDataPath = string.Empty;
			string ZipFilename = string.Empty;
			string AgentNoError;
			HTTPClient HC = new HTTPClient();
			FileStream FS;
			SqlCeDataReader R = null;


			// The dial-up link stays open for all slots and is closed once after the loop.
			this.MainForm.ConnectRAS();

			for(i=-1; i<=20; i++)
			{
				try
				{
					// With UpdateMode 0, slots 9 and 10 are skipped. With 1 only slot 9 runs and
					// with 2 only slot 10, so an update never touches table data.
					if( UpdateMode == 1 && i != 9 || UpdateMode != 1 && i == 9 
						|| UpdateMode == 2 && i != 10 || UpdateMode != 2 && i == 10)
					{
						continue;
					}
					if( Mode == 2 && i > 0 )
					{
						continue;
					}
					// Unused slots. With UpdateMode 0 the downloads are therefore slots 1–7, 12
					// and 20.
					switch(i)
					{
						case 8: 
						case 11: 
						case 13: case 14: case 15: case 16: case 17: case 18: case 19:
						{
							continue;
						}
					}
					switch(i)
					{
						case 0:
						{
							Filename = EDataTableName;
							break;
						}
						case 1:
						{
							Filename = MAppTableName;
							break;
						}
						case 2:
						{
							Filename = MAuftragTableName;
							break;
						}
						case 3:
						{
							Filename = MDataTableName;
							break;
						}
						case 4:
						{
							Filename = MonteurTableName;
							break;
						}
						case 5:
						{
							Filename = MaterialTableName;
							break;
						}
						case 6:
						{
							Filename = ProjectLVTableName;
							break;
						}
						case 7:
						{
							Filename = MValueTableName;
							break;
						}
						case 9: 
						{
							Filename = "AGG-Handbuch";
							break;
						}
						case 10: 
						{
							Filename = "MSM";
							break;
						}
						case 12:
						{
							Filename = MBlobTableName;
							break;
						}
						case 20:
						{
							Filename = MDeviceTableName;
							break;
						}
						default:
						{
							Filename = "";
							break;
						}
					}
					switch(i)
					{
						case -1:
						{
							this.CurrentForm.SetInfoLabel( "Durchführung Zeitvergleich..." );
							break;
						}
						case 0:
						{
							this.CurrentForm.SetInfoLabel( string.Format( "{0} der Daten aus Datei {1}...", "Versand", Filename ));
							break;
						}
						default:
						{
							this.CurrentForm.SetInfoLabel( string.Format( "{0} der Daten aus Datei {1}...", "Empfang", Filename ));
							break;
						}
					}
					// Table slots download to <table>.xm_ and decompress to <table>.xml. Slot 9
					// writes AGGHB.sdf and slot 10 a .cab named after the executable, each via a
					// temporary file ending in "_".
					if( i >= 0 )
					{
						switch(i)
						{
							case 0:
							{
								Filename = this.DBDataPath + Filename + XMLSuffix2;
								break;
							}
							case 9:
							{
								Filename = this.DBDataPath + "AGGHB.sdf";
								UploadDataPath = Filename + "_";
								break;
							}
							case 10:
							{
								ZipFilename = Sys.GetAssemblyFileShortName( this.MainAssembly ).Replace(".exe",".zip");
								Filename = this.DBDataPath + ZipFilename.Replace(".zip",".cab");
								UploadDataPath = Filename + "_";
								ZipFilename = "&" + ZipFilename;
								break;
							}
							default:
							{
								Filename = this.DBDataPath + Filename + XMLSuffix;
								UploadDataPath = Filename.Replace(XMLSuffix,XMLSuffix2);
								break;
							}
						}
						// Download requests carry i + 199 as their number (i + k − 1 with k =
						// 200), so slot 1 asks for 200.
						k = 200;
					}
					HC.SetTimeout( 120000 );
					if( this.HTTPProxy != "" )
					{
						HC.SetProxy( this.HTTPProxy );
					}
					if( i == 0 )
					{
						if( Mode == 0 || Mode == 2 )
						{
							// The export file is sent with the "P" user agent. Pending photo rows
							// are then sent one file per request, and the row data travels in the
							// user agent string.
							HC.SetUserAgent( HTTPAgent + "P" + this.HTTPKonf );
							HC.Post( this.HTTPURL, Filename );
							if( this.DB1.SQLSelect(  
								"Id,AuftragId,FeldId,FeldValue,CONVERT(FLOAT,Created)+2.0,Creator",
								EDataTableName, 
								string.Format( "(FeldId BETWEEN 50 AND 79) AND ((FeldBlob IS NULL) OR (CONVERT(NVARCHAR,FeldBlob) IN({0}))) AND (FeldBlob IS NOT NULL)","'0','1'"),
								IdFieldName, ref R ))
							{
								k = 0;
								// At most 41 photo files are sent per exchange. Rows whose file is
								// missing are skipped without counting.
								while( R.Read() && k<41 )
								{
									if( File.Exists( SQLUtils.GetQueryResultString(R,4) ) )
									{
										k++;
										if( this.SleepTime>0 )
										{
											Thread.Sleep(this.SleepTime);
										}
										this.CurrentForm.SetInfoLabel( string.Format( "Foto Nr. {0} wird versendet...", k ) );
										AgentNoError = "";
										// Columns 1–6 are joined as "#value", with commas turned
										// into dots. A row with Id 7 and AuftragId 5 starts with
										// "#7#5".
										for( j=1; j<7; j++)
										{
											AgentNoError += "#" + SQLUtils.GetQueryResultString(R, j).Replace(",",".");
										}
										HC.SetUserAgent( HTTPAgent + "Q" + this.HTTPKonf + AgentNoError );
										if( HC.Post( this.HTTPURL, SQLUtils.GetQueryResultString(R,4) ) )
										{
											// Only an accepted post marks the row '2', so failed
											// photos stay pending for the next exchange.
											this.DB1.SQLUpdate( EDataTableName, 
												string.Format("FeldBlob={0}", SysUtils.HKString("2")), 
												string.Format(SysDataFmt2, SQLUtils.GetQueryResultString(R, 1)) );
										}
									}
								}
							}
						}
					}
					else 
					{
						if( Mode == 0 || Mode == 1 )
						{
							HC.SetUserAgent( HTTPAgent );
							// Slot -1 expects the server's reply to the plain URL to be a time
							// string, and uses it to set the device clock.
							if( i < 0 )
							{
								Filename = HC.Get( this.HTTPURL );
								Sys.SetSysTime(Filename);
							}
							else
							{
								// HTTPKonf "abc" and slot 3 give "?abc&202". Slot 10 appends "&"
								// plus the zip name.
								if( HC.GetResponseStream( this.HTTPURL + "?" + this.HTTPKonf + "&" + 
									SysUtils.IntToStr(i + k - 1) + ZipFilename ) )
								{
									using( FS = new FileStream( UploadDataPath, FileMode.Create, FileAccess.Write ) )
									{
										SysUtils.StreamCopy( FS, HC.ResponseStream );
									}
									HC.CloseWebResponse();
									if( !Compression.DecompressFile( UploadDataPath, Filename ) )
									{
										MessageDlg.ShowErrorMsg("Fehler beim Komprimieren oder Dekomprimieren von Daten");
									}
									File.Delete( UploadDataPath );
									if( UpdateMode == 2 )
									{
										Sys.StartProcess( Filename, "" );
									}
								}
								else
								{
									// A refused download stops the remaining slots.
									Success = false;
									break;
								}
							}
						}
					} 
				}
				catch
				{
					// Any failure pushes the next automatic exchange 30 minutes out and stores
					// that time in SysData Id 16. An upload failure in slot 0 continues with the
					// downloads, while a download failure ends the loop.
					Success = false;
					this.NextTransfer = System.DateTime.Now.AddMinutes(30);
					this.UpdateDeviceData( 16, this.NextTransfer.ToString(), false );
					if( i == 0 )
					{
						if( NoSilent )
						{
							MessageDlg.ShowErrorMsg( string.Format("Beim {0} der Daten ist ein Fehler aufgetreten! Bitte beenden Sie das Programm und versuchen es später erneut!", "Versand") );
						}
					} 
					else
					{
						if( NoSilent )
						{
							MessageDlg.ShowErrorMsg( string.Format("Beim {0} der Daten ist ein Fehler aufgetreten! Bitte beenden Sie das Programm und versuchen es später erneut!", "Empfang") );
						}
						break;
					}
				}
			}
			SQLUtils.DisposeReader(R);
			this.MainForm.DisconnectRAS();
			return Success;
		}

		public void AutoTransferHTTP()
		{
			this.AutoTransferHTTP( false );
		}

		/// <summary>
		/// Runs a full exchange and re-import once NextTransfer has passed. Before that, a SendOnly
		/// caller uploads immediately if DeviceProperties bit 128 is set. CurrentStep is left at
		/// the close step, or at the close step with an error shown if the import chain failed.
		/// </summary>
		public void AutoTransferHTTP( bool SendOnly )
		{
			if( this.CanTransferHTTP )
			{
				if( System.DateTime.Now > this.NextTransfer )
				{
					this.CurrentStep = -1;
					this.CreateXMLExportData();
					this.CurrentForm.SetInfoLabel( "Datenaustausch - bitte warten ..." );
					this.DataExchangeHTTP((byte)0, false);
					this.CurrentForm.SetInfoLabel( "Importdaten werden verarbeitet - bitte warten ..." );
					if( this.ImportData() && this.ReadSysData() && this.ExecAuftragStatus() )
					{
						this.CurrentStep = FixSteps[1];
					}
					if( this.CurrentStep < 0 )
					{
						this.CurrentStep = FixSteps[1];
						this.DB1.ShowSQLErrorMsg();
						return;
					}
				}
				else if( (this.DeviceProperties&128)==128 )
				{
					if( SendOnly)
					{
						this.CreateXMLExportData();
						this.CurrentForm.SetInfoLabel( "Datenaustausch - bitte warten ..." );
						this.DataExchangeHTTP((byte)2, false);
					}
				}
			}
		}

		/// <summary>
		/// Sends one position report as a query string. For HTTPKonf "abc", LizenzId 400 and
		/// Monteur 7 the request is "?abc&amp;-99&amp;400,7,&lt;position&gt;,&lt;speed&gt;". In the
		/// position, '#' becomes ',' and spaces become %20. It uses an 8-second timeout, and
		/// failures are ignored.
		/// </summary>
		public void GPSTransferHTTP()
		{
			HTTPClient HC = new HTTPClient();
			string GPSResult = this.MainForm.GPSResult.Text;
			string GPSData ="?" + HTTPKonf + "&-99&";
			GPSResult = GPSResult.Replace("#", ",");
			GPSResult = GPSResult.Replace(" ", "%20");
			GPSData = GPSData + SysUtils.IntToStr(this.LizenzId) + "," + SysUtils.IntToStr(this.Monteur) + ",";
			GPSData = GPSData + GPSResult + "," + SysUtils.FloatToStr2( this.MainForm.GPSResult.Speed * 0.51444 );
			HC.SetUserAgent( "_WebTransfer" );
			HC.SetTimeout(8000);
			if( this.HTTPProxy != "" )
			{
				HC.SetProxy( this.HTTPProxy );
			}
			try
			{
				HC.Get( this.HTTPURL + GPSData );
			}
			catch
			{
				// Fehlermeldung entfällt!
			}
		}

		#endregion

		#region DB-Funktionen

		/// <summary>
		/// DB1 is disconnected first so the database file can be copied. Besides the fixed copy, a
		/// second copy with a random 0–99 prefix is written, which keeps up to 100 older snapshots
		/// on the card. Returns true only when both copies were written.
		/// </summary>
		public bool DataSaveSDCard( bool ReConnect )
		{
			bool Success = false;

			if( this.DB1.Connected )
			{
				this.DB1.DisConnect();
			}
			if( this.SDCardPath != "" )
			{
				try
				{
					System.IO.File.Copy( this.DB1.DataSource, this.SDCardPath + DefaultDBName, true );
					System.IO.File.Copy( this.DB1.DataSource, this.SDCardPath + SysUtils.IntToStr(new Random().Next(0,100))+'_' + DefaultDBName, true );
					Success = true;
				}
				catch
				{
					MessageDlg.ShowErrorMsg("Beim Sichern der Datenbank auf die SD-Karte ist ein Fehler aufgetreten!");
				}
			}
			if( ReConnect && !this.DB1.Connect() )
			{
				MessageDlg.ShowErrorMsg("Bitte prüfen Sie, ob die mobile Datenbank durch ein anderes Programm verwendet wird!");
			}
			return Success;
		}

		/// <summary>
		/// Only with a delete mode set. Files named in FeldValue (column 3 of MDataFields2) are
		/// deleted for the Auftrag's photo rows whose FeldBlob is NULL or matches Status3.
		/// </summary>
		public void DeleteBlobFiles(int AuftragId)
		{
			if( this.FotoDeleteModus != 0 )
			{
				SqlCeDataReader R = null;
				string Filename = string.Empty;
				bool Success = this.DB1.SQLSelect( MDataFields2, EDataTableName, 
					string.Format(AuftragIdFmt, AuftragId) + " AND " + string.Format(EDataBlobFmt, SysUtils.HKString(Status3)), "", ref R );
				if( Success)
				{
					while( R.Read() )
					{
						Filename = SQLUtils.GetQueryResultString(R,3);
						if(System.IO.File.Exists(Filename))
						{
							System.IO.File.Delete(Filename);
						}
					}
				}
				SQLUtils.DisposeReader(R);
			}
		}

		/// <summary>
		/// Resets the export watermark and size cap (SysData Ids 13 and 14). It then purges Auftrag
		/// rows with status '5' whose newest ExportData row is more than 28 days old, together with
		/// their photo files, export rows and data rows, and compacts the database on Win32. Stops
		/// at the first failed delete.
		/// </summary>
		public bool SystemMaintenance()
		{
			bool Success;
			SqlCeDataReader R = null;
			SqlCeDataReader L = null;
			string SQLState = "0";

			Success = this.UpdateDeviceData( 13, SQLState, false );
			if( Success )
			{
				Success = this.UpdateDeviceData( 14, SQLState, false );
			}
			if( Success )
			{
				this.LastExportId = 0;
				this.MaxEDataFileSize = 0;
			}
			if( Success )
			{

				if( this.DB1.SQLSelect( MAuftragFields, MAuftragTableName, 
					string.Format(StatusFmt, SysUtils.HKString("5")), "", ref R ) )
				{
					while( Success && R.Read() )
					{
						SQLState = string.Format(AuftragIdFmt, SQLUtils.GetQueryResultInt(R,1));
						// A reader opened on every Auftrag row; L is released after each use.
						if( this.DB1.SQLSelect( "DATEDIFF(dd,MAX(Created),GETDATE())", EDataTableName, SQLState, "", ref L ) )
						{
							if( L.Read() && SQLUtils.GetQueryResultInt(L, 1) > 28 )
							{
								this.DeleteBlobFiles( SQLUtils.GetQueryResultInt(R, 1) );
								Success = this.DB1.SQLDelete( EDataTableName, SQLState );
								if( Success )
								{
									Success = this.DB1.SQLDelete( MDataTableName, SQLState );
								}
								if( Success )
								{
									Success = this.DB1.SQLDelete( MAuftragTableName, SQLState );
								}
							}
							SQLUtils.DisposeReader(L);
						}
						if( !Success )
						{
							this.DB1.ShowSQLErrorMsg();
						}
					}
				}
				SQLUtils.DisposeReader(R);
			}
			if( Success && this.DeviceTyp == MAppConst.DeviceTyp.Win32 )
			{
				this.DB1.CompactSQLCEDatabase( this.DB1.Password );
			}
			return Success;
		}

		/// <summary>
		/// Swaps the active database with another .sdf file from DBDataPath. The current file is
		/// renamed to HTTPKonf + ".sdf" and the chosen file takes its name. Returns 0 if nothing
		/// was done, 1 if the swap failed partway and 2 if the new file opened. DB1 is left
		/// disconnected in both of the last two cases, so the caller must exit.
		/// </summary>
		public int ChangeDB()
		{
			System.Windows.Forms.Cursor.Current = Cursors.Default;
			if( this.DeviceTyp != MAppConst.DeviceTyp.Win32 )
			{
				System.Windows.Forms.Cursor.Hide();
			}
			int Result;
			string FExt = ".sdf";
			Result = 0;
			OpenFileDialog OD = new OpenFileDialog();
			OD.InitialDirectory = this.DBDataPath;
			OD.Filter = "Datenbanken|*.sdf|Alle Dateien|*.*";
			if(OD.ShowDialog() == DialogResult.OK)
			{
				// Files outside DBDataPath and the active database itself are rejected.
				if (OD.FileName.IndexOf(this.DBDataPath) == 0 && OD.FileName != this.DB1.DataSource)
				{
					Result = 1;
					System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
					System.Windows.Forms.Cursor.Show();
					this.DB1.DisConnect();
					// On Win32 the database is compacted before the files are moved. A failed
					// compaction stops the swap.
					if( this.DeviceTyp != MAppConst.DeviceTyp.Win32 || this.DB1.CompactSQLCEDatabase( this.DB1.Password ) )
					{
						File.Move( this.DB1.DataSource, this.DBDataPath + this.HTTPKonf + FExt );
						File.Move( OD.FileName, this.DB1.DataSource );
						if( ( this.DeviceTyp != MAppConst.DeviceTyp.Win32 || this.DB1.CompactSQLCEDatabase( this.DB1.Password ) ) && this.DB1.Connect() )
						{
							this.DB1.DisConnect();
							Result = 2;
						}
					}
				}
				else
				{
					MessageDlg.ShowErrorMsg( "Sie dürfen nur eine Datei aus dem Verzeichnis " + this.DBDataPath + ", jedoch nicht die aktuelle Datenbank " + this.DB1.DataSource + " auswählen!");
				}
			}
			OD.Dispose();
			return Result;
		}

		/// <summary>
		/// Win32 opens the download page in a separate process. Other devices download the .cab
		/// through slot 10 and start it. The application then exits so the installer can replace
		/// it.
		/// </summary>
		public void UpdateApplication()
		{
			this.CurrentForm.SetInfoLabel( "Das Update wird geladen - bitte warten ..." );
			if( this.DeviceTyp == MAppConst.DeviceTyp.Win32 )
			{
				Sys.StartProcess( "http://downloads.example/download/pc/msmwin32/", "" );
			}
			else
			{
				this.DataExchangeHTTP(1,true,2);
			}
			this.MAppExit();
			
		}

		#endregion
		
		#region Create DB-Functions
							
		/// <summary>
		/// Column order matches MAppFields, so ImportTable can insert MApplication rows
		/// positionally. The indexes are created only after the table succeeds.
		/// </summary>
		protected bool CreateMobilAppTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MAppTableName + " (";
			EXEC += 	IdFieldName + " INT,";
			EXEC += 	"MobilApp SMALLINT,";
			EXEC += 	"Step SMALLINT,";
			EXEC += 	"NextStep NVARCHAR(255),";
			EXEC += 	"ControlTyp SMALLINT,";
			EXEC += 	"PControlTyp SMALLINT,";
			EXEC += 	"ControlValue NVARCHAR(255),";
			EXEC += 	"ControlLabel NVARCHAR(255),";
			EXEC += 	"ControlLeft SMALLINT,";
			EXEC += 	"ControlTop SMALLINT,";
			EXEC += 	"ControlWidth SMALLINT,";
			EXEC += 	"ControlHeight SMALLINT,";
			EXEC += 	"FontSize SMALLINT,";
			EXEC += 	"FontColor INT,";
			EXEC += 	"FeldId INT,";
			EXEC += 	"StepResult NVARCHAR(255),";
			EXEC += 	"ControlAlign NVARCHAR(1),";
			EXEC += 	"Validation NVARCHAR(255),";
			EXEC += 	"InvalidMsg NVARCHAR(255),";
			EXEC += 	"TabOrder SMALLINT";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_App_Id ON " + MAppTableName + " (" + IdFieldName + ")" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_App_App ON " + MAppTableName + " (MobilApp)" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_App_Step ON " + MAppTableName + " (Step)" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_App_CTyp ON " + MAppTableName + " (ControlTyp)" );
			}
			return Success;
		}
		
		protected bool CreateMobilAuftragTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MAuftragTableName + " (";
			EXEC += 	AuftragIdFieldName + " INT,";
			EXEC += 	ProjectFieldName + " SMALLINT,";
			EXEC += 	"MobilApp SMALLINT,";
			EXEC += 	"AuftragBez NVARCHAR(255),";
			EXEC += 	"Status NCHAR(1),";
			EXEC += 	"Termin DATETIME,";
			EXEC += 	"Route NVARCHAR(25)";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Auftrag_Id ON " + MAuftragTableName + " (" + AuftragIdFieldName + ")" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_Auftrag_Termin ON " + MAuftragTableName + " (Termin)" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_Auftrag_Route ON " + MAuftragTableName + " (Route)" );
			}
			return Success;
		}

		/// <summary>
		/// MDataId is an identity column, so inserts list MDataFields and leave it out.
		/// </summary>
		protected bool CreateMobilDataTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MDataTableName + " (";
			EXEC += 	MDataIdField + " INT IDENTITY,";
			EXEC += 	AuftragIdFieldName + " INT,";
			EXEC += 	"FeldId INT,";
			EXEC += 	"FeldValue NVARCHAR(1024),";
			EXEC += 	"Status NCHAR(1)";
			EXEC += ")";

			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Data_Id ON " + MDataTableName + " (" + MDataIdField + ")" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Data_AId ON " + MDataTableName + " (" + AuftragIdFieldName + ")" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Data_FId ON " + MDataTableName + " (FeldId)" );
			}
			return Success;
		}

		protected bool CreateMobilMonteurTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MonteurTableName + " (";
			EXEC += 	"MonteurId SMALLINT,";
			EXEC += 	"Monteur NVARCHAR(255)";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Monteur_Id ON " + MonteurTableName + " (MonteurId)" );
			}
			return Success;
		}

		protected bool CreateMobilDeviceTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MDeviceTableName + " (";
			EXEC += 	"Id SMALLINT,";
			EXEC += 	"SysValue NVARCHAR(255),";
			EXEC += 	"LastEdit DATETIME";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Dev_Id ON " + MDeviceTableName + " (Id)" );
			}
			return Success;
		}

		protected bool CreateProjectLVTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + ProjectLVTableName + " (";
			EXEC += 	"ProjectLVId INT,";
			EXEC += 	"ProjectId SMALLINT,";
			EXEC += 	"Abrechnung NVARCHAR(1),";
			EXEC += 	"ProjectLVPos NVARCHAR(20),";
			EXEC += 	"Bezeichnung NVARCHAR(100),";
			EXEC += 	"ME NVARCHAR(50),";
			EXEC += 	"Menge FLOAT,";
			EXEC += 	"DetailText NTEXT";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_PLV_Id ON " + ProjectLVTableName + " (ProjectLVId)" );
			}
			if( Success )
			{
				// ProjectFieldName + "Id" and + "LVPos" give the column names ProjectId and
				// ProjectLVPos.
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_PLV_PId ON " + ProjectLVTableName + " (" + ProjectFieldName + "Id)" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_PLV_Pos ON " + ProjectLVTableName + " (" + ProjectFieldName + "LVPos)" );
			}
			return Success;
		}

		protected bool CreateMatTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MaterialTableName + " (";
			EXEC += 	"MatId INT,";
			EXEC += 	"MatKatId SMALLINT,";
			EXEC += 	"PosNr NVARCHAR(20),";
			EXEC += 	"Bezeichnung NVARCHAR(100),";
			EXEC += 	"Hersteller NVARCHAR(50),";
			EXEC += 	"ArtNr NVARCHAR(20),";
			EXEC += 	"ME NVARCHAR(50),";
			EXEC += 	"Bemerkung NTEXT";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_Mat_Id ON " + MaterialTableName + " (MatId)" );
			}
			return Success;
		}

		
		protected bool CreateValueTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + MValueTableName + " (";
			EXEC += 	IdFieldName + " INT,";
			EXEC += 	"Class SMALLINT,";
			EXEC += 	"MValue NVARCHAR(255),";
			EXEC += 	"Bezeichnung NVARCHAR(100),";
			EXEC += 	"Reihe SMALLINT";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_val_Id ON " + MValueTableName + " (" + IdFieldName + ")" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_val_Class ON " + MValueTableName + " (Class)" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_val_MValue ON " + MValueTableName + " (MValue)" );
			}
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX i_val_Reihe ON " + MValueTableName + " (Reihe)" );
			}
			return Success;
		}
		
		/// <summary>
		/// Id is an identity column. ImportTable only writes it explicitly after enabling
		/// IDENTITY_INSERT.
		/// </summary>
		protected bool CreateExportDataTable()
		{
			bool Success;
			string EXEC = "CREATE TABLE " + EDataTableName + " (";
			EXEC += 	IdFieldName + " INT IDENTITY,";
			EXEC += 	AuftragIdFieldName + " INT,";
			EXEC += 	"FeldId INT,";
			EXEC += 	"FeldValue NVARCHAR(1024),";
			EXEC += 	"FeldBlob NTEXT,";
			EXEC += 	"Created DATETIME,";
			EXEC += 	"Creator SMALLINT";
			EXEC += ")";
			Success = this.DB1.ExecSQLStatement( EXEC );
			if( Success )
			{
				Success = this.DB1.ExecSQLStatement( "CREATE INDEX pk_EData_Id ON " + EDataTableName + " (" + IdFieldName + ")" );
			}
			return Success;
		}

		/// <summary>
		/// Creates and opens the database file, then the tables one after another. The first
		/// failure stops the chain with the database left partly built.
		/// </summary>
		public bool CreateSQLDB()
		{
			bool Success = false;

			if( this.DB1.CreateSQLDatabase() )
			{
				Success = this.DB1.Connect();
			}
			if( Success )
			{
				Success = this.CreateMobilAppTable();
			}
			if( Success )
			{
				Success = this.CreateMobilAuftragTable();
			}
			if( Success )
			{
				Success = this.CreateMobilDataTable();
			}
			if( Success )
			{
				Success = this.CreateMobilMonteurTable();
			}
			if( Success )
			{
				Success = this.CreateMobilDeviceTable();
			}
			if( Success )
			{
				Success = this.CreateProjectLVTable();
			}
			if( Success )
			{
				Success = this.CreateMatTable();
			}
			if( Success )
			{
				Success = this.CreateValueTable();
			}
			if( Success )
			{
				Success = this.CreateExportDataTable();
			}
			return Success;
		}

		#endregion
		
		#region DB-Functions
		
		/// <summary>
		/// Every export row gets the database's current time and the current Monteur as Creator.
		/// </summary>
		public bool InsertExportData( int AuftragId, int FeldId, string FeldValue )
		{
			return this.DB1.SQLInsert( EDataTableName, EDataFields, 
				string.Format( DB3InsertFmt, AuftragId, FeldId, SQLUtils.SQLHKString(FeldValue), this.DB1.SQLNow, this.Monteur ) );
		}

		/// <summary>
		/// Copies SysData rows into fields by Id, using defaults for unparsable numbers. Rows are
		/// read in Id order, so Id 25 is applied after Id 24 and can clear the proxy it set. Ids
		/// with no case here are ignored.
		/// </summary>
		public bool ReadSysData()
		{
			bool Success;
			SqlCeDataReader R = null;

			try
			{
				Success = this.DB1.SQLSelect( SysDataFields, MDeviceTableName, "", IdFieldName, ref R );
				while( Success && R.Read())
				{
					string PValue = SQLUtils.GetQueryResultString(R, 1);
					string SValue = SQLUtils.GetQueryResultString(R, 2);

					switch( SysUtils.StrToIntDef(PValue, 0) )
					{
						case 1:
						{
							this.Device = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 2:
						{
							this.Monteur = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 3:
						{
							this.Auftrag = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 4:
						{
							this.CurrentStep = SysUtils.StrToIntDef(SValue, 0);
							// A negative stored step returns the user to the start step.
							if( this.CurrentStep<0)
							{
								this.CurrentStep = this.FixSteps[0];
							}
							break;
						}
						case 5:
						{
							try
							{
								this.LastTransfer = SysUtils.StrToDateTime(SValue);
							}
							catch
							{
							}
							break;
						}
						case 6:
						{
							this.DeviceName = SValue;
							break;
						}
						case 7:
						{
							this.MonteurName = SValue;
							break;
						}
						case 8:
						{
							this.FotoPath = SValue;
							break;
						}
						case 9:
						{
							this.FotoPraefix = SValue;
							break;
						}
						case 10:
						{
							this.FotoStampModus = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 13:
						{
							this.LastExportId = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 14:
						{
							this.MaxEDataFileSize = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 15:
						{
							this.NextTransferPeriod = SysUtils.StrToIntDef(SValue, 1440);
							break;
						}
						case 16:
						{
							try
							{
								this.NextTransfer = SysUtils.StrToDateTime(SValue);
							}
							catch
							{
							}
							break;
						}
						case 17:
						{
							// Id 17 holds a focus flag on Win32 and the FixSteps mode on
							// WinMobile. WinCE devices ignore it here.
							if( this.DeviceTyp == MAppConst.DeviceTyp.Win32 )
							{
								this.BtnFocus = SValue == Status1;
							}
							else if( this.DeviceTyp == MAppConst.DeviceTyp.WinMobile )
							{
								this.FixSteps[0] = 0;
								this.FixSteps[1] = 10;
								this.FixSteps[2] = 100;
								switch( SysUtils.StrToIntDef(SValue, 0) )
								{
									case 1:
									{
										this.FixSteps[1] = 17;
										break;
									}
									case 2:
									{
										this.FixSteps[0] = 2;
										this.FixSteps[1] = 19;
										this.FixSteps[2] = 108;
										break;
									}
								}
							}
							break;
						}
						case 19:
						{
							this.FotoDeleteModus = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 21:
						{
							this.HTTPKonf = SValue;
							break;
						}
						case 22:
						{
							this.HTTPURL = SValue;
							break;
						}
						case 23:
						{
							this.SDCardPath = SValue;
							break;
						}
						case 24:
						{
							this.HTTPProxy = SValue;
							break;
						}
						case 25:
						{
							if( SValue != "" )
							{
								this.HTTPProxy = "";
							}
							break;
						}
						case 26:
						{
							this.DeviceProperties = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 27:
						{
							this.GPSInterval = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 28:
						{
							this.LizenzId = SysUtils.StrToIntDef(SValue, 400);
							break;
						}
						case 29:
						{
							this.ProduktName = SValue;
							break;
						}
						case 30:
						{
							this.FotoResolution = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 31:
						{
							this.APN = SValue;
							break;
						}
						case 32:
						{
							this.PIN = SValue;
							break;
						}
						case 33:
						{
							this.DisabledCTyp = SValue;
							break;
						}
						case 34:
						{
							this.OutlookSync = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
						case 35:
						{
							this.OutlookReminder = SysUtils.StrToIntDef(SValue, 0);
							break;
						}
					}
					// Runs after every row once Auftrag is known. GetAppForAuftrag moves
					// CurrentStep to 12 for an Auftrag status above 4, including on rows read
					// after Id 4.
					if( this.Auftrag != 0 )
					{
						this.CurrentApp = GetAppForAuftrag(this.Auftrag);
					}
				}
			}
			catch
			{
				Success = false;
			}
			SQLUtils.DisposeReader(R);
			return Success;
		}

		/// <summary>
		/// Looks up the Auftrag and also sets AuftragBez and Project from it. Returns the MobilApp,
		/// or 0 when the Auftrag does not exist.
		/// </summary>
		public int GetAppForAuftrag( int AuftragNr )
		{
			int Rm = 0;
			SqlCeDataReader R = null;

			if( this.DB1.SQLSelect( MAuftragFields, 
				MAuftragTableName, 
				string.Format( AuftragIdFmt, AuftragNr),
				"", ref R ) && R.Read() )
			{
				Rm = SQLUtils.GetQueryResultInt(R, 3);
				this.AuftragBez = SQLUtils.GetQueryResultString(R, 4);
				this.Project = SQLUtils.GetQueryResultInt(R, 2);
				if( SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 5), 0) > SysUtils.StrToInt("4"))
				{
					this.CurrentStep = 12;
				}
			}
			SQLUtils.DisposeReader(R);
			return Rm;
		}

		public bool UpdateDeviceData( int DataId, string DataValue )
		{
			return this.UpdateDeviceData(DataId, DataValue, true );
		}
		
		public bool UpdateDeviceData( int DataId, string DataValue, bool ShowErrorMsg )
		{
			return this.UpdateDeviceData(DataId, DataValue, ShowErrorMsg, true );
		}

		/// <summary>
		/// Only an UPDATE is issued, so the SysData row for DataId must already exist. ImportData
		/// inserts missing rows. HKConvert false is for values the caller already quoted.
		/// </summary>
		public bool UpdateDeviceData( int DataId, string DataValue, bool ShowErrorMsg, bool HKConvert )
		{
			if( HKConvert )
			{
				DataValue = SysUtils.HKString(DataValue);
			}
			bool Success = this.DB1.SQLUpdate( MDeviceTableName, string.Format(SysDataFmt1, DataValue), 
				string.Format(SysDataFmt2, DataId) );
			if(!Success)
			{
				if( ShowErrorMsg )
				{
					this.DB1.ShowSQLErrorMsg();
				}
			}
			return Success;
		}

		/// <summary>
		/// Imports downloaded XML files into the database. SysData.xml decides whether anything is
		/// imported at all. When it is, settings are merged, then MBlob, MAuftrag, Monteure,
		/// MValues, MApplication, MProjectLV, MData and MMaterial are imported in that order, the
		/// first failure stops the chain, and settings are reread. SysData.xml is deleted in every
		/// case that throws no exception.
		/// </summary>
		public bool ImportData()
		{
			bool Success = true;
			DataSet DS = new DataSet();
			try
			{
				bool ImportAll;
				// -1 means no settings file, so the loops do nothing and ImportAll stays false.
				int RecordCount = ImportXMLData(MDeviceTableName, DS );
				ImportAll = RecordCount > 0;
				for(int i=1; i<=RecordCount; i++)
				{
					try
					{
						switch( SysUtils.StrToIntDef( SQLUtils.GetDSResultString( DS, i, 1), 0 ) )
						{
							case 1:
							{
								// Id 1 seeds the (0,0) ExportData header row once.
								// CreateXMLExportData always includes that row.
								if( this.DB1.SQLSelectCount( EDataTableName, string.Format(MDataFmt, 0, 0) ) == 0 )
								{
									this.InsertExportData( 0, 0, SQLUtils.GetDSResultString( DS, i, 2 ) ); 
								}
								break;
							}
							case 5:
							{
								DateTime StoredLastTransfer = SysUtils.StrToDateTime( SQLUtils.GetDSResultString( DS, i, 2 ) );
								// Import only proceeds when the file's Id 5 transfer time is newer
								// than the local LastTransfer. A row that fails to parse forces
								// import.
								ImportAll = this.LastTransfer < StoredLastTransfer;
								break;
							}
						}
					}
					catch
					{
						ImportAll = true;
					}
				}
				if( ImportAll )
				{
					for(int i=1; i<=RecordCount; i++)
					{
						if( !Success )
						{
							break;
						}
						int Prop = SysUtils.StrToIntDef( SQLUtils.GetDSResultString( DS, i, 1), 0 );
						string FldString = SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, 2 ) );
						// A non-empty local DeviceName must match the incoming Id 6 value,
						// otherwise the import is refused.
						if( Prop == 6 )
						{
							if( this.DeviceName != "" )
							{
								if( SQLUtils.GetDSResultString(DS, i, 2)!=this.DeviceName )
								{
									Success = false;
									MessageDlg.ShowErrorMsg( string.Format("Die Importdaten sind für das Gerät {0} und nicht für dieses Gerät bestimmt!", SQLUtils.GetDSResultString(DS, i, 2)));
								}
							}
						}
						FldString = SysUtils.IntToStr( Prop ) + "," + FldString;
						// Missing Ids are inserted. Existing rows are overwritten only for the
						// listed Ids, so device-edited settings such as paths and Outlook values
						// survive.
						if( this.DB1.SQLSelectCount( MDeviceTableName, string.Format( SysDataFmt2, Prop ) ) == 0)
						{
							Success = this.DB1.SQLInsert( MDeviceTableName, SysDataFields, FldString );
						}
						else
						{
							if( new ArrayList( new int[] 
								{ 5, 6, 13, 15, 21, 22, 26, 27, 28, 29, 30, 31, 32, 33 } ).Contains( Prop ) )
							{
								Success = this.UpdateDeviceData( Prop, SQLUtils.GetDSResultString(DS, i, 2), false ); 
							}
						}
						// The first two three-character groups are swapped, so a "dd.MM." prefix
						// becomes "MM.dd.". The result is written as the Created time of the
						// header row.
						if( Prop == 5 )
						{
							string SQLValue = SQLUtils.GetDSResultString( DS, i, 2 );
							SQLValue = SQLValue.Substring(3,3) + SQLValue.Substring(0,3) + SQLValue.Substring(6,10);
							Success = this.DB1.SQLUpdate( EDataTableName, string.Format("Created={0}", SysUtils.HKString(SQLValue)), 
								string.Format(MDataFmt, 0, 0));
						}
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MBlobTableName );
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MAuftragTableName);
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MonteurTableName);
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MValueTableName);
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MAppTableName);
					}
					if( Success )
					{
						Success = this.ImportTable( DS, ProjectLVTableName);
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MDataTableName);
						if( Success )
						{
							// FeldId 40 values have doubled carriage returns collapsed, so
							// "\r\r\n" becomes "\r\n".
							this.DB1.SQLUpdate( MDataTableName, "FeldValue=replace(FeldValue,nchar(13)+nchar(13)+nchar(10),nchar(13)+nchar(10))",
								"FeldId=40");
						}
					}
					if( Success )
					{
						Success = this.ImportTable( DS, MaterialTableName);
					}
					if( Success )
					{
						Success = this.ReadSysData();
					}
					if( Success )
					{
						this.NextTransfer = System.DateTime.Now.AddMinutes(this.NextTransferPeriod);
						this.UpdateDeviceData( 16, SysUtils.DateTimeToStr(this.NextTransfer), false ); 
					}
				}
				File.Delete( this.DBDataPath + "SysData.xml" );
			}
			catch
			{
				Success = false;
			}
			DS.Dispose();
			return Success;
		}
	
		/// <summary>
		/// Reads &lt;TableName&gt;.xml into DS and renames its first table to TableName. Returns
		/// the row count, or -1 when the file is missing or unreadable.
		/// </summary>
		protected int ImportXMLData( string TableName, DataSet DS )
		{
			int RecordCount = -1;
			string FN = this.DBDataPath + TableName + XMLSuffix;
			try
			{
				DS.Clear();
				DS.Reset();
				if( File.Exists(FN) )
				{
					DS.ReadXml( FN );
					if( DS.Tables.Count > 0 )
					{
						DS.Tables[0].TableName = TableName;
						RecordCount = DS.Tables[0].Rows.Count;
					}
				}
			}
			catch
			{
			}
			return RecordCount;
		}

		/// <summary>
		/// Merges one downloaded XML table. The FilterMode set per table decides how: 0 replaces
		/// the whole table, 1 updates MData rows the device has not edited, 2 upserts Auftrag rows,
		/// 3 replaces MApplication rows per MobilApp and 4 merges MBlob rows into ExportData photo
		/// rows. Unmatched rows are inserted from the DataSet columns with per-column quoting, and
		/// the XML file is deleted afterwards.
		/// </summary>
		protected bool ImportTable( DataSet DS, string TableName )
		{
			bool Success = true;
			int RecordCount;
			int FilterCount = 0;
			int FilterMode = 0;
			int FieldCount = 0;
			int i, j;
			int LastAppId = -1;
			string FieldData;
			string FmtStr, UpdFmt, gNS;
			string FieldList = string.Empty;

			if( TableName == MAppTableName)
			{
				FilterMode = 3;
				FieldList = MAppFields;
				FieldCount = 20;
			}
			else if( TableName == MaterialTableName)
			{
				FieldList = MatFields;
				FieldCount = 8;
			}
			else if( TableName == MonteurTableName)
			{
				FieldList = MonteurFields;
				FieldCount = 2;
			}
			else if( TableName == ProjectLVTableName)
			{
				FieldList = ProjectLVFields;
				FieldCount = 8;
			}
			else if( TableName == MValueTableName)
			{
				FieldList = MValueFields;
				FieldCount = 5;
			}
			else if( TableName == MDataTableName)
			{
				FilterMode = 1;
				FieldList = MDataFields;
				FieldCount = 4;
			}
			else if( TableName == MAuftragTableName)
			{
				FilterMode = 2;
				FieldList = MAuftragFields;
				FieldCount = 7;
			}
			else if( TableName == MBlobTableName)
			{
				FilterMode = 4;
				FieldList = "Id,AuftragId,FeldId,FeldValue,Created,Creator,Status";
				FieldCount = 7;
			}
			try
			{
				this.CurrentForm.SetInfoLabel( string.Format( "XML-Daten zur Tabelle {0} werden eingelesen...", TableName ) );
				RecordCount = ImportXMLData( TableName, DS );
				if( RecordCount > 0 )
				{
					// The full-replace tables are emptied before inserting, so an import with rows
					// always yields exactly the file's content.
					if(FilterMode == 0)
					{
						Success = this.DB1.SQLDelete( TableName, "" );
					}
					for(i=1; i<=RecordCount; i++)
					{
						if( !Success )
						{
							break;
						}
						// Progress is shown for the first 9 rows, every 10th row and the last 10.
						// DoEvents keeps the UI painting.
						if( i<10 || i % 10 == 0 || RecordCount - i<10 )
						{
							this.CurrentForm.GetControl( 101 ).Text = string.Format("Tabelle {0}: Satz {1} von {2} wird synchronisiert...", TableName, i, RecordCount );
							System.Windows.Forms.Application.DoEvents();
						}
						switch(FilterMode)
						{
							case 1:
							{
								FilterCount = this.DB1.SQLSelectCount( TableName, 
									string.Format(MDataFmt, 
									SQLUtils.GetDSResultString( DS, i, 1), SQLUtils.GetDSResultString( DS, i, 2) ) );
								break;
							}
							case 2:
							{
								FilterCount = this.DB1.SQLSelectCount( TableName, 
									string.Format(AuftragIdFmt, SQLUtils.GetDSResultString( DS, i, 1) ) ); 
								break;
							}
							case 3:
							{
								// FilterCount 0 makes every MApplication row an insert. Existing
								// rows of a MobilApp are deleted once, when the MobilApp value
								// rises above the last one seen, so sorted input clears each app
								// exactly once.
								FilterCount = 0;
								if( LastAppId < SysUtils.StrToIntDef(SQLUtils.GetDSResultString( DS, i, 2), -2) )
								{
									LastAppId = SysUtils.StrToIntDef(SQLUtils.GetDSResultString( DS, i, 2), -1);
									if( !this.DB1.SQLDelete( TableName,	
										string.Format(MAppFilterFmt2, LastAppId) ) )
									{
										break;
									}
								}
								break;
							}
							case 4:
							{
								// Matches the ExportData row by Id plus AuftragId and FeldId.
								FmtStr = string.Format(SysDataFmt2, SQLUtils.GetDSResultString( DS, i, 1)) + " and ";
								FmtStr += string.Format(MDataFmt, 
									SQLUtils.GetDSResultString( DS, i, 2), SQLUtils.GetDSResultString( DS, i, 3) );
								FilterCount = this.DB1.SQLSelectCount( EDataTableName, FmtStr ); 
								if(FilterCount == 0 && SQLUtils.GetDSResultString( DS, i, 7)==Status1 ) 
								{
									// An unknown row with status '1' is inserted under its
									// original Id. This needs IDENTITY_INSERT on for the insert
									// and off again afterwards.
									UpdFmt = "set identity_insert {0} {1}";
									if( !this.DB1.ExecSQLStatement( string.Format(UpdFmt, EDataTableName, "on") ) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
									if( !this.DB1.SQLInsert( EDataTableName, 
										"AuftragId,FeldId,FeldValue,Created,Creator,FeldBlob,Id",
										string.Format(DB3InsertFmt, 
										SQLUtils.GetDSResultString( DS, i, 2), SQLUtils.GetDSResultString( DS, i, 3 ), 
										SysUtils.HKString(SQLUtils.GetDSResultString( DS, i, 4 )), 
										SQLUtils.SQLHKDate(SQLUtils.GetDSResultString( DS, i, 5)),
										SQLUtils.GetDSResultString( DS, i, 6 )) + "," + SysUtils.HKString(Status1)
										+ "," + SQLUtils.GetDSResultString( DS, i, 1)
										) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
									if( !this.DB1.ExecSQLStatement( string.Format(UpdFmt, EDataTableName, "off") ) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
									// Adds a placeholder MAuftrag row with status '5', AuftragBez
									// set to the id text, and Project and MobilApp 0.
									if( !this.DB1.SQLInsert( 
										MAuftragTableName, MAuftragFields, 
										string.Format("{0},0,0,{1},{2},null,null", 
										SQLUtils.GetDSResultString( DS, i, 2), 
										SysUtils.HKString(SQLUtils.GetDSResultString( DS, i, 2 )), 
										 SysUtils.HKString("5") ) ) )
									{
										this.DB1.ShowSQLErrorMsg();
									}
								}
								// FilterCount 1 routes mode 4 into the update branch, which has no
								// case for it, so no insert follows. The two updates use
								// "1=status" and "2=status" so that only one applies: status '1'
								// resets FeldBlob to '0' and status '2' sets '3'.
								FilterCount = 1;
								this.DB1.SQLUpdate( EDataTableName, 
									string.Format("FeldBlob={0}", SysUtils.HKString(Status0)), 
									FmtStr + string.Format(" and 1={0}", SQLUtils.GetDSResultString( DS, i, 7)));
								this.DB1.SQLUpdate( EDataTableName, 
									string.Format("FeldBlob={0}", SysUtils.HKString(Status3)), 
									FmtStr + string.Format(" and 2={0}", SQLUtils.GetDSResultString( DS, i, 7)));
								break;
							}
							default:
							{
								FilterCount = 0;
								break;
							}
						}
						if( FilterMode > 0 && FilterCount > 0 )
						{
							switch(FilterMode)
							{
								// Data
								case 1:
								{
									// Only rows whose Status is NULL are overwritten. Values the
									// device entered, which carry Status '1', keep priority.
									Success = this.DB1.SQLUpdate( TableName, string.Format(FeldValueFmt, SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, 3 )) ), 
										string.Format("(AuftragId={0}) and (FeldId={1}) and Status IS NULL",
										SQLUtils.GetDSResultString( DS, i, 1 ), SQLUtils.GetDSResultString( DS, i, 2 )  ) );
									break;
								}
								// Auftrag
								case 2:
								{
									FmtStr = SQLUtils.GetDSResultString( DS, i, 5);
									j = SysUtils.StrToIntDef( FmtStr , 3);
									gNS = SQLUtils.SQLHKDate( SQLUtils.GetDSResultString( DS, i, 6) );
									// Incoming status below 5 leaves the local status alone. A
									// local Termin change (an export with FeldId 6 created within
									// the last day) also keeps the local Termin, because "Termin"
									// is then assigned to itself.
									if( j < 5 )
									{
										FmtStr = "";
										if( this.DB1.SQLSelectCount( 
											EDataTableName, 
											string.Format ( "{0} and (FeldId=6) and (Created>GETDATE()-1)", 
												string.Format(AuftragIdFmt, 
												SQLUtils.GetDSResultString( DS, i, 1)) ) ) > 0 )
										{
											gNS = "Termin";
										}
									}
									else
									{
										// Incoming status 5 becomes '7' once the Auftrag has no
										// photo rows left in states '0', '1' or '2'. Otherwise the
										// incoming status is written.
										if( j == 5 && this.DB1.SQLSelectCount( 
												EDataTableName, 
												string.Format ( 
													"{0} and {1}", 
													string.Format(AuftragIdFmt, 
													SQLUtils.GetDSResultString( DS, i, 1)),
													string.Format(EDataBlobFmt, "'0','1','2'") ) ) == 0 )
										{
											FmtStr = "7";
										}
										FmtStr = string.Format(StatusFmt, SQLUtils.SQLHKString(FmtStr)) + ",";
									}
									Success = this.DB1.SQLUpdate( 
										TableName, 
										string.Format(MAuftragUpdateFmt,
											SQLUtils.GetDSResultString( DS, i, 2 ),
											SQLUtils.GetDSResultString( DS, i, 3 ),
											SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, 4 ) ),
											FmtStr,
											gNS,
											SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, 7))
											), 
										string.Format(AuftragIdFmt, 
											SQLUtils.GetDSResultString( DS, i, 1) ) );
									break;
								}
							}
						}
						else
						{
							FieldData = "";
							FilterCount = 1;
							for( j=1; j<=FieldCount; j++)
							{
								// A new Auftrag row is inserted only with status '2'. Status '8'
								// instead records an export row with FeldId 5, and any other
								// status skips the insert because FieldData stays empty.
								if(FilterMode == 2 && SQLUtils.GetDSResultString( DS, i, 5)=="8")
								{
									this.InsertExportData( SysUtils.StrToIntDef(SQLUtils.GetDSResultString( DS, i, 1), 0), 
										5, "");
								}
								if(FilterMode == 2 && SQLUtils.GetDSResultString( DS, i, 5)!=Status2)
								{
									break;
								}
								if(j>1)
								{
									FieldData += ",";
								}
								// Each table lists which positions are text and need quoting. The
								// others are inserted as raw numbers or NULL literals.
								if(TableName==MAppTableName)
								{
									if( new ArrayList( new int[] {4, 7, 8, 16, 17, 18, 19} ).Contains(j) )
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
								}

								if(TableName==MaterialTableName)
								{
									if( new ArrayList( new int[] {3, 4, 5, 6, 7, 8} ).Contains(j) )
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
								}
								if(TableName==MonteurTableName)
								{
									if(  j == 2 )
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
								}
								if(TableName==ProjectLVTableName)
								{
									if( new ArrayList( new int[] {3, 4, 5, 6, 8} ).Contains(j) )
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else if( j == 7 )
									{
										// Menge is written as a SQL number, so a decimal comma
										// becomes a dot, for example "2,5" becomes 2.5.
										FieldData += SysUtils.StringReplace(SQLUtils.GetDSResultString( DS, i, j ), ",", ".");
									}
									else
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
								}
								if(TableName==MValueTableName)
								{
									if( j == 3 || j == 4 )
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
								}
								if(TableName==MDataTableName)
								{
									if( j == 3 || j == 4 )
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
								}
								if(TableName==MAuftragTableName)
								{
									if(  j == 1 || j == 2 || j == 3)
									{
										FieldData += SQLUtils.GetDSResultString( DS, i, j );
									}
									else if(j==6)
									{
										FieldData += SQLUtils.SQLHKDate( SQLUtils.GetDSResultString( DS, i, j ) );
									}
									else
									{
										FieldData += SQLUtils.SQLHKString( SQLUtils.GetDSResultString( DS, i, j ) );
									}
								}
							}
							if(FieldList!="" && FieldData!="")
							{
								Success = this.DB1.SQLInsert( TableName, FieldList, FieldData );
							}
						}
					}
				}
				DS.Reset();
				File.Delete( this.DBDataPath + TableName + XMLSuffix );
				if( !Success )
				{
					MessageDlg.ShowErrorMsg( this.DB1.SQLErrorMsg );
				}
			}
			catch
			{
				Success = false;
			}
			this.CurrentForm.GetControl( 101 ).Text = "";
			System.Windows.Forms.Application.DoEvents();
			return Success;
		}

		
		/// <summary>
		/// Applies status rules to every Auftrag. Status 2 becomes 3 and is reported back. Status 3
		/// to 5 is kept. Any other status, including an Auftrag without MData rows, is deleted with
		/// its data and photo files. Outlook entries are synchronised when enabled. Finally, export
		/// rows of Auftrag ids that no longer exist and that are more than 72 hours older than
		/// LastTransfer are purged.
		/// </summary>
		public bool ExecAuftragStatus()
		{
			bool Success;
			SqlCeDataReader R = null;
			SqlCeDataReader L = null;

			this.CurrentForm.SetInfoLabel( "Die übergebenen Auftragsdaten werden verarbeitet..." );
			Success = this.DB1.SQLSelect( MAuftragFields, MAuftragTableName, "", "", ref R );
			if( Success )
			{
				while( R.Read() )
				{
					if( !Success )
					{
						break;
					}
					int Status = SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 5), 0);
					int NAId = SQLUtils.GetQueryResultInt(R, 1);
					string FilterSQLData = string.Format(AuftragIdFmt, NAId);
					if(this.DB1.SQLSelectCount( MDataTableName, FilterSQLData ) == 0 )
					{
						// An Auftrag without any MData rows counts as status 7 and is removed
						// below.
						Status = 7;
					}
					if( Status < 3 || Status > 5 )
					{
						switch(Status)
						{
							// Aktualisierung
							case 2:
							{
								Success = this.DB1.SQLUpdate( MAuftragTableName, 
									string.Format(StatusFmt, SysUtils.HKString("3")), 
									FilterSQLData );
								if( Success )
								{
									Success = this.InsertExportData(SQLUtils.GetQueryResultInt(R, 1), 
										1, "3" );
									if( Success )
									{
										Success = this.DB1.SQLUpdate( MDataTableName, 
											string.Format(FeldValueFmt, SysUtils.HKString("3")) + ",Status=1", 
											FilterSQLData + " and FeldId=1 and Status is null" );
									}
									if( !this.WdhTransferHTTP )
									{
										this.WdhTransferHTTP = true;
									}
								}
								break;
							}
							default:
							{
								// Status 8 additionally sends an export row with FeldId 5 before
								// the Auftrag is deleted.
								this.DeleteBlobFiles(NAId);
								if( Success && Status == 8 )
								{
									Success = this.InsertExportData(SQLUtils.GetQueryResultInt(R, 1), 
										5, "" );
									if( !this.WdhTransferHTTP )
									{
										this.WdhTransferHTTP = true;
									}
								}
								if( Success )
								{
									Success = this.DB1.SQLDelete( MDataTableName, FilterSQLData );
								}
								if( Success )
								{
									Success = this.DB1.SQLDelete( MAuftragTableName, FilterSQLData );
								}
								break;
							}
						}
					}
					if( this.OutlookSync > 0 )
					{
						// Status above 4 removes the appointment. Otherwise an appointment is
						// written only in sync mode 2, or when the Route contains 'T'.
						if( Status > 4 )
						{
							this.MainForm.SyncPOutlook(NAId, "", System.DateTime.Now, 0, 0, "", "", 2 );
						}
						else
						{
							if( this.OutlookSync == 2 || SQLUtils.GetQueryResultString(R, 7).IndexOf("T") > -1 )
							{
								string gNS2 = string.Empty; 
								string gNS3 = string.Empty; 
								string gNS4 = string.Empty; 
								string gEDataFW = "07:30-20:00";
								string gDauer = "20";
								if( this.DB1.SQLSelect( MDataFields2,
									MDataTableName,
									string.Format("(AuftragId={0}) and (FeldId BETWEEN 30 AND 40)", NAId),
									"",
									ref L ) )
								{
									while( L.Read() )
									{
										switch( SQLUtils.GetQueryResultInt(L, 2) )
										{
											case 30: 
											{
												gEDataFW = SQLUtils.GetQueryResultString(L, 3);
												break;
											}
											case 31:
											{
												gDauer = SQLUtils.GetQueryResultString(L, 3);
												break;
											}
											case 38:
											{
												gNS2 = SQLUtils.GetQueryResultString(L, 3);
												break;
											}
											case 39: 
											{
												gNS3 = SQLUtils.GetQueryResultString(L, 3);
												break;
											}
											case 40: 
											{
												gNS4 = SQLUtils.GetQueryResultString(L, 3);
												break;
											}
										}
									}
								}
								SQLUtils.DisposeReader(L);
								// Duration text is taken as seconds and divided by 60 in integer
								// arithmetic, so "3600" gives 60. The default "20" gives 0, and
								// unparsable text gives 1200 / 60 = 20.
								this.MainForm.SyncPOutlook( 
									NAId, 
									gNS2, 
									System.DateTime.Parse(SQLUtils.GetQueryResultString(R, 6)), 
									SysUtils.StrToIntDef( gDauer, 1200) / 60, 
									this.OutlookReminder, 
									gNS3, 
									"Zeitfenster: " + gEDataFW + "\r\n" + SQLUtils.GetQueryResultString(R, 4) + "\r\n\r\n" + gNS4, 
									0 );
							}
						}
					}
				}
			}
			SQLUtils.DisposeReader(R);
			if( Success )
			{
				Success = this.DB1.SQLDelete( EDataTableName, 
					string.Format("(AuftragId NOT IN(SELECT AuftragId FROM {0})) AND (FeldId>0) AND (DATEDIFF(hh,Created,{1})>72)", 
					MAuftragTableName, SQLUtils.SQLHKDate(SysUtils.DateTimeToStr(this.LastTransfer)))
					);
			}
			return Success;
		}
	
		#endregion

		#region MAppScript-Functions
		
		/// <summary>
		/// Replaces every "%Param%" token. A null ParamText is returned unchanged through the
		/// catch.
		/// </summary>
		protected string ReplaceParams( string ParamText, string Param, string ReplaceText ) 
		{
			string p = "%" + Param + "%";
			try
			{
				return ParamText.Replace( p, ReplaceText );
			}
			catch
			{
				return ParamText;
			}		  
		}

		/// <summary>
		/// Replaces all built-in %...% tokens in order. StepResult tokens are numbered from 1, and
		/// a leftover %StepResult1% becomes empty when StepResults is empty. Any exception returns
		/// the text substituted so far.
		/// </summary>
		protected string ReplaceDefaultParams( string ParamText )
		{
			string RP = ParamText;
			try
			{
				RP = ReplaceParams( RP, "V0", this.CValue0);
				RP = ReplaceParams( RP, "AppTable", MAppTableName);
				RP = ReplaceParams( RP, "AuftragTable", MAuftragTableName );
				RP = ReplaceParams( RP, "DataTable", MDataTableName );
				RP = ReplaceParams( RP, "MonteurTable", MonteurTableName );
				RP = ReplaceParams( RP, "ProjectLVTable", ProjectLVTableName );
				RP = ReplaceParams( RP, "MaterialTable", MaterialTableName );
				RP = ReplaceParams( RP, "ValueTable", MValueTableName );
				RP = ReplaceParams( RP, "DeviceName", this.DeviceName );
				RP = ReplaceParams( RP, "MonteurName", this.MonteurName );
				RP = ReplaceParams( RP, "Version", this.VersionStr );
				RP = ReplaceParams( RP, "LastTransfer", SysUtils.DateTimeToStr(this.LastTransfer) );
				RP = ReplaceParams( RP, "ListFilter", this.ListFilter );
				RP = ReplaceParams( RP, "LizenzId", SysUtils.IntToStr(this.LizenzId) );
				RP = ReplaceParams( RP, "Produkt", this.ProduktName );
				string gRP = "StepResult{0}";
				for( int i=1; i<=this.StepResults.Count; i++)
				{
					RP = ReplaceParams( RP, string.Format(gRP, i), this.StepResults[i-1].ToString() );
				}
				RP = ReplaceParams( RP, string.Format(gRP, 1), "" );
				RP = ReplaceParams( RP, "Auftrag", SysUtils.IntToStr(this.Auftrag) );
				RP = ReplaceParams( RP, ProjectFieldName, SysUtils.IntToStr(this.Project) );
				RP = ReplaceParams( RP, "FieldIdOffset", SysUtils.IntToStr(FieldIdOffset));
				RP = ReplaceParams( RP, "CurrentStep", SysUtils.IntToStr(this.CurrentStep) );
				RP = ReplaceParams( RP, MobilAppFieldName, SysUtils.IntToStr(this.CurrentApp)  );

				gRP = "MVarParam{0}";
				// Slots after the "***" sentinel are not substituted. By default that means
				// %MVarParam16% and above stay in the text.
				for(int i=0; i<=99; i++)
				{
					RP = ReplaceParams( RP, string.Format(gRP, i), this.MVarParams[i] );
					if(this.MVarParams[i]=="***")
					{
						break;
					}
				}

			}
			catch
			{
			}
			return RP;
		}

		/// <summary>
		/// Case-insensitive "FLAG:" prefix test. On a match the prefix is removed and the rest
		/// trimmed, so "sql: SELECT 1" becomes "SELECT 1".
		/// </summary>
		protected bool IsSpecialString(ref string AStr, string AFlag )
		{
			bool Result;

			Result = AStr.ToUpper().StartsWith(AFlag.ToUpper() + ":");
			if( Result )
			{
				try
				{
					AStr = AStr.Remove(0, AFlag.Length + 1).Trim();
				}
				catch
				{
				}
			}
			return Result;
		}

		public void StrToValueList( string Str )
		{
			this.StrToValueList( Str, this.ValueList );
		}

		/// <summary>
		/// Splits on '|'. Each remainder is trimmed but an item keeps its own trailing spaces,
		/// empty middle items are kept and a final empty item is dropped. "A|B||C" gives A, B, "",
		/// C, and "x|" gives only x.
		/// </summary>
		public void StrToValueList( string Str, ArrayList AList )
		{
			string st = Str.Trim();
			int p = st.IndexOf("|");
			AList.Clear();
			try
			{
				while( p >= 0 )
				{
					AList.Add( st.Substring(0, p) );
					st = st.Substring(p + 1, st.Length - p - 1).Trim();
					p = st.IndexOf("|");
				}
				if( st != "" )
				{
					AList.Add( st );
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Resolves a form text. After parameter substitution, a "SQL:" text runs on DB1 and
		/// "ESQL:name:query" runs on DBDataPath + name.sdf. The first column of the first row
		/// becomes the result and every row is added to Strings; with two or more columns ValueList
		/// receives column 2. A text without a prefix is returned as substituted. No rows or a
		/// failed query yields "k.A.".
		/// </summary>
		public string GetAppTableValue( string Str, object Strings )
		{
			string ResultStr;
			int RecordCount = 0;
			int Cols;
			SqlCeDataReader R = null;
			bool SQLOpen = false;
			bool SQLClose = false;

			ResultStr = this.ReplaceDefaultParams( Str );
			try
			{
				if( ResultStr != "" )
				{
					if( IsSpecialString( ref ResultStr, "SQL" ) )
					{
						this.DB1.SQLExecStatement = ResultStr;
						SQLOpen = this.DB1.ExecSQLServer( ref R );
						SQLClose = !SQLOpen;
					}
					if( IsSpecialString( ref ResultStr, "ESQL" ) )
					{
						// For "ESQL:Kat:SELECT ..." the part before the next colon, "Kat", names
						// the file Kat.sdf. That name is then stripped as a prefix, leaving the
						// query.
						string sMe = ResultStr.Substring(0,ResultStr.IndexOf(":"));
						this.DB2.DataSource = this.DBDataPath + sMe + ".sdf";
						if( this.DB2.Connect() )
						{
							if( IsSpecialString( ref ResultStr, sMe ) )
							{
								this.DB2.SQLExecStatement = ResultStr;
								SQLOpen = this.DB2.ExecSQLServer( ref R );
								SQLClose = !SQLOpen;
							}
						}
					}
					if( SQLOpen )
					{
						Cols = SQLUtils.GetQueryColumns(R);
						bool FillVList = Cols > 1;
						if( FillVList )
						{
							this.ValueList.Clear();
						}
						while( R.Read() )
						{
							RecordCount++;
							if( RecordCount == 1 )
							{
								ResultStr = SQLUtils.GetQueryResultString(R, 1);
							}
							// A null Strings means only the first value is wanted, so reading
							// stops after one row.
							if( Strings == null )
							{
								break;
							}
							if(Strings is ArrayList)
							{
								(Strings as ArrayList).Add(SQLUtils.GetQueryResultString(R, 1));
							}
							else if(Strings is ComboBox.ObjectCollection)
							{
								(Strings as ComboBox.ObjectCollection).Add(SQLUtils.GetQueryResultString(R, 1));
							}
							else if(Strings is ListBox.ObjectCollection)
							{
								(Strings as ListBox.ObjectCollection).Add(SQLUtils.GetQueryResultString(R, 1));
							}
							else if(Strings is ListView.ListViewItemCollection)
							{
								// Optional columns 3 and 4 give the font and background colours.
								// Without them the list's own colours are used.
								ListViewItem L = new ListViewItem(SQLUtils.GetQueryResultString(R, 1));
								(Strings as ListView.ListViewItemCollection).Add(L);
								if( Cols > 2 )
								{
									L.ForeColor = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 3),0));
								}
								else
								{
									L.ForeColor = L.ListView.ForeColor;
								}
								if( Cols > 3 )
								{
									L.BackColor = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 4),16777215));
								}
								else
								{
									L.BackColor = L.ListView.BackColor;
								}
							}
							else if(Strings is TouchListDefaultBox)
							{
								// Touch list columns: 1 text, 2 value, 3 font colour, 4
								// background, 5 and 6 selected colours, 7 subtext and 8 subtext
								// colour. Column 9 holds flags, checked on the close step and
								// steps 11 and 16.
								TouchListMultilineItem L = new TouchListMultilineItem( Strings as TouchListDefaultBox );
								L.Height = (int)(50 * this.CurrentForm.ScreenFaktor);
								L.Text = SQLUtils.GetQueryResultString(R, 1);
								L.TextValue = SQLUtils.GetQueryResultString(R, 2);
								if( Cols > 2 )
								{
									L.TextFontColor = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 3),0));
								}
								else
								{
									L.TextFontColor = System.Drawing.Color.Black;
								}
								if( Cols>3 && SQLUtils.GetQueryResultString(R, 4)!="" )
								{
									L.BackgroundColor = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 4),16777215));
									L.BackgroundColor2 = System.Drawing.Color.FromArgb( 255,255,204);
								}
								else
								{
									L.BackgroundColor = System.Drawing.Color.FromArgb( 204,255,204);
									L.BackgroundColor2 = System.Drawing.Color.FromArgb( 255,255,204);
								}
								if( Cols>4 && SQLUtils.GetQueryResultString(R, 5)!="" )
								{
									L.TextFontColorSelected = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 5),0));
								}
								else
								{
									L.TextFontColorSelected = L.TextFontColor;
								}
								if( Cols>5 && SQLUtils.GetQueryResultString(R, 6)!="" )
								{
									L.BackgroundColorSelected = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 6),16777215));
								}
								else
								{
									L.BackgroundColorSelected = System.Drawing.Color.FromArgb( 51,255,255);
								}
								L.BackgroundColorSelected2 = L.BackgroundColorSelected;
								if( Cols>6 )
								{
									L.SubText = SQLUtils.GetQueryResultString(R, 7);
								}
								if( Cols>7 )
								{
									L.SubTextFontColorSelected = 
										this.CurrentForm.GetColor( 
										SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(R, 8),32768));
								}
								else
								{
									L.SubTextFontColorSelected = System.Drawing.Color.Green;
								}
								if( this.CurrentStep == this.FixSteps[1] || this.CurrentStep == 11 ||
									this.CurrentStep == 16 )
								{
									L.TextPosition.LeftSpace = 28;
									L.LeftIconPosition.LeftSpace = 1;
									L.LeftIconPosition.TopSpace = 1;
									if( Cols>8 )
									{
										// Flag 'M' replaces the subtext with the Auftrag's FeldId
										// 40 value and adds an info icon. Flag 'T' adds a phone
										// icon in the first free icon slot.
										if( SQLUtils.GetQueryResultString(R, 9).IndexOf("M") > -1 )
										{
											SqlCeDataReader C = null;
											if( this.DB1.SQLSelect( MDataFields2, MDataTableName, 
												string.Format(MDataFmt, L.TextValue, 40), "", ref C ) && C.Read() )
											{
												L.SubText = SQLUtils.GetQueryResultString( C, 3 );
											}
											SQLUtils.DisposeReader(C);
											L.LoadIcon(1, Properties.Resources.info24);	
										}
										if( SQLUtils.GetQueryResultString(R, 9).IndexOf("T") > -1 )
										{
											if( L.LeftIcon == null )
											{
												L.LoadIcon(1, Properties.Resources.mphone24);	
											}
											else 
											{
												L.LoadIcon(2, Properties.Resources.mphone24);	
											}
										}
									}
								}
								(Strings as TouchListDefaultBox).Items.Add(L);
							}
							else 
							{
								MessageDlg.ShowErrorMsg(Strings.GetType().Name);
							}
							if( FillVList )
							{
								this.ValueList.Add( SQLUtils.GetQueryResultString(R, 2) );
							}
						}
						// An empty result also clears the target collection. Touch lists are not
						// cleared here.
						if( RecordCount == 0 )
						{
							ResultStr = "k.A.";
							if(Strings is ArrayList)
							{
								(Strings as ArrayList).Clear();
							}
							else if(Strings is ComboBox.ObjectCollection)
							{
								(Strings as ComboBox.ObjectCollection).Clear();
							}
							else if(Strings is ListBox.ObjectCollection)
							{
								(Strings as ListBox.ObjectCollection).Clear();
							}
							else if(Strings is ListView.ListViewItemCollection)
							{
								(Strings as ListView.ListViewItemCollection).Clear();
							}
						}
						SQLUtils.DisposeReader(R);
						if( this.DB2.Connected )
						{
							this.DB2.DisConnect();
						}
					}
					if( SQLClose )
					{
						ResultStr = "k.A.";
					}
				}
			}
			catch
			{
			}
			return ResultStr;
		}

		/// <summary>
		/// Reads the stored MData value for the current row's FeldId. Both the plain FeldId and its
		/// offset variant are queried in FeldId order, so the plain value wins when both exist;
		/// 2650 sorts before 26503. Returns "" when nothing is stored.
		/// </summary>
		public string GetFieldValue()
		{
			string Result = "";
			int FOff;
			int FOffset;
			SqlCeDataReader L = null;

			try
			{
				FOff = SQLUtils.GetQueryResultInt(this.QAppForm,15);
				if( FOff > 0 )
				{
					FOffset = FOff;
					if( FieldIdOffset > 0)
					{
						FOffset = SysUtils.StrToIntDef(SysUtils.IntToStr(FOff) + SysUtils.IntToStr(FieldIdOffset), FOff);
					}
					if( this.DB1.SQLSelect( FeldValueFieldName, MDataTableName, 
						string.Format("(AuftragId={0}) and (FeldId={1} or FeldId={2})", Auftrag, FOff, FOffset),
						"FeldId", ref L) )
					{
						if( L.Read() )
						{
							Result = SQLUtils.GetQueryResultString(L, 1);
						}
					}
					else
					{
						this.DB1.ShowSQLErrorMsg();
					}
					SQLUtils.DisposeReader(L);
				}
			}
			catch
			{
			}
			return Result;
		}

		/// <summary>
		/// Reads the value of the control described by the current form row. It decides validity by
		/// control class (CTyp / 100), turns the raw value into the stored result through
		/// ControlValue and ValueList, and applies the Validation rule. A valid row also sets
		/// NextStep and adds to StepResults. Valid is false after any exception.
		/// </summary>
		public string GetControlValue( int BtnTyp, ref bool Valid )
		{
			string Result = string.Empty;
			string tStr = string.Empty;
			string FmtStr = string.Empty;
			string ErrStr;
			int Indx;
			int NStep;
			int CTyp;
			int Index;
			Control c = null;
			mirabyte.Mobile.TouchControls2.TouchListItem tli = null;
			
			try
			{
				this.ValueList.Clear();
				this.CValue0 = string.Empty;
				CTyp = SQLUtils.GetQueryResultInt(this.QAppForm,5);
				if( CTyp > 0 )
				{
					// Class 14xx rows address a control inside a touch list. PControlTyp names the
					// list, and TabOrder is matched against item Tag[1] to find the item whose
					// control is read.
					if( (CTyp/100)==14 )
					{
						CTyp = SQLUtils.GetQueryResultInt(this.QAppForm,20);
						c = this.CurrentForm.GetControl( SQLUtils.GetQueryResultInt(this.QAppForm,6) );
						if( c is TouchListDefaultBox )
						{
							for( Indx = 0; Indx < (c as TouchListDefaultBox).Items.Count; Indx++)
							{
								tli = (c as TouchListDefaultBox).Items[Indx]; 
								if( tli.Tag is ArrayList && (tli.Tag as ArrayList).Count > 1 && (tli.Tag as ArrayList)[1].ToString() == SysUtils.IntToStr(CTyp)  )
								{
									break;
								}
							}
						}
						if( tli is TouchListControlItem )
						{
							c = (tli as TouchListControlItem).ItemControl;
						}
						else
						{
							c = null; 
						} 
					}
					else
					{
						c = this.CurrentForm.GetControl( CTyp );
					}
					FmtStr = SQLUtils.GetQueryResultString(this.QAppForm, 18);
					ErrStr = SQLUtils.GetQueryResultString(this.QAppForm, 19);
					if( ErrStr.Trim() == "" )
					{
						ErrStr = "Die Eingabe ist nicht gültig!";
					}
					// Text, label-like and date classes (0, 2, 7, 13) are always valid. Combo
					// boxes and lists need a selection, radios need to be checked, and check boxes
					// need a definite state.
					Indx = CTyp / 100;
					Valid = false;
					switch( Indx )
					{
						case 0:
						case 2:
						case 7: 
						case 13:
						{
							Valid = true;
							break;
						}
						case 5: 
						{
							if( c != null )
							{
								Valid = ( c as ComboBox ).SelectedIndex >= 0;
							}
							break;
						}
						case 6: 
						{
							if( c != null )
							{
								if( CTyp > 650 )
								{
									Valid = ( c as TouchListDefaultBox ).SelectedIndex2 >= 0;
								}
								else
								{
									Valid = ( c as ListView ).SelectedIndices.Count > 0;
								}
							}
							break;
						}
						case 8: 
						{
							if( tli != null )
							{
								Valid = ( tli as TouchListDefaultRadioItem ).Checked;
							}
							else
							{
								Valid = ( c as RadioButton ).Checked;
							}
							break;
						}
						case 9: 
						{
							if( tli != null )
							{
								Valid = true;
							}
							else
							{
								Valid = ( c as CheckBox ).CheckState != CheckState.Indeterminate;
							}
							break;
						}
					}
					if( CTyp == 1099 && c != null )
					{
						Valid = ( c as MAppSignumBox ).SignumOk;
					}
					// In a button context only the row of the pressed button counts as valid. All
					// other rows are skipped.
					if( BtnTyp > 0 )
					{
						Valid = BtnTyp == CTyp;
					}
					// Class 20xx defines an %MVarParam% value, taken from a text box when
					// PControlTyp is 2xx, or else from stored data or ControlValue. It is stored
					// at CTyp % 100, so control 2003 fills slot 3.
					if( CTyp/100 == 20 )
					{
						Indx = SQLUtils.GetQueryResultInt(this.QAppForm,6);
						if( Indx/100 == 2 )
						{
							this.CValue0 = this.CurrentForm.GetControl( Indx ).Text;
						}
						else
						{
							this.CValue0 = GetFieldValue();
							tStr = SQLUtils.GetQueryResultString(this.QAppForm,7);
							tStr = GetAppTableValue( tStr, ValueList );
							if( this.CValue0 == "" )
							{
								this.CValue0 = tStr;
							}
						}
						this.MVarParams[CTyp % 100] = this.CValue0;
					}
					if( Valid )
					{
						Index = -1;
						switch( CTyp / 100 )
						{
							case 2:
							case 7: 
							case 13:
							{
								if( c != null )
								{
									tStr = c.Text;
									this.CValue0 = tStr;
								}
								break;
							}
							case 5: 
							{
								if( c != null )
								{
									this.CValue0 = c.Text;
									Index = ( c as ComboBox ).SelectedIndex;
								}
								break;
							}
							case 6: 
							{
								if( c != null )
								{
									if( CTyp > 650 )
									{
										Index = ( c as TouchListDefaultBox ).SelectedIndex2;
										this.CValue0 = ( c as TouchListDefaultBox ).GetSelectedText();
									}
									else
									{
										Index = ( c as ListView ).SelectedIndices[0];
										this.CValue0 = ( c as ListView ).Items[Index].Text;
									}
								}
								break;
							}
							case 8: 
							{
								this.CValue0 = "1";
								break;
							}
							case 9: 
							{
								if( c != null && (c as CheckBox).CheckState == CheckState.Checked ||
									tli != null && tli is TouchListDefaultCheckItem && (tli as TouchListDefaultCheckItem).Checked )
								{
									this.CValue0 = "1";
								}
								else
								{
									this.CValue0 = "0";
								}
								break;
							}
							default:
							{
								this.CValue0 = "";
								break;
							}
						}
						// ControlValue replaces the raw value when present. %V0% and %CIndex% in
						// it expand to the raw value and the selected index.
						if( tStr == "" )
						{
							tStr = SQLUtils.GetQueryResultString(this.QAppForm, 7);
						}
						if( tStr == "" )
						{
							tStr = this.CValue0;
						}
						tStr = ReplaceParams( tStr, "V0", this.CValue0);
						tStr = ReplaceParams( tStr, "CIndex", SysUtils.IntToStr(Index));
						Result = GetAppTableValue( tStr, ValueList );
					
						// For radios (raw "1") and check boxes (raw "1" or "0"), ControlValue
						// "Ja|Nein" is split and cut down to one entry at index 0. A set control
						// yields "Ja" and a cleared one "Nein".
						if( CTyp >= 801 && CTyp <= 999 )
						{
							Index = 0;
							StrToValueList( Result );
							for( Indx = ValueList.Count-1; Indx >= 0; Indx-- )
							{
								if( Indx > 1 || SysUtils.IntToStr(Indx) == this.CValue0 )
								{
									ValueList.RemoveAt(Indx);
								}
							}
						}
						// A selection index picks the matching ValueList entry as the result. For
						// example, index 2 of a list whose second column held 10, 20 and 30 yields
						// 30.
						if( Index > -1 && this.ValueList.Count > Index )
						{
							Result = ValueList[Index].ToString();
							if( Index > 0 )
							{
								VListValue = SysUtils.StrToIntDef( ValueList[Index-1].ToString() , -1 );
							}
							else
							{
								VListValue = -1;
							}
							if( Index < ValueList.Count-1 )
							{
								NListValue = SysUtils.StrToIntDef( ValueList[Index+1].ToString() , -1 );
							}
							else
							{
								NListValue = -1;
							}
						}
						// Validation "Typ:N" normalises numbers with "," as separator, "Typ:I"
						// requires an integer and "Typ:D" reformats dates to 16 characters.
						// "Mask:" is not checked here. Any other text is a SysData WHERE clause
						// that must match a row after %Result% is substituted.
						if( FmtStr != "" && !IsSpecialString(ref FmtStr, "Mask" ) )
						{
							if( IsSpecialString( ref FmtStr, "Typ" ) )
							{
								if( Result != "" || FmtStr.Length == 1 )
								{
									FmtStr = FmtStr.ToUpper().Substring(0,1);
									if( FmtStr == "N")
									{
										Result = Result.Replace(".", ",");
										try
										{
											Valid = Result != "";
											if( Valid )
											{
												Result = SysUtils.FloatToStr2( Convert.ToDouble(Result) );
											}
										}
										catch
										{
											Valid = false;
										}
									}
									else if( FmtStr == "I" )
									{
										try
										{
											Result = SysUtils.IntToStr( Convert.ToInt32(Result) );
										}
										catch
										{
											Valid = false;
										}
									}
									else if( FmtStr == "D" )
									{
										try
										{
											Result = SysUtils.DateTimeToStr( SysUtils.StrToDateTime(Result) );
											if( Result.Length > 16)
											{
												Result = Result.Substring(0,16);
											}
										}
										catch
										{
											Valid = false;
										}
									}
									else
									{
										Valid = Result != "";
									}
								}
							}
							else
							{
								FmtStr = ReplaceParams( FmtStr, "Result", Result );
								Valid = this.DB1.SQLSelectCount( MDeviceTableName, FmtStr ) > 0;
							}
							if( !Valid )
							{
								MessageDlg.ShowErrorMsg( ErrStr );
								NextStep=CurrentStep;
							}
						}
						// NextStep and StepResult texts may use %CIndex% and %CValue%. A
						// non-numeric NextStep result keeps the current target.
						if( Valid )
						{
							tStr = SQLUtils.GetQueryResultString(this.QAppForm, 4);
							tStr = ReplaceParams( tStr, "CIndex", SysUtils.IntToStr(Index));
							tStr = ReplaceParams( tStr, "CValue", Result);
							NStep = SysUtils.StrToIntDef(GetAppTableValue( tStr, null ), -1);
							if( NStep>=0 )
							{
								NextStep=NStep;	
							}
							tStr = SQLUtils.GetQueryResultString(this.QAppForm, 16);
							tStr = ReplaceParams( tStr, "CIndex", SysUtils.IntToStr(Index));
							tStr = ReplaceParams( tStr, "CValue", Result);
							tStr = GetAppTableValue ( tStr, null ).Trim();
							if( tStr != "" )
							{
								StepResults.Add(tStr);
							}
						}
					}
				}
			}
			catch
			{
				Valid = false;
			}
			return Result;
		}

		/// <summary>
		/// Presets a control from stored data. CTag holds the control at [0], its type at [1], its
		/// default text at [4] and an index hint at [6]; a negative hint -n forces entry n − 1, so
		/// -3 selects entry 2. Stored values are matched against ValueList to find the index. Types
		/// outside 1–1999 and any exception leave the control untouched.
		/// </summary>
		public void SetControlValue(ArrayList CTag)
		{
            if( CTag != null && CTag.Count > 6 && CTag[0] is Control )
			{
				try
				{
					int Ci = (int)CTag[1];
					int Ii = -1;
					int Mask;
					string Ctxt;
					Control c = CTag[0] as Control;

					this.CValue0 = "";
					if( Ci > 0 && Ci < 2000)
					{
						this.CValue0 = GetFieldValue();
						Ctxt = CTag[4].ToString();
						if( this.ValueList.Count == 0 )
						{
							Ctxt = GetAppTableValue( Ctxt, ValueList );
						}
						for( Mask = 0; Mask < this.ValueList.Count; Mask++)
						{
							if( this.CValue0 == this.ValueList[Mask].ToString() )
							{
								Ii = Mask;
								break;
							}
						}
						if( (int)CTag[6] < 0 )
						{
							Ii = Math.Abs((int)CTag[6]) - 1;
						}
						if( Ii >= this.ValueList.Count) 
						{
							Ii = -1;
						}
						switch( Ci / 100 )
						{
							case 1:
							{
								if( this.CValue0 != "")
								{
									// Labels show "&" as a mnemonic marker, so it is doubled to
									// display literally.
									c.Text = this.CValue0.Replace( "&", "&&");
								}
								break;
							}
							case 2:
							{
								if( this.CValue0 == "")
								{
									this.CValue0 = Ctxt;
								}
								if( c is TouchTextBoxDefault )
								{
									( c as TouchTextBoxDefault ).TextBox.Text = this.CValue0;
								}
								else
								{
									c.Text = this.CValue0;
								}
								break;
							}
							case 3:
							{
								if( this.CValue0 == Ctxt && Ctxt != "" && c.Enabled)
								{
									c.Focus();
								}
								break;
							}
							case 5:
							{
								( c as ComboBox ).SelectedIndex = Ii;
								if( this.ValueList.Count == 0 )
								{
									c.Text = Ctxt;
								}
								break;
							}
							case 6:
							{
								if( Ci > 650 )
								{
									(c as TouchListDefaultBox).SelectedIndex = Ii;
								}
								else
								{
									( c as ListView ).Items[Ii].Selected = true;
								}
								break;
							}
							case 7:
							{
								if( this.ValueList.Count > 0 )
								{
									for( Mask = 1; Mask <= this.ValueList.Count; Mask++ )
									{
										if( Mask == 1 )
										{
											c.Text = "";
										}
										else
										{
											c.Text = c.Text + "\n";
										}
										c.Text = c.Text + this.ValueList[Mask-1].ToString();
									}
								}
								else
								{
									c.Text = this.CValue0;
								}
								break;
							}
							case 8:
							{
								( c as RadioButton ).Checked = this.CValue0 == Ctxt;
								break;
							}
							case 9:
							{
								CheckBox CBox = c as CheckBox;
								CBox.CheckState = CheckState.Unchecked;
								// With ValueList "A|B|C", a matching first entry checks the box,
								// the second clears it and the third sets it indeterminate. An
								// empty stored value falls back to the second entry of the
								// previous ValueList.
								if( this.CValue0 == "" && this.ValueList.Count > 1 )
								{
									this.CValue0 = this.ValueList[1].ToString();
								}
								StrToValueList( Ctxt );
								for( Ii = 1; Ii <= this.ValueList.Count; Ii++)
								{
									if( Ii > 3 )
									{
										break;
									}
									if( this.CValue0 == this.ValueList[Ii-1].ToString() )
									{
										switch( Ii )
										{
											case 1:
											{
												CBox.CheckState = CheckState.Checked;
												break;
											}
											case 2:
											{
												CBox.CheckState = CheckState.Unchecked;
												break;
											}
											case 3:
											{
												CBox.CheckState = CheckState.Indeterminate;
												break;
											}
										}
									}
								}
								break;
							}
							case 13:
							{
								if( this.CValue0 == "" )
								{
									this.CValue0 = Ctxt;
								}
								// ControlTyp 1301–1310 are month calendars and 1311–1320 are date
								// pickers. Other class 13 types are left unchanged.
								if( Ci >= 1301 && Ci <= 1310 )
								{
									( c as MonthCalendar ).SelectionStart = SysUtils.StrToDateTime( this.CValue0 );
									( c as MonthCalendar ).SelectionEnd = ( c as MonthCalendar ).SelectionStart;
								}
								else if( Ci >= 1311 && Ci <= 1320 )
								{
									( c as DateTimePicker ).Value = SysUtils.StrToDateTime( this.CValue0 );
								}
								break;
							}
						}
					}
				}
				catch
				{
				}
			}
		}
		
		#endregion
		
		#region Procedure-Functions
		
		/// <summary>
		/// Step 90 only reports the missing photo and reloads the form. Any other failed step
		/// clears the history, reconnects DB1 and goes through step 1, which ends the Auftrag and
		/// returns to the start step.
		/// </summary>
		public void StepError(int StepNr)
		{
			if( StepNr == 90 )
			{
				MessageDlg.ShowErrorMsg( "Kein Foto erstellt!" );
			}
			else
			{
				MessageDlg.ShowErrorMsg( string.Format("Das Formular für den Schritt {0} wurde nicht geladen!", StepNr) );
				this.StepHistory.Clear();
				this.CurrentStep = 1;
				this.DB1.DisConnect();
				this.DB1.Connect();
			}
			this.SetForm();
		}

		public void SetPrevStep()
		{
			this.SetPrevStep(false);
		}

		/// <summary>
		/// Pops the last step from history and notes in StepResults that the input is repeated.
		/// Without history it returns to the start step.
		/// </summary>
		public void SetPrevStep(bool NoRefresh)
		{
			this.StepResults.Clear();
			if( this.StepHistory.Count > 0 )
			{
				this.CurrentStep = SysUtils.StrToIntDef(this.StepHistory[this.StepHistory.Count-1].ToString(), 0);
				this.StepHistory.RemoveAt( this.StepHistory.Count-1 );
				this.StepResults.Add("Wiederholung/Korrektur der Eingabe");
			}
			else
			{
				this.CurrentStep = this.FixSteps[0];
			}
			if( !this.SetForm(NoRefresh) )
			{
				this.StepError( this.CurrentStep );
			}
		}
		
		/// <summary>
		/// A NextStep equal to the current step reloads the form without growing the history.
		/// </summary>
		public void SetNextStep()
		{
			if( this.CurrentStep!=this.NextStep)
			{
				this.StepHistory.Add(SysUtils.IntToStr(this.CurrentStep));
				this.CurrentStep = this.NextStep;
			}
			this.NextStep = -1;
			if( !this.SetForm() )
			{
				this.StepError(this.CurrentStep);
			} 
		}
		
		private int GetEDataFileSize( string FName )
		{
			FileInfo FileLen = new FileInfo( FName );
			try
			{
				return Convert.ToInt32(FileLen.Length);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Finds an Id bound that trims the export to about MaxEDataFileSize while keeping whole
		/// Auftrag groups. For 400 rows in a 200000-byte file with a 50000 cap, about 100 rows fit.
		/// Rows are read in Id order until that budget is spent and at least two AuftragIds were
		/// seen. The first Id of the last group reached is returned, so "Id &lt; result" drops that
		/// possibly partial group. CanReduce becomes false when the budget was not used up.
		/// </summary>
		private int GetMaxMDataId(ref bool CanReduce, int EDataFileSize, string EDataSQLWhere2)
		{
			int Result;
			SqlCeDataReader R = null;
			int CntExports;
			int AddExports;
			int GetAId;
			int GetNextAId;
			
			CntExports = this.DB1.SQLSelectCount( EDataTableName, EDataSQLWhere2 );
			// Feststellen, wie viele Exportdaten maximal in MaxEDataFileSize Platz finden
			AddExports = CntExports * this.MaxEDataFileSize / EDataFileSize;
			GetAId = 0;
			GetNextAId = 0;
			Result = 2;
			
			//Feststellen, welche der restlichen Datensätze noch hinzugefügt werden können
			if( this.DB1.SQLSelect( "Id,AuftragId", EDataTableName, EDataSQLWhere2, IdFieldName, ref R) )
			{
				while( R.Read() && ( AddExports>0 || GetNextAId<2 ) )
				{
					if( GetAId != SQLUtils.GetQueryResultInt(R, 2) )
					{
						GetNextAId++;
						GetAId = SQLUtils.GetQueryResultInt(R, 2);
						Result = SQLUtils.GetQueryResultInt(R, 1);
					}
					AddExports--;
				}
			}
			SQLUtils.DisposeReader(R);
			CanReduce = AddExports>=0;
			return Result;
		}

		
		/// <summary>
		/// Writes pending ExportData to ExportData.xml and compresses it to .xm_ for upload. The
		/// selection is the (0,0) header row plus every row above LastExportId. While the file
		/// exceeds MaxEDataFileSize, the Id range is narrowed through GetMaxMDataId. A cap larger
		/// than the full file is reset to 0 and stored.
		/// </summary>
		public void CreateXMLExportData()
		{
			string FN;
			string ColList;
			string SQLWhere;
			string SQLWhere2;
			int FileSize;
			bool CanReduce = true;

			if( this.DB1.Connected )
			{
				this.CurrentForm.SetInfoLabel( "Exportdaten werden generiert...");
				FN = this.DBDataPath + EDataTableName + XMLSuffix;
				ColList = IdFieldName + "," + AuftragIdFieldName + ",FeldId,FeldValue,FeldBlob," + 
					SQLUtils.SQLDateTimeSelectString("Created")+" as Created,Creator";
				SQLWhere = string.Format("(({0}) or (Id>{1}))", string.Format(MDataFmt, 0, 0), this.LastExportId);
				SQLWhere2 = SQLWhere;
				if( this.DB1.WriteXMLData( "SELECT " + ColList + " FROM " + EDataTableName + " WHERE " + SQLWhere + " ORDER BY " + IdFieldName, FN ) )
				{
					FileSize = GetEDataFileSize(FN);
					if( this.MaxEDataFileSize > 0 && this.MaxEDataFileSize > FileSize )
					{
						this.MaxEDataFileSize = 0;
						this.UpdateDeviceData( 14, "0", false);
					}
					CanReduce = true;	
					while( this.MaxEDataFileSize > 0 && MaxEDataFileSize < FileSize && CanReduce != false ) // Einschiebeexport statt Ganzexport
					{
						SQLWhere2 = string.Format(SQLWhere + " and (Id<{0})", GetMaxMDataId(ref CanReduce, FileSize, SQLWhere2));
						if( this.DB1.WriteXMLData( "SELECT " + ColList + " FROM " + EDataTableName + " WHERE " + SQLWhere2, FN ) )
						{
							FileSize = GetEDataFileSize(FN);
						}
						else
						{
							MessageDlg.ShowErrorMsg( "Beim Erstellen der Exportdaten ist ein Fehler aufgetreten!" );
							break;
						}
					}
				}
				else
				{
					MessageDlg.ShowErrorMsg( "Beim Erstellen der Exportdaten ist ein Fehler aufgetreten!" );
				}
				if( Compression.CompressFile( FN, FN.Replace(XMLSuffix, XMLSuffix2) ) )
				{
					File.Delete(FN);
				}
				else
				{
					MessageDlg.ShowErrorMsg("Fehler beim Komprimieren oder Dekomprimieren von Daten");
				}

			}
		}
		
		/// <summary>
		/// Creates a device-side Auftrag with a negative id: 100 candidates per day, tried at
		/// random up to 200 times. For a two-digit year of 10 and day 100, the ids lie between
		/// -1010001 and -1010100. The MAuftrag row, MData FeldIds 1 and 2 and the export rows are
		/// written, and a follow-up also copies the source's unedited MData fields above 15.
		/// </summary>
		public void CreateAuftrag(int FromAuftrag)
		{
			int NAId = 0;
			int klm;
			string AuftBez, gGL, gKL, gNS, STat;
			SqlCeDataReader T = null;
			DateTime LTime = System.DateTime.Now;
			Random Rnd = new Random();

			gGL = LTime.Year.ToString();
			if( Convert.ToInt32(gGL) > 2000 )
			{
				gGL = (Convert.ToInt32(gGL) - 2000).ToString();
			}
			klm = (-100)*(Convert.ToInt32(gGL)*1000 + System.DateTime.Now.DayOfYear);
			for(int i=1; i<=200; i++)
			{
				NAId = klm - 1 - Rnd.Next(0, 100);
				if( this.DB1.SQLSelectCount( MAuftragTableName, string.Format(AuftragIdFmt, NAId)) == 0)
				{
					break;
				}
				NAId = 0;
			}
			if(NAId == 0 )
			{
				MessageDlg.ShowErrorMsg("Der Pool der vergebbaren Auftragsnummern ist erschöpft (pro Tag 100)!");
				return;
			}
			if( FromAuftrag == 0 )
			{
				AuftBez = SQLUtils.SQLHKString( this.CurrentForm.GetControl( 201 ).Text );
				gGL = this.CurrentForm.GetControl( 202 ).Text;
				// New Auftrag rows take their Project and MobilApp from StepResults[0] and [1],
				// falling back to the current values when those are not numeric.
				gKL = SysUtils.IntToStr( SysUtils.StrToIntDef( this.StepResults[0].ToString(), this.Project  ) );
				gNS = SysUtils.IntToStr( SysUtils.StrToIntDef( this.StepResults[1].ToString(), this.CurrentApp  ) );
			}
			else
			{
				// A follow-up Auftrag takes the current description with " (2)", cut to 255
				// characters before quoting, and the current date as Termin.
				AuftBez = this.AuftragBez + " (2)";
				if( AuftBez.Length > 255 )
				{
					AuftBez = AuftBez.Substring(0,255);
				}
				AuftBez = SQLUtils.SQLHKString(AuftBez);
				gKL = this.Project.ToString();
				gNS = this.CurrentApp.ToString();
				gGL = SysUtils.DateTimeToStr(System.DateTime.Now);
			}

			STat = SysUtils.HKString( "3" );
			if( !this.DB1.SQLInsert( MAuftragTableName, MAuftragFields, 
				string.Format("{0},{1},{2},{3},{4},{5},null", NAId, gKL, gNS, 
				AuftBez, STat, SQLUtils.SQLHKDate(gGL) ) ))
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.DB1.SQLInsert( MDataTableName, MDataFields2, 
				string.Format("{0},{1},{2}", NAId, 1, STat ) ))
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.DB1.SQLInsert( MDataTableName, MDataFields2, 
				string.Format("{0},{1},{2}", NAId, 2, AuftBez ) ))
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.InsertExportData(NAId, 1, "3" ) )
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.DB1.SQLInsert( EDataTableName, EDataFields, 
				string.Format(DB3InsertFmt, NAId, 7, AuftBez, this.DB1.SQLNow, this.Monteur ) ))
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.InsertExportData(NAId, 6, gGL ) )
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.InsertExportData(NAId, 10, gKL ) )
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( !this.InsertExportData(NAId, 11, gNS ) )
			{
				this.DB1.ShowSQLErrorMsg();
			}
			if( FromAuftrag != 0 )
			{
				if( !this.InsertExportData(NAId, 15, SysUtils.IntToStr(FromAuftrag) ) )
				{
					this.DB1.ShowSQLErrorMsg();
				}
				if( this.DB1.SQLSelect( MDataFields2, 
					MDataTableName, 
					string.Format("AuftragId={0} AND FeldId>15 AND Status IS NULL", SysUtils.IntToStr(FromAuftrag) ), "", ref T ) )
				{
					while( T.Read() )
					{
						if( !this.DB1.SQLInsert( MDataTableName, MDataFields2, 
							string.Format("{0},{1},{2}", NAId, SQLUtils.GetQueryResultString(T,2), SQLUtils.SQLHKString( SQLUtils.GetQueryResultString(T,3) ) ) ))
						{
							this.DB1.ShowSQLErrorMsg();
						}
					}
					SQLUtils.DisposeReader(T);
				}
			}
		}
		
		/// <summary>
		/// Starts an external program and optionally re-arms ATimer. Since the interval selects the
		/// tick action, 100 closes this application shortly after launch.
		/// </summary>
		public void ExecWinApp(string WinAppName, int TimerInterval )
		{
			Sys.StartProcess(WinAppName,"");
			if(TimerInterval>0)
			{
				this.ATimer.Interval = TimerInterval;
				this.ATimer.Enabled = true;
			}
		}
		
		#endregion
	}
}
