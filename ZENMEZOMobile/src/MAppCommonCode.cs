/*
 * Resolves text templates into values and fills UI lists for a step-driven mobile form, reading
 * SQL Server CE data through DB1 and a per-folder database opened in DB2. GetAppTableValue is the
 * core: after default parameter substitution, a string marked SQL or ESQL is run as a query, the
 * first column of the first row is returned and, if a target collection is given, one item per row
 * is added to it; other strings come back as substituted text. GetControlValue reads the control
 * described by the current QAppForm row, checks it and maps it through GetAppTableValue, then
 * evaluates rule and result templates that set NextStep and append to StepResults. GetFieldValue
 * supplies stored field values to it, and CreateAuftragTree loads a TreeView level by level from
 * queries. QAppForm must already be positioned on the row of the current control, and ValueList,
 * CValue0 and MVarParams are shared between these methods.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data.SqlServerCe;
using System.Drawing;

using mirabyte.Mobile.TouchControls2;

using ZENMEZO.Common;
using ZENMEZO.Common.TouchControls;
using ZENMEZO.Data;

using ZENMEZO.Mobile.Properties;

namespace ZENMEZO.Mobile
{
    public partial class MAppCommon
    {
        //------------Allgemeine Functionen-----------------------------------------------
        public string GetAppTableValue(string Str, object Strings)
        {
            string AppTableValue;										// für Rückgabe Wert aus der Abfrage
            // Despite its comment, Z counts the result rows read so far; it decides whether the
            // first value is taken and whether the empty-result handling runs.
            int Z = 0;													// für Zahl der zurückgegebenen Felder
            // M holds the column count of the result; every optional column below is read only
            // when M is large enough to contain it.
            int M = 0;													// für Zahl der zurückgegebenen Felder 2
            SqlCeDataReader Q = null;									// für Abfrage
            bool DoExec = false;										// für Ausführung Ergebnis zurückgegeben
            bool NoExec = false;										// für Ausführung, Ergebnis nicht zurückgegeben
            bool MultiField;                                            // N Spalten zurückbringen
            string DBName;                                              	// für abgetrennte Datenmenge
            //--------------------------------------------------------------------------
            AppTableValue = ReplaceDefaultParams(Str);              // Standrad params aus den Histroy
            try
            {//--------------------------------------------------------------------------
                // An empty string after substitution skips all work and is returned as "".
                if (AppTableValue != "")										// nur wenn ein Format zu verrechnen ist
                {
                    // IsSpecialString takes the text by ref; on this path the text passed to DB1
                    // afterwards is treated as the statement to run.
                    if (IsSpecialString(ref AppTableValue, "SQL")) 				// SQL-Anweisung aus Anwendung
                    {
                        DB1.SQLExecStatement = AppTableValue;
                        // ExecSQLServer hands back the reader through Q; a failed execution sets
                        // NoExec, which later turns the result into "k.A.".
                        DoExec = DB1.ExecSQLServer(ref Q);
                        NoExec = !DoExec;
                    }
                    //--------------------------------------------------------------------------
                    if (IsSpecialString(ref AppTableValue, "ESQL")) 				// SQL-Anweisung, aber mit SQL-CE 
                    {                                                               // aus Datenordner
                        // The text after the ESQL marker must begin with a database name followed
                        // by ":". For example, "Kunden:SELECT ..." gives DBName "Kunden". Without
                        // a colon IndexOf returns -1, Substring throws, and the catch returns
                        // "k.A.".
                        DBName = AppTableValue.Substring(0, AppTableValue.IndexOf(":"));  // Dateiname der Ordner-Datenbank
                        // The database file is located by name in the data folder, e.g. DBDataPath
                        // + "Kunden.sdf".
                        DB2.DataSource = DBDataPath + DBName + ".sdf";                    // Datenordner-Datenbank 

                        // The statement is only run after a successful connect and a second marker
                        // test with DBName itself; if either fails, DoExec stays false and the DB2
                        // connection is closed near the end.
                        if (DB2.Connect())
                            if (IsSpecialString(ref AppTableValue, DBName))           // SQL-Anweisung, nur mit SQL-CE 
                            {
                                DB2.SQLExecStatement = AppTableValue;           // SQL-Anweisung
                                DoExec = DB2.ExecSQLServer(ref Q);
                                NoExec = !DoExec;
                            }
                    }
                    if (DoExec)
                    {
                        // With more than one column, ValueList is cleared and receives column 2 of
                        // every row. This lets a caller show column 1 to the user and later map
                        // the selected index to the hidden value.
                        M = SQLUtilsCE.GetQueryColumns(Q);
                        MultiField = M > 1;
                        if (MultiField)                                       // zwei(mehrere ) Spalte zurückbringen
                            ValueList.Clear();
                        // Example with Strings set to a ComboBox collection and rows
                        // ("Berlin","10"), ("Hamburg","20"): the method returns "Berlin", the
                        // combo gets both names, and ValueList becomes ["10","20"].
                        while (Q.Read())                                    // Liste zu holen.
                        {
                            Z++;											// Zähler der Datensätze
                            // Only the first row's column 1 becomes the return value; later rows
                            // only feed the collections.
                            if (Z == 1)                                     // erste Zeile der Ausgabe
                                AppTableValue = SQLUtilsCE.GetQueryResultString(Q, 1);
                            // When no target collection is given, the loop breaks after the first
                            // row, so ValueList is cleared for a multi-column result but receives
                            // no entries.
                            if (Strings != null)                            // Liste holen.
                            {
                                if (Strings is ArrayList)                       // Liste Array holen
                                {
                                    // When the caller passes ValueList itself and the result has
                                    // several columns, column 1 is not added, because column 2 is
                                    // added to the same list at the end of the iteration. This
                                    // keeps exactly one entry per row.
                                    if (!MultiField || Strings != ValueList)    // ValueList takes column 2 below
                                        (Strings as ArrayList).Add
                                            (SQLUtilsCE.GetQueryResultString(Q, 1));
                                }
                                else if (Strings is ComboBox.ObjectCollection)  // Liste für ComboBox
                                    (Strings as ComboBox.ObjectCollection).Add
                                        (SQLUtilsCE.GetQueryResultString(Q, 1));
                                else if (Strings is ListBox.ObjectCollection)   // Liste für ListBox
                                    (Strings as ListBox.ObjectCollection).Add
                                        (SQLUtilsCE.GetQueryResultString(Q, 1));
                                else if (Strings is ListView.ListViewItemCollection)    // Liste für ListView
                                {
                                    // The item is added to the ListView before its colours are
                                    // set, because the fallback colours read LItem.ListView, which
                                    // is only set once the item belongs to a list.
                                    ListViewItem LItem = new System.Windows.Forms.ListViewItem(
                                        SQLUtilsCE.GetQueryResultString(Q, 1));
                                    (Strings as ListView.ListViewItemCollection).Add(LItem);
                                    // Column 3 is a numeric colour code for the text, 0 when it is
                                    // not a number. Column 4 is the background, with 0x00FFFFFF as
                                    // the default when it does not parse. Missing columns fall
                                    // back to the ListView's own colours.
                                    if (M > 2)
                                    {
                                        LItem.ForeColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 3), 0));
                                    }
                                    else
                                    {
                                        LItem.ForeColor = LItem.ListView.ForeColor;
                                    }
                                    if (M > 3)
                                    {
                                        LItem.BackColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 4), 0x00FFFFFF));
                                    }
                                    else
                                    {
                                        LItem.BackColor = LItem.ListView.BackColor;
                                    }
                                }
                                else if (Strings is TouchListDefaultBox)    // Liste für TouchListBox
                                {

                                    TouchListMultilineItem TLItem;
                                    // Column 9 chooses the item kind: "B" builds a clickable item,
                                    // "C" a check item, and anything else, including results with
                                    // nine or fewer columns, a multiline item. Because M > 8 is
                                    // tested first, columns 1 to 9 are known to exist in the two
                                    // special branches.
                                    if ((M > 8) && (SQLUtilsCE.GetQueryResultString(Q, 9) == "B"))
                                    {
                                        // Layout for "B" rows: 1 text, 3 text colour, 4
                                        // background, 5 numeric id, 6 value, 7 subtext, 8 subtext
                                        // colour, and optionally 10 as the next step.
                                        TouchListClickItem TLCItem = new TouchListClickItem(Strings as TouchListDefaultBox);   // mit Breite 31.12 und Klick

                                        // Height scales with the screen factor. With ScreenFaktor
                                        // 2 the item is 80 pixels tall, and 120 once a subtext
                                        // makes it 1.5 times as tall.
                                        TLCItem.Height = (int)(40 * CurrentForm.ScreenFaktor);

                                        TLCItem.Text = SQLUtilsCE.GetQueryResultString(Q, 1);
                                        // ItemValue is assigned again from column 6 below, so
                                        // column 6 is what the item holds when it is added.
                                        TLCItem.ItemValue = SQLUtilsCE.GetQueryResultString(Q, 2);
                                        TLCItem.TextFontColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 3), 0));
                                        // The text uses the list's font family at 10 points, bold,
                                        // whatever size the list font has.
                                        TLCItem.TextFont = new Font(TLCItem.TouchListBox.Font.Name, 10, FontStyle.Bold);
                                        if (SQLUtilsCE.GetQueryResultString(Q, 4) != "")
                                        {
                                            // A background colour and the list's back colour as
                                            // the second colour are set only when column 4 is not
                                            // empty; otherwise the item keeps its own defaults.
                                            TLCItem.BackgroundColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 4), 0x00FFFFFF));
                                            TLCItem.BackgroundColor2 = TLCItem.TouchListBox.BackColor;
                                        }
                                        // A non-numeric column 5 gives an id of 0.
                                        TLCItem.ItemValueId = SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 5), 0);
                                        TLCItem.ItemValue = SQLUtilsCE.GetQueryResultString(Q, 6);
                                        TLCItem.SubText = SQLUtilsCE.GetQueryResultString(Q, 7);
                                        // An unparsable subtext colour falls back to the code
                                        // 0x00008000.
                                        TLCItem.SubTextFontColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 8), 0x00008000));
                                        TLCItem.ShowSubText = (TLCItem.SubText != "");
                                        if (TLCItem.ShowSubText)
                                            TLCItem.Height = (int)(1.5 * TLCItem.Height);
                                        // Clicks on these items are routed to
                                        // OnAppTableValueListClick, which can then read ItemValue,
                                        // ItemValueId and ItemNextStep.
                                        TLCItem.OnItemClick += new TouchListItem.ItemClick(OnAppTableValueListClick);
                                        // The next-step number is read only when a tenth column
                                        // exists; otherwise the item keeps its default.
                                        if (M > 9)
                                            TLCItem.ItemNextStep = SQLUtilsCE.GetQueryResultInt(Q, 10);     // nächster Schritt
                                        (Strings as TouchListDefaultBox).Items.Add(TLCItem);                    // an die Liste.
                                    }
                                    else if ((M > 8) && (SQLUtilsCE.GetQueryResultString(Q, 9) == "C"))
                                    {

                                        // Layout for "C" rows: 1 text, 2 value stored when
                                        // checked, 3 text colour, 4 alternate background, 5
                                        // checked flag.
                                        TouchListDefaultCheckItem TLCHItem = new TouchListDefaultCheckItem(Strings as TouchListDefaultBox);   // mit Checkbox

                                        TLCHItem.Height = (int)(40 * CurrentForm.ScreenFaktor);

                                        TLCHItem.Text = SQLUtilsCE.GetQueryResultString(Q, 1);
                                        TLCHItem.CheckedValue = SQLUtilsCE.GetQueryResultString(Q, 2);
                                        TLCHItem.TextFontColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 3), 0));
                                        // The count is taken before this item is added, so the
                                        // 2nd, 4th and later even-positioned rows get the column 4
                                        // colour and the others get the list's background, which
                                        // gives striped rows.
                                        if (TLCHItem.TouchListBox.Items.Count % 2 == 1)
                                            TLCHItem.BackgroundColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 4), 0x00FFFFFF));
                                        else
                                            TLCHItem.BackgroundColor = TLCHItem.TouchListBox.BackColor;
                                        // A value beginning with "J" marks the box as checked; any
                                        // other value, including an empty one, leaves it
                                        // unchecked.
                                        TLCHItem.Checked = (SQLUtilsCE.GetQueryResultString(Q, 5).StartsWith("J"));
                                        // The text position is set with fixed layout arguments
                                        // against the list width before the item is added.
                                        CurrentForm.SetTLItemTextPosition(TLCHItem.TextPosition, TLCHItem.TouchListBox.Width, 40, 5, -1, 0);// Besondere Parameter Zuweisung

                                        (Strings as TouchListDefaultBox).Items.Add(TLCHItem);                    // an die Liste.
                                    }
                                    else
                                    {
                                        // The multiline item is the default row kind. Each
                                        // optional colour below is read only when its column
                                        // exists and is not empty, and fixed colours are used
                                        // otherwise.
                                        TLItem = new TouchListMultilineItem(Strings as TouchListDefaultBox);   // ohne breite 31.12

                                        // Default rows are 50 units high, scaled by the screen
                                        // factor, compared with 40 for the special kinds.
                                        TLItem.Height = (int)(50 * CurrentForm.ScreenFaktor);

                                        TLItem.Text = SQLUtilsCE.GetQueryResultString(Q, 1);
                                        // Column 2 is kept as TextValue. The "M" lookup below uses
                                        // it as its key.
                                        TLItem.TextValue = SQLUtilsCE.GetQueryResultString(Q, 2);
                                        if (M > 2)
                                            TLItem.TextFontColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 3), 0));
                                        else
                                            TLItem.TextFontColor = System.Drawing.Color.Black;
                                        // With no usable column 4, the item gets a fixed pale
                                        // green to pale yellow background pair.
                                        if ((M > 3) && (SQLUtilsCE.GetQueryResultString(Q, 4) != ""))
                                        {
                                            TLItem.BackgroundColor = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 4), 0x00FFFFFF));
                                            TLItem.BackgroundColor2 = System.Drawing.Color.FromArgb(0xFF, 0xFF, 0xCC);
                                        }
                                        else
                                        {
                                            TLItem.BackgroundColor = System.Drawing.Color.FromArgb(0xCC, 0xFF, 0xCC);
                                            TLItem.BackgroundColor2 = System.Drawing.Color.FromArgb(0xFF, 0xFF, 0xCC);
                                        }
                                        // Without a selected text colour in column 5, the normal
                                        // text colour is reused, so selection does not change the
                                        // text colour.
                                        if ((M > 4) && (SQLUtilsCE.GetQueryResultString(Q, 5) != ""))
                                            TLItem.TextFontColorSelected = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 5), 0));
                                        else
                                            TLItem.TextFontColorSelected = TLItem.TextFontColor;
                                        if ((M > 5) && (SQLUtilsCE.GetQueryResultString(Q, 6) != ""))
                                            TLItem.BackgroundColorSelected = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 6), 0x00FFFFFF));
                                        else
                                            TLItem.BackgroundColorSelected = System.Drawing.Color.FromArgb(0x33, 0xFF, 0xFF);
                                        // Both selected background colours are set to the same
                                        // value, so the selected item is drawn in a single colour.
                                        TLItem.BackgroundColorSelected2 = TLItem.BackgroundColorSelected;
                                        // SubText and its selected colour come from columns 7 and
                                        // 8. The colour defaults to green when column 8 is
                                        // missing, or to the code 0x00008000 when it does not
                                        // parse.
                                        if (M > 6)
                                            TLItem.SubText = SQLUtilsCE.GetQueryResultString(Q, 7);
                                        if (M > 7)
                                            TLItem.SubTextFontColorSelected = CurrentForm.GetColor(SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(Q, 8), 0x00008000));
                                        else
                                            TLItem.SubTextFontColorSelected = System.Drawing.Color.Green;

                                        // Icons are added only while CurrentStep is one of the
                                        // listed step numbers. The text is moved right to leave
                                        // room for an icon at the top left.
                                        if ((CurrentStep == 10) || (CurrentStep == 16) || (CurrentStep == 10010))
                                        {
                                            TLItem.TextPosition.LeftSpace = 28;
                                            TLItem.LeftIconPosition.LeftSpace = 1;
                                            TLItem.LeftIconPosition.TopSpace = 1;
                                            if (M > 8)
                                            {
                                                // Column 9 acts as a set of flag letters. "M"
                                                // fetches a detail text for this row's TextValue
                                                // from the MData table and shows an info icon. "T"
                                                // adds a phone icon.
                                                if (SQLUtilsCE.GetQueryResultString(Q, 9).IndexOf("M") > -1)
                                                {
                                                    SqlCeDataReader Q1 = null;
                                                    // The nested lookup uses its own reader Q1 on DB1
                                                    // while Q is still open. Its column 3 replaces
                                                    // SubText only when a row is found.
                                                    if ((DB1.SQLSelect(MAppCommon.MDataFields2, MAppCommon.MDataTableName,  // andere Datenordner 
                                                          String.Format(MAppCommon.MDataFmt, TLItem.TextValue, 40), "", ref Q1))
                                                        && Q1.Read())
                                                    {
                                                        TLItem.SubText = SQLUtilsCE.GetQueryResultString(Q1, 3);
                                                    }
                                                    // Q1 is disposed whether or not the lookup
                                                    // succeeded.
                                                    SQLUtilsCE.DisposeReader(Q1);
                                                    TLItem.LoadIcon(1, Resources.info);
                                                }

                                                // The phone icon goes into slot 1 when it is still
                                                // free and into slot 2 otherwise. A column 9 value
                                                // of "MT" therefore shows the info icon in slot 1
                                                // and the phone icon in slot 2.
                                                if (SQLUtilsCE.GetQueryResultString(Q, 9).IndexOf("T") > -1)
                                                {
                                                    if (TLItem.LeftIcon == null)
                                                        TLItem.LoadIcon(1, Resources.mphone24);
                                                    else
                                                        TLItem.LoadIcon(2, Resources.mphone24);
                                                }
                                            }
                                        }

                                        (Strings as TouchListDefaultBox).Items.Add(TLItem);                    // an die Liste.
                                    }
                                }
                                else
                                    MessageDlg.ShowErrorMsg(Strings.GetType().Name);
                            }
                            else
                                break;                                      // nur erster Wert gefragt
                            // Column 2 is appended for every row that reaches this point, for any
                            // target collection type, in the same order as the rows.
                            if (MultiField)                                       // zwei Spalte zurückbringen
                                ValueList.Add(SQLUtilsCE.GetQueryResultString(Q, 2));
                        }
                        // With no rows, the result becomes "k.A." and the standard collections are
                        // emptied. A TouchListDefaultBox target is not cleared here.
                        if (Z == 0)                                         // keine Zeile der Ausgabe
                        {
                            AppTableValue = "k.A.";
                            if (Strings is ArrayList)                       // Liste Array holen
                                (Strings as ArrayList).Clear();
                            else if (Strings is ComboBox.ObjectCollection)  // Liste für ComboBox
                                (Strings as ComboBox.ObjectCollection).Clear();
                            else if (Strings is ListBox.ObjectCollection)   // Liste für ListBox
                                (Strings as ListBox.ObjectCollection).Clear();
                            else if (Strings is ListView.ListViewItemCollection)    // Liste für ListView
                                (Strings as ListView.ListViewItemCollection).Clear();
                        }
                        // The reader is disposed only on the executed path. DB2 is closed here if
                        // the ESQL branch had opened it.
                        SQLUtilsCE.DisposeReader(Q);                      // Abfrage ist zu Ende.

                        if (DB2.Connected)
                            DB2.DisConnect();
                    }
                    // A failed execution on either database gives "k.A.".
                    if (NoExec)
                        AppTableValue = "k.A.";                                 // Fehlerabfall
                    // DB2 can still be open when it connected but the second marker test failed;
                    // it is closed here so the next ESQL call starts unconnected.
                    if (!DoExec && DB2.Connected)
                        DB2.DisConnect();
                }
            }
            catch
            {
                // When an exception occurs before any row was read, "k.A." is returned instead of
                // the statement text. If a row was already read, its first value is kept.
                if (Z == 0)                                                 // no row read: not the statement text
                    AppTableValue = "k.A.";
            }

            return AppTableValue;
        }
        //--------------------Stammdatenordner-----------------------------------
        public void CreateAuftragTree(TreeView ATreeView, TreeNode ATreeNode
            , bool Expand)
        {
            SqlCeDataReader Q = null;
            TreeNode NewNode;
            // The node's depth controls the query and the node text. Only parents with a level
            // below 3 get children loaded.
            int NodeLevel = GetTreeNodeLevel(ATreeNode);
            //----------------------------------------------
            ATreeView.BeginUpdate();
            // Children are queried only for the root or for a node without children yet, so
            // calling this again on a loaded node adds nothing and only handles selection and
            // visibility.
            if (NodeLevel < 3)
            {
                if ((ATreeNode == null) || (ATreeNode.Nodes.Count == 0))
                {
                    // GetAuftragSelectSQLCmd builds the query for the children of ATreeNode.
                    // Column 1 is the key text and column 2 is either a count or, at object level,
                    // the key stored in Tag.
                    DB1.SQLExecStatement = GetAuftragSelectSQLCmd(ATreeView, ATreeNode, false);
                    if (DB1.ExecSQLServer(ref Q))
                    {
                        while (Q.Read())
                        {
                            string SqlStr = SQLUtilsCE.GetQueryResultString(Q, 1);

                            if (ATreeNode == null)                                  // Root 
                            {
                                // Root entries read "text (count)". For example, a row
                                // ("Nord","12") produces the node "Nord (12)" with Tag "Nord".
                                ATreeView.Nodes.Add(string.Format("{0} ({1})"
                                    , SqlStr, SQLUtilsCE.GetQueryResultString(Q, 2)));    // Anzahlangabe
                                // Nodes.Add returns nothing that is used here, so the new node is
                                // taken as the last entry of the collection.
                                NewNode = ATreeView.Nodes[ATreeView.Nodes.Count - 1];
                            }
                            else
                            {                                                       // Level 1-4
                                string SqlStr2 = SqlStr;
                                // Below a level 1 parent, the shown text passes through GetHNrStr,
                                // but the Tag keeps the raw column 1 value.
                                if (NodeLevel == 1)                                // erste Subdivision 
                                    SqlStr2 = GetHNrStr(SqlStr);
                                if (NodeLevel < 2)                                     // nach 2.Subdivision
                                    ATreeNode.Nodes.Add(String.Format("{0} ({1})"
                                    , SqlStr2, SQLUtilsCE.GetQueryResultString(Q, 2)));    // Anzahlangabe
                                else
                                {                                               // Objektlevel ohne Anzahl
                                    // At object level the node shows column 1 without a count, and
                                    // its Tag becomes column 2 instead.
                                    ATreeNode.Nodes.Add(SqlStr);
                                    SqlStr = SQLUtilsCE.GetQueryResultString(Q, 2);
                                }
                                NewNode = ATreeNode.Nodes[ATreeNode.Nodes.Count - 1];
                            }

                            // The Tag holds the raw key. It is compared with the remembered
                            // selection below and can be used by later queries for this node's
                            // children.
                            NewNode.Tag = SqlStr;
                            if (NodeLevel < 2)                                         // nach 2.Subdivision
                            {
                                // MVarParams[17 + level] holds the remembered key for this level.
                                // A match selects the node and recurses with expansion, which
                                // rebuilds the path to the previous selection one level at a time.
                                if (this.MVarParams[17 + NodeLevel] == SqlStr)
                                {
                                    ATreeView.SelectedNode = NewNode;
                                    CreateAuftragTree(ATreeView, NewNode, true);
                                }
                                else if (this.MVarParams[16] == null
                                    && ATreeNode == null
                                    && ATreeView.Nodes.Count == 1)
                                    CreateAuftragTree(ATreeView, NewNode, false);


                            }
                        }
                    }
                }
            }
            // Every call, including each recursive one, makes its own BeginUpdate and EndUpdate
            // pair, so the nested calls stay balanced.
            ATreeView.EndUpdate();
            SQLUtilsCE.DisposeReader(Q);

            // This runs after every recursive call as well, so each level of a restored path is
            // expanded if requested and scrolled into view.
            if (ATreeView.SelectedNode != null)
            {
                if (Expand)
                    ATreeView.SelectedNode.Expand();

                ATreeView.SelectedNode.EnsureVisible();
            }
        }
        //--------------------------------------------------------------------
        public string GetFieldValue()                                           // Wert aus dem Datenpuffer holen,
        {                                                                       // wenn vorhanden
            // The result is "" for a field id of zero, for ids from -7 to -1, when no row exists,
            // and after any exception.
            string RetString = "";
            int FeldId, FeldIdWithOffset;
            SqlCeDataReader Q = null;

            try
            {
                // Column 15 of the current QAppForm row is the field id. Positive ids refer to
                // order data, and ids below -7 refer to device settings.
                FeldId = SQLUtilsCE.GetQueryResultInt(QAppForm, 15);            // Feldid
                if (FeldId > 0)
                {
                    // The offset is appended as digits, not added. FeldId 12 with offset 3 gives
                    // 123. If the joined digits do not parse as an int, the plain id is used
                    // instead.
                    if (FieldIdOffset > 0)                                      // Offset vorhanden 
                        FeldIdWithOffset = SysUtils.StrToIntDef(SysUtils.IntToStr(FeldId) + SysUtils.IntToStr(FieldIdOffset), FeldId);
                    else
                        FeldIdWithOffset = FeldId;

                    // Both ids are searched for the current Auftrag, but only the first row read
                    // is used, so which id wins depends on the row order set by the FeldId
                    // argument.
                    if (DB1.SQLSelect(MAppCommon.FeldValueFieldName, MAppCommon.MDataTableName,
                          String.Format("(AuftragId={0}) and (FeldId={1} or FeldId={2})", Auftrag, FeldId, FeldIdWithOffset),
                          "FeldId", ref Q))
                    {
                        if (Q.Read())
                            RetString = SQLUtilsCE.GetQueryResultString(Q, 1);
                    }
                    else
                    {
                        // A failed query shows the database error and leaves the result "".
                        DB1.ShowSQLErrorMsg();
                    }

                    SQLUtilsCE.DisposeReader(Q);
                }
                else if (FeldId < -7)
                {
                    // Negative ids are turned positive for the device table lookup, and column 2
                    // of the first row is returned.
                    if (DB1.SQLSelect(MAppCommon.SysDataFields, MAppCommon.MDeviceTableName,
                        String.Format(MAppCommon.SysDataFmt2, -FeldId), "", ref Q))
                    {
                        if (Q.Read())
                            RetString = SQLUtilsCE.GetQueryResultString(Q, 2);
                    }
                    else
                    {
                        DB1.ShowSQLErrorMsg();
                    }

                    SQLUtilsCE.DisposeReader(Q);
                }
            }
            catch
            {

            }
            return RetString;
        }
        //------------Kontorldaten ermittlen--------------------------------------------
        public string GetControlValue(int BtnTyp, ref bool Valid)
        {
            // Returns the checked and mapped value of the control described by the current
            // QAppForm row. Valid reports whether the input passed, and on failure NextStep is
            // held at CurrentStep.
            string ControlValue = string.Empty;						 // TextBox.Text export value
            string Str0 = string.Empty;
            string MaskStr = string.Empty;							 // Mask Check exception message 
            string ExMsg;											 // Mask Check exception message 
            int nValue, SelIndex, RuleStep, CTyp;
            Control TextControl = null;
            TouchListItem TLItem = null;

            /// Wert holen, erst Control feststellen.
            /// bei SDaten und SGeraet wird FeldValue-Feld aus MData geholt.
            /// Im Datenbank Eintragfeld sollen zwei Werte eingesetzt werden können:
            /// Datenbankwert als Ausgangswert(CValue0) globale variable $9 - $0 
            /// und dieses wird nach den Regel ( ControlRule) geändert.

            try
            {
                // ValueList is cleared first so that the index mapping below only sees values
                // produced during this call.
                ValueList.Clear();									// am Anfang löschen
                CValue0 = string.Empty;								//
                // Column 5 encodes the control: the hundreds give its kind, and the full number
                // identifies it on the form. For example, 512 is a combobox and 1099 is the
                // signature box.
                CTyp = SQLUtilsCE.GetQueryResultInt(QAppForm, 5);				// CTyp holen von Feldid

                if (CTyp > 0)
                {
                    // Kind 14 means the control sits inside a touch list. The real control number
                    // then comes from column 20, and the list itself from column 6.
                    if ((CTyp / 100) == 14)     // Touchlistbox-Control und Control in der Touchlistbox
                    {
                        CTyp = SQLUtilsCE.GetQueryResultInt(QAppForm, 20);          // Control Id holen

                        TextControl = CurrentForm.GetControl(SQLUtilsCE.GetQueryResultInt(QAppForm, 6));
                        if (TextControl is TouchListDefaultBox)                       // TouchListBox
                        {
                            for (int i = 0; i < (TextControl as TouchListDefaultBox).Items.Count; i++)
                            {
                                TLItem = (TextControl as TouchListDefaultBox).Items[i];

                                // An item matches when its Tag is an ArrayList whose second
                                // element, as text, equals the control number.
                                if ((TLItem.Tag is ArrayList) &&
                                    (TLItem.Tag as ArrayList).Count > 1 &&
                                    (TLItem.Tag as ArrayList)[1].ToString() == SysUtils.IntToStr(CTyp))
                                    break;
                                // TLItem is reset on every miss, so after the loop it is either
                                // the matching item or null.
                                TLItem = null;
                            }
                        }
                        //----------------------------------
                        if (TLItem is TouchListControlItem)
                            TextControl = (TLItem as TouchListControlItem).ItemControl;
                        else
                            TextControl = null;
                    }
                    //------------------------------------
                    else
                        TextControl = CurrentForm.GetControl(CTyp);

                    // Column 18 is an optional input mask and column 19 the message shown when the
                    // check fails, with a fixed German default.
                    MaskStr = SQLUtilsCE.GetQueryResultString(QAppForm, 18);
                    ExMsg = SQLUtilsCE.GetQueryResultString(QAppForm, 19);
                    if (ExMsg.Trim() == "")
                        ExMsg = "Die Eingabe ist nicht gültig!";

                    nValue = CTyp / 100;
                    Valid = false;
                    // Kinds 0, 2, 7 and 13 are always valid. Comboboxes and list views need a
                    // selection, radio buttons need to be checked, and stand-alone checkboxes must
                    // not be indeterminate. Every other kind starts invalid. A positive BtnTyp
                    // later overrides all of this: Valid is then true only when BtnTyp equals
                    // CTyp.
                    switch (nValue)  // 0,2,7,13
                    {
                        case 0:
                        case 2:                         // Edit, Label
                        case 7:                         // DateTimePicker
                        case 13:                        // Numeric
                            Valid = true;
                            break;
                        default:
                            if (nValue == 5)            // Combobox
                            {
                                if (TextControl != null)
                                    Valid = (TextControl as ComboBox).SelectedIndex >= 0;
                            }
                            else if (nValue == 6)       // Listview
                            {
                                if (TextControl != null)
                                {
                                    // Numbers above 650 within kind 6 are touch lists that use
                                    // SelectedIndex2; the lower numbers are standard ListViews.
                                    if (CTyp > 650)
                                        Valid = (TextControl as TouchListDefaultBox).SelectedIndex2 >= 0;
                                    else
                                        Valid = (TextControl as ListView).SelectedIndices.Count > 0;
                                }
                            }
                            else if (nValue == 8)       // Radiobutton
                            {
                                // A radio button inside a touch list is read from its list item.
                                // Otherwise the form control is used.
                                if (TLItem != null)
                                    Valid = (TLItem as TouchListDefaultRadioItem).Checked;
                                else
                                    Valid = (TextControl as MAppRadioButton).Checked;
                            }
                            else if (nValue == 9)       // Checkbox
                            {
                                // A checkbox inside a touch list counts as valid in either state.
                                if (TLItem != null)
                                    Valid = true;
                                else
                                    Valid = (TextControl as MAppCheckBox).CheckState !=
                                        CheckState.Indeterminate;

                            }
                            break;
                    }
                    //  Unterschrift

                    if (CTyp == 1099 && TextControl != null)
                    {
                        // The signature box is valid only when it reports a completed signature,
                        // which replaces the result of the switch.
                        Valid = (TextControl as MAppSignumBox).SignumOk;
                    }

                    //-------------------------
                    if (BtnTyp > 0)
                        Valid = BtnTyp == CTyp;
                    //--------------------------
                    if (nValue == 20)        // globale Int-Variable holen
                    {
                        // Kind 20 fills global variable CTyp % 100. For example, control 2003
                        // writes MVarParams[3]. The source is a label's text when column 6 names a
                        // kind 2 control. Otherwise it is the stored field value or, if that is
                        // empty, the column 7 template result.
                        nValue = SQLUtilsCE.GetQueryResultInt(QAppForm, 6);
                        if (nValue / 100 == 2)  // Label
                            CValue0 = (CurrentForm.GetControl(nValue)).Text;	// text  
                        else
                        {
                            CValue0 = GetFieldValue();                      // ausgewählte FieldValue in
                                                                                // Touchlistbox die/diese
                            Str0 = SQLUtilsCE.GetQueryResultString(QAppForm, 7);
                            // This evaluation also fills ValueList when the template returns
                            // several columns, and its result stays in Str0 for the mapping below.
                            Str0 = GetAppTableValue(Str0, ValueList);
                            if (CValue0 == "")
                                CValue0 = Str0;
                        }
                        this.MVarParams[CTyp % 100] = CValue0;       // 20.+ 0..9
                    }
                    //-------------------------
                    if (Valid)
                    {
                        // SelIndex stays -1 for kinds without a selection, so CIndex becomes "-1"
                        // and no ValueList mapping takes place.
                        SelIndex = -1;
                        nValue = CTyp / 100;
                        // For text-like kinds, the control text goes into Str0 as well as CValue0.
                        // A non-empty entry is then used as the template itself instead of column
                        // 7.
                        if (TextControl != null && (nValue == 2 || nValue == 7 || nValue == 13))
                        {                                   // Text, DateTimePicker, NumericPicker
                            // A touch text box wraps an inner TextBox, and the text is read from
                            // that inner control.
                            if (TextControl is TouchTextBox)
                                TextControl = (TextControl as TouchTextBox).TextBox;

                            Str0 = TextControl.Text;
                            CValue0 = Str0;         // Wert an die globale Variable
                        }
                        else if (TextControl != null && nValue == 5)        // Combobox
                        {
                            CValue0 = TextControl.Text;
                            SelIndex = (TextControl as ComboBox).SelectedIndex;
                        }
                        else if (TextControl != null && nValue == 6)   // Listview
                        {
                            if (CTyp > 650)
                            {
                                SelIndex = (TextControl as TouchListDefaultBox).SelectedIndex2;
                                CValue0 = (TextControl as TouchListDefaultBox).GetSelectedText();
                            }
                            else
                            {
                                // Index 0 of the selection is used. If nothing is selected, the
                                // exception is caught at the end and Valid becomes false.
                                SelIndex = (TextControl as ListView).SelectedIndices[0];
                                CValue0 = (TextControl as ListView).Items[SelIndex].Text;
                            }
                        }
                        else if (nValue == 8)   // Radiobutton
                        {
                            // Without a matching item or control, a radio button yields "1" and a
                            // checkbox yields "0".
                            if (TLItem != null && TLItem is TouchListDefaultRadioItem)
                                CValue0 = (TLItem as TouchListDefaultRadioItem).CheckedValue;
                            else if (TextControl != null && TextControl is MAppRadioButton)
                                CValue0 = (TextControl as MAppRadioButton).CheckedValue;
                            else
                                CValue0 = "1";
                        }
                        else if (nValue == 9)   // Checkbox
                        {
                            if (TLItem != null && TLItem is TouchListDefaultCheckItem)
                            {
                                if ((TLItem as TouchListDefaultCheckItem).Checked)
                                    CValue0 = (TLItem as TouchListDefaultCheckItem).CheckedValue;
                                else
                                    CValue0 = (TLItem as TouchListDefaultCheckItem).UnCheckedValue;
                            }
                            else if (TextControl != null && TextControl is MAppCheckBox)
                            {
                                if ((TextControl as MAppCheckBox).Checked)
                                    CValue0 = (TextControl as MAppCheckBox).CheckedValue;
                                else
                                    CValue0 = (TextControl as MAppCheckBox).UnCheckedValue;
                            }
                            else
                                CValue0 = "0";
                        }
                        else
                            CValue0 = "";
                        //---------------------
                        if (CTyp >= 801 && CTyp <= 999)         // Datenbankfeld ausbuchung direct
                        {
                            // Controls numbered 801 to 999 return their raw value directly,
                            // without any template or ValueList mapping.
                            ControlValue = CValue0;
                        }
                        else
                        {
                            // The template comes from the control text, then from column 7, and
                            // finally from the raw value itself.
                            if (Str0 == "")                                 // kommt aus Control
                                Str0 = SQLUtilsCE.GetQueryResultString(QAppForm, 7);

                            if (Str0 == "")                                 // kommt aus Control
                                Str0 = CValue0;

                            // V0 receives the raw value, with quotes doubled only when the
                            // template is an SQL or ESQL statement. CIndex receives the selected
                            // index.
                            Str0 = ReplaceParams(Str0, "V0", QuoteForTemplate(Str0, CValue0));
                            Str0 = ReplaceParams(Str0, "CIndex", SysUtils.IntToStr(SelIndex));

                            ControlValue = GetAppTableValue(Str0, ValueList);         // XML-Wert aus Anwendung
                            // When a selection index exists and the template filled ValueList, the
                            // hidden column 2 value replaces the displayed one. For example, with
                            // SelIndex 1 and ValueList ["10","20"], the result is "20".
                            if (SelIndex > -1 && ValueList.Count > SelIndex)
                                ControlValue = ValueList[SelIndex].ToString();
                        }
                        //-------------------------
                        if (MaskStr != "")
                        {
                            // A mask marked "Mask" is not checked here. Otherwise a "Typ" mask
                            // checks type and length, and any other mask is treated as a database
                            // condition.
                            if (!IsSpecialString(ref MaskStr, "Mask"))
                            {
                                if (IsSpecialString(ref MaskStr, "Typ"))      //  Eingabebereich prüfen von {ControlValue} 
                                {
                                    // In the type mask, character 0 is the type letter and
                                    // character 1 allows empty input when it is "0" or when the
                                    // mask is only two characters long. The rest is the maximum
                                    // length, 255 if it does not parse. With "N110", input "" is
                                    // invalid and "12345" passes the length check.
                                    if (ControlValue == "")
                                        Valid = MaskStr.Length == 2 || (MaskStr.Length > 2 && MaskStr.Substring(1, 1) == "0");
                                    else if (MaskStr.Length > 2)
                                        Valid = ControlValue.Length <= SysUtils.StrToIntDef(MaskStr.Substring(2), 0xFF);
                                    //-----------------------------------
                                    if (Valid && ControlValue != "")
                                    {
                                        MaskStr = MaskStr.ToUpper().Substring(0, 1);
                                        if (MaskStr == "N")     // Number
                                        {
                                            ControlValue = ControlValue.Replace(".", ",");
                                            try
                                            {
                                                Valid = ControlValue != "";
                                                if (Valid)
                                                    ControlValue = SysUtils.FloatToStr2(Convert.ToDouble(ControlValue));
                                            }
                                            catch
                                            {
                                                Valid = false;
                                            }
                                        }
                                        else if (MaskStr == "I") // Int
                                        {
                                            try
                                            {
                                                // Integer input is normalised through
                                                // Convert.ToInt32. Decimals, text or values outside
                                                // the int range make it invalid.
                                                ControlValue = SysUtils.IntToStr(Convert.ToInt32(ControlValue));
                                            }
                                            catch
                                            {
                                                Valid = false;
                                            }
                                        }
                                        else if (MaskStr == "D") // DateTime
                                        {
                                            try
                                            {
                                                // Dates are reformatted and cut to their first 16
                                                // characters.
                                                ControlValue = SysUtils.DateTimeToStr(SysUtils.StrToDateTime(ControlValue));
                                                if (ControlValue.Length > 16)
                                                    ControlValue = ControlValue.Substring(0, 16);
                                            }
                                            catch
                                            {
                                                Valid = false;
                                            }
                                        }
                                        else    // String
                                        {
                                            Valid = ControlValue != "";
                                        }
                                    }
                                }
                                else
                                {
                                    // Result is replaced by the value with quotes doubled, and the
                                    // mask is then passed with the device table to SQLSelectCount.
                                    // The input is valid only when at least one row is counted.
                                    MaskStr = ReplaceParams(MaskStr, "Result",
                                        ControlValue != null ? ControlValue.Replace("'", "''") : ControlValue);
                                    Valid = DB1.SQLSelectCount(MAppCommon.MDeviceTableName, MaskStr) > 0;
                                }
                                if (!Valid)
                                {
                                    // On failure the message is shown and NextStep is set back to
                                    // CurrentStep, so the form stays on this step.
                                    MessageDlg.ShowErrorMsg(ExMsg);
                                    NextStep = CurrentStep;
                                }
                            }
                        }


                        if (Valid)
                        {
                            // Column 4 holds the rule. Its template result, parsed as an int,
                            // chooses the next step, for example "25" sets NextStep to 25.
                            Str0 = SQLUtilsCE.GetQueryResultString(QAppForm, 4);		// ControlRule hat immer einen Wert

                            Str0 = ReplaceParams(Str0, "CIndex", SysUtils.IntToStr(SelIndex));// Regel mit dem Wert verrechnen
                            Str0 = ReplaceParams(Str0, "CValue", QuoteForTemplate(Str0, ControlValue));
                            // A non-numeric result, such as "k.A." from an empty query, parses as
                            // -1, and NextStep is then left unchanged.
                            RuleStep = SysUtils.StrToIntDef(GetAppTableValue(Str0, null), -1);
                            // Ergebnis der Verrechnung ist Schritt-Nr. für nächsten Schritt
                            // in StepResults untergebracht
                            if (RuleStep >= 0)
                                NextStep = RuleStep;

                            // Column 16 holds the result template. Any non-empty outcome is
                            // appended to StepResults, including "k.A." from a query without rows.
                            Str0 = SQLUtilsCE.GetQueryResultString(QAppForm, 16);		// ControlResult hat immer einen Wert

                            Str0 = ReplaceParams(Str0, "CIndex", SysUtils.IntToStr(SelIndex));// Verrechnung mit dem Wert
                            Str0 = ReplaceParams(Str0, "CValue", QuoteForTemplate(Str0, ControlValue));
                            Str0 = GetAppTableValue(Str0, null).Trim();
                            if (Str0 != "")
                                StepResults.Add(Str0);									// Ergebnis in Array
                        }
                    }
                }
            }
            catch
            {
                // Any exception marks the input invalid. ControlValue keeps whatever it had been
                // set to before the exception.
                Valid = false;
            }
            return ControlValue;
        }
        //------------Wert für SQL-Vorlage maskieren------------------------------------
        private string QuoteForTemplate(string Template, string Value)
        {
            // The marker test runs on a substituted copy, because IsSpecialString takes its
            // argument by ref and the caller's template must stay unchanged.
            string Probe = ReplaceDefaultParams(Template);
            // Quotes are doubled only for SQL and ESQL templates, so O'Neil becomes O''Neil inside
            // a statement. Plain templates and null values are returned unchanged.
            if (Value != null && Probe != null &&
                (IsSpecialString(ref Probe, "SQL") || IsSpecialString(ref Probe, "ESQL")))
                return Value.Replace("'", "''");
            return Value;
        }
    }
    //------------------------------------------------------------------------
}
