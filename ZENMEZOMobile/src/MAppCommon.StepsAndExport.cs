/*
 * Part of MAppCommon that fills controls from stored field values, moves between form steps and
 * builds the export and order records. SetControlValue reads a tag list, picks a control kind from
 * the hundreds of its control code and writes the current field value into that control or list
 * item. SetNextStep and SetPrevStep push and pop step numbers on StepHistory and then show the
 * form, and StepError handles a form that could not be shown. CreateXMLExportData writes export
 * rows to an XML file, narrows the rows with GetMaxMDataId while the file is over a size limit,
 * and then compresses the file. CreateAuftrag inserts a new order with a random negative id,
 * either from form input or as a copy of an existing order.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Collections;
using mirabyte.Mobile.TouchControls2;
using System.IO;

namespace ZENMEZO.Mobile
{
    using System.Windows.Forms;
    using ZENMEZO.Common;
    using ZENMEZO.Common.TouchControls;
    using ZENMEZO.Data;                 // für SQL-DB Zugriff

 
    public partial class MAppCommon
    {
        #region Public Methods
        /// <summary>
        /// Expects at least seven entries in CTag: [0] the control or list item, [1] the int
        /// control code, [4] the element value and [6] an item number. Control codes from 1 to 1999
        /// are handled. Exceptions inside are caught and ignored, so a failed cast ends the method
        /// and leaves the remaining steps undone.
        /// </summary>
        public void SetControlValue(ArrayList CTag)
        {

            if (CTag != null)
                if (CTag.Count > 6)
                {
                    try
                    {
                        // The control code picks the branch through control / 100. For example
                        // 1305 gives 13, a date control, and 650 gives 6, a list.
                        int control = (int)CTag[1];
                        if (control > 0 && control < 2000)
                        {
                            // CValue0 is a shared field, so later code in the same call reads and
                            // may change the value fetched here.
                            CValue0 = GetFieldValue();    // Eingabewert: welcher Wert muss gesetzt werden?
                            string elementValue = CTag[4].ToString();
                            int index = -1;
                            // ist nur eine Combo-Box ohne Inhalts-Pointer, so kommt der Eintrag aus der TableBox vom LocalControl
                            if (ValueList.Count == 0) 
                                elementValue = GetAppTableValue(elementValue,ValueList);
                            // Takes the position of the first ValueList entry equal to CValue0.
                            // With no match, index stays -1, which clears a combo box selection.
                            for (int i = 0; i < ValueList.Count; i++)
                                if (CValue0 == ValueList[i].ToString())    // Index für RadioButton Auswahl in der Stammdatentabelle bestimmen
                                {
                                    index = i;
                                    break;
                                }

                            // direkte Item-Nummern-Spezifikation kann in CValueStepOffset stehen als -1...
                            int elementItemNr = (int)CTag[6];
                            if (elementItemNr < 0 && elementItemNr > -8)
                                index = -elementItemNr - 1;

                            // Drops an index past the end of ValueList. With two entries and an
                            // item number of -5, index 4 becomes -1.
                            if (index >= ValueList.Count)
                                index = -1;


                            if (CTag[0] is Control)         // ist das Steuerelement ein einfaches Form-Control
                            {
                                Control tControl = CTag[0] as Control;
                                switch (control / 100)
                                {
                                    // Label text. The ampersand is doubled because Windows Forms
                                    // otherwise reads a single & as a mnemonic marker and hides
                                    // it. Empty values leave the text unchanged.
                                    case 1:    // Beschreibung und Überschriebenen
                                        if (CValue0 != "")
                                            if (tControl is TouchTextReader)
                                                (tControl as TouchTextReader).Text = CValue0;
                                            else
                                                tControl.Text = CValue0.Replace("&", "&&");
                                        break;

                                    // An empty field value falls back to the element value, so a
                                    // default can be shown before any input exists.
                                    case 2:  // pures TextBox und alle TableBox-Eingaben für .8. einfach so klappen, Text muß für TableTextBox gesetzt werden
                                        if (CValue0 == "")
                                            CValue0 = elementValue;         // dann die StandardValue-Belegung setzen, falls vorhanden
                                        if (tControl is TouchTextBoxDefault)
                                            (tControl as TouchTextBoxDefault).TextBoxText = CValue0;
                                        else
                                            tControl.Text = CValue0;        // 28.7.05 ab jetzt wird die neue TouchTextBox eh als TouchTextBoxDefault verwendet
                                        break;

                                    // Only moves focus. It does so when the element value is
                                    // non-empty, equals the field value and the control is
                                    // enabled.
                                    case 3:    // input-only, z.B. für das Online-Reporting
                                        if (elementValue == CValue0 && elementValue != "" && tControl.Enabled)
                                            tControl.Focus();
                                        break;

                                    // An index of -1 clears the selection. With an empty
                                    // ValueList, the text comes from the element value instead.
                                    case 5:               // Combobox, Anzeigeinhalt wird aber aus Stammdatenfile erzeugt! 
                                        (tControl as ComboBox).SelectedIndex = index;
                                        if (ValueList.Count == 0)           // für Stammdatentabellen ist die Belegung besonders einfach
                                            tControl.Text = elementValue;
                                        break;

                                    // Codes above 650 use the touch list box. Codes from 600 to
                                    // 650 use a ListView, where index -1 throws and the catch ends
                                    // the call.
                                    case 6:                // Listbox (bzw. ListView für control <= 650)
                                        if (control > 650)
                                            (tControl as TouchListDefaultBox).SelectedIndex = index;
                                        else
                                            (tControl as ListView).Items[index].Selected = true;
                                        break;

                                    // Joins all ValueList entries with newlines, so ["a","b"]
                                    // gives "a\nb". With an empty ValueList, the field value is
                                    // shown.
                                    case 7:                // Report-Control (Multiline-Textbox mit Text aus dem Valuelist)
                                        if (ValueList.Count > 0)
                                        {
                                            for (int k = 1; k <= ValueList.Count; k++)
                                            {
                                                if (k == 1)
                                                    tControl.Text = "";
                                                else
                                                    tControl.Text += "\n";

                                                tControl.Text += ValueList[k - 1].ToString();
                                            }
                                        }
                                        else
                                            tControl.Text = CValue0;
                                        break;

                                    // The element value becomes the value this radio button stands
                                    // for. The button is checked only when the field value equals
                                    // it.
                                    case 8:               // Radio-Button (hinter elementValue steht Control-Tag)
                                        MAppRadioButton tRadioB = tControl as MAppRadioButton;
                                        tRadioB.CheckedValue = elementValue;
                                        tRadioB.Checked = (CValue0 == elementValue);
                                        break;

                                    // The default for an empty field value is taken from
                                    // ValueList[1] before StrToValueList runs. After that call,
                                    // ValueList[0] and ValueList[1] are used as the checked and
                                    // unchecked values, so the two steps must stay in this order.
                                    case 9:               // Check-Box  (ValueList: [CheckValue]-[UnCheckValue], elementValue = ItemTag)
                                        MAppCheckBox tCheckB = tControl as MAppCheckBox;
                                        tCheckB.CheckState = System.Windows.Forms.CheckState.Unchecked;
                                        if (CValue0 == "" && ValueList.Count > 1)
                                            CValue0 = ValueList[1].ToString();
                                        StrToValueList(elementValue);
                                        if (ValueList.Count > 0)
                                            tCheckB.CheckedValue = ValueList[0].ToString();
                                        if (ValueList.Count > 1)
                                            tCheckB.UnCheckedValue = ValueList[1].ToString();
                                        if (CValue0 == tCheckB.CheckedValue)
                                            tCheckB.CheckState = System.Windows.Forms.CheckState.Checked;
                                        else
                                            tCheckB.CheckState = System.Windows.Forms.CheckState.Unchecked;
                                        break;

                                    // Codes 1301 to 1310 set a MonthCalendar to a one-day
                                    // selection, and codes 1311 to 1320 set a DateTimePicker.
                                    // Other 13xx codes change nothing.
                                    case 13:               // Datum-Eingabe (MonthCalendar oder DatePicker)
                                        if (CValue0 == "")
                                            CValue0 = elementValue;         // dann die StandardValue-Belegung setzen, falls vorhanden
                                        if (control >= 1301 && control <= 1310)
                                        {
                                            (tControl as MonthCalendar).SelectionStart = SysUtils.StrToDateTime(CValue0);
                                            (tControl as MonthCalendar).SelectionEnd = (tControl as MonthCalendar).SelectionStart;
                                        }
                                        else if (control >= 1311 && control <= 1320)
                                            (tControl as DateTimePicker).Value = SysUtils.StrToDateTime(CValue0);
                                        break;
                                }
                            }   // if CTag[0] is Control

                            else if (CTag[0] is TouchListItem && control / 100 != 3)    // nicht-Command Controls steuern
                                switch (control / 100)
                                {
                                    // Same rules as the combo box control above, applied to the
                                    // ComboBox held by the list item.
                                    case 5:
                                        TouchListComboBoxItem tComboB = CTag[0] as TouchListComboBoxItem;
                                        tComboB.ComboBox.SelectedIndex = index;
                                        if (ValueList.Count == 0)           // für Stammdatentabellen ist die Belegung besonders einfach
                                            tComboB.ComboBox.Text = elementValue;
                                        break;

                                    // Same rules as the radio button control above, applied to a
                                    // list item.
                                    case 8:     // Radio-Button (hinter elementValue steht Item-Tag)
                                        TouchListDefaultRadioItem tRadioI = CTag[0] as TouchListDefaultRadioItem;
                                        tRadioI.CheckedValue = elementValue;
                                        tRadioI.Checked = (CValue0 == elementValue);
                                        break;

                                    // Same ordering rule as the check box control: the default is
                                    // read before StrToValueList replaces ValueList.
                                    case 9:    // Check-Item
                                        TouchListDefaultCheckItem tCheckI = CTag[0] as TouchListDefaultCheckItem;
                                        if (CValue0 == "" && ValueList.Count > 1)
                                            CValue0 = ValueList[1].ToString();
                                        StrToValueList(elementValue);
                                        if (ValueList.Count > 0)
                                            tCheckI.CheckedValue = ValueList[0].ToString();
                                        if (ValueList.Count > 1)
                                            tCheckI.UnCheckedValue = ValueList[1].ToString();
                                        tCheckI.Checked = (CValue0 == tCheckI.CheckedValue);
                                        break;

                                    // Any other list item gets the field value as its text, but
                                    // only when that value is not empty.
                                    default:
                                        if (CValue0 != "") 
                                            ((TouchListDefaultItem)CTag[0]).Text = CValue0;   // nicht 100% elegant, aber meistens richtig
                                        break;
                                }
                        }
                    }
                    catch { }
                }
        }

        // Fehlerbehandlung beim Screenwechsel: Anzeige für String und zurück auf Schritt 1

        public void StepError(int StepNr) 
        { 
            // Step 90 only shows its message and redisplays the form. Every other step number
            // clears the history, goes back to step 1 and reconnects DB1 before the form is shown
            // again.
            if (StepNr == 90)
                MessageDlg.ShowErrorMsg("Kein Foto erstellt!");
            else
            {
                MessageDlg.ShowErrorMsg("Das Formular für den Schritt " + StepNr + " wurde nicht geladen!");
                StepHistory.Clear();    // die bisherige StepHistory muss gelöscht werden
                CurrentStep = 1;         // zurück auf die Projektmonteurswahl, falls doch was evtl. nicht passt...
                DB1.DisConnect();
                DB1.Connect();          // 19.08.07 Reconnect from Database
            }
            // Runs in both branches, so the form is always set again after an error.
            SetForm(); 
        }

        public void SetPrevStep()
        {
            SetPrevStep(false);
        }

        /// <summary>
        /// Going back clears StepResults. When a previous step exists, one marker entry is then
        /// added to StepResults.
        /// </summary>
        public void SetPrevStep(Boolean NoRefresh)
        {
            StepResults.Clear();         // auch das Öl-Ergebnisfeld löschen
            if (StepHistory.Count > 0)
            {
                // Pops the last step number pushed by SetNextStep. A stored string that does not
                // parse gives step 0.
                CurrentStep = SysUtils.StrToIntDef(StepHistory[StepHistory.Count - 1].ToString(), 0);
                StepHistory.RemoveAt(StepHistory.Count - 1);
                StepResults.Add("Wiederholung/Korrektur der Eingabe");
            }
            else
                CurrentStep = FixSteps[0];

            // If the form cannot be shown, StepError is called with that step, and StepError
            // resets to step 1 for most steps.
            if (!SetForm(NoRefresh))
                StepError(CurrentStep);
        }


        /// <summary>
        /// NextStep must be set before this call. It is consumed here and then reset to -1.
        /// </summary>
        public void SetNextStep()
        {
            // A step is pushed onto StepHistory only when it differs from the target step, so
            // repeating a step after wrong input does not add duplicate entries.
            if (CurrentStep != NextStep)                                          // das vermeidet die Speicherung gleicher Schritt-Folgen bei falscher Eingabe 
                StepHistory.Add(SysUtils.IntToStr(CurrentStep));            // bisherigen Schritt in die StepHistory abspeichern
         
            CurrentStep = NextStep;
            NextStep = -1;

            if (!SetForm())
                StepError(CurrentStep);
        }

        /// <summary>
        /// Returns 1024 unless the text starts with TYP (case-insensitive) and is longer than six
        /// characters. In that case the number from position 6 on is used: "TYP200512" gives 512,
        /// and text that does not parse gives 1024. A null argument throws.
        /// </summary>
        public int GetMaxTextBoxLength(String VStr)
        {
            int result = 1024;
            if (VStr.ToUpper().StartsWith("TYP") && VStr.Length > 6)
                result = SysUtils.StrToIntDef(VStr.Substring(6), 1024);

            return result;
        }

        public void CreateXMLExportData()
        {
            CreateXMLExportData(0);
        }

  
        /// <summary>
        /// Does nothing unless DB1 is connected. The rows cover both those matching MDataFmt with
        /// 0,0 and those with an Id above LastExportId.
        /// </summary>
        public void CreateXMLExportData(Byte SilentMode)   // SilentMode=0: im Fehlerfall *DialogMessage* , =1 nur Silent, =2 keine Info-Message 
        {
            if (DB1.Connected)
            {
                if (SilentMode < 2)
                    CurrentForm.SetInfoLabel("Exportdaten werden generiert...");
                // The uncompressed file name. The compressed name is formed from it later by
                // swapping XMLSuffix for XMLSuffix2.
                String EDataXMLFile = DBDataPath + EDataTableName + XMLSuffix;  // ExportData.xml
                String EDataSQLGet = "Id,AuftragId,FeldId,FeldValue,FeldBlob," + Data.SQLUtilsCE.SQLDateTimeSelectString("Created") + " as Created,Creator";
                String EDataSQLWhere = "((" + String.Format(MDataFmt, 0, 0) + ") or (Id>" + LastExportId + "))";
                String EDataSQLWhere2 = EDataSQLWhere;
                if (DB1.WriteXMLData("SELECT " + EDataSQLGet + " FROM " + EDataTableName + " WHERE " + EDataSQLWhere + " ORDER BY Id", EDataXMLFile))
                {
                    int EDataFileSize = GetEDataFileSize(EDataXMLFile);
                    // If a size limit is set but the new file is already under it, the limit is
                    // turned off here and stored as 0 through UpdateDeviceData. Because of that,
                    // the loop below does not run.
                    if (MaxEDataFileSize > 0 && MaxEDataFileSize > EDataFileSize)
                    {
                        MaxEDataFileSize = 0;
                        UpdateDeviceData(14, "0", false);   // Schwelle deaktivieren, ist wohl nicht mehr nötig
                    }

                    Boolean ReduceOk = true;

                    // Each pass rebuilds the filter from the base condition plus a new upper Id
                    // bound, so the bounds do not pile up. The loop stops when the file fits, when
                    // GetMaxMDataId reports that no further reduction is possible, or when a write
                    // fails.
                    while (MaxEDataFileSize > 0 && MaxEDataFileSize < EDataFileSize && ReduceOk != false)
                    {
                     // Fallback-Regelung: alle Aufträge bis auf die letzten 2 Aufträge nicht mehr im Device halten!
                        EDataSQLWhere2 = EDataSQLWhere + " and (Id<" + GetMaxMDataId(ref ReduceOk, EDataFileSize, EDataSQLWhere2) + ")";
                        if (DB1.WriteXMLData("SELECT " + EDataSQLGet + " FROM " + EDataTableName + " WHERE " + EDataSQLWhere2, EDataXMLFile))
                            EDataFileSize = GetEDataFileSize(EDataXMLFile);
                        else
                        {
                            if (SilentMode < 1)
                                MessageDlg.ShowErrorMsg("Beim Erstellen der Exportdaten ist ein Fehler aufgetreten!");
                            break;
                        }
                    }
                }
                else if (SilentMode < 1)
                    MessageDlg.ShowErrorMsg("Beim Erstellen der Exportdaten ist ein Fehler aufgetreten!");

                // Compression runs even when writing the XML failed. The uncompressed file is
                // deleted only if compression succeeds.
                EDataXMLFile = EDataXMLFile.Replace(XMLSuffix, XMLSuffix2);
                if (Compression.CompressFile(DBDataPath + EDataTableName + XMLSuffix, EDataXMLFile))  
                    File.Delete(DBDataPath + EDataTableName + XMLSuffix);
                else if (SilentMode < 1)
                    MessageDlg.ShowErrorMsg("Fehler beim Komprimieren oder Dekomprimieren von Daten");
            } // if (DB1.Connected)
        } // CreateXMLExportData
        

        /// <summary>
        /// FromAuftrag 0 creates an order from form input. Any other value copies the order with
        /// that id. Failed inserts only show the SQL error, and the remaining inserts still run.
        /// </summary>
        public void CreateAuftrag(int FromAuftrag)
        {
            #region Variablendefinitionen
            int NewAuftragId = 0;
            int Attempt = 0;
            int Year;
            String NewAuftragBez;
            String NewTermin;
            String NewProject;
            String NewMobilApp;
            String NewStatus;
            SqlCeDataReader AReader = null;
            #endregion

            #region AuftragsNr ermitteln
            // Two-digit year after 2000, for example 2024 gives 24.
            Year = DateTime.Now.Year;
            if (Year > 2000) Year -= 2000;
            const int offset = -100;
            const int year_mul = 1000;
            // Year 24 on day 45 gives DayBase = -100 * 24045 = -2404500. Candidates then run from
            // -2404600 to -2404501, which is 100 ids per day.
            int DayBase = offset * (year_mul * Year + DateTime.Now.DayOfYear);

            Random rnd = new Random();
            // Up to 200 random draws. Draws can repeat, so this can fail while some ids of the day
            // are still free.
            for (Attempt = 1; Attempt <= 200; Attempt++)   // mögliche 100 Aufträge/Monteur/Tag, statt nur 10
            {
                 // 9.9.05: wenn wir zufällige Auftragsnr-Vergabe einsetzen können wir auch unterschiedliche Datenbänke gleichzeitig synchroniseren
                 NewAuftragId = DayBase - 1 - rnd.Next(0, 100);  // bei 100 Möglichkeiten der Terminal-internen Daten wegen Bit-Nutzung für Monteurs-Nr
                 if (DB1.SQLSelectCount(MAuftragTableName, String.Format(AuftragIdFmt, NewAuftragId)) == 0) break;  // sofort abbrechen wenn die Auftragsnummer noch nicht vergeben ist
                 // Reset so that NewAuftragId == 0 after the loop means no free number was found. 0
                 // itself can never be drawn, because every candidate is negative.
                 NewAuftragId = 0;
            }
            // NewAuftragId is still 0 here only if every draw hit an id that already exists.
            if (NewAuftragId == 0) 
            { MessageDlg.ShowErrorMsg("Der Pool der vergebbaren Auftragsnummern ist erschöpft (pro Tag 100)!"); return; }
            #endregion


            #region variable Auftrag-Parameter
            // A new order needs at least two entries in StepResults. Text in them that does not
            // parse falls back to the current Project and CurrentApp.
            if (FromAuftrag == 0)
            {
                NewAuftragBez = SQLUtilsCE.SQLHKString(CurrentForm.GetControl(201).Text);
                NewTermin = CurrentForm.GetControl(202).Text;
                // beim Neuanlegen eines Auftrags is die Projekt/APP-Nummer entweder über die neuen Steps definiert, oder aber keine neue Express-Einstellung/Ofen-Einstellung ist vorhandene
                NewProject = SysUtils.IntToStr(SysUtils.StrToIntDef(StepResults[0].ToString(), this.Project));
                NewMobilApp = SysUtils.IntToStr(SysUtils.StrToIntDef(StepResults[1].ToString(), this.CurrentApp));
            }
            else
            {
                // A copy gets " (2)" appended, is cut to 255 characters and is dated now.
                NewAuftragBez = AuftragBez + " (2)";
                if (NewAuftragBez.Length > 255)
                    NewAuftragBez = NewAuftragBez.Substring(0, 255);
                NewAuftragBez = SQLUtilsCE.SQLHKString(NewAuftragBez);
                NewProject = Project.ToString();
                NewMobilApp = CurrentApp.ToString();
                NewTermin = SysUtils.DateTimeToStr(DateTime.Now);
            }

            NewStatus = SysUtils.HKString("3");
            #endregion

            #region neuen Hauptdatensatz anlegen
            // The master row ends with six null columns after the date.
            if (!DB1.SQLInsert(MAuftragTableName, MAuftragFields, NewAuftragId + "," + NewProject + "," + NewMobilApp + "," + NewAuftragBez
                + "," + NewStatus + "," + SQLUtilsCE.SQLHKDate(NewTermin) + ",null,null,null,null,null,null"))
                DB1.ShowSQLErrorMsg();


            // MData field 1 holds the status and field 2 the description, matching export fields 1
            // and 7 inserted below.
            if (!DB1.SQLInsert(MDataTableName, MDataFields2, NewAuftragId + "," + 1 + "," + NewStatus))
                DB1.ShowSQLErrorMsg();
            if (!DB1.SQLInsert(MDataTableName, MDataFields2, NewAuftragId + "," + 2 + "," + NewAuftragBez))
                DB1.ShowSQLErrorMsg();

            if (!InsertExportData(NewAuftragId, 1, "3"))
                DB1.ShowSQLErrorMsg();
            // Field 7 is inserted directly with DB3InsertFmt, while the other export fields go
            // through InsertExportData.
            if (!DB1.SQLInsert(EDataTableName, EDataFields, String.Format(DB3InsertFmt, NewAuftragId, 7, NewAuftragBez, DB1.SQLNow, Monteur)))
                DB1.ShowSQLErrorMsg();
            if (!InsertExportData(NewAuftragId, 6, NewTermin))
                DB1.ShowSQLErrorMsg();
            if (!InsertExportData(NewAuftragId, 10, NewProject))
                DB1.ShowSQLErrorMsg();
            if (!InsertExportData(NewAuftragId, 11, NewMobilApp))
                DB1.ShowSQLErrorMsg();
            #endregion

            #region Angaben aus der Kopievorlage mitsetzen- ohne Lese- und Statusinformationen
            // A copy records the source order id as export field 15. It then copies only MData
            // rows with FeldId above 15 and a null Status, so status and read information are not
            // carried over.
            if (FromAuftrag != 0)
            {
                if (!InsertExportData(NewAuftragId, 15, SysUtils.IntToStr(FromAuftrag)))
                    DB1.ShowSQLErrorMsg();
                if (DB1.SQLSelect(MDataFields2, MDataTableName, "AuftragId=" + SysUtils.IntToStr(FromAuftrag) + " AND FeldId>15 AND Status IS NULL", "", ref AReader))
                {
                    while (AReader.Read())
                    {
                        if (!DB1.SQLInsert(MDataTableName, MDataFields2, NewAuftragId + "," + SQLUtilsCE.GetQueryResultString(AReader, 2) + ","
                            + SQLUtilsCE.SQLHKString(SQLUtilsCE.GetQueryResultString(AReader, 3))))
                            DB1.ShowSQLErrorMsg();
                    }
                    // The reader is disposed only when the select succeeded, inside this branch.
                    SQLUtilsCE.DisposeReader(AReader);
                }
            }
            #endregion
        }


        /// <summary>
        /// The timer is started only for a positive interval. Zero or a negative interval leaves
        /// ATimer as it was.
        /// </summary>
        public void ExecWinApp(string WinAppName, int TimerInterval)
        {
            Sys.StartProcess(WinAppName, "");

            if (TimerInterval > 0)
            {
                ATimer.Interval = TimerInterval;
                ATimer.Enabled = true;
            }
        }
        #endregion

        #region Protected Methods
        protected string GetHNrStr(string HNr)  // Nr. ## (Int-Zahl als String rechtsbündig mit Nullen aufgefüllt)
        {
            return "Nr. " + SysUtils.FillStr(HNr, 0, "0");
        }

        /// <summary>
        /// Counts the parents above a node: null gives -1, a root node gives 0 and its child gives
        /// 1.
        /// </summary>
        protected int GetTreeNodeLevel(TreeNode ATreeNode)
        {
            int result = -1;
            if (ATreeNode != null)
            {
                result++;
                while (ATreeNode.Parent != null)
                {
                    ATreeNode = ATreeNode.Parent;
                    result++;
                }
            }
            return result;
        }

        protected string GetAuftragSelectSQLCmd()   
        {
            return GetAuftragSelectSQLCmd(null, null, false);
        }

        /// <summary>
        /// Builds either a grouped count for the next tree level or a row list ordered by
        /// description and id. Orders whose Termin is more than two hours past sort before the
        /// others.
        /// </summary>
        protected string GetAuftragSelectSQLCmd(TreeView ATreeView, TreeNode ATreeNode, bool AfterSelection)
        {
            string filter = "Status<" + SysUtils.HKString("5");
            string order = "AuftragBez,AuftragId,(CASE WHEN DATEDIFF(hh,Termin,GETDATE())>2 THEN 255 ELSE 32768 END)";
            string group = string.Empty;
            string fields = order;
            int TLevel = GetTreeNodeLevel(ATreeNode);   // gibt für nicht vorhandene Knoten -1 zurück
            // Bereichseinschränkungen nach dem Knotenlevel
            if (ATreeNode != null)
            {
                // For a node at level 1, i=0 filters Data1 by the parent's tag and i=1 filters
                // Data2 by the node's own tag. Nodes at level 3 or deeper add no filter.
                if (TLevel < 3)
                {
                    TreeNode RNode;
                    for (int i = 0; i <= TLevel; i++)
                    {
                        switch (TLevel - i)
                        {
                            case 1: RNode = ATreeNode.Parent;break;
                            case 2: RNode = ATreeNode.Parent.Parent;break;
                            default: RNode = ATreeNode; break;
                        }
                        // Single quotes in tags are doubled before they go into the SQL text.
                        filter += " and " + "Data" + (i + 1) + "=" + SysUtils.HKString(RNode.Tag.ToString().Replace("'", "''"));
                    }
                }
            }
            else 
            {
                // With neither a node nor a tree view given, non-null MVarParams[16..18] filter
                // Data1 to Data3. Each one raises TLevel, so grouping starts one level lower.
                if (ATreeView == null) // 10.01.12: für History wird dier Axis-Information aus den StartParametern genommen
                    for (int p = 16; p < 19; p++)
                        if (MVarParams[p] != null)
                        {
                            filter += " and " + "Data" + (p - 15) + "=" + SysUtils.HKString(MVarParams[p].Replace("'", "''"));
                            TLevel++;    // wichtig, damin in die richtige AND-Ebene einsetzen kann
                        }
            }
            // After a selection, only the first matching order is returned.
            if (AfterSelection)
            {
                fields = "TOP (1) " + fields;
            }
            else
            {
                // Levels -1 and 0 group by the next column, Data1 or Data2, with a row count.
                // Level 1 groups by Data3. Deeper levels list the orders themselves.
                if (TLevel < 2)
                {
                    group = "Data" + (TLevel + 2);       // Weitere Ebene zur Gruppierung hinzufügbar
                    fields = group + ",COUNT(*)";
                    order = group;
                    group = "GROUP BY " + group;
                }
            }
            return String.Format("SELECT {0} FROM {1} WHERE {2} {3} ORDER BY {4}", fields, MAuftragTableName, filter, group, order);
        }

        #endregion
        #region Private Methods
        // Hilfsfunktion für CreateXMLExport()-Methoden
        private int GetEDataFileSize(String FName)
        {
            // A missing file, or a length too large for an int, throws inside the try and gives 0.
            FileInfo EDataFile = new FileInfo(FName);
            try { return Convert.ToInt32(EDataFile.Length); } catch { return 0; }
        }


        // liefert die Id, bis zu der die Exportdaten reduziert werden können
        private int GetMaxMDataId(ref Boolean CanReduce, int EDataFileSize, String EDataSQLWhere2)
        {
            int result;
            int LastAuftragId;
            SqlCeDataReader AReader = null;
            int RowCount;
            int RowLimit;
            int AuftragCount;
            // Counts the rows in the current selection and scales that count by the size limit.
            // For example, 1000 rows in a 500000-byte file with a 200000-byte limit gives 400 rows
            // allowed.
            RowCount = DB1.SQLSelectCount(EDataTableName, EDataSQLWhere2);
            RowLimit = ((RowCount * MaxEDataFileSize) / EDataFileSize); // enthält jetzt nicht mehr als MaxEDataFileSize
            AuftragCount = 0;   // „Zähler“ für Anzahl der Aufträge, die reduziert werden müssen
            LastAuftragId = 0;
            // Returned unchanged if no row is read.
            result = 2;
            if (DB1.SQLSelect(IdFieldName + "," + "AuftragId", EDataTableName, EDataSQLWhere2, IdFieldName, ref AReader))
            {
                // Walks rows by Id until the allowed rows are used up. Even after that, it keeps
                // reading until at least two orders have been seen.
                while (AReader.Read() && (RowLimit > 0 || AuftragCount < 2))
                {
                    // Each change of AuftragId (column 2) counts one order and remembers the Id
                    // (column 1) of that order's first row. An AuftragId of 0 never counts,
                    // because LastAuftragId starts at 0.
                    if (LastAuftragId != SQLUtilsCE.GetQueryResultInt(AReader, 2))
                    {
                        AuftragCount++;
                        LastAuftragId = SQLUtilsCE.GetQueryResultInt(AReader, 2);
                        result = SQLUtilsCE.GetQueryResultInt(AReader, 1);
                    }
                    RowLimit--;
                }
            }

            SQLUtilsCE.DisposeReader(AReader);
            // RowLimit drops below 0 only if rows past the limit had to be read to reach two
            // orders. In that case the caller stops reducing after this pass. The returned Id is
            // the first row of the last order reached, and the caller keeps rows below it.
            CanReduce = (RowLimit >= 0);
            return result;
        }
        #endregion
    }

    /// <summary>
    /// A touch picture button with two free string fields, both empty by default.
    /// </summary>
    public class MAppDefaultButton : TouchPictureButtonDefault
    {
        public string UserParam = string.Empty;
        public string IconResName = string.Empty;

    }
}
