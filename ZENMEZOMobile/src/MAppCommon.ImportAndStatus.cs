/*
 * Imports server data, delivered as XML, into the local SQL CE tables, then acts on the status of
 * each imported order; it also fills text templates and handles taps in value lists. ImportTable
 * chooses a column list, a field count and a filter mode for each known table. The filter mode
 * decides whether the table is emptied first, whether existing rows are updated by key, or whether
 * rows are cleared per app id before the new rows are inserted as concatenated SQL literals.
 * ExecAuftragStatus runs over the order table after an import: it moves status 2 to 3, deletes
 * finished or orphaned orders with their data, calls SyncPOutlook when that sync is on, and prunes
 * old export rows. OnAppTableValueListClick stores a picked value in MData, logs it to the export
 * table and moves to the next step.
 */
using System;
using System.Data.SqlServerCe;
using System.Data;
using System.Windows.Forms;
using System.Collections;
using ZENMEZO.Data;
using ZENMEZO.Common;
using ZENMEZO.Common.TouchControls;
using mirabyte.Mobile.TouchControls2;

namespace ZENMEZO.Mobile
{
	public partial class MAppCommon
	{
		#region MDB-Transfer-Routinen
		/// <summary>
		/// SilentMode 0 shows progress and an error dialog, 1 shows progress but no dialog, and 2
		/// shows nothing and only pumps messages. Returns false once any SQL call fails or an
		/// exception is thrown.
		/// </summary>
		protected bool ImportTable(DataSet DS, string TableName, byte SilentMode)
		{
			bool Result = true;
			int recs;
			int FieldCount = 0;
			// Filter modes: 0 empties the whole table before inserting, 1 updates by order and
			// field id, 2 updates by order id, 3 deletes the rows of each app id before inserting,
			// and 4 writes blob records into the export table.
			int FilterMode = 0;
			// A row's app id (column 2) is cleared only when it is greater than any id already
			// cleared, so this needs the rows to come sorted by ascending app id.
			int LastAppId = -1;
			int p, n;
			int AStatus;
			string FieldData, tStr, tDate, tIdentity;
			string tFields = string.Empty;

			if (TableName == MAppTableName)
			{
				FilterMode = 3;				// Step-bezogenes Löschen
				tFields = MAppFields;
				// FieldCount is the number of 1-based dataset columns read per row. A table name
				// that matches no branch keeps an empty column list and a count of 0, so nothing
				// gets inserted for it.
				FieldCount = 20;
			}
			else if (TableName == MaterialTableName)
			{
				tFields = MatFields;
				FieldCount = 8;
			}
			else if (TableName == MonteurTableName)
			{
				tFields = MonteurFields;
				FieldCount = 2;
			}
			else if (TableName == ProjectLVTableName)
			{
				tFields = ProjectLVFields;
				FieldCount = 8;
			}
			else if (TableName == MValueTableName)
			{
				tFields = MValueFields;
				FieldCount = 5;
			}
			else if (TableName == MDataTableName)
			{
				FilterMode = 1;				// FeldId-bezogenes Löschen
				tFields = MDataFields;
				FieldCount = 4;
			}
			else if (TableName == MAuftragTableName)
			{
				FilterMode = 2;				// AuftragId-bezogenes Löschen
				tFields = MAuftragFields;
				FieldCount = 12;
			}
			else if (TableName == MBlobTableName)
			{
				FilterMode = 4;				// besondere Importstruktur
				// This layout describes the dataset columns; the rows are written by case 4 below,
				// not by the generic insert.
				tFields = "Id,AuftragId,FeldId,FeldValue,Created,Creator,Status";
				FieldCount = 7;
			}
			try
			{
				if (SilentMode < 2)
					CurrentForm.SetInfoLabel(string.Format("XML-Daten zur Tabelle {0} werden eingelesen...", TableName));
				recs = ImportXMLData(TableName, DS);
				if (recs > 0)
				{
					// Because this runs only when recs > 0, an empty import leaves the existing
					// table as it is.
					if (FilterMode == 0)			// Löschen der Tabelle, falls Importdaten vorhanden sind
						Result = DB1.SQLDelete(TableName, "");			// Result = false -> Error-Msg

					if (SilentMode < 2)
						CurrentForm.SetProgressBar(-recs);

					for (p = 1; p <= recs; p++)
					{
						if (Result == false)
							break;
						if (SilentMode < 2)
						{
							// Limits label updates to the first 9 rows, every 10th row and the
							// last 10; for recs=100 that is p=1..9, 10, 20..90 and 91..100.
							if ((p < 10) || ((p % 10) == 0) || (recs - p < 10))
								CurrentForm.SetInfoLabel(string.Format("Tabelle {0}: Satz {1} von {2} wird synchronisiert...", TableName, p, recs), true);
							CurrentForm.SetProgressBar(p);
						}
						else
							Application.DoEvents();

						switch (FilterMode)
						{
							case 1:		// AuftragsId- und FeldId-bezogene Löschung
								// n is the number of existing rows with this order id (column 1)
								// and field id (column 2); if it is above 0 the row is updated
								// rather than inserted.
								n = DB1.SQLSelectCount(TableName, string.Format(MDataFmt, 
									SQLUtilsCE.GetDSResultString(DS, p, 1), SQLUtilsCE.GetDSResultString(DS, p, 2)));
								break;
							case 2:		// AuftragsId-bezogene Löschung
								n = DB1.SQLSelectCount(TableName, string.Format(AuftragIdFmt, 
									SQLUtilsCE.GetDSResultString(DS, p, 1)));
								break;
							case 3: 	// Step-bezogene Löschung
								n = 0;
								// An id that cannot be parsed compares as -2, which is never
								// greater than LastAppId (at least -1), so no delete happens for
								// it.
								if (LastAppId < SysUtils.StrToIntDef(SQLUtilsCE.GetDSResultString(DS, p, 2), -2))
								{
									LastAppId = SysUtils.StrToIntDef(SQLUtilsCE.GetDSResultString(DS, p, 2), -1);
									Result = DB1.SQLDelete(TableName, string.Format(MAppFilterFmt2, LastAppId));
									if (!Result)
										break;
								}
								break;
							case 4:		// Blob-Datei -> ExportData überschreiben
								// This filter (id from column 1, order and field from columns 2
								// and 3) is used both for the existence check and for the two
								// FeldBlob updates below.
								tStr = string.Format(SysDataFmt2, SQLUtilsCE.GetDSResultString(DS, p, 1)) + " and ";
								tStr += string.Format(MDataFmt, SQLUtilsCE.GetDSResultString(DS, p, 2), SQLUtilsCE.GetDSResultString(DS, p, 3));
								n = DB1.SQLSelectCount(EDataTableName, tStr);
								if ((n == 0) && (SQLUtilsCE.GetDSResultString(DS, p, 7) == "1"))
								{
									// Identity insert is switched on so the server's Id (column 1)
									// is kept, then switched off again; failures here only show a
									// message and leave Result unchanged.
									tIdentity = "set identity_insert {0} {1}";
									if (!DB1.ExecSQLStatement(string.Format(tIdentity, EDataTableName, "on")))
										DB1.ShowSQLErrorMsg();
									if (!DB1.SQLInsert(EDataTableName, "AuftragId,FeldId,FeldValue,Created,Creator,FeldBlob,Id",
										string.Format(DB3InsertFmt, SQLUtilsCE.GetDSResultString(DS, p, 2), SQLUtilsCE.GetDSResultString(DS, p, 3),
										SysUtils.HKString(SQLUtilsCE.GetDSResultString(DS, p, 4)), SQLUtilsCE.SQLHKDate(SQLUtilsCE.GetDSResultString(DS, p, 5)),
										SQLUtilsCE.GetDSResultString(DS, p, 6)) + "," + SysUtils.HKString(Status1) + "," + SQLUtilsCE.GetDSResultString(DS, p, 1)))
										DB1.ShowSQLErrorMsg();
									if (!DB1.ExecSQLStatement(string.Format(tIdentity, EDataTableName, "off")))
										DB1.ShowSQLErrorMsg();
									// Adds a minimal order row with status "5" if none exists yet;
									// ExecAuftragStatus leaves status 5 orders alone.
									if ((DB1.SQLSelectCount(MAuftragTableName,
										string.Format(AuftragIdFmt, SQLUtilsCE.GetDSResultString(DS, p, 2))) == 0) && 	// und neuen Eintrag falls nicht vorhanden fuer DataView
										(!DB1.SQLInsert(MAuftragTableName, MAuftragFields,
										string.Format("{0},0,0,{1},{2},null,null,null,null,null,null,null",
										SQLUtilsCE.GetDSResultString(DS, p, 2), SysUtils.HKString(SQLUtilsCE.GetDSResultString(DS, p, 2)),
										SysUtils.HKString("5")))))
										DB1.ShowSQLErrorMsg();
								}
								// n=1 sends the row to the second switch, which has no case 4, so
								// neither an update nor the generic insert runs for blob rows.
								n = 1;
								// The comparisons "1=" and "2=" with column 7 make these updates
								// mutually exclusive: 1 sets Status0, 2 sets Status3, and any
								// other value matches no row.
								DB1.SQLUpdate(EDataTableName, string.Format("FeldBlob={0}", SysUtils.HKString(Status0)), tStr + string.Format(" and 1={0}", SQLUtilsCE.GetDSResultString(DS, p, 7)));
								DB1.SQLUpdate(EDataTableName, string.Format("FeldBlob={0}", SysUtils.HKString(Status3)), tStr + string.Format(" and 2={0}", SQLUtilsCE.GetDSResultString(DS, p, 7)));
								break;
							default:
								n = 0;
								break;
						}
						if ((FilterMode > 0) && (n > 0))
						{
							switch (FilterMode)
							{
								case 1:	// AuftragsId- und FeldId-bezogene Aktualisierung
									// Only rows with a null Status are updated, so values marked
									// locally with Status=1 (as ExecAuftragStatus does) are not
									// overwritten.
									Result = DB1.SQLUpdate(TableName,
										string.Format(FeldValueFmt, SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 3))),
										string.Format(MDataFmt, SQLUtilsCE.GetDSResultString(DS, p, 1), SQLUtilsCE.GetDSResultString(DS, p, 2))
										+ " and Status IS NULL");
									break;
								case 2:	// AuftragsId-bezogene Aktualisierung
									tStr = SQLUtilsCE.GetDSResultString(DS, p, 5);
									// A missing or unparsable status counts as 3.
									AStatus = SysUtils.StrToIntDef(tStr, 3);
									tDate = SQLUtilsCE.SQLHKDate(SQLUtilsCE.GetDSResultString(DS, p, 6));

									// Below status 5 the status column is left out of the update,
									// and the date becomes "Termin" when field 6 was logged in the
									// export table within the last day.
									if (AStatus < 5)
									{
										tStr = string.Empty;
										if (DB1.SQLSelectCount(EDataTableName, string.Format("{0} and (FeldId=6) and (Created>GETDATE()-1)", // Wird Feld 6 heute gebucht?
											string.Format(AuftragIdFmt, SQLUtilsCE.GetDSResultString(DS, p, 1)))) > 0)
											tDate = "Termin";
									}
									else
									{
										// A status 5 order that has no export rows with blob state
										// '0', '1' or '2' is imported as status 7, which
										// ExecAuftragStatus then deletes.
										if ((AStatus == 5) && (DB1.SQLSelectCount(EDataTableName, string.Format("{0} and {1}",
											string.Format(AuftragIdFmt, SQLUtilsCE.GetDSResultString(DS, p, 1)), string.Format(EDataBlobFmt, "'0','1','2'"))) == 0))
											tStr = "7";
										tStr = string.Format(StatusFmt, SQLUtilsCE.SQLHKString(tStr)) + ",";
									}

									Result = DB1.SQLUpdate(TableName, string.Format(MAuftragUpdateFmt,
										SQLUtilsCE.GetDSResultString(DS, p, 2), SQLUtilsCE.GetDSResultString(DS, p, 3),
										SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 4)), tStr, tDate,
										SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 7))),
										string.Format(AuftragIdFmt, SQLUtilsCE.GetDSResultString(DS, p, 1)));
									if (!Result)
										break;
									// Columns 8 to 12 are written in a second update with the same
									// key.
									Result = DB1.SQLUpdate(TableName, string.Format(MAuftragUpdateFmt2,
										SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 8)), SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 9)),
										SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 10)), SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 11)),
										SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, 12))),
										string.Format(AuftragIdFmt, SQLUtilsCE.GetDSResultString(DS, p, 1)));
									break;
							}
						}
						else
						{
							FieldData = string.Empty;
							n = 1;
							while (n <= FieldCount)
							{
								// For a new order row, status "8" reports the deletion once. Any
								// status other than "2" leaves the loop on its first pass, so only
								// status "2" orders are inserted.
								if ((FilterMode == 2) && (SQLUtilsCE.GetDSResultString(DS, p, 5) == "8"))
									InsertExportData(SysUtils.StrToIntDef(SQLUtilsCE.GetDSResultString(DS, p, 1), 0), 5, ""); // Löschung melden

								if ((FilterMode == 2) && (SQLUtilsCE.GetDSResultString(DS, p, 5) != "2"))
									break;

								if (n > 1)
									FieldData += ",";
								// For each table, the listed column positions are quoted as
								// strings and the others are inserted raw.
								if (TableName == MAppTableName)
									if (new ArrayList(new int[] { 4, 7, 8, 16, 17, 18, 19}).Contains(n))
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
									else
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
								if (TableName == MaterialTableName)
									if (new ArrayList(new int[] { 3, 4, 5, 6, 7, 8 }).Contains(n))
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
									else
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
								if (TableName == MonteurTableName)
									if (n == 2) 
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
									else
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
								if (TableName == ProjectLVTableName)
									if (new ArrayList(new int[] { 3, 4, 5, 6, 8 }).Contains(n))
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
									else if (n == 7)
										FieldData += SysUtils.StringReplace(SQLUtilsCE.GetDSResultString(DS, p, n), ",", ".");
									else
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
								if (TableName == MValueTableName)
									if ((n == 3) || (n == 4))
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
									else
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
								if (TableName == MDataTableName)
									if ((n == 3) || (n == 4))
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
									else
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
								// For orders, columns 1 to 3 are raw, column 6 is a date and all
								// others are quoted.
								if (TableName == MAuftragTableName)
									if ((n == 1) || (n == 2) || (n == 3))
										FieldData += SQLUtilsCE.GetDSResultString(DS, p, n);
									else if (n == 6)
										FieldData += SQLUtilsCE.SQLHKDate(SQLUtilsCE.GetDSResultString(DS, p, n));
									else
										FieldData += SQLUtilsCE.SQLHKString(SQLUtilsCE.GetDSResultString(DS, p, n));
								n++;
							}
							if (Result && tFields != "" && FieldData != "")
								Result = DB1.SQLInsert(TableName, tFields, FieldData);
						};
					};
				};
				// The dataset is reset and the XML file deleted even when Result is false; an
				// exception skips both.
				DS.Reset();
				System.IO.File.Delete(DBDataPath + TableName + XMLSuffix);
				if ((Result == false) && (SilentMode < 1))
				{
					MessageDlg.ShowErrorMsg(DB1.SQLErrorMsg);
				};
			}
			catch
			{
				// An exception yields false without an error dialog.
				Result = false;
			}
			if (SilentMode < 2)
				CurrentForm.SetInfoLabel(string.Empty);
			return Result;
		}
		#endregion
		#region Datenverarbeitung

		public bool ExecAuftragStatus()
		{
			// Runs with progress display and without silence.
			return ExecAuftragStatus(0);
		}
		public bool ExecAuftragStatus(byte SilentMode)
		{
			bool Result;
			SqlCeDataReader DR = null;
			SqlCeDataReader DR2 = null;
			int crecs;
			if (SilentMode < 2)
			{
				CurrentForm.SetInfoLabel("Die übergebenen Auftragsdaten werden verarbeitet...", true);
				crecs = DB1.SQLSelectCount(MAuftragTableName, "");
				CurrentForm.SetProgressBar(-crecs);
			};
			Result = DB1.SQLSelect(MAuftragFields, MAuftragTableName, "", "", ref DR);
			if (Result)
			{
				crecs = 0;
				while (DR.Read())
				{
					crecs++;
					if (SilentMode < 2)
						CurrentForm.SetProgressBar(crecs);
					if (Result == false)
						break;
					// Fehlende Daten in MData korrigieren
					int AStatus = SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(DR, 5), 0);
					// Column 1 is the order id, the same value that is read again as column 1
					// further down.
					int AuftragId = SQLUtilsCE.GetQueryResultInt(DR, 1);
					string Sel = string.Format(AuftragIdFmt, AuftragId);
					// Status 7, wenn Datensatz in MData fehlt
					if (DB1.SQLSelectCount(MDataTableName, Sel) == 0)
						AStatus = 7;
					// Statuses 3, 4 and 5 are kept; 2 becomes 3; every other value, including the
					// default 0, removes the order's blob files, MData rows and order row.
					switch (AStatus)		// act on record status
					{
						case 3:
						case 4:
						case 5:
							break;
						case 2:
							Result = DB1.SQLUpdate(MAuftragTableName, string.Format(StatusFmt, SysUtils.HKString("3")), Sel);
							if (Result)
							{
								// Exports status "3" for field 1 and marks the local MData value
								// with Status=1, so later imports do not overwrite it.
								Result = InsertExportData(SQLUtilsCE.GetQueryResultInt(DR, 1), 1, "3");
								if (Result)
									Result = DB1.SQLUpdate(MDataTableName,
										string.Format(FeldValueFmt, SysUtils.HKString("3")) + ",Status=1",
										Sel + " and FeldId=1 and Status is null");
								if (WdhTransferHTTP == false)
									WdhTransferHTTP = true;
							}
							break;
						default:
							DeleteBlobFiles(AuftragId);
							// Only status 8 reports the deletion to the export table before the
							// rows are removed.
							if ((Result) && (AStatus == 8))
							{
								Result = InsertExportData(SQLUtilsCE.GetQueryResultInt(DR, 1), 5, "");
								if (WdhTransferHTTP == false)
									WdhTransferHTTP = true;
							};
							if (Result)
								Result = DB1.SQLDelete(MDataTableName, Sel);
							if (Result)
								Result = DB1.SQLDelete(MAuftragTableName, Sel);
							break;
					}
					if (OutlookSync > 0)
					{
						// Orders from status 5 up get a SyncPOutlook call with mode 2 and empty
						// data; the others sync only when OutlookSync is 2 or column 7 contains
						// "T".
						if (AStatus > 4)
							MainForm.SyncPOutlook(AuftragId, "", DateTime.Now, 0, 0, "", "", 2);
						else if ((OutlookSync == 2) || (SQLUtilsCE.GetQueryResultString(DR, 7).IndexOf("T") > -1))
						{
							string Notiz = string.Empty;
							string Betreff = string.Empty;
							string Titel = string.Empty;
							// Defaults used when fields 30 and 31 are missing.
							string Zeitfenster = "07:30-20:00";
							string Reminder = "1200";
							if (DB1.SQLSelect(MDataFields2, MDataTableName, string.Format("(AuftragId={0}) and (FeldId BETWEEN 30 AND 40)", AuftragId), "", ref DR2))
							{
								while (DR2.Read())
								{
									switch (SQLUtilsCE.GetQueryResultInt(DR2, 2))
									{
										case 30:
											Zeitfenster = SQLUtilsCE.GetQueryResultString(DR2, 3);
											break;
										case 31:
											Reminder = SQLUtilsCE.GetQueryResultString(DR2, 3);
											break;
										case 38:
											Notiz = SQLUtilsCE.GetQueryResultString(DR2, 3);
											break;
										case 39:
											Betreff = SQLUtilsCE.GetQueryResultString(DR2, 3);
											break;
										case 40:
											Titel = SQLUtilsCE.GetQueryResultString(DR2, 3);
											break;
									}
								}
							}
							// Disposed for each order, whether or not the select succeeded.
							SQLUtilsCE.DisposeReader(DR2);
							try
							{
								// Runs only when column 6 holds a date; a parse error is
								// swallowed. The reminder is divided by 60, e.g. the default 1200
								// gives 20.
								if (SQLUtilsCE.GetQueryResultString(DR, 6).Trim() != "")
									MainForm.SyncPOutlook(AuftragId, Notiz, DateTime.Parse(SQLUtilsCE.GetQueryResultString(DR, 6)),
										SysUtils.StrToIntDef(Reminder, 1200) / 60, OutlookReminder, Betreff,
										$"Zeitfenster: {Zeitfenster}\r\n{SQLUtilsCE.GetQueryResultString(DR, 4)}\r\n\r\n{Titel}", 0);
							}
							catch
							{
							};
						}
					}
				}
			}
			SQLUtilsCE.DisposeReader(DR);
			if (Result)		// Daten im Puffer loeschen, wenn Datensatz in MData loeschen
				Result = DB1.SQLDelete(EDataTableName, string.Format("(AuftragId NOT IN(SELECT AuftragId FROM {0})) AND (FeldId>0) AND (DATEDIFF(hh,Created,{1})>72)", MAuftragTableName, SQLUtilsCE.SQLHKDate(SysUtils.DateTimeToStr(LastTransfer))));
			return Result;
		}
		#endregion
		#region Hilfsroutinen

		protected string ReplaceParams(string ParamText, string Param, string ReplaceText)
		{
			try
			{
				// Placeholders are written as %Name%, e.g. Param "Auftrag" replaces "%Auftrag%".
				// On an exception the text is returned unchanged.
				return ParamText.Replace(string.Format("%{0}%", Param), ReplaceText);
			}
			catch
			{
				return ParamText;
			}
		}
		protected string ReplaceDefaultParams(string ParamText)
		{
			// An exception stops the remaining substitutions but keeps the ones already made.
			string Result = ParamText;
			try
			{
				Result = ReplaceParams(Result, "SQLNow", SQLUtilsCE.SQLDateTimeSelectString(DB1.SQLNow));
				Result = ReplaceParams(Result, "V0", CValue0);
				Result = ReplaceParams(Result, "AppTable", MAppTableName);
				Result = ReplaceParams(Result, "AuftragTable", MAuftragTableName);
				Result = ReplaceParams(Result, "DataTable", MDataTableName);
				Result = ReplaceParams(Result, "MonteurTable", MonteurTableName);
				Result = ReplaceParams(Result, "ProjectLVTable", ProjectLVTableName);
				Result = ReplaceParams(Result, "MaterialTable", MaterialTableName);
				Result = ReplaceParams(Result, "ValueTable", MValueTableName);
				Result = ReplaceParams(Result, "DeviceTyp", DeviceTyp.ToString());
				Result = ReplaceParams(Result, "DeviceName", DeviceName);
				Result = ReplaceParams(Result, "MonteurName", MonteurName);
				Result = ReplaceParams(Result, "Version", VersionStr);
				Result = ReplaceParams(Result, "LastTransfer", SysUtils.DateTimeToStr(LastTransfer));
				Result = ReplaceParams(Result, "ListFilter", ListFilter);
				Result = ReplaceParams(Result, "LizenzId", SysUtils.IntToStr(LizenzId));
				Result = ReplaceParams(Result, "Produkt", ProduktName);
				const string StepResultPattern = "StepResult{0}";
				for (int I = 1; I <= StepResults.Count; I++)
					Result = ReplaceParams(Result, string.Format(StepResultPattern, I), StepResults[I - 1].ToString());
				// With 2 step results, %StepResult1% and %StepResult2% are filled and
				// %StepResult3% is blanked.
				Result = ReplaceParams(Result, string.Format(StepResultPattern, StepResults.Count + 1), "");		// next StepResult set
				Result = ReplaceParams(Result, "Auftrag", SysUtils.IntToStr(Auftrag));
				Result = ReplaceParams(Result, ProjectFieldName, SysUtils.IntToStr(Project));
				Result = ReplaceParams(Result, "FieldIdOffset", SysUtils.IntToStr(FieldIdOffset));
				Result = ReplaceParams(Result, "CurrentStep", SysUtils.IntToStr(CurrentStep));
				Result = ReplaceParams(Result, MobilAppFieldName, SysUtils.IntToStr(CurrentApp));
				const string VarPattern = "MVarParam{0}";
				for (int I = 0; I <= 99; I++)
				{
					Result = ReplaceParams(Result, string.Format(VarPattern, I), MVarParams[I]);
					// "***" marks the end of the parameters; it is still substituted for its own
					// placeholder before the loop stops.
					if (MVarParams[I] == "***")
						break;
				}
			}
			catch
			{
			}
			return Result;
		}
		protected bool IsSpecialString(ref string AStr, string AFlag)
		{
			bool Result;
			// The match ignores case and needs a colon after the flag; on a match the flag and
			// colon are stripped and the rest trimmed, e.g. "sql: x" with "SQL" -> "x". Otherwise
			// AStr is left as it is.
			Result = AStr.ToUpper().StartsWith(AFlag.ToUpper() + ":");
			if (Result)
			{
				try // Flag ausblenden
				{
					AStr = AStr.Remove(0, AFlag.Length + 1).Trim();
				}
				catch
				{
				};
			};
			return Result;
		}
		public void StrToValueList(string Str)
		{
			StrToValueList(Str, ValueList);
		}
		public void StrToValueList(string Str, ArrayList AList)
		{
			// Splits on "|" after clearing the list. Each remaining segment is trimmed, but text
			// before a pipe keeps trailing spaces, and an empty last segment is dropped: "a | b|"
			// gives "a " and "b".
			string Item = Str.Trim();
			int Pos = Item.IndexOf("|");
			AList.Clear();
			try
			{
				while (Pos >= 0)
				{
					AList.Add(Item.Substring(0, Pos));
					Item = Item.Substring(Pos + 1, Item.Length - Pos - 1).Trim();
					Pos = Item.IndexOf("|");
				};
				if (Item != "")
					AList.Add(Item);
			}
			catch
			{
			};
		}
		private void OnAppTableValueListClick(object sender, ItemEventArgs e)
		{
			if (e.Item is TouchListClickItem)
			{
				TouchListClickItem Item = (e.Item as TouchListClickItem);
				string Sel = string.Format(MDataFmt, Auftrag, Item.ItemValueId); // the data record
				string AValue = SQLUtilsCE.SQLHKString(Item.ItemValue);
				// Field 14 also sets FieldIdOffset, capped at 99.
				if (Item.ItemValueId == 14)
				{
					FieldIdOffset = SysUtils.StrToIntDef(Item.ItemValue, 0);
					if (FieldIdOffset > 99)
						FieldIdOffset = 99;
				};
				// Inserts the field for the current order or updates it, marking it with "1"
				// either way, then logs the value to the export table with the current time and
				// Monteur.
				if (DB1.SQLSelectCount(MDataTableName, Sel) == 0) // without field in MData?
					DB1.SQLInsert(MDataTableName, MDataFields, string.Format(DB1InsertFmt, Auftrag, Item.ItemValueId, AValue, "1"));
				else
					DB1.SQLUpdate(MDataTableName, string.Format(DB1UpdateFmt, AValue, "1"), Sel);

				DB1.SQLInsert(EDataTableName, EDataFields, string.Format(DB3InsertFmt, Auftrag, Item.ItemValueId, AValue, DB1.SQLNow, Monteur));
				// A next step of -1 keeps the NextStep already set.
				if (Item.ItemNextStep != -1)
					NextStep = Item.ItemNextStep;
				SetNextStep();
			}
		}
		#endregion Hilfsroutinen
	}
}
