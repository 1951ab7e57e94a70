/*
 * Drives the app's step-based screen flow. SetForm reads the step stored in CurrentStep and,
 * unless NoRefresh is set, carries out that step's action and picks the next step. Actions include
 * saving entries, changing order status, storing settings, photos, barcode scanning and data
 * exchange. It then loads the rows for the resulting application and step from the MApp table into
 * QAppForm. StepHistory, BackTo and StepResults carry values between a screen and the step that
 * handles its input, and when refreshing each loaded row is applied to CurrentForm before a few
 * steps get extra setup.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Microsoft.WindowsCE.Forms;
using System.Drawing;
using System.Collections;
using System.Data.SqlServerCe;
using System.Data.SqlTypes;
using System.Linq;

// TouchControlsSuite
using ZENMEZO.Common.TouchControls;
using mirabyte.Mobile.TouchControls2;
using ZENMEZO.Data;

#region ZENMEZO.Mobile
namespace ZENMEZO.Mobile
{
    /// <summary>
    /// Klasse enthält applikationsweite Methoden.
    /// </summary>
    public partial class MAppCommon
    {
		/// <summary>
		/// Programmsteuerung
		/// </summary>
		/// <param name="NoRefresh">True wenn die Eingabe nur angezeigt, nicht abgearbeitet werden soll.</param>
		/// <returns>True, wenn Ergebnis existiert.</returns>
		public bool SetForm(
			bool NoRefresh)
        {
			bool Result;
			int i;
			int j;
			int k;
			// BackTo holds the step popped from StepHistory for steps that return to their caller;
			// steps 58, 59, 60 and 67 continue at BackTo+5 or BackTo.
			int BackTo = 0;

			string s = "";

			// AutoFocus starts true only on Windows Mobile; while it stays true, controls 305 and
			// 310 take focus as rows are applied.
			bool AutoFocus = DeviceTyp == MAppConst.DeviceTyp.WinMobile;

			TouchListDefaultBox List = null;
			SqlCeDataReader Rec = null;
			System.Windows.Forms.ListView LvRef = null;
			string TimeStamp;

			// DeviceOffset is added to the application number in the MApp lookup so each device
			// type gets its own form rows: 1 for Windows Mobile, 2 for Windows CE, 3 for Win32, 0
			// otherwise.
			int DeviceOffset = DeviceTyp == MAppConst.DeviceTyp.WinMobile ? 1 : DeviceTyp == MAppConst.DeviceTyp.WinCE ? 2 : DeviceTyp == MAppConst.DeviceTyp.Win32 ? 3 : 0;
			Control kBarcode;
			int CurrentTabIndex;
			TreeView Auftraege;
			TreeNode Node;
			int NodeLevel;
			int AppFormRows = 0;
			// Validated goes false when the start screen's first row asks for a newer assembly
			// version; focus marks are then ignored and UpdateApplication runs at the end.
			bool Validated = true;

			try
			{
				if (!NoRefresh)
				{
					Cursor.Current = Cursors.WaitCursor;
					Cursor.Show();

					// The list filter is kept only on step 11 or while NoListFilter is false;
					// "0=0" matches every row.
					if (CurrentStep != 11 && NoListFilter) 
					{
						ListFilter = "0=0";
					}

					// StepHistory is kept for steps 20 to 49, 89 to 92 and all steps from 100 up.
					// For other steps it is either popped once to get BackTo, which falls back to
					// 20 if the entry does not parse, or cleared.
					if (CurrentStep < 100)
					{
						if (CurrentStep < 20 || CurrentStep > 49)
						{
							if (CurrentStep < 89 || CurrentStep > 92)
							{
								if (new ArrayList{58, 59, 60, 65, 67, 94}.Contains(CurrentStep))
								{
									BackTo = (ZENMEZO.Common.SysUtils.StrToIntDef(StepHistory[StepHistory.Count-1].ToString(), 20));
									StepHistory.RemoveAt(StepHistory.Count-1);
								}
								else{StepHistory.Clear();}
							}
						}
					}

					// Step -1 rereads system data, and the generic steps 0, 10 and 100 are mapped
					// onto FixSteps, which step 70 can switch to other numbers such as 10000,
					// 10010 and 10100.
					switch (CurrentStep)
					{
						case -1:
							ReadSysData();
							CurrentStep = FixSteps[0];
							break;
						case 0:
							CurrentStep = FixSteps[0];
							break;
						case 10:
							CurrentStep = FixSteps[1];
							break;
						case 100:
							CurrentStep = FixSteps[2];
							break;
					}

					// Each branch below handles the input of the current step and sets the step
					// whose form is loaded afterwards; empty branches keep the step as it is.
					if (CurrentStep == FixSteps[0])           // Auftragsliste
                    {
						Auftrag = 0;  
					}
					else if (CurrentStep == 1)         // Exit
                    {
						// Step 1 leaves the current order: the timer stops, application 0 and the
						// start step are set, and the list filter will be reset.
						ATimer.Enabled = false;
						CurrentApp = 0;
						CurrentStep = FixSteps[0];  
						Auftrag = 0;
						NoListFilter = true;
						// Slots 16 to 18 of MVarParams hold values of the chosen order, filled in
						// step 51, and are cleared whenever the order is left.
						for (i=16;i<19;i++){MVarParams[i] = null;}
					}
					else if (CurrentStep > 2 && CurrentStep < 10){}
                    else if (CurrentStep == FixSteps[1])     // AutoTransferHTTP 
                    {
						AutoTransferHTTP();
						// An interval of 5001 marks the timer started by step 73; only that timer
						// is stopped here, together with GPS, after the transfer.
						if (ATimer.Enabled && ATimer.Interval == 5001)
						{
							ATimer.Enabled = false;
							MainForm.GPSResult.Enabled = false;
							MainForm.StopGPS();
						}
                    }
					else if (CurrentStep == 20){}
					else if (CurrentStep == 50)				// Auftrag eingeben
					{
						// StepResults[0] carries the entered order number; 0 or unreadable text
						// leads back to the list step, otherwise the order screen of that order's
						// application opens.
						if (StepResults.Count > 0){Auftrag = ZENMEZO.Common.SysUtils.StrToIntDef(StepResults[0].ToString(), 0);}
						if (Auftrag == 0){CurrentStep = FixSteps[1];}
						else
						{
							CurrentStep = FixSteps[2];
							CurrentApp = GetAppForAuftrag(Auftrag);
						}
					}
					else if (CurrentStep == 51) // SetForm-Default
					{
						Auftraege = (TreeView) CurrentForm.GetControl(1321);
						Node = Auftraege.SelectedNode;
						Auftrag = 0;
						if (Node == null && Auftraege.Nodes.Count > 0){Node = Auftraege.Nodes[0];}
						if (Node != null)
						{
							// A level-3 node carries the order id in its tag; for any other node
							// the order comes from column 2 of the first row of that node's select
							// command.
							NodeLevel = GetTreeNodeLevel(Node);
							if (NodeLevel == 3) {Auftrag = ZENMEZO.Common.SysUtils.StrToIntDef(Node.Tag.ToString(), 0);}
							else
							{
								// SQL-Filter laden
                                DB1.SQLExecStatement = GetAuftragSelectSQLCmd(Auftraege, Node, true);
								if (DB1.ExecSQLServer(ref Rec))
								{
									if (Rec.Read()){Auftrag = SQLUtilsCE.GetQueryResultInt(Rec, 2);}
								}
							}
						}
						for (i=16;i<19;i++){MVarParams[i] = null;}
						if (Auftrag == 0){CurrentStep = FixSteps[1];}
						else
						{
							CurrentStep = FixSteps[2];
							CurrentApp = GetAppForAuftrag(Auftrag);
							if (DB1.SQLSelect(MAuftragFields, MAuftragTableName, string.Format(AuftragIdFmt, Auftrag), "", ref Rec)) 
							{
								if (Rec.Read())
								{
									// Columns 8 to 10 of the order row fill MVarParams 16 to 18.
									for (i=0;i<3;i++)
									{
										MVarParams[16+i] = SQLUtilsCE.GetQueryResultString(Rec, 8 + i);
									}
								}
							}
						}
						Auftraege.Nodes.Clear();
					}
					else if (CurrentStep == 52) // SetForm-Filter
					{
						// Control 201 filters on the order name, 202 and 203 give the lower and
						// upper due date, radios 802 to 804 the status, and checkbox 901 decides
						// whether the filter survives later steps.
						CurrentStep = 11;
						s = CurrentForm.GetControl(201).Text;
						if (s == "") {ListFilter = "(1=1)";}
						else {ListFilter = string.Format("(AuftragBez like {0})", ZENMEZO.Common.SysUtils.HKString("%"+s+"%"));}
						for (i=202;i<204;i++)
						{
							s = CurrentForm.GetControl(i).Text;
							if (s != "")
							{
								try
								{
									// Parsing only checks that the text is a date; unreadable text
									// is dropped from the filter rather than put into the SQL.
									System.DateTime.Parse(s).ToString();
								}
								catch {s = "";}
								if (s != "")
								{
									if (i == 202){s = "(Termin>=CONVERT(datetime,"+ZENMEZO.Common.SysUtils.HKString(s)+",104))";}
									else {if (s.Length == 10){s+=" 23:59";}s = "(Termin<=CONVERT(datetime,"+ZENMEZO.Common.SysUtils.HKString(s)+",104))";}
									ListFilter += " and " + s;
								}
							}
						}
						for (i=802;i<805;i++)
						{
							if ((CurrentForm.GetControl(i) as RadioButton).Checked)
							{
								// Radio 802 filters on status 3, 803 on 4 and 804 on 5 (index
								// minus 799); only the first checked radio counts.
								s = string.Format("(Status={0})", ZENMEZO.Common.SysUtils.HKString(ZENMEZO.Common.SysUtils.IntToStr((i-799))));
								ListFilter += " and " + s;
								break;
							}
						}
						// Unchecked 901 sets NoListFilter, so the filter is reset to "0=0" on the
						// next step other than 11.
						NoListFilter = !(CurrentForm.GetControl(901) as CheckBox).Checked;
					}
					else if (CurrentStep == 53)	//an Liste zurück
					{
						CurrentStep = 10;
					}
					else if (CurrentStep == 54){}
					else if (CurrentStep == 55)	//Auftrag anlegen
					{
						CurrentStep = FixSteps[1];
						if (CurrentForm.GetControl(201).Text != "") {CreateAuftrag(0);}
						else
						{
							ZENMEZO.Common.MessageDlg.ShowErrorMsg("Bitte geben Sie eine Auftragsbezeichnung ein!");
							// Without an order name the error is shown and step 26 is loaded
							// again.
							CurrentStep = 26;
						}
					}
					else if (CurrentStep == 56)
					{
						CurrentStep = 40;
						// Passes the current order to CreateAuftrag and continues at step 40.
						CreateAuftrag(Auftrag);
					}
					else if (CurrentStep == 58)	//Abrechnungspositionen speichern
					{
						List = (TouchListDefaultBox)CurrentForm.GetControl(651);
						j = 0;
						CurrentStep = BackTo+5;
						try 
						{
							// Points are turned into commas before the quantity is parsed; any
							// parse error makes the quantity "1".
							s = (CurrentForm.GetControl(251) as TouchTextBoxDefault).TextBox.Text.Replace(".", ",");
							s = ZENMEZO.Common.SysUtils.FloatToStr2(Convert.ToDouble(s));
						} 
						catch {s = "1";}

						// All positions saved in this pass share one timestamp.
						TimeStamp = ZENMEZO.Common.SysUtils.DateTimeToStr(DateTime.Now);
						for (i=0;i<List.Items.Count;i++)
						{
							if (List.Items[i] is TouchListDefaultCheckItem && (List.Items[i] as TouchListDefaultCheckItem).Checked)
							{
								j++;
								if (!InsertExportData(Auftrag, 9, (List.Items[i] as TouchListDefaultCheckItem).CheckedValue)){DB1.ShowSQLErrorMsg();}
								if (!InsertExportData(Auftrag, 8, s)){DB1.ShowSQLErrorMsg();}
								// Note FeldIds start at 33000000 and are numbered by counting the
								// order's rows already in that range; with two such rows, the next
								// note gets 33000002.
								k = DB1.SQLSelectCount(MDataTableName, string.Format("(AuftragId={0}) and FeldId>="+ZENMEZO.Common.SysUtils.IntToStr(33000000), Auftrag));
								if (!DB1.SQLInsert(MDataTableName, MDataFields, string.Format(DB1InsertFmt, Auftrag, 33000000+k, SQLUtilsCE.SQLHKString(string.Format("{0} ({1} ME, {2})", (List.Items[i] as TouchListDefaultCheckItem).Text, s, TimeStamp)), ZENMEZO.Common.SysUtils.HKString("1")))){DB1.ShowSQLErrorMsg();}
							}
						}

						// With 901 checked the flow goes to 10026 instead of BackTo+5; j, the
						// number of checked items, is reported as the step result.
						if ((CurrentForm.GetControl(901) as CheckBox).Checked) {CurrentStep = 10026;}
						StepResults.Clear();StepResults.Add(string.Format("Anzahl der Abrechnungspositionen: {0}", j));
					}
					else if (CurrentStep == 59 || CurrentStep == 60)				//Abrechnung
					{
						if (CurrentStep == 59) {LvRef = (ListView) CurrentForm.GetControl(601);}
						else                   {List = (TouchListDefaultBox) CurrentForm.GetControl(651);}
						// Step 59 reads ListView 601 and step 60 touch list 651; with nothing
						// selected the flow returns to BackTo+5 without saving.
						if ((CurrentStep == 59 && LvRef.SelectedIndices.Count == 0) || (CurrentStep == 60 && List.SelectedIndex < 0))
						{
							CurrentStep = BackTo+5;
						}
						else
						{
							if (StepResults.Count > 0)
							{
								TimeStamp = ZENMEZO.Common.SysUtils.DateTimeToStr(DateTime.Now);
								if (!InsertExportData(Auftrag, 9, StepResults[0].ToString())){DB1.ShowSQLErrorMsg();}
								s = CurrentForm.GetControl(201).Text.Replace(".", ",");
								try {s = ZENMEZO.Common.SysUtils.FloatToStr2(Convert.ToDouble(s));} 
								catch {s = "1";}
								if (!InsertExportData(Auftrag, 8, s)){DB1.ShowSQLErrorMsg();}
								i = DB1.SQLSelectCount(MDataTableName, string.Format("(AuftragId={0}) and FeldId>="+ZENMEZO.Common.SysUtils.IntToStr(33000000), Auftrag));
								if (CurrentStep == 59) {s = string.Format("{0} ({1} ME, {2})", LvRef.Items[LvRef.SelectedIndices[0]].Text, s, TimeStamp);}
								else {s = string.Format("{0} ({1} ME, {2})", (List.Items[List.SelectedIndex] as TouchListMultilineItem).Text, s, TimeStamp);}
								StepResults.Clear();StepResults.Add(string.Format("Abrechnung: {0}", s));
								if (!DB1.SQLInsert(MDataTableName, MDataFields, string.Format(DB1InsertFmt, Auftrag, 33000000+i, SQLUtilsCE.SQLHKString(s), ZENMEZO.Common.SysUtils.HKString("1")))) {DB1.ShowSQLErrorMsg();}
							}
							// Checkbox 901 on a call from screen 20 goes straight on to step 26;
							// otherwise the flow returns to the calling step.
							if ((CurrentForm.GetControl(901) as CheckBox).Checked && BackTo == 20) {CurrentStep = 26;}
							else {CurrentStep = BackTo;}
						}
					}
					else if (CurrentStep == 61 || CurrentStep == 64)				//Anfahrt/Fertigmeldung
					{
						// Both steps write status 5; step 64 then continues with the step number
						// stored in MVarParams[1], or FixSteps[1] if it does not parse.
						DB1.SQLUpdate(MAuftragTableName, string.Format(StatusFmt, ZENMEZO.Common.SysUtils.HKString("5")), string.Format(AuftragIdFmt, Auftrag));
						if (CurrentStep == 61) {CurrentStep = FixSteps[1];}
						else {CurrentStep = ZENMEZO.Common.SysUtils.StrToIntDef(MVarParams[1], FixSteps[1]);}
						// After the status change the data is saved to the SD card and a transfer
						// is started.
						DataSaveSDCard(true);
						AutoTransferHTTP(true);
					}
					else if (CurrentStep == 62)	//Terminänderung
					{
						s = CurrentForm.GetControl(201).Text;
						// Control 201 supplies the new due date; status 4 and the date are stored
						// on the order and also queued as export field 6.
						DB1.SQLUpdate(MAuftragTableName, string.Format(StatusFmt, ZENMEZO.Common.SysUtils.HKString("4"))+",Termin="+SQLUtilsCE.SQLHKDate(s), string.Format(AuftragIdFmt, Auftrag));
						if (!InsertExportData(Auftrag, 6, s)){DB1.ShowSQLErrorMsg();}
						CurrentStep = FixSteps[1];
						DataSaveSDCard(true);
						AutoTransferHTTP(true);
					}
					else if (CurrentStep == 63)	//Rücksetzung
					{
						// Status 8 with export field 5 marks the reset; this step neither saves to
						// the SD card nor starts a transfer.
						DB1.SQLUpdate(MAuftragTableName, string.Format(StatusFmt, ZENMEZO.Common.SysUtils.HKString("8")), string.Format(AuftragIdFmt, Auftrag));
						InsertExportData(Auftrag, 5, "(durch Gerät)");
						CurrentStep = FixSteps[1];
					}
					else if (CurrentStep == 65)	//MAbschlMan
					{
					}
					else if (CurrentStep == 66)	//DefaultDone
					{
						s = CurrentForm.GetControl(1311).Text;
						DB1.SQLUpdate(MAuftragTableName, string.Format(StatusFmt, ZENMEZO.Common.SysUtils.HKString("4"))+",Termin="+SQLUtilsCE.SQLHKDate(s), string.Format(AuftragIdFmt, Auftrag));
						if (!InsertExportData(Auftrag, 6, s)){DB1.ShowSQLErrorMsg();}
						// When checkbox 901 is visible and checked, export field 32 gets "J" and
						// the route is marked: an empty route becomes "T" and "M" becomes "MT".
						if ((CurrentForm.GetControl(901) as CheckBox).Visible && (CurrentForm.GetControl(901) as CheckBox).Checked)
						{
							if (!InsertExportData(Auftrag, 32, "J")){DB1.ShowSQLErrorMsg();}
							DB1.SQLUpdate(MAuftragTableName, "Route=" + ZENMEZO.Common.SysUtils.HKString("T"), string.Format(AuftragIdFmt, Auftrag) + " AND Route IS NULL");
							DB1.SQLUpdate(MAuftragTableName, "Route=" + ZENMEZO.Common.SysUtils.HKString("MT"), string.Format(AuftragIdFmt, Auftrag) + " AND Route=" + ZENMEZO.Common.SysUtils.HKString("M"));
							ExecAuftragStatus();
						}
						CurrentStep = FixSteps[1];
						DataSaveSDCard(true);
						AutoTransferHTTP(true);
					}
					else if (CurrentStep == 67)	//MFertigmeldung
					{
						CurrentStep = BackTo + 5;
						// Entry i of StepResults pairs with quantity control 201+i and text
						// control 601+i; each pair is stored the same way as a single position in
						// step 59.
						for (i=0;i<StepResults.Count;i++)
						{
							TimeStamp = ZENMEZO.Common.SysUtils.DateTimeToStr(DateTime.Now);
							if (!InsertExportData(Auftrag, 9, StepResults[i].ToString())){DB1.ShowSQLErrorMsg();}
							s = CurrentForm.GetControl(201+i).Text.Replace(".", ",");
							try {s = ZENMEZO.Common.SysUtils.FloatToStr2(Convert.ToDouble(s));} 
							catch {s = "1";}
							if (!InsertExportData(Auftrag, 8, s)){DB1.ShowSQLErrorMsg();}
							j = DB1.SQLSelectCount(MDataTableName, string.Format("(AuftragId={0}) and FeldId>="+ZENMEZO.Common.SysUtils.IntToStr(33000000), Auftrag));
							s = string.Format("{0} ({1} ME, {2})", CurrentForm.GetControl(601+i).Text, s, TimeStamp);
							if (!DB1.SQLInsert(MDataTableName, MDataFields, string.Format(DB1InsertFmt, Auftrag, 33000000+j, SQLUtilsCE.SQLHKString(s), ZENMEZO.Common.SysUtils.HKString("1")))) {DB1.ShowSQLErrorMsg();}
						}
						s = ZENMEZO.Common.SysUtils.IntToStr(StepResults.Count);
						StepResults.Clear();StepResults.Add(string.Format("{0} Abrechnungspositionen vermerkt", s));
					}
					else if (CurrentStep == 68)	//MArchivierung
					{
					}
					else if (CurrentStep == 69)	//AbteilungsMonteur
					{
						// With the alternate fixed steps (start 10000) touch list 651 is read;
						// otherwise ListView 601 is read, where j is -1 when nothing is selected.
						if (FixSteps[0] == 10000) {j = ((TouchListDefaultBox) CurrentForm.GetControl(651)).SelectedIndex2;}
						else {j = ((ListView) CurrentForm.GetControl(601)).SelectedIndices.Count - 1;}
						if (j >= 0)
						{
							// StepResults[0] holds the chosen fitter id; the number and name found
							// are stored as device settings 2 and 7.
							if (StepResults.Count > 0 && DB1.SQLSelect(MonteurFields, MonteurTableName, string.Format("MonteurId={0}", ZENMEZO.Common.SysUtils.StrToIntDef(StepResults[0].ToString(), 0)), "", ref Rec))
							{
								if (Rec.Read())
								{
									Monteur = SQLUtilsCE.GetQueryResultInt(Rec, 1);
									MonteurName = SQLUtilsCE.GetQueryResultString(Rec, 2);
									UpdateDeviceData(2, ZENMEZO.Common.SysUtils.IntToStr(Monteur));
									UpdateDeviceData(7, MonteurName);
								}
							}
						}
						CurrentStep = FixSteps[0];
					}
					else if (CurrentStep == 70) //MSystemvariablen
					{
						SDCardPath = CurrentForm.GetControl(201).Text;
						UpdateDeviceData(23, SDCardPath);
						if (CurrentForm.GetControl(202).Visible)
						{
							APN = CurrentForm.GetControl(202).Text;
							UpdateDeviceData(31, APN);
							PIN = CurrentForm.GetControl(203).Text;
							UpdateDeviceData(32, PIN);
						}
						// FixSteps go back to the defaults before the choice is applied, so radio
						// 801 means default steps. Device setting 17 stores the chosen index, or
						// the focus flag on the desktop (as ReadSysData reads it).
						FixSteps[0] = 0;
						FixSteps[1] = 10;
						FixSteps[2] = 100;
						s = "0";
						if (DeviceTyp == MAppConst.DeviceTyp.Desktop)
						{
							if (CurrentForm.GetControl(901).Visible && (CurrentForm.GetControl(901) as CheckBox).Checked) {s = "1";}
							BtnFocus = s == "1";
							HTTPProxy = CurrentForm.GetControl(204).Text;
							UpdateDeviceData(24, HTTPProxy);
							if (CurrentForm.GetControl(902).Visible && (CurrentForm.GetControl(902) as CheckBox).Checked)
							{
								HTTPProxy = string.Empty;
								UpdateDeviceData(25, "1");
							}
							else
							{
								UpdateDeviceData(25, string.Empty);
							}
						}
						else
						{
							// Radio 801 keeps the defaults, 802 sets the list step to 17, 803
							// switches all three fixed steps and 804 sets the list step to 14; s
							// stores 0 to 3. Step 7 sets the radios back from FixSteps[1], so both
							// mappings must match.
							for (i=801;i<805;i++)
							{
								if ((CurrentForm.GetControl(i) as RadioButton).Visible && (CurrentForm.GetControl(i) as RadioButton).Checked)
								{
									s = ZENMEZO.Common.SysUtils.IntToStr(i-801);
									switch (i)
									{
										case 802:
											FixSteps[1] = 17;
											break;
										case 803:
											FixSteps[0] = 10000;
											FixSteps[1] = 10010;
											FixSteps[2] = 10100;
											break;
										case 804:
											FixSteps[1] = 14;
											break;
									}
									break;
								}
							}
							// On a non-desktop device, a checked 901 leads to step 9 instead of
							// the start step.
							if (CurrentForm.GetControl(901).Visible && (CurrentForm.GetControl(901) as CheckBox).Checked)
							{
								CurrentStep = 9;
							}
						}
						UpdateDeviceData(17, s);
						if (CurrentStep != 9){CurrentStep = FixSteps[0];}
					}
					else if (CurrentStep == 71) //MFotosystem
					{
						FotoPath = CurrentForm.GetControl(201).Text;
						UpdateDeviceData(8, FotoPath);
						FotoPraefix = CurrentForm.GetControl(202).Text;
						UpdateDeviceData(9, FotoPraefix);
						if (CurrentForm.GetControl(901).Visible)
						{
							// Checkbox 901 gives stamp mode 2 or 0, and 902 gives delete mode 1 or
							// 0; both are read only while 901 is shown.
							FotoStampModus = (CurrentForm.GetControl(901) as CheckBox).Checked?2:0;
							UpdateDeviceData(10, ZENMEZO.Common.SysUtils.IntToStr(FotoStampModus));
							FotoDeleteModus = (CurrentForm.GetControl(902) as CheckBox).Checked?1:0;
							UpdateDeviceData(19, ZENMEZO.Common.SysUtils.IntToStr(FotoDeleteModus));
						}
						CurrentStep = FixSteps[0];
					}
					else if (CurrentStep == 72) //SaveAUser
					{
					}
					else if (CurrentStep == 73) //MAutoexchange
					{
						// The 5001 interval marks this timer, so the transfer branch for
						// FixSteps[1] can later stop it together with GPS.
						ATimer.Interval = 5001;
						ATimer.Enabled = true;
						CurrentStep = FixSteps[0];
					}
					else if (CurrentStep == 74) //MGPSExecute
					{
					}
					else if (CurrentStep == 75) //MOutlookSynchOptions
					{
						for (i=801;i<804;i++)
						{
							// Radios 801 to 803 give OutlookSync 0 to 2; the reminder from control
							// 201 is saved only when a radio is checked, with 0 for unreadable
							// text.
							if ((CurrentForm.GetControl(i) as RadioButton).Visible && (CurrentForm.GetControl(i) as RadioButton).Checked)
							{
								OutlookSync = i-801;
								UpdateDeviceData(34, ZENMEZO.Common.SysUtils.IntToStr(OutlookSync));
								s = CurrentForm.GetControl(201).Text;
								OutlookReminder = ZENMEZO.Common.SysUtils.StrToIntDef(s, 0);
								UpdateDeviceData(35, ZENMEZO.Common.SysUtils.IntToStr(OutlookReminder));
								break;
							}
						}
						CurrentStep = FixSteps[0];
					}
					else if (CurrentStep == 89) //Barcode abfragen
					{
						if (CurrentForm.BarcodeTextBox != null) 
						{
							CurrentForm.BarcodeTextBox.Text = "";
							if (CurrentForm.BarcodeTextBox.Focused) 
							{
								kBarcode = (MAppButton)CurrentForm.GetControl(396);
								kBarcode.Focus(); 
							}
							CurrentForm.ScanBarcode();
						}
						// The calling step is popped from StepHistory only when more than one
						// entry exists; the method returns without loading a form, so the current
						// screen stays.
						if (StepHistory.Count > 1)
						{
							CurrentStep = (ZENMEZO.Common.SysUtils.StrToIntDef(StepHistory[StepHistory.Count-1].ToString(), 0));
							StepHistory.RemoveAt(StepHistory.Count-1);
						}
						Cursor.Current = Cursors.Default;
						if (DeviceTyp != MAppConst.DeviceTyp.WinMobile) {Cursor.Hide();}
						return true;
					}
					else if (CurrentStep == 90) //Foto in DB kopieren
					{
						try
						{
							// The photo row is inserted only for a valid photo; either way the
							// flow returns to the previous step from StepHistory, or to the start
							// step, and errors are ignored.
							if (MainForm.FotoResult != null && MainForm.FotoResult.Valid)
							{
								DB1.SQLInsert(EDataTableName, "AuftragId,FeldId,FeldValue,Created,Creator,FeldBlob", 
									string.Format(DB3InsertFmt, Auftrag, MainForm.FotoResult.FeldId, SQLUtilsCE.SQLHKString(MainForm.FotoResult.FotoFile), DB1.SQLNow,
									Monteur + "," + SQLUtilsCE.SQLHKString("1")));
							}
							if (StepHistory.Count > 1)
							{
								CurrentStep = (ZENMEZO.Common.SysUtils.StrToIntDef(StepHistory[StepHistory.Count-1].ToString(), 0));
								StepHistory.RemoveAt(StepHistory.Count-1);
							}
							else
							{
								CurrentStep = FixSteps[0];
							}
						}
						catch {}
					}
					else if (CurrentStep == 91) //Foto auswählen
					{
						if (MainForm.FotoResult == null) {MainForm.FotoResult = new MAppForm.FotoData();}
					}
					else if (CurrentStep == 92) //Foto machen
					{
						try
						{
							MainForm.CreateFoto(FotoResolution);
							MainForm.FotoResult.FeldId = 50;
							// The photo's FeldId defaults to 50 and can be overridden by
							// StepResults[0]; the old preview in 1201 is disposed before step 90
							// shows the new photo.
							if (StepResults.Count > 0){MainForm.FotoResult.FeldId = ZENMEZO.Common.SysUtils.StrToIntDef(StepResults[0].ToString(), 50);}
							if ((CurrentForm.GetControl(1201) as PictureBox).Image != null)
								(CurrentForm.GetControl(1201) as PictureBox).Image.Dispose();
							(CurrentForm.GetControl(1201) as PictureBox).Image = null;
							if (!MainForm.FotoResult.Valid) {ZENMEZO.Common.MessageDlg.ShowErrorMsg("Kein Foto erstellt!");}
						}
						catch{ZENMEZO.Common.MessageDlg.ShowErrorMsg("Kein Foto erstellt!");}
						CurrentStep = 90;
					}
					else if (CurrentStep == 93) //Neustart
					{
						// Setting -1 first means the next refreshing SetForm call rereads system
						// data.
						CurrentStep = -1;
						UpdateApplication();
						return true;
					}
					else if (CurrentStep == 94) //DBChange
					{
						CurrentStep = FixSteps[0];
						List = (TouchListDefaultBox) CurrentForm.GetControl(651);
						// A return value of 2 from ChangeDB ends the program after the message.
						if (List.SelectedIndex > -1 && ChangeDB((List.Items[List.SelectedIndex] as TouchListMultilineItem).TextValue) == 2)
						{
							ZENMEZO.Common.MessageDlg.ShowMessage("Das Programm wird beendet. Bitte starten Sie es neu!");
							MAppExit();
							return true;
						}
					}
					else if (CurrentStep == 95) //DBReorg
					{
					}
					else if (CurrentStep == 96) //DataExchange-HTTP
					{
						// The step stays -1 during the exchange, so a refreshing SetForm call in
						// that time takes the -1 branch.
						CurrentStep = -1;
						CurrentForm.SetInfoLabel("Datenaustausch - bitte warten ...");
						DataExchangeHTTP(1, 0, 1);
						CurrentStep = FixSteps[0];
					}
					else if (CurrentStep == 97) //DBMaintenance
					{
						CurrentStep = -1;
						if (!SystemMaintenance()){DB1.ShowSQLErrorMsg();}
						CurrentStep = FixSteps[0];
					}
					else if (CurrentStep == 98) //DataExchange
					{
						CurrentStep = -1;
						// The step stays -1 here unless DataExchange changes it.
						DataExchange(0);
					}
				}
				// On the step 10010 screen, a filled MVarParams[16] redirects to 10014, whose
				// setup runs below; this happens even with NoRefresh.
				if (CurrentStep == 10010 && MVarParams[16] != null)
				{
					CurrentStep = 10014;
				}
				// Form rows are looked up first for the exact application number, then its
				// hundreds group, then its thousands group, then the device default, with step 99
				// as last resort. For example, app 1205 on Windows CE tries 1207, then 1202, then
				// 1002, then 2 with the step, then 2 with 99.
				QAppFormWhere = string.Format(MAppFilterFmt, CurrentApp+DeviceOffset, CurrentStep);
				AppFormRows = DB1.SQLSelectCount(MAppTableName, QAppFormWhere);
				if (AppFormRows < 1 && CurrentApp > 100)
				{
					QAppFormWhere = string.Format(MAppFilterFmt, CurrentApp/100*100+DeviceOffset, CurrentStep);
					AppFormRows = DB1.SQLSelectCount(MAppTableName, QAppFormWhere);
					if (AppFormRows < 1 && CurrentApp > 1000)
					{
						QAppFormWhere = string.Format(MAppFilterFmt, CurrentApp/1000*1000+DeviceOffset, CurrentStep);
						AppFormRows = DB1.SQLSelectCount(MAppTableName, QAppFormWhere);
					}
				}
				if (AppFormRows == 0)
				{
					QAppFormWhere = string.Format(MAppFilterFmt, DeviceOffset, CurrentStep);
					if (DB1.SQLSelectCount(MAppTableName, QAppFormWhere) < 1) {QAppFormWhere = string.Format(MAppFilterFmt, DeviceOffset, 99);}
				}
				// Result reflects whether the select succeeded; when refreshing it also needs at
				// least one row.
				Result = DB1.SQLSelect(MAppFields, MAppTableName, QAppFormWhere, AppOrder, ref QAppForm);
				if (!NoRefresh)
				{
					i = 1;
					List = null;
					CurrentForm.ResetActiveControl();
					while (QAppForm.Read())
					{
						// The first row of the start screen carries a minimum version in column 18
						// and a message in column 19; every later row is applied through
						// SetControl.
						if (i == 1 && CurrentStep == FixSteps[0] && MainAssembly.GetName().Version < new Version(SQLUtilsCE.GetQueryResultString(QAppForm, 18))) {ZENMEZO.Common.MessageDlg.ShowErrorMsg(SQLUtilsCE.GetQueryResultString(QAppForm, 19)); Validated = false;}
						else if (i > 1) {CurrentForm.SetControl();}
						i++;
						// Column 5 is the control id; the first id from 651 to 699 is taken as the
						// screen's list.
						j = SQLUtilsCE.GetQueryResultInt(QAppForm, 5);
						Control Ctrl = CurrentForm.GetControl(j);
						if (j > 650 && j < 700 && List == null)
						{
							List = Ctrl as TouchListDefaultBox;
						}
						if (j >= 200 && j <= 1400) 
						{
							// Column 20 gives the tab index, applied as its remainder by 1000, so
							// 1003 becomes 3; exactly 1000 marks the control for initial focus.
							// TouchTextBoxDefault controls keep their own tab index.
							CurrentTabIndex = SQLUtilsCE.GetQueryResultInt(QAppForm, 20);
							if (CurrentTabIndex > -1 && !(Ctrl is TouchTextBoxDefault))
							{
								Ctrl.TabIndex = CurrentTabIndex%1000;
							}
							if (Validated && CurrentTabIndex == 1000)
							{
								// On Windows Mobile the focus mark counts only if bit 0 of
								// DeviceProperties is set; once it is used, AutoFocus is off and
								// 305 and 310 are no longer focused.
								if (!AutoFocus || (DeviceProperties & 1) == 1)
								{
									Ctrl.Focus();
									AutoFocus = false;
								}
							}
							if (AutoFocus && (j == 305 || j == 310))
							{
								Ctrl.Focus();
							}
						}
					}
					// Without list animation, the list's animation data is rebuilt and its first
					// item refreshed.
					if (List != null && !UseTouchListAnimation && List.Items.Count > 0) 
					{
						List.UpdateAnimationList();
						List.Items[0].Update();
					}
					Result = Result && i > 1;
				}
				// Step 7 shows the current settings with the same mapping as step 70: FixSteps[1]
				// of 17, 10010 or 14 checks 802, 803 or 804, and anything else checks 801.
				if (CurrentStep == 7)
				{
					(CurrentForm.GetControl(901) as CheckBox).Checked = OutlookSync > 0;
					switch (FixSteps[1])
					{
						case 17:
							(CurrentForm.GetControl(802) as RadioButton).Checked = true;break;
						case 10010:
							(CurrentForm.GetControl(803) as RadioButton).Checked = true;break;
						case 14:
							(CurrentForm.GetControl(804) as RadioButton).Checked = true;break;
						default:
							(CurrentForm.GetControl(801) as RadioButton).Checked = true;break;
					}
				}
				// Step 9 mirrors step 75: radio 801+n is checked for OutlookSync n.
				if (CurrentStep == 9)
				{
					for (i=0;i<3;i++)
					{
						(CurrentForm.GetControl(801+i) as RadioButton).Checked = OutlookSync == i;
					}
				}
				if (CurrentStep == 31 || CurrentStep == 10031)
				{
					ExecStep31();
				}
				if (CurrentStep == 90)
				{
					try
					{
						(CurrentForm.GetControl(308) as MAppButton).Visible = !MainForm.FotoResult.Valid;
						(CurrentForm.GetControl(310) as MAppButton).Visible = MainForm.FotoResult.Valid;
						(CurrentForm.GetControl(1201) as PictureBox).Visible = MainForm.FotoResult.Valid;
						if (MainForm.FotoResult.Valid)
						{
							i = 0;
							// Loading the bitmap is tried up to five times with a one-second
							// pause; the fifth failure is rethrown, and the catch below shows the
							// no-photo state.
							while (i < 5)	// 5 Versuche für den Ladevorgang
							{
								try
								{
									(CurrentForm.GetControl(1201) as PictureBox).Image = new Bitmap(MainForm.FotoResult.FotoFile);
									i = 5;
								}
								catch 
								{
									System.Threading.Thread.Sleep(1000);
									i++; if (i == 5) {throw;}
								}
							}
						}
						else
						{
							(CurrentForm.GetControl(101) as Label).Text = "Kein Foto erstellt!";
						}
					}
					catch
					{
						(CurrentForm.GetControl(308) as MAppButton).Visible = true;
						(CurrentForm.GetControl(310) as MAppButton).Visible = false;
						(CurrentForm.GetControl(1201) as PictureBox).Visible = false;
						(CurrentForm.GetControl(101) as Label).Text = "Kein Foto erstellt!";
					}
				}
				if (CurrentStep == 91)
				{
					SelectFoto();
				}
				if (CurrentStep == 10014)	//Monteursdaten bestätigen bei Wechsel
				{
					ExecStep10014();
				}

				// List-Focus setzen - wird von Windows sonst auf Index=0 gesetzt
				if (List != null && CurrentStep != 10014)
				{
					// Skipped for step 10014; otherwise the first TouchListTextBoxItem in the list
					// takes focus.
					List.Visible = true;
					List.UpdateAnimationList();
					for (i=0;i<List.Items.Count;i++)
					{
						if (List.Items[i] is TouchListTextBoxItem)
						{
							(List.Items[i] as TouchListTextBoxItem).TouchTextBox.Focus();
							break;
						}
					}
				}
            }
            catch
			{
				// Any exception in the step handling or the form load makes the result false; the
				// cleanup below still runs.
				Result = false;
			}
			// Steps 89, 93 and 94 return before this point.
			QAppForm.Close();
			ZENMEZO.Data.SQLUtilsCE.DisposeReader(Rec);
			Cursor.Current = Cursors.Default;
            if (DeviceTyp != MAppConst.DeviceTyp.WinMobile) {Cursor.Hide();}
			// A failed version check starts the application update after the form has been loaded.
			if (!Validated){UpdateApplication();}
            return Result;
        }
    }
}
#endregion
