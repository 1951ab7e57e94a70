/*
 * Manages the device's local SQL Server Compact database: it creates the schema, swaps the
 * database file, loads configuration rows from the SysData table into fields of this class, writes
 * single configuration values back, and imports XML data files. CreateSQLDB creates and connects
 * the database and then calls the table-creation methods in a fixed order; each one runs a CREATE
 * TABLE and its indexes and stops at the first failing statement. ImportData reads a SysData XML
 * file into a DataSet through ImportXMLData and decides whether to import at all. It then writes
 * configuration rows, imports the other tables through ImportTable and reloads the fields through
 * ReadSysData. All of these work through the shared DB1 connection and fields such as DeviceTyp,
 * FixSteps, Monteur and the table-name and format members.
 */
using System;
using System.IO;
using System.Collections;
using System.Data.SqlServerCe;
using System.Data;
using System.Windows.Forms;

using ZENMEZO.Common;
using ZENMEZO.Data;

namespace ZENMEZO.Mobile
{
    public partial class MAppCommon
    {
        /// <summary>
        /// Returns 2 when the current database file was moved aside and either a new file took its
        /// place and opened, or no new file was given. Returns 0 when the user declines, when
        /// desktop compaction fails (DB1 is then reconnected), or when the new file fails to
        /// compact or connect. With a result of 2, DB1 is left disconnected.
        /// </summary>
        public int ChangeDB(string NewDB)
        {
            int Result = 0;

            // The current file is kept under the current HTTPKonf name; with HTTPKonf "K1" the old
            // database ends up at DBDataPath + "K1.sdf".
            String OldDB = DBDataPath + HTTPKonf + ".sdf";
            Cursor.Current = Cursors.Default;
            // On non-desktop devices the cursor is hidden while the question dialog is open.
            if (DeviceTyp != MAppConst.DeviceTyp.Desktop)
            {
                Cursor.Hide();
            }
            // The question is asked only when NewDB does not exist as a file; an existing file
            // skips it.
            if (File.Exists(NewDB) || MessageDlg.ShowQuestion("Liegen Ihnen Konfigurationsparameter zur Inbetriebnahme des neuen Portals vor?") == DialogResult.Yes)
            {
                Cursor.Current = Cursors.WaitCursor;
                Cursor.Show();
                // The connection must be closed before the file can be compacted or moved.
                DB1.DisConnect();
                // The || short-circuits, so compaction runs only on the desktop; other device
                // types go straight to the file move.
                if (DeviceTyp != MAppConst.DeviceTyp.Desktop || DB1.CompactSQLCEDatabase(DB1.Password))
                {
                    // File.Move throws if a file already exists at OldDB; nothing here catches it,
                    // so the exception reaches the caller with DB1 disconnected.
                    File.Move(DB1.DataSource, OldDB);
                    if (File.Exists(NewDB))
                    {
                        File.Move(NewDB, DB1.DataSource);
                        // On the desktop the new file is compacted first; on every device type it
                        // is then opened once as a test and closed again.
                        if ((DeviceTyp != MAppConst.DeviceTyp.Desktop || DB1.CompactSQLCEDatabase(DB1.Password)) && DB1.Connect())
                        {
                            DB1.DisConnect();
                            Result = 2;
                        }
                    }
                    else
                    {
                        // With no NewDB file there is no database file at DB1.DataSource any more,
                        // yet the result is still 2.
                        Result = 2;
                    }
                }
                else
                {
                    // Compaction failed, so the files stay where they are and the old connection
                    // is reopened.
                    DB1.Connect();
                }
                Cursor.Hide();
            }

            return Result;

        }

        /// <summary>
        /// On the desktop a download page is opened through Sys.StartProcess; on other devices
        /// DataExchangeHTTP runs instead. In both cases the application exits afterwards.
        /// </summary>
        public void UpdateApplication()
        {
            CurrentForm.SetInfoLabel("Das Update wird geladen - bitte warten ...");
            if (DeviceTyp == MAppConst.DeviceTyp.Desktop)
            {
                Sys.StartProcess("http://www.downloads.example/download/pc/msmwin32/", "");
            }
            else
            {
                // MobilDaten Senden
                DataExchangeHTTP(1, 0, 2);
            }
            // MAppExit runs for every device type, right after the download or exchange has been
            // started.
            MAppExit();            
        }

        /// <summary>
        /// erzeugt die MobilApplication-SQLCE-Datenbank
        /// </summary>
        /// <returns>OK?</returns>
        protected bool CreateMobilAppTable()
        {
            // Each later statement runs only if the previous one succeeded. A failing index leaves
            // the table in place without the remaining indexes, and the method returns false.
            bool Result;

            // Every column except the last ends with a comma, so the closing ")" follows directly
            // on TabOrder.
            string SQL = "CREATE TABLE MApplication (";
                    SQL += "Id INT,";
                   SQL += "MobilApp SMALLINT,";
                   SQL += "Step SMALLINT,";
                   SQL += "NextStep NVARCHAR(255),";
                   SQL += "ControlTyp SMALLINT,";
                   SQL += "PControlTyp SMALLINT,";
                   SQL += "ControlValue NVARCHAR(255),";
                   SQL += "ControlLabel NVARCHAR(255),";
                   SQL += "ControlLeft SMALLINT,";
                   SQL += "ControlTop SMALLINT,";
                   SQL += "ControlWidth SMALLINT,";
                   SQL += "ControlHeight SMALLINT,";
                   SQL += "FontSize SMALLINT,";
                   SQL += "FontColor INT,";
                    SQL += "FeldId INT,";
                   SQL += "StepResult NVARCHAR(255),";
                   SQL += "ControlAlign NVARCHAR(1),";
                   SQL += "Validation NVARCHAR(255),";
                   SQL += "InvalidMsg NVARCHAR(255),";
                   SQL += "TabOrder SMALLINT";
               SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                // CREATE INDEX without UNIQUE does not stop duplicate Id values, despite the pk_
                // prefix.
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_App_Id ON MApplication (Id)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_App_App ON MApplication (MobilApp)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_App_Step ON MApplication (Step)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_App_CTyp ON MApplication (ControlTyp)");
            }

            return Result;
        }

        /// <summary>
        /// erzeugt die MobilAuftrag-SQLCE-Datenbank
        /// </summary>
        /// <returns>OK?</returns>
        protected bool CreateMobilAuftragTable()
        {
            bool Result;

            // The columns Data1 to Data5 are the ones ReadSysData adds to an existing MAuftrag
            // table that lacks them.
            string SQL = "CREATE TABLE MAuftrag (";
                   SQL += "AuftragId INT,";
                   SQL += "Project SMALLINT,";
                   SQL += "MobilApp SMALLINT,";
                   SQL += "AuftragBez NVARCHAR(255),";
                   SQL += "Status NCHAR(1),";
                   SQL += "Termin DATETIME,";
                   SQL += "Route NVARCHAR(25),";
                   SQL += "Data1 NVARCHAR(255),";
                   SQL += "Data2 NVARCHAR(255),";
                   SQL += "Data3 NVARCHAR(255),";
                   SQL += "Data4 NVARCHAR(255),";
                   SQL += "Data5 NVARCHAR(255)";
               SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                // Only Data1 to Data3 get indexes here, while the upgrade path in ReadSysData
                // indexes Data1 to Data5.
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Auftrag_Id ON MAuftrag (AuftragId)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_Auftrag_Termin ON MAuftrag (Termin)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_Auftrag_Route ON MAuftrag (Route)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_Auftrag_Data1 ON MAuftrag (Data1)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_Auftrag_Data2 ON MAuftrag (Data2)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_Auftrag_Data3 ON MAuftrag (Data3)");
            }

            return Result;
        }

        protected bool CreateMobilDataTable()
        {
            string SQL;
            bool Result;

                    SQL = "CREATE TABLE MData (";
                    // IDENTITY makes the database assign MDataId, so inserts leave this column
                    // out.
                    SQL += "MDataId INT IDENTITY,";
                    SQL += "AuftragId INT,";
                    SQL += "FeldId INT,";
                    SQL += "FeldValue NVARCHAR(1024),";
                    SQL += "Status NCHAR(1)";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Data_Id ON MData (MDataId)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Data_AId ON MData (AuftragId)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Data_FId ON MData (FeldId)");
            }

            return Result;
        }

        protected bool CreateMobilMonteurTable()
        {
            string SQL;
            bool Result;

                    SQL = "CREATE TABLE Monteure (";
                    SQL += "MonteurId SMALLINT,";
                    SQL += "Monteur NVARCHAR(255)";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Monteur_Id ON Monteure (MonteurId)");
            }

            return Result;
        }

        protected bool CreateMobilDeviceTable()
        {
            string SQL;
            bool Result;

                    // Each row is one configuration value keyed by Id; ReadSysData maps these Ids
                    // onto fields and UpdateDeviceData rewrites SysValue for one Id.
                    SQL = "CREATE TABLE SysData (";
                    SQL += "Id SMALLINT,";
                    SQL += "SysValue NVARCHAR(255),";
                    SQL += "LastEdit DATETIME";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Dev_Id ON SysData (Id)");
            }

            return Result;
        }

        protected bool CreateProjectLVTable()
        {
            string SQL;
            bool Result;

                    SQL = "CREATE TABLE MProjectLV (";
                    SQL += "ProjectLVId INT,";
                    SQL += "ProjectId SMALLINT,";
                    SQL += "Abrechnung NVARCHAR(1),";
                   SQL += "ProjectLVPos NVARCHAR(20),";
                   SQL += "Bezeichnung NVARCHAR(100),";
                   SQL += "ME NVARCHAR(50),";
                   SQL += "Menge FLOAT,";
                    SQL += "DetailText NTEXT";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_PLV_Id ON MProjectLV (ProjectLVId)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_PLV_PId ON MProjectLV (ProjectId)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_PLV_Pos ON MProjectLV (ProjectLVPos)");
            }

            return Result;
        }

        protected bool CreateMatTable()
        {
            string SQL;
            bool Result;

                    SQL = "CREATE TABLE MMaterial (";
                    SQL += "MatId INT,";
                    SQL += "MatKatId SMALLINT,";
                   SQL += "PosNr NVARCHAR(20),";
                    SQL += "Bezeichnung NVARCHAR(100),";
                    SQL += "Hersteller NVARCHAR(50),";
                    SQL += "ArtNr NVARCHAR(20),";
                   SQL += "ME NVARCHAR(50),";
                    SQL += "Bemerkung NTEXT";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_Mat_Id ON MMaterial (MatId)");
            }

            return Result;
        }

        protected bool CreateValueTable()
        {
            string SQL;
            bool Result;

                    SQL = "CREATE TABLE MValues (";
                    SQL += "Id INT,";
                    SQL += "Class SMALLINT,";
                    SQL += "MValue NVARCHAR(255),";
                    SQL += "Bezeichnung NVARCHAR(100),";
                    SQL += "Reihe SMALLINT";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_val_Id ON MValues (Id)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_val_Class ON MValues (Class)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_val_MValue ON MValues (MValue)");
            }
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX i_val_Reihe ON MValues (Reihe)");
            }

            return Result;
        }

        /// <summary>
        /// erzeugt die ExportData-SQLCE-Datenbank in der SQLDB-Datei
        /// </summary>
        /// <returns>OK?</returns>
        protected bool CreateExportDataTable()
        {
            string SQL;
            bool Result;

                    SQL = "CREATE TABLE ExportData (";
                    // Id is assigned by the database through IDENTITY; Created and Creator are
                    // filled by InsertExportData with DB1.SQLNow and Monteur.
                    SQL += "Id INT IDENTITY,";
                    SQL += "AuftragId INT,";
                    SQL += "FeldId INT,";
                    SQL += "FeldValue NVARCHAR(1024),";
                    SQL += "FeldBlob NTEXT,";
                    SQL += "Created DATETIME,";
                    SQL += "Creator SMALLINT";
                SQL += ")";
            Result = DB1.ExecSQLStatement(SQL);
            if (Result)
            {
                Result = DB1.ExecSQLStatement("CREATE INDEX pk_EData_Id ON ExportData (Id)");
            }

            return Result;
        }

        /// <summary>
        /// erzeugt die SQLCE-Datenbank in der SQLDB-Datei
        /// </summary>
        /// <returns>OK?</returns>
        public bool CreateSQLDB()
        {
            // Result starts false, so a failure in CreateSQLDatabase or Connect skips every table.
            // After a success the connection stays open.
            bool Result = false;

            if (DB1.CreateSQLDatabase()) 
            { 
                Result = DB1.Connect(); 
            }
            if (Result) 
            { 
                // Tables are created in a fixed order and the chain stops at the first failure;
                // tables created before it are not removed.
                Result = CreateMobilAppTable(); 
            }
            if (Result) 
            { 
                Result = CreateMobilAuftragTable(); 
            }
            if (Result) 
            { 
                Result = CreateMobilDataTable(); 
            }
            if (Result) 
            { 
                Result = CreateMobilMonteurTable(); 
            }
            if (Result) 
            { 
                Result = CreateMobilDeviceTable(); 
            }
            if (Result) 
            { 
                Result = CreateProjectLVTable(); 
            }
            if (Result) 
            { 
                Result = CreateMatTable(); 
            }
            if (Result) 
            { 
                Result = CreateValueTable(); 
            }
            if (Result) 
            { 
                Result = CreateExportDataTable(); 
            }

            return Result;
        }

        /// <summary>
        /// speichert Daten in den ExportData-SQL-Table
        /// </summary>
        /// <param name="AuftragId">Auftrags-Id</param>
        /// <param name="FeldId">Feld-Id</param>
        /// <param name="FeldValue">übertragener Wert</param>
        /// <returns>OK?</returns>
        public bool InsertExportData(int AuftragId, int FeldId, string FeldValue)
        {
            // The format DB3InsertFmt receives AuftragId, FeldId, FeldValue passed through
            // SQLHKString, the current time from DB1.SQLNow and the current Monteur, in that
            // order.
            return DB1.SQLInsert(EDataTableName, EDataFields,
                string.Format(DB3InsertFmt, AuftragId, FeldId, FeldValue.SQLHKString(), DB1.SQLNow, Monteur));
        }

        /// <summary>
        /// liest die Werte für das App-Object
        /// </summary>
        /// <returns>ok?</returns>
        public bool ReadSysData()
        {
            string Id, SValue;
            // Starts as null so the dispose call at the end also runs when SQLSelect never assigns
            // a reader.
            SqlCeDataReader DB3DataReader = null;

            // Result reflects whether the SysData select succeeded; reading rows, parsing values
            // and the storage-path step do not change it.
            bool Result = false;
            try
            {
                /* Hilfsweise (noch) fehlende Konfigurationsdaten anlegen */
                try
                {
                    /* Auftragsdaten oder */
                    DB1.SQLSelectCount(MAuftragTableName, "Data1 IS NULL");
                }
                catch
                {
                    // Reached when the probe query throws, for example when the Data1 column is
                    // missing; the results of the ALTER and CREATE INDEX statements are ignored.
                    for (int i = 1; i < 6; i++)
                    {
                        DB1.ExecSQLStatement(string.Format("ALTER TABLE MAuftrag ADD Data{0} NVARCHAR(255) NULL", i));
                        // Both placeholders get the same i; for i = 3 the statement is "CREATE
                        // INDEX i_Auftrag_Data3 ON MAuftrag (Data3)".
                        DB1.ExecSQLStatement(string.Format("CREATE INDEX i_Auftrag_Data{0} ON MAuftrag (Data{1})", i, i));
                    }
                }
                /* dann die Gerätekonfiguration */
                Result = DB1.SQLSelect(SysDataFields, MDeviceTableName, "", IdFieldName, ref DB3DataReader);
                // The Id comes from position 1 and the value from position 2 of each row. Ids that
                // do not parse become 0, which matches no case, and Ids without a case are
                // ignored. A later row with the same Id overwrites the field.
                while (Result && DB3DataReader.Read())
                {
                    Id = DB3DataReader.GetQueryResultString(1);
                    SValue = DB3DataReader.GetQueryResultString(2);
                    switch (Id.StrToIntDef(0))
                    {
                        case 1:
                            Device = SValue.StrToIntDef(0);
                            break;
                        case 2:
                            Monteur = SValue.StrToIntDef(0);
                            break;
                        case 3:
                            Auftrag = SValue.StrToIntDef(0);
                            break;
                        case 4:
                            CurrentStep = SValue.StrToIntDef(0);
                            if (CurrentStep < 0) 
                            { 
                                // Uses FixSteps[0] as it stands now; if the row with Id 17 is
                                // handled later it can change FixSteps without revisiting
                                // CurrentStep.
                                CurrentStep = FixSteps[0]; 
                            }
                            break;
                        case 5:
                            // A value that fails to parse is ignored and LastTransfer keeps its
                            // previous value; the same holds for NextTransfer under Id 16.
                            try { LastTransfer = SValue.StrToDateTime(); } 
                            catch { }
                            break;
                        case 6:
                            DeviceName = SValue;
                            break;
                        case 7:
                            MonteurName = SValue;
                            break;
                        case 8:
                            FotoPath = SValue;
                            break;
                        case 9:
                            FotoPraefix = SValue;
                            break;
                        case 10:
                            FotoStampModus = SValue.StrToIntDef(0);
                            break;
                        case 13:
                            LastExportId = SValue.StrToIntDef(0);
                            break;
                        case 14:
                            MaxEDataFileSize = SValue.StrToIntDef(0);
                            break;
                        case 15:
                            // A value that does not parse falls back to 1440 minutes (24 hours);
                            // ImportData adds this period to the current time to schedule
                            // NextTransfer.
                            NextTransferPeriod = SValue.StrToIntDef(1440);
                            break;
                        case 16:
                            try { NextTransfer = SValue.StrToDateTime(); } 
                            catch { }
                            break;
                        case 17:
                            if (DeviceTyp == MAppConst.DeviceTyp.Desktop)
                            {
                                // Only the exact string "1" sets BtnFocus; any other value clears
                                // it.
                                BtnFocus = SValue == "1";
                            }
                            else
                            {
                                switch (DeviceTyp)
                                {
                                    case MAppConst.DeviceTyp.WinMobile:
                                        // On WinMobile the three steps are first reset to 0, 10
                                        // and 100. Value 1 gives 0, 17, 100; value 2 gives 10000,
                                        // 10010, 10100; value 3 gives 0, 14, 100; any other value
                                        // keeps the reset.
                                        FixSteps[0] = 0;
                                        FixSteps[1] = 10;
                                        FixSteps[2] = 100;
                                        switch (SValue.StrToIntDef(0))
                                        {
                                            case 1:
                                                FixSteps[1] = 17;
                                                break;
                                            case 2:
                                                FixSteps[0] = 10000;
                                                FixSteps[1] = 10010;
                                                FixSteps[2] = 10100;
                                                break;
                                            case 3:
                                                FixSteps[1] = 14;
                                                break;
                                        }
                                        break;
                                    // Device types other than desktop and WinMobile leave FixSteps
                                    // untouched.
                                    default:
                                        break;
                                }
                            }
                            break;
                        case 19:
                            FotoDeleteModus = SValue.StrToIntDef(0);
                            break;
                        case 21:
                            HTTPKonf = SValue;
                            break;
                        case 22:
                            HTTPURL = SValue;
                            break;
                        case 23:
                            SDCardPath = SValue;
                            break;
                        case 24:
                            HTTPProxy = SValue;
                            break;
                        case 25:
                            if (SValue != "") 
                            { 
                                // Any non-empty value clears HTTPProxy, but only if the row with
                                // Id 24 was handled earlier; a later Id 24 row sets the proxy
                                // again.
                                HTTPProxy = ""; 
                            }
                            break;
                        case 26:
                            DeviceProperties = SValue.StrToIntDef(0);
                            break;
                        case 27:
                            GPSInterval = SValue.StrToIntDef(0);
                            break;
                        case 28:
                            // A value that does not parse falls back to 400; this number also goes
                            // into the storage folder name built below.
                            LizenzId = SValue.StrToIntDef(400);
                            break;
                        case 29:
                            ProduktName = SValue;
                            break;
                        case 30:
                            FotoResolution = SValue.StrToIntDef(0);
                            break;
                        case 31:
                            APN = SValue;
                            break;
                        case 32:
                            PIN = SValue;
                            break;
                        case 33:
                            DisabledCTyp = SValue;
                            break;
                        case 34:
                            OutlookSync = SValue.StrToIntDef(0);
                            break;
                        case 35:
                            OutlookReminder = SValue.StrToIntDef(0);
                            break;
                        case 36:
                            // Like Ids 37 and 38, this flag is true only for the exact string "1".
                            TransferByTimer = SValue == "1";
                            break;
                        case 37:
                            DoubleClickSelection = SValue == "1";
                            break;
                        case 38:
                            UseTouchListAnimation = SValue == "1";
                            break;
                    }
                }
                if (Auftrag != 0)
                {
                    // GetAppForAuftrag also sets AuftragBez and Project, and can set CurrentStep
                    // to 12, overriding the value read from Id 4.
                    CurrentApp = GetAppForAuftrag(Auftrag);
                }
                // Runs only on WinMobile when no storage path was configured. With a "\Storage
                // Card\" directory, LizenzId 400 and HTTPKonf "K1" the path becomes "\Storage
                // Card\MSMSave\400_K1\"; without that card, DBDataPath is used as the base.
                if (SDCardPath == "" && DeviceTyp == MAppConst.DeviceTyp.WinMobile)
                {
                    SDCardPath = @"\Storage Card\";
                    if (!Directory.Exists(SDCardPath))
                    {
                        SDCardPath = DBDataPath;
                    }
                    SDCardPath = string.Format("{0}MSMSave\\{1}_{2}\\", SDCardPath, LizenzId, HTTPKonf);
                    try { Directory.CreateDirectory(SDCardPath); }
                    catch 
                    {                        
                        // If the folder cannot be created, the path is stored as empty, so the
                        // same derivation runs again on the next call.
                        SDCardPath = string.Empty;
                    }
                    // The derived path is written back as Id 23 with the default overload, which
                    // shows an SQL error message if the update fails.
                    UpdateDeviceData(23, SDCardPath);
                }
            }
            catch
            {
                // Any exception, including one from the schema upgrade, the row loop or the path
                // step, makes the method return false.
                Result = false;
            }

            SQLUtilsCE.DisposeReader(DB3DataReader);

            return Result;
        }

        /// <summary>
        /// Returns 0 when the select fails or finds no row; only the first matching row is used.
        /// </summary>
        public int GetAppForAuftrag(int AuftragNr)
        {
            int Result = 0;
            SqlCeDataReader DB3DataReader = null;

            if (DB1.SQLSelect(MAuftragFields, MAuftragTableName, string.Format(AuftragIdFmt, AuftragNr), "", ref DB3DataReader))
            {
                if (DB3DataReader.Read())
                {
                    // The value at position 3 becomes the result, while positions 4 and 2 fill
                    // AuftragBez and Project.
                    Result = DB3DataReader.GetQueryResultInt(3);
                    AuftragBez = DB3DataReader.GetQueryResultString(4);
                    Project = DB3DataReader.GetQueryResultInt(2);
                    // "4".StrToInt() is 4, so a value of 5 or more at position 5 sets CurrentStep
                    // to 12; a non-numeric value parses to 0 and leaves CurrentStep unchanged.
                    if (DB3DataReader.GetQueryResultString(5).StrToIntDef(0) > "4".StrToInt())
                    {
                        CurrentStep = 12;
                    }
                }
            }

            SQLUtilsCE.DisposeReader(DB3DataReader);

            return Result;
        }

        public bool UpdateDeviceData(int DataId, string DataValue)
        {
            // Defaults to showing an SQL error message and converting the value with HKString.
            return UpdateDeviceData(DataId, DataValue, true);
        }

        public bool UpdateDeviceData(int DataId, string DataValue, bool ShowErrorMsg)
        {
            return UpdateDeviceData(DataId, DataValue, ShowErrorMsg, true);
        }

        /// <summary>
        /// SysDataFmt1 supplies the SET part with the value and SysDataFmt2 the condition with
        /// DataId. Only existing rows are updated, so this method never creates a row.
        /// </summary>
        public bool UpdateDeviceData(int DataId, string DataValue, bool ShowErrorMsg, bool HKConvert)
        {
            if (HKConvert)
            {
                // ImportData passes values through this method without calling SQLHKString first,
                // so the conversion to an SQL value happens here.
                DataValue = DataValue.HKString();
            }
            bool Result = DB1.SQLUpdate(MDeviceTableName, string.Format(SysDataFmt1, DataValue), string.Format(SysDataFmt2, DataId));
            if (!Result)
            {
                if (ShowErrorMsg)
                {
                    DB1.ShowSQLErrorMsg();
                }
            }

            return Result;
        }

        public bool ImportData()
        {
            // SilentMode 0 lets error messages be shown.
            return ImportData(0);
        }

        public bool ImportData(byte SilentMode)
        {
            // Result starts true so the second pass can run; any step that fails sets it false and
            // stops the later steps.
            bool Result = true;
            DataSet DS = new DataSet();

            try
            {
                // ImportXMLData returns -1 for a missing or unreadable file, so ImportAll is true
                // only when at least one row was read.
                int DSCount = ImportXMLData(MDeviceTableName, DS);
                bool ImportAll = DSCount > 0;
                
                // First pass: row Id 1 creates the ExportData row for AuftragId 0 and FeldId 0 if
                // none exists, and row Id 5 decides whether to import. The last row that sets
                // ImportAll wins, and a row that throws forces it to true.
                for (int i = 1; i <= DSCount; i++)
                {
                    try
                    {
                        switch (DS.GetDSResultString(i, 1).StrToIntDef(0))
                        {
                            case 1:
                                if (DB1.SQLSelectCount(EDataTableName, string.Format(MDataFmt, 0, 0)) == 0)
                                {
                                    InsertExportData(0, 0, DS.GetDSResultString(i, 2));
                                }
                                break;
                            case 5:
                                DateTime CloudDate = DS.GetDSResultString(i, 2).StrToDateTime();
                                // Imports only if the date in the file is later than LastTransfer;
                                // an equal or older date skips the import of every table.
                                ImportAll = LastTransfer < CloudDate;
                                break;
                        }
                    }
                    catch
                    {
                        ImportAll = true;
                    }
                }
                if (ImportAll)
                {
                    for (int i = 1; i <= DSCount; i++)
                    {
                        if (!Result)
                        {
                            break;
                        }
                        int DataId = DS.GetDSResultString(i, 1).StrToIntDef(0);
                        string DataValue = DS.GetDSResultString(i, 2).SQLHKString();
                        // Checked only when this device already has a DeviceName. A file that
                        // names another device stops the loop with Result false, so no table is
                        // imported.
                        if (DataId == 6 && DeviceName != "" && DS.GetDSResultString(i, 2) != DeviceName)
                        {
                                Result = false;
                                if (SilentMode < 1)
                                {
                                    MessageDlg.ShowErrorMsg(string.Format("Die Importdaten sind für das Gerät {0} und nicht für dieses Gerät bestimmt!", DS.GetDSResultString(i, 2)));
                                }
                                break;
                        }
                        // Prefixes the Id to the converted value, giving the value list "Id,value"
                        // used by SQLInsert for SysData.
                        DataValue = DataId.IntToStr() + "," + DataValue;
                        // A new Id is inserted. An existing Id is overwritten only if it is one of
                        // the listed Ids; for every other Id the local value is kept and Result
                        // stays as it was.
                        if (DB1.SQLSelectCount(MDeviceTableName, string.Format(SysDataFmt2, DataId)) == 0)
                            { Result = DB1.SQLInsert(MDeviceTableName, SysDataFields, DataValue); }
                        else if (new ArrayList(new int[] {5, 6, 13, 15,  21, 22, 26, 27, 28, 29, 30, 31, 32, 33}).Contains(DataId))
                            { Result = UpdateDeviceData(DataId, DS.GetDSResultString(i, 2), false); }
                        if (DataId == 5)
                        {
                            DataValue = DS.GetDSResultString(i, 2);
                            // Swaps the first two three-character groups and keeps the next ten
                            // characters, so "dd.MM.yyyy HH:mm" becomes "MM.dd.yyyy HH:mm". A
                            // value shorter than 16 characters throws, and the outer catch returns
                            // false.
                            DataValue = DataValue.Substring(3, 3) + DataValue.Substring(0, 3) + DataValue.Substring(6, 10);
                            // Stamps the Created column of the ExportData rows matched by MDataFmt
                            // with AuftragId 0 and FeldId 0 with the reordered date.
                            Result = DB1.SQLUpdate(EDataTableName, string.Format("Created={0}", DataValue.HKString()), string.Format(MDataFmt, 0, 0));
                        }
                    }
                    if (Result) 
                    { 
                        // Tables are imported in this fixed order and the chain stops at the first
                        // failure; tables imported before it keep their data.
                        Result = ImportTable(DS, MBlobTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, MAuftragTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, MonteurTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, MValueTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, MAppTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, ProjectLVTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, MDataTableName, SilentMode);
                        if (Result)
                        {
                            // For FeldId 40 this replaces every CR CR LF sequence in FeldValue
                            // with a single CR LF; the result of this update is not checked.
                            DB1.SQLUpdate(MDataTableName, "FeldValue=replace(FeldValue,nchar(13)+nchar(13)+nchar(10),nchar(13)+nchar(10))", "FeldId=40");
                        }
                    }
                    if (Result) 
                    { 
                        Result = ImportTable(DS, MaterialTableName, SilentMode); 
                    }
                    if (Result) 
                    { 
                        // Reloads all fields from the freshly imported SysData rows, so the values
                        // set during the first pass are replaced by the stored ones.
                        Result = ReadSysData(); 
                    }
                    if (Result) 
                    { 
                        // Schedules the next transfer NextTransferPeriod minutes from now and
                        // stores it as Id 16 without an error message.
                        NextTransfer = DateTime.Now.AddMinutes(NextTransferPeriod);
                        UpdateDeviceData(16, NextTransfer.DateTimeToStr(), false);
                    }
                }
                // The SysData file is deleted whenever this line is reached, including when the
                // import was skipped or failed part way; File.Delete does not throw for a missing
                // file.
                File.Delete(DBDataPath + "SysData.xml");
            }
            catch
            {
                // An exception, for example from the device-name message or a failing import step,
                // makes the method return false.
                Result = false;
            }
            DS.Dispose();
            return Result;
        }

        protected int ImportXMLData(string TableName, DataSet DS)
        {
            int Result = -1;
			// With TableName "SysData" the file read is DBDataPath + "SysData" + XMLSuffix.
			string MPath = DBDataPath + TableName + XMLSuffix;
            try
            {
                // Clear and Reset remove the data and tables of an earlier read, so only the
                // current file's tables remain in DS.
                DS.Clear();
                DS.Reset();
                if (File.Exists(MPath))
                {
                    DS.ReadXml(MPath);
                    if (DS.Tables.Count > 0)
                    {
                        // The first table is renamed to TableName whatever name the XML gave it;
                        // its row count becomes the result, and a file without tables leaves -1.
                        DS.Tables[0].TableName = TableName;
                        Result = DS.Tables[0].Rows.Count;
                    }
                }
            }
            catch { }
            // Returns -1 when the file is missing, has no tables or cannot be read, since every
            // exception is swallowed.
            return Result;
        }
    }
}
