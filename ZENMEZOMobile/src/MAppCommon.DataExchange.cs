/*
 * Drives the mobile app's order-picking list, saves entered form values and exchanges data with
 * the server over HTTP. ExecStep10014 and OnStep10014Click call each other: MVarParams[16..18]
 * hold up to three chosen levels, the list is rebuilt after each click, and a leaf choice hands
 * its id to the next step through StepResults. UpdateData walks the QAppForm rows and calls
 * ExecControlValue for each, which writes into the data tables on the shared DB1 connection.
 * DataExchange runs export, HTTP transfer, import and status processing in sequence. The remaining
 * methods handle GPS upload, database backup to the SD card and removal of old orders.
 */
using System;
using System.Data.SqlServerCe;
using System.Threading;
using System.Windows.Forms;

using mirabyte.Mobile.TouchControls2;
using ZENMEZO.Data;
using ZENMEZO.Common;
using ZENMEZO.Common.TouchControls;

namespace ZENMEZO.Mobile
{
  public partial class MAppCommon
  {
    /// <summary>
    /// Maps an indent level of 1, 2 or 3 to an item colour value; any other level gives 0.
    /// </summary>
    private int GetTLCItemColor(int Level)
    { int result = 0;
      switch (Level)
      { case 1: result = 0x33CC;
                break;
        case 2: result = 0x993366;
                break;
        case 3: result = 0xFF0066;
                break;
      }
      return result;
    }

    /// <summary>
    /// Rebuilds control 651 as a drill-down: header items for each level already chosen in
    /// MVarParams[16..18], then one item per query row. Rows become leaf items when the query
    /// returns more than two columns, and group items to drill into otherwise.
    /// </summary>
    private void ExecStep10014()
    { SqlCeDataReader qDyn = null;
      TouchListClickItem grItem;
      TouchListDefaultBox lbAuftrag = (CurrentForm.GetControl(651) as TouchListDefaultBox);
      int level = 0;
      int cnt = 0;
      string sVal = string.Empty;

      lbAuftrag.ClearTouchList();
      // With a first level chosen, a top item with value "#0" is added; clicking it reaches the
      // default case in OnStep10014Click and clears every level.
      if (MVarParams[16] != null)
      { grItem = CreateTouchListClickItem(lbAuftrag, CurrentForm.GetControl(105).Text, "#0", 30, 10);
        grItem.SetRightIcon(2);
        grItem.OnItemClick += OnStep10014Click;
      }

      // Runs until the query yields rows or no level is left to drop. Header items are only added
      // after a row has been read, so a retry that finds nothing adds no items.
      do
      { SQLUtilsCE.DisposeReader(qDyn);
        DB1.SQLExecStatement = GetAuftragSelectSQLCmd();
        if (DB1.ExecSQLServer(ref qDyn))
        { cnt = 0;
          while (qDyn.Read())
          { if (cnt == 0)
            { for(int i = 0; i < 3; i++)
              { if (MVarParams[i+16] == null)
                  break;        // exit `for` loop (Not same loop as outer loop)
                // level counts the header items added, so after this loop it equals the number of
                // chosen levels.
                level++;
                sVal = MVarParams[i+16];
                // The third level is shown through GetHNrStr; the same formatting is applied to
                // group rows when level is 2.
                if (i == 2)
                  sVal = GetHNrStr(sVal);
                // Values look like "#2" plus the chosen value; OnStep10014Click takes the single
                // digit after '#' as the level. Indent is 10 per level, e.g. 10, 20, 30.
                grItem = CreateTouchListClickItem(lbAuftrag, sVal, "#" + level + MVarParams[i+16], 25, 10*level, GetTLCItemColor(level));
                // Only a header with a deeper level below it is clickable, which takes the user
                // back up to it; the deepest header shows no icon.
                if (i < 2 && MVarParams[i+17] != null)
                { grItem.OnItemClick += OnStep10014Click;
                  grItem.SetRightIcon(2);
                }
                else
                  grItem.ShowRightIcon = false;
              }
              // A third column means the rows are final entries; level 4 makes every following row
              // a leaf item.
              if (qDyn.GetQueryColumns() > 2)
                level = 4;
            }
            sVal = qDyn.GetQueryResultString(1);
            // Leaf items get ':' plus column 2 as value and take their colour straight from column
            // 3.
            if (level == 4)
            { grItem = CreateTouchListClickItem(lbAuftrag, sVal, ":" + qDyn.GetQueryResultString(2), 40, 35, qDyn.GetQueryResultInt(3));
            }
            else
            { if (level == 2)
                sVal = GetHNrStr(sVal);
              // Group rows are indented 10 + 5*(level+1), e.g. 15 with no level chosen and 25 with
              // two, and their value is the plain column 1, which the click handler stores in the
              // next empty slot.
              grItem = CreateTouchListClickItem(lbAuftrag, sVal + " (" + qDyn.GetQueryResultString(2) + ")", qDyn.GetQueryResultString(1), 20, 10 + 5*(level + 1), GetTLCItemColor(level+1));
            }
            grItem.OnItemClick += OnStep10014Click;
            cnt++;
          }
          // No Data? -> clear last selection
          if (cnt == 0)
          { if (MVarParams[16] == null)
              break;        // exit `while` loop
            // Drops the deepest chosen level, checking 18, then 17, then 16, and the loop queries
            // again. Example: [16]=A, [17]=B, [18]=null with no rows clears B and retries with
            // only A.
            for(int i = 0; i < 3; i++)
            { if (MVarParams[18 - i] != null)
              { MVarParams[18 - i] = null;
                break;      // exit `for` loop
              }
            }
          }
        }
        else
          break;            // a failed query ends the loop
      }
      while (cnt == 0);     // repeat while, bcaus (MVarParams[16] != null) - at beginning of function
      SQLUtilsCE.DisposeReader(qDyn);

      // A single group row is clicked automatically so the user is not asked to pick from one
      // choice. ClickEnabled is set first because the handler ignores items without it.
      if (cnt == 1 && level < 4)
      { (lbAuftrag.Items[lbAuftrag.Items.Count-1] as TouchListClickItem).ClickEnabled = true;
        lbAuftrag.Items[lbAuftrag.Items.Count-1].DoItemClick();
      }
      else
      { lbAuftrag.UpdateAnimationList();
        if (UseTouchListAnimation)
          lbAuftrag.AnimationModus = 20;
        else if (lbAuftrag.Items.Count > 0)
          lbAuftrag.Items[0].Update();
      }
    }

    /// <summary>
    /// Decides from the clicked value's prefix: '#' jumps back to a header level, ':' picks a final
    /// entry, anything else drills into a group. NextStep 28 means the list is rebuilt, another
    /// positive value moves to that step.
    /// </summary>
    private void OnStep10014Click(object sender, ItemEventArgs e)
    { TouchListDefaultBox lbAuftrag = (e.Item.TouchListBox as TouchListDefaultBox);
      string strItem = (e.Item as TouchListClickItem).ItemValue;

      // Items without ClickEnabled are ignored entirely, and NextStep is left unchanged.
      if ((e.Item as TouchListClickItem).ClickEnabled)
      { NextStep = 28;
        if (strItem.StartsWith("#"))
        { int i = SysUtils.StrToIntDef(strItem.Substring(1, 1), 0);
          // Every header click discards the third level; levels 1 and 2 then keep or reset the
          // ones above.
          MVarParams[18] = null;
          switch (i)
          {
            // Substring(2) drops the '#' and the level digit, e.g. "#1X" becomes "X".
            case 1: MVarParams[16] = strItem.Substring(2);
                    MVarParams[17] = null;
                    break;
            case 2: MVarParams[17] = strItem.Substring(2);
                    break;
            case 3: NextStep = -1;
                    break;
            default: MVarParams[16] = null;
                     MVarParams[17] = null;
                     break;
          }
          lbAuftrag.AnimationModus = 30;
        }
        else if (strItem.StartsWith(":"))
        { StepResults.Clear();
          // StepResults holds only the leaf id taken from after the ':', for the step set as
          // NextStep.
          StepResults.Add(strItem.Substring(1));
          NextStep = 50;
        }
        else
        { for (int i = 16; i < 19; i++)
          { if (MVarParams[i] == null)
            { MVarParams[i] = strItem;
              // Fills the first empty slot of 16, 17, 18; with all three filled, the value is
              // dropped.
              break;
            }
          }
        }

        if (NextStep == 28)
        { if (UseTouchListAnimation)
            lbAuftrag.PrepareAnimation();
          else
            lbAuftrag.AnimationModus = 99;
          // Re-entering ExecStep10014 rebuilds the list with the new MVarParams state.
          ExecStep10014();
        }
        else if (NextStep > 0)
          SetNextStep();
      }
    }

    /// <summary>
    /// Lists every other .sdf database in DBDataPath as an item above the existing ones. Each
    /// database is opened on DB1 in turn, so the active connection is closed first and restored at
    /// the end.
    /// </summary>
    private void ExecStep31()
    { SqlCeDataReader qTEnv = null;
      TouchListDefaultBox lbAuftrag = (CurrentForm.GetControl(651) as TouchListDefaultBox);

      if (lbAuftrag.Items.Count > 0)
      { TouchListMultilineItem newItem = null;
        // The first existing item gets TextValue "0" and serves as the style template for the new
        // items.
        TouchListMultilineItem Item1 = lbAuftrag.Items[0] as TouchListMultilineItem;
        Item1.TextValue = "0";
        string actDBPath = DB1.DataSource;

        DB1.DisConnect();
        string[] dbFiles = System.IO.Directory.GetFileSystemEntries(DBDataPath, "*.sdf");
        foreach (string dbPath in dbFiles)
        { // Mono lists "folder\/name" where DataSource is "folder\name": compare the names in the one folder.
          if (System.IO.Path.GetFileName(dbPath) != System.IO.Path.GetFileName(actDBPath))
          { DB1.DataSource = dbPath;
            if (DB1.Connect())
            { if (DB1.SQLSelect(SysDataFields, MDeviceTableName, String.Format(SysDataFmt2, 29), "", ref qTEnv) &&
                  qTEnv.Read())
              { newItem = new TouchListMultilineItem(lbAuftrag);
                newItem.Height = Item1.Height;
                newItem.Text = qTEnv.GetQueryResultString(2);
                newItem.TextValue = dbPath;
                newItem.TextFont = Item1.TextFont;
                newItem.TextFontSelected = Item1.TextFontSelected;
                newItem.TextFontColor = Item1.TextFontColor;
                newItem.TextFontColorSelected = Item1.TextFontColorSelected;
                newItem.BackgroundColor = Item1.BackgroundColor;
                newItem.BackgroundColor2 = Item1.BackgroundColor2;
                newItem.BackgroundColorSelected = Item1.BackgroundColorSelected;
                newItem.BackgroundColorSelected2 = Item1.BackgroundColorSelected2;
                // Inserting at index 0 puts the last database found at the top and leaves the
                // original item at the bottom.
                lbAuftrag.Items.Insert(0, newItem);
              }
              DB1.DisConnect();
            }
          }
        }
        SQLUtilsCE.DisposeReader(qTEnv);
        lbAuftrag.SelectedIndex = 0;
        // The path saved before the loop is put back, since DataSource was changed for each file.
        DB1.DataSource = actDBPath;
        DB1.Connect();
      }
    }

    /// <summary>
    /// Reloads the form's app rows into QAppForm and writes each one through ExecControlValue,
    /// stopping at the first failure. On failure NextStep is set to CurrentStep, so the step is
    /// shown again.
    /// </summary>
    public bool UpdateData(int BtnTyp)
    { bool qResult = true;
      StepResults.Clear();

      QAppForm.Close();
      if ((qResult = DB1.SQLSelect(MAppFields, MAppTableName, QAppFormWhere, AppOrder, ref QAppForm)))
        QAppForm.Read();
      while (qResult && QAppForm.Read())
      { qResult = ExecControlValue(BtnTyp);
      }
      if (!qResult)
        NextStep = CurrentStep;
      // A NextStep below -1 is turned into CurrentStep + 10.
      if (NextStep < -1)
        NextStep = CurrentStep + 10;
      QAppForm.Close();

      return qResult;
    }

    /// <summary>
    /// Writes one form control's value, taken from the current QAppForm row. Column 15 gives the
    /// field id, column 5 divided by 100 gives the step type; a type of 14 uses column 20 instead.
    /// </summary>
    public bool ExecControlValue(int BtnTyp)
    { bool qResult = true;
      bool valid = true;
      bool ValDefined = true;
      bool useOffset;
      int Feldid;
      int Steptyp = QAppForm.GetQueryResultInt(5)/100;

      if (Steptyp == 14)
        Steptyp = QAppForm.GetQueryResultInt(20)/100;
      string s = GetControlValue(BtnTyp, ref valid);
      string condstr;
      string HK = SysUtils.HKString("1");
      Feldid = QAppForm.GetQueryResultInt(15);

      // Field 14 sets FieldIdOffset, capped at 99, which then applies to the fields of the
      // following rows in the same UpdateData pass.
      if (Feldid == 14)
      { if (valid)
          FieldIdOffset = SysUtils.StrToIntDef(s, 0);
        if (FieldIdOffset > 99)
          FieldIdOffset = 99;
      }
      else
      { useOffset = (Feldid >= 2600 && Feldid <= 2999) || (Feldid >= 6100 && Feldid <= 6899) ||
            (Feldid >= 7100 && Feldid <= 7999) || (Feldid >= 8200 && Feldid <= 8899) ||
            (Feldid >= 10000 && Feldid <= 10999);

        // Appends the offset's digits to the field id: field 2600 with offset 5 becomes 26005,
        // with offset 12 it becomes 260012.
        if (useOffset && FieldIdOffset > 0)
          Feldid = SysUtils.StrToIntDef(SysUtils.IntToStr(Feldid) + SysUtils.IntToStr(FieldIdOffset), Feldid);
      }

      // An invalid value only fails the save on a positive field, with BtnTyp 0, for step types 2
      // and 4 to 7; in other cases nothing is written for it.
      if (!valid && Feldid > 0 && BtnTyp == 0)
      { if (Steptyp == 2 || (Steptyp > 3 && Steptyp < 8))
          qResult = false;
      }

      if (qResult)
      { if (valid)
        { // Textstring in SQL-Syntax umwandeln. ACHTUNG: Espezialfall '-Zeichen: Beim Import von Sage Daten kommt es
          // ansonsten aufgrund einer fehlerhaften Kodierung des '-Zeichens zu Fehlfunktionen!
          s = SQLUtilsCE.SQLHKString(s);
          if (Feldid > 0)
          { condstr = String.Format(MDataFmt, Auftrag, Feldid);
            // Fields 50 to 79 are not stored in the MData table; they only go to the EData log and
            // the device data below.
            if (Feldid > 49 && Feldid < 80)
              ValDefined = s != "null";
            else
            { if (DB1.SQLSelectCount(MDataTableName, condstr) == 0)
              { if (s == "null")
                  ValDefined = false;
                // A new row is inserted even for a null value, but then the EData log entry is
                // skipped. An existing row is always updated and always logged.
                qResult = DB1.SQLInsert(MDataTableName, MDataFields, String.Format(DB1InsertFmt, Auftrag, Feldid, s, HK));
              }
              else
                qResult = DB1.SQLUpdate(MDataTableName, String.Format(DB1UpdateFmt, s, HK), condstr);
            }
            if (qResult)
            { if (ValDefined)
              { // Feldid 80: multiple blob fields
                // Field 80 on control 1099 also stores the signature control's data in the
                // FeldBlob column.
                if (Feldid == 80 && QAppForm.GetQueryResultInt(5) == 1099)
                { qResult = DB1.SQLInsert(EDataTableName, "AuftragId,FeldId,FeldValue,Created,Creator,FeldBlob", String.Format(DB3InsertFmt, Auftrag, Feldid, s, DB1.SQLNow, Monteur) + "," + SQLUtilsCE.SQLHKString((CurrentForm.GetControl(1099) as MAppSignumBox).SignumData.ToString()));
                }
                else
                  qResult = DB1.SQLInsert(EDataTableName, EDataFields,          String.Format(DB3InsertFmt, Auftrag, Feldid, s, DB1.SQLNow, Monteur));
                // After logging, fields 50 to 79 also pass their value to UpdateDeviceData with
                // key 11.
                if (qResult && Feldid > 49 && Feldid < 80)
                  qResult = UpdateDeviceData(11, s, false, false);
              }
            }
          }
          else if (Feldid < -7)
            qResult = DB1.SQLUpdate(MDeviceTableName, String.Format(SysDataFmt1, s), String.Format(SysDataFmt2, -Feldid));
        }
      }
      return qResult;
    }

    public void DataExchange()
    { DataExchange(0);
    }

    /// <summary>
    /// SilentMode 0 shows progress and errors, 1 shows progress only, and 2 or more shows neither.
    /// The timer runs for 10 s intervals during the exchange, except on Win32 devices.
    /// </summary>
    public void DataExchange(byte SilentMode)
    { ATimer.Interval = 10000;
      ATimer.Enabled = (DeviceTyp != MAppConst.DeviceTyp.Win32);

      CreateXMLExportData(SilentMode);

      if (SilentMode < 2)
        CurrentForm.SetInfoLabel("Datenaustausch - bitte warten ...");
      DataExchangeHTTP(0, SilentMode);

      if (SilentMode < 2)
        CurrentForm.SetInfoLabel("Importdaten werden verarbeitet - bitte warten ...");
      // The && chain stops at the first step that fails, so status processing only runs after a
      // successful import.
      if (ImportData(SilentMode) && ReadSysData() && ExecAuftragStatus(SilentMode))
      { if (SilentMode < 2)
          CurrentStep = FixSteps[0];
      }

      // A second export and send-only pass runs when WdhTransferHTTP is set after the import.
      if (WdhTransferHTTP)
      { CreateXMLExportData(SilentMode);
        DataExchangeHTTP(2, SilentMode);
      }

      ATimer.Enabled = false;
      // A negative CurrentStep left by the steps above is reset to the first fixed step.
      if (CurrentStep < 0)
      { CurrentStep = FixSteps[0];
        if (SilentMode < 1)
          DB1.ShowSQLErrorMsg();
      }
    }

    public bool DataExchangeHTTP()
    { return DataExchangeHTTP(0, 0, 0); 
    }

    public bool DataExchangeHTTP(byte Mode)
    { return DataExchangeHTTP(Mode, 0, 0);
    }

    public bool DataExchangeHTTP(byte Mode, byte SilentMode)
    { return DataExchangeHTTP(Mode, SilentMode, 0);
    }

    /// <summary>
    /// Mode 0 sends and receives, Mode 1 only receives, Mode 2 only sends the export. UpdateMode 1
    /// or 2 limits the run to download 9 or 10 respectively; any other value skips both. Index -1
    /// synchronises the clock, 0 sends, and the remaining indices each download one file.
    /// </summary>
    public bool DataExchangeHTTP(byte Mode, byte SilentMode, byte UpdateMode)
    { bool qResult = true;
      int i, j, k;
      int rc = 0;
      string UserAgt = "_WebTransfer";
      string fName;
      string fName2 = string.Empty;
      string fAddress = string.Empty;
      string istr;
      HTTPClient hc = new HTTPClient();
      System.IO.FileStream fs;
      SqlCeDataReader qDyn = null;

      MainForm.ConnectRAS();
      // With default modes, the loop runs for indices -1, 0 to 7, 12 and 20.
      for (i = -1; i <= 20; i++)
      { try
        { if (UpdateMode == 1 && i != 9 || UpdateMode != 1 && i == 9 || UpdateMode == 2 && i != 10 || UpdateMode != 2 && i == 10)
            continue;

          if (Mode == 2 && i > 0)
            continue;

          if (i == 8 || i == 11 || (i > 12 && i < 20))
            continue;

          switch (i)
          { case 0:   fName = EDataTableName;
                      break;
            case 1:   fName = MAppTableName;
                      break;
            case 2:   fName = MAuftragTableName;
                      break;
            case 3:   fName = MDataTableName;
                      break;
            case 4:   fName = MonteurTableName;
                      break;
            case 5:   fName = MaterialTableName;
                      break;
            case 6:   fName = ProjectLVTableName;
                      break;
            case 7:   fName = MValueTableName;
                      break;
            case 9:   fName = "AGG-Handbuch";
                      break;
            case 10:  fName = "MSM";
                      break;
            case 12:  fName = MBlobTableName;
                      break;
            case 20:  fName = MDeviceTableName;
                      break;
            default:  fName = "";
                      break;
          }

          if (SilentMode < 2)
          { switch (i)
            { case -1:  CurrentForm.SetInfoLabel("Durchführung Zeitvergleich...");
                        break;
              case 0:   CurrentForm.SetInfoLabel(String.Format("{0} der Daten aus Datei {1}...", "Versand", fName));
                        break;
              default:  CurrentForm.SetInfoLabel(String.Format("{0} der Daten aus Datei {1}...", "Empfang", fName));
                        break;
            }
          }
          else
            Application.DoEvents();

          if (i >= 0)
          { switch (i)
            { case 0:   fName = DBDataPath + fName + XMLSuffix2;
                        break;
              case 9:   fName = DBDataPath + "AGGHB.sdf";
                        fName2 = fName + "_";
                        break;
              case 10:  // Create Download-URL-Part for MSM
                        fAddress = Sys.GetAssemblyFileShortName(MainAssembly).Replace(".exe", ".zip");
                        fName = DBDataPath + fAddress.Replace(".zip", ".cab");
                        fName2 = fName + "_";
                        fAddress = "&" + fAddress;
                        break;
              default:  fName = DBDataPath + fName + XMLSuffix;
                        fName2 = fName.Replace(XMLSuffix, XMLSuffix2);
                        break;
            }
            // The request code is i + 199, e.g. index 3 asks for "202".
            rc = 200;
          }

          hc.SetTimeout(120000);
          if (HTTPProxy != "")
            hc.SetProxy(HTTPProxy);
          if (i == 0)
          { if (Mode == 0 || Mode == 2)
            {  hc.SetUserAgent(UserAgt + 'P' + HTTPKonf);
               hc.Post(HTTPURL, fName);
               if (DB1.SQLSelect("Id,AuftragId,FeldId,FeldValue,CONVERT(FLOAT,Created)+2,Creator", EDataTableName,
                                 String.Format("(FeldId BETWEEN 50 AND 79) AND ((FeldBlob IS NULL) OR (CONVERT(NVARCHAR,FeldBlob) IN({0}))) AND (FeldBlob IS NOT NULL)", "'0','1'"), IdFieldName, ref qDyn))
               { j = 0;
                 while (qDyn.Read() && j < 41)
                 { fName = qDyn.GetQueryResultString(4);
                   if (System.IO.File.Exists(fName))
                   { j++;
                     if (SleepTime > 0)
                       Thread.Sleep(SleepTime);
                     if (SilentMode < 2)
                       CurrentForm.SetInfoLabel(String.Format("Foto Nr. {0} wird versendet...", j));
                     else
                       Application.DoEvents();
                     istr = "";
                     // Columns 1 to 6 are joined with '#' into the user agent string, and commas
                     // become dots so decimal values keep one separator.
                     for (k = 1; k < 7; k++)
                     { istr = istr + "#" + qDyn.GetQueryResultString(k).Replace(",", ".");
                     }
                     hc.SetUserAgent(UserAgt + 'Q' + HTTPKonf + istr);
                     // A successful post marks the row's FeldBlob as "2", so the photo is not
                     // selected again.
                     if (hc.Post(HTTPURL, qDyn.GetQueryResultString(4)))
                     { DB1.SQLUpdate(EDataTableName, String.Format("FeldBlob={0}", SysUtils.HKString("2")), String.Format(SysDataFmt2, qDyn.GetQueryResultString(1)));
                     }
                   }
                 }
               }
            }
          }
          else if (Mode == 0 || Mode == 1)
          { hc.SetUserAgent(UserAgt);
            if (i < 0)
            { fName = hc.Get(HTTPURL);
              // The plain GET returns the server time, which is then set as the device clock.
              Sys.SetSysTime(fName);
            }
            else
            { if (hc.GetResponseStream(HTTPURL + '?' + HTTPKonf + '&' + SysUtils.IntToStr(i + rc - 1) + fAddress))
              { using (fs = new System.IO.FileStream(fName2, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                { SysUtils.StreamCopy(fs, hc.ResponseStream);
                  fs.Close();
                }
                hc.CloseWebResponse();
                // Dekomprimierung des Export-Files
                if (!Compression.DecompressFile(fName2, fName))
                { MessageDlg.ShowErrorMsg("Fehler beim Komprimieren oder Dekomprimieren von Daten");
                }
                System.IO.File.Delete(fName2);
                // UpdateMode 2 starts the downloaded file as a program.
                if (UpdateMode == 2)
                { Sys.StartProcess(fName, "");
                }
              }
              else
              { qResult = false;
                // A failed download stops all later downloads.
                break;  // exit the outer "for" loop, if problems occurs
              }
            }
          }
        }
        catch
        { qResult = false;
          // Any exception postpones automatic transfer by 30 minutes and stores that time under
          // device key 16. A send error still lets the downloads run; a receive error ends the
          // loop.
          NextTransfer = DateTime.Now.AddMinutes(30);
          UpdateDeviceData(16, NextTransfer.ToString(), false);
          if (i == 0)
          { if (SilentMode < 1)
              MessageDlg.ShowErrorMsg(String.Format("Beim {0} der Daten ist ein Fehler aufgetreten! Bitte beenden Sie das Programm und versuchen es später erneut!", "Versand"));
          }
          else
          { if (SilentMode < 1)
              MessageDlg.ShowErrorMsg(String.Format("Beim {0} der Daten ist ein Fehler aufgetreten! Bitte beenden Sie das Programm und versuchen es später erneut!", "Empfang"));
            break;
          }
        }
      }
      SQLUtilsCE.DisposeReader(qDyn);
      MainForm.DisconnectRAS();
      return qResult;
    }

    public void AutoTransferHTTP()
    { AutoTransferHTTP(false);
    }

    /// <summary>
    /// A full exchange runs once NextTransfer has passed. Before that, devices with property bit
    /// 128 can still send without receiving, but only when SendOnly is set and the call is not
    /// timer-driven.
    /// </summary>
    public void AutoTransferHTTP(bool SendOnly)
    { if (CanTransferHTTP)
      { if (DateTime.Now > NextTransfer)
        { DataExchange();
          CurrentStep = FixSteps[1];
        }
        else if ((DeviceProperties & 128) == 128)
        { if (SendOnly && !TransferByTimer)
          { CreateXMLExportData();
            CurrentForm.SetInfoLabel("Datenaustausch - bitte warten ...");
            DataExchangeHTTP(2, 1);
          }
        }
      }
    }

    /// <summary>
    /// Sends the GPS fix as query "?HTTPKonf&amp;-99&amp;" with licence, installer, position and
    /// speed, comma-separated. '#' in the position text becomes a comma and spaces are encoded as
    /// %20.
    /// </summary>
    public void GPSTransferHTTP()
    { HTTPClient hc = new HTTPClient();
      string s = MainForm.GPSResult.Text;
      string gurl = "?" + HTTPKonf + "&-99&";
      s = s.Replace("#", ",");
      s = s.Replace(" ", "%20");
      gurl = gurl + SysUtils.IntToStr(LizenzId) + "," + SysUtils.IntToStr(Monteur) + "," + s + "," +
             SysUtils.FloatToStr2(MainForm.GPSResult.Speed * 0.51444);
      hc.SetUserAgent("_WebTransfer");
      hc.SetTimeout(8000);
      if (HTTPProxy != "")
        hc.SetProxy(HTTPProxy);
      // Errors are ignored, so a failed GPS upload never interrupts the user.
      try
      { hc.Get(HTTPURL + gurl);
      }
      catch
      { }
    }

    /// <summary>
    /// Copies the database file to the SD card. DB1 is disconnected first so the file can be read;
    /// ReConnect chooses whether it is opened again afterwards.
    /// </summary>
    public bool DataSaveSDCard(bool ReConnect)
    { bool result = false;

      if (DB1.Connected)
        DB1.DisConnect();
      if (SDCardPath != "")
      { try
        { System.IO.File.Delete(SDCardPath + DefaultDBName);
          // CreateNew needs the earlier file deleted first. The copy reads in 32768-byte blocks;
          // 100000 bytes take four passes, the last reading 1696 bytes.
          using (System.IO.FileStream fs1 = new System.IO.FileStream(SDCardPath + DefaultDBName, System.IO.FileMode.CreateNew))
          using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs1))
          using (System.IO.FileStream fs2 = new System.IO.FileStream(DB1.DataSource, System.IO.FileMode.Open, System.IO.FileAccess.Read))
          using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs2))

          { for (int i = (int)fs2.Length; i > 0; i -= 32768)
              bw.Write(br.ReadBytes(32768));
          }
          // A second copy gets a random prefix from 0 to 99 and overwrites an older copy with the
          // same prefix, so at most 100 such copies exist.
          System.IO.File.Copy(SDCardPath + DefaultDBName, SDCardPath + SysUtils.IntToStr(new Random().Next(0, 100)) + '_' + DefaultDBName, true);
          result = true;
        }
        catch
        { MessageDlg.ShowErrorMsg("Beim Sichern der Datenbank ist ein Fehler aufgetreten!");
        }
      }
      if (ReConnect && !DB1.Connect())
        MessageDlg.ShowErrorMsg("Bitte prüfen Sie, ob die mobile Datenbank durch ein anderes Programm verwendet wird!");

      return result;
    }

    /// <summary>
    /// Deletes the photo files listed in an order's EData rows whose blob marker is "3"; column 3
    /// holds the file path. Does nothing while FotoDeleteModus is 0.
    /// </summary>
    public void DeleteBlobFiles(int AuftragId)
    { if (FotoDeleteModus != 0)  // 0 = self deleting fotos are disabled
      { SqlCeDataReader qDyn = null;
        string fName;
        string whereStr = String.Format(AuftragIdFmt, AuftragId);
        bool retVal = DB1.SQLSelect(MDataFields2, EDataTableName, whereStr + " AND " + String.Format(EDataBlobFmt, SysUtils.HKString("3")), "", ref qDyn);
        if (retVal)
        { while (qDyn.Read())
          { fName = qDyn.GetQueryResultString(3);
            if (System.IO.File.Exists(fName))
              System.IO.File.Delete(fName);
          }
        }
        SQLUtilsCE.DisposeReader(qDyn);
      }
    }

    /// <summary>
    /// Resets device keys 13 and 14 to "0" together with the in-memory export counters. It then
    /// removes orders with status "5" whose newest EData entry is more than 28 days old, and
    /// finally compacts the database on PocketPC.
    /// </summary>
    public bool SystemMaintenance()
    { bool retVal;
      SqlCeDataReader qAuftrag = null, qDyn = null;
      string strVal = "0";

      retVal = UpdateDeviceData(13, strVal, false);
      if (retVal)
        retVal = UpdateDeviceData(14, strVal, false);
      if (retVal)
      { LastExportId = 0;
        MaxEDataFileSize = 0;
      }

      if (retVal)
      { if (DB1.SQLSelect(MAuftragFields, MAuftragTableName, String.Format(StatusFmt, SysUtils.HKString("5")), "", ref qAuftrag))
        { while (retVal && qAuftrag.Read())
          { strVal = String.Format(AuftragIdFmt, qAuftrag.GetQueryResultInt(1));
            if (DB1.SQLSelect("DATEDIFF(dd,MAX(Created),GETDATE())", EDataTableName, strVal, "", ref qDyn))
            { if (qDyn.Read() && qDyn.GetQueryResultInt(1) > 28)
              { DeleteBlobFiles(qAuftrag.GetQueryResultInt(1));
                if ((retVal = DB1.SQLDelete(EDataTableName, strVal)))
                  retVal = DB1.SQLDelete(MDataTableName, strVal);
                if (retVal)
                  retVal = DB1.SQLDelete(MAuftragTableName, strVal);
              }
              SQLUtilsCE.DisposeReader(qDyn);
            }
            // A failed delete also ends the order loop through retVal, so later orders are left
            // alone.
            if (!retVal)
              DB1.ShowSQLErrorMsg();
          }
        }
        SQLUtilsCE.DisposeReader(qAuftrag);
      }
      if (retVal && DeviceTyp == MAppConst.DeviceTyp.PocketPC)
        DB1.CompactSQLCEDatabase(DB1.Password);
      return retVal;
    }
  }
}
