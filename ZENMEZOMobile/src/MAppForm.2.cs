/*
 * Builds and runs a form whose layout comes from data. Each SetControl call reads one row of the
 * MAppObject.QAppForm query, then places, fills and wires a control whose kind depends on its
 * numeric type code. GetControl creates each control the first time it is asked for and caches it
 * in MAppControls. Each control it creates carries an ArrayList in Tag that holds the control and
 * its type code, and SetControl appends the row's data to that list, so GetControlTyp and the
 * event handlers can map any sender back to its code. Button clicks, Enter/Escape keys and
 * touch-list item clicks are routed by that code into MAppObject's step navigation or exit.
 * HideAllControls resets the form between steps, and the empty virtual methods are hooks for
 * device-specific subclasses.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using ZENMEZO.Data;
using ZENMEZO.Common;
using ZENMEZO.Common.TouchControls;
using mirabyte.Mobile.TouchControls2;
using ZENMEZO.Mobile.Properties;

namespace ZENMEZO.Mobile
{
    /// <summary>
    /// Serves as the main form and as the sub-forms that GetControl creates for type codes 2-99;
    /// both kinds share MAppObject and the same layout logic.
    /// </summary>
    public class MAppForm : Form
    {
        /// <summary>
        /// Shared application object that owns the query row, the current form, step history and
        /// data updates; it must be assigned before InitForm, because SetScreenFaktor reads its
        /// DeviceTyp.
        /// </summary>
        public MAppCommon MAppObject;
        /// <summary>
        /// Registry of this form's controls, keyed by the type code as a string, such as "305";
        /// GetControl fills it lazily and reads from it.
        /// </summary>
        public ZENMEZO.Common.TStringList MAppControls = new ZENMEZO.Common.TStringList();
        /// <summary>
        /// Multiplier from design units (a 240-pixel-wide layout) to real pixels; SetControl and
        /// SetTLItemTextPosition apply it to every non-negative position and size.
        /// </summary>
        public double ScreenFaktor = 1.0f;
        /// <summary>
        /// True on Windows Mobile screens at least 480 pixels wide; SetControl then prefers icon
        /// resources with the suffix "48".
        /// </summary>
        private bool VGAScreen;
        /// <summary>
        /// Re-entry guard for the keyboard dialog. Handlers clear it while they work so that focus
        /// changes caused by the dialog or by navigation do not open the dialog again.
        /// </summary>
        public bool CanCallIForm = false;
        /// <summary>
        /// Type code of the button, link label or touch button most recently handled, kept for
        /// other code to read.
        /// </summary>
        public int CTypClicked;

        /// <summary>
        /// Text box that most recently received the keyboard button (type 396) beside it.
        /// </summary>
        public TextBox BarcodeTextBox;

        /// <summary>
        /// Holder for one GPS reading. ClearGPSData resets part of it, and the virtual GPS methods
        /// are the points where it is filled.
        /// </summary>
        public class GPSData
        {
            public bool Enabled = false;
            public bool Valid = false;
            public System.DateTime Time;
            public int SatelliteCount = 0;
            public double Latitude;
            public double Longitude;
            public double Speed;
            public double Altitude;
            public string Text = "";
            public string Device = "";
        }
        public GPSData GPSResult;

        /// <summary>
        /// Holder for the result of taking a photo: the file, three export ids and the field id,
        /// which defaults to 50.
        /// </summary>
        public class FotoData
        {
            public bool Valid = false;
            public string FotoFile = String.Empty;
            public int CExportId = 0;
            public int NExportId = 0;
            public int PExportId = 0;
            public int FeldId = 50;
            public string Status = String.Empty;
            public string DateStr = String.Empty;
        }
        public FotoData FotoResult;

        /// <summary>
        /// Derives ScreenFaktor from the screen width on Windows Mobile, for example 480 pixels /
        /// 240 = 2.0 with VGAScreen true, or 240 pixels gives 1.0; on other device types the factor
        /// stays 1.
        /// </summary>
        private void SetScreenFaktor()
        {           
            if (MAppObject.DeviceTyp == MAppConst.DeviceTyp.WinMobile)
            {
                VGAScreen = Screen.PrimaryScreen.Bounds.Width > 479;
                ScreenFaktor = Screen.PrimaryScreen.Bounds.Width / 240.0;
            }
            else
                ScreenFaktor = 1.0f;

            // Centers the form in the working area, using its size multiplied by the factor.
            if ((MAppObject.DeviceTyp == MAppConst.DeviceTyp.WinForm) && (ScreenFaktor != 1.0f))
            {
                Left = (Screen.PrimaryScreen.WorkingArea.Width - Convert.ToInt32(Width * ScreenFaktor)) / 2;
                Top = (Screen.PrimaryScreen.WorkingArea.Height - Convert.ToInt32(Height * ScreenFaktor)) / 2;
            }
        }

        /// <summary>
        /// Prepares a form for use: removes the control box, routes form-level key presses to the
        /// Enter/Escape handling and computes the scale factor. GetControl calls it for each
        /// sub-form it creates.
        /// </summary>
        public void InitForm()
        {
            ControlBox = false;
            KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);
            SetScreenFaktor();
        }

        /// <summary>
        /// Maps hardware keys to the form's standard buttons. Enter (13) clicks the sending button,
        /// or else whichever of buttons 310 and 305 is visible, in that order; Escape (27) clicks
        /// 311 or else 304. GetControl creates missing buttons hidden, so a button not laid out in
        /// the current step is skipped.
        /// </summary>
        private void MAppForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            EventArgs args = new EventArgs();
            if (e.KeyChar == 13)
            {
                if (sender is MAppButton)
                    MAppButton_Click(sender, args);
                else if (GetControl(310).Visible)
                    MAppButton_Click((GetControl(310) as MAppButton), args);
                else if (GetControl(305).Visible)
                    MAppButton_Click((GetControl(305) as MAppButton), args);
            }
            else if (e.KeyChar == (char)27)
            {
                if (GetControl(311).Visible)
                    MAppButton_Click((GetControl(311) as MAppButton), args);
                else if (GetControl(304).Visible)
                    MAppButton_Click((GetControl(304) as MAppButton), args);
            }
        }

        /// <summary>
        /// Central click handler for all MAppButtons; the sender's type code decides the action.
        /// Exceptions are swallowed, and CanCallIForm is always set to true again at the end.
        /// </summary>
        public void MAppButton_Click(object sender, EventArgs e)
        {
            int CTyp = 0;
            bool Hide = false;
            CanCallIForm = false;
            MAppForm AForm;
            
            // Without BtnFocus mode, every click first moves the focus to the button, which also
            // takes it away from any text box being edited.
            if (!MAppObject.BtnFocus)
                (sender as Control).Focus();

            // Closes nested sub-forms until the form that owns this button is the current one;
            // HideForm moves CurrentForm to the parent form each time.
            AForm = GetMAppForm(sender as Control);
            while (AForm != MAppObject.CurrentForm)
                MAppObject.CurrentForm.HideForm();

            try
            {
                CTyp = GetControlTyp(sender);
                CTypClicked = CTyp;

                // 303 closes this sub-form, 304 goes one step back, and 305/310 save the step's
                // data with code 0 before moving on.
                if (CTyp == 303)
                {
                    HideAllControls();
                    HideForm();
                }
                else if (CTyp == 304)
                    MAppObject.SetPrevStep();
                else if ((CTyp == 305) || (CTyp == 310))
                {
                    MAppObject.UpdateData(0);
                    MAppObject.SetNextStep();
                }

                // 308 exits the application. 306, 307, 309 and 311-389 save the data with their
                // own code as the selected action and go to the next step.
                if (CTyp == 308)
                    MAppObject.MAppExit();
                else if ((CTyp == 306) || (CTyp == 307) || (CTyp == 309)
                    || ((CTyp > 310) && (CTyp < 390)))
                {
                    // In BtnFocus mode a button above 320 that is not yet focused only receives
                    // the focus on the first tap, and a second tap triggers it; for example,
                    // tapping 325 twice runs UpdateData(325) once.
                    if (MAppObject.BtnFocus && !(sender as MAppButton).Focused && (CTyp > 320))
                        (sender as MAppButton).Focus();
                    else
                    {
                        MAppObject.UpdateData(CTyp);
                        MAppObject.SetNextStep();
                    }
                }

                switch (CTyp)
                {
                    // Opens the keyboard dialog for the control whose type code is stored in the
                    // button's UserParam, defaulting to 207. The guard is raised only for this
                    // call because the dialog checks it.
                    case 396: //Keyboard Dialog starten
                        CanCallIForm = true;
                        MAppCommon_KeyboardDlg(GetControl(SysUtils.StrToIntDef((sender as MAppButton).UserParam, 207)), e);
                        CanCallIForm = false;
                        break;
                    case 398: //App starten
                        // Initial setup: reads the transfer URL, configuration and proxy from text
                        // boxes 201-203.
                        MAppObject.HTTPURL = GetControl(201).Text;
                        MAppObject.HTTPKonf = GetControl(202).Text;
                        MAppObject.HTTPProxy = GetControl(203).Text;
                        // With an empty URL a built-in default address is used, and a
                        // day-dependent marker is removed from the configuration. The
                        // configuration is kept only if that removal changed it and left at most
                        // five characters; otherwise it is cleared.
                        if (MAppObject.HTTPURL == "")
                        {
                            MAppObject.HTTPURL = "http://www.transfer-service.example/transfer/transfer.exe";
                            MAppObject.HTTPKonf =
                                MAppObject.HTTPKonf.Replace("40431" + SysUtils.IntToStr(DateTime.Now.DayOfYear * DateTime.Now.Day), "");
                            if ((MAppObject.HTTPKonf == GetControl(202).Text) || (MAppObject.HTTPKonf.Length > 5))
                                MAppObject.HTTPKonf = "";
                        }
                        // Runs the startup chain: HTTP exchange, data import, system data, job
                        // status, then building the form. Each step runs only if every earlier one
                        // returned true.
                        if ((MAppObject.HTTPURL != "") && (MAppObject.HTTPKonf != ""))
                        {
                            Hide = MAppObject.DataExchangeHTTP((byte)1, true);
                            if (Hide)
                                Hide = MAppObject.ImportData();
                            if (Hide)
                                Hide = MAppObject.ReadSysData();
                            if (Hide)
                                Hide = MAppObject.ExecAuftragStatus();
                            if (Hide)
                                Hide = MAppObject.SetForm();
                        }
                        else
                        {
                            // Without a URL and a configuration the application cannot start; it
                            // shows an error and exits.
                            MessageDlg.ShowErrorMsg("Die Anwendung kann nicht initialisiert werden und wird beendet.");
                            MAppObject.MAppExit();
                        }
                        break;
                    case 399:
                        break;
                }
            }
            catch { }
            CanCallIForm = true;
        }

        /// <summary>
        /// Opens the full-screen input form (IForm) for a text control. It acts only if the guard
        /// allows it and the control is visible with a non-zero size, which keeps hidden or
        /// collapsed boxes from opening the dialog.
        /// </summary>
        private void MAppCommon_KeyboardDlg(object sender, System.EventArgs e)
        {
            if (CanCallIForm && (sender as Control).Visible && ((sender as Control).Height > 0) && ((sender as Control).Width > 0))
            {
                CanCallIForm = false;
                // On any device other than Windows Mobile, the system soft keyboard is enabled
                // instead and the dialog is skipped.
                MAppObject.SIPMode = (MAppObject.DeviceTyp != MAppConst.DeviceTyp.WinMobile);
                if (MAppObject.SIPMode)
                {
                    MAppObject.SIP.Enabled = true;
                    CanCallIForm = true;
                    return;
                }

                // Makes the input form match the main form's window state and border, so it covers
                // the same area.
                MAppObject.IForm.WindowState = MAppObject.MainForm.WindowState;
                MAppObject.IForm.FormBorderStyle = MAppObject.MainForm.FormBorderStyle;

                // Tag entries 2 and 3 are the title and the validation string that SetControl
                // appended (the row's text and column 18). They are read only when the list holds
                // more than three entries; otherwise the values from the previous use remain.
                ArrayList CTag;
                if ((sender as Control).Tag is ArrayList)
                {
                    CTag = ((sender as Control).Tag as ArrayList);
                    if (CTag.Count > 3)
                    {
                        MAppObject.IForm.Text = CTag[2].ToString();
                        MAppObject.IForm.ValidationStr = CTag[3].ToString();
                    }
                }
                MAppObject.IForm.Headline.Text = MAppObject.IForm.Text;

                // A touch text box is edited through its inner TextBox; for other senders nothing
                // is edited, but the dialog state is still reset below.
                TextBox TBox = null;
                if (sender is TouchTextBox)
                    TBox = (sender as TouchTextBox).TextBox;
                else if (sender is TextBox)
                    TBox = (sender as TextBox);

                if (TBox != null)
                {
                    MAppObject.IForm.InputBox.Text = TBox.Text;
                    // With no validation string the dialog runs in mode 1. Only OK copies the
                    // edited text back; cancel leaves the box unchanged.
                    if (MAppObject.IForm.ValidationStr == "")
                        MAppObject.IForm.Modus = 1;
                    MAppObject.IForm.SetControlText();
                    if (MAppObject.IForm.ShowDialog() == DialogResult.OK)
                        TBox.Text = MAppObject.IForm.InputBox.Text;
                }
                MAppObject.IForm.Hide();
                // After editing a plain text box, the focus moves to the visible "next" button
                // (305, then 310). Enter then confirms, and the box does not immediately get the
                // focus back and reopen the dialog.
                if (sender is TextBox)
                {
                    if (GetControl(305).Visible)
                        GetControl(305).Focus();
                    else if (GetControl(310).Visible)
                        GetControl(310).Focus();
                }
                CanCallIForm = true;
            }
        }

        /// <summary>
        /// LostFocus partner of the keyboard dialog: it turns the soft keyboard off again, but only
        /// when soft-keyboard mode was chosen.
        /// </summary>
        private void MAppCommon_HideKeyboardDlg(object sender, EventArgs e)
        {
            if (MAppObject.SIPMode)
            {
                MAppObject.SIP.Enabled = false;
            }
        }

        /// <summary>
        /// Used instead of the dialog for text boxes 207/208 when bit 1 of DeviceProperties is set.
        /// The square button 396 is placed 5 pixels to the right of the focused box, with the same
        /// height, and the box's type code goes into UserParam, so clicking "T" opens the dialog
        /// for exactly this box.
        /// </summary>
        private void MAppForm_SetBtnForKeyboardDlg(object sender, EventArgs e)
        {
            if (sender is TextBox)
            {
                TextBox TBox = (sender as TextBox);
                MAppButton Btn = (GetControl(396) as MAppButton);
                Btn.Top = TBox.Top;
                Btn.Left = TBox.Left + TBox.Width + 5;
                Btn.Height = TBox.Height;
                Btn.Width = Btn.Height;
                Btn.Text = "T";
                Btn.UserParam = SysUtils.IntToStr(GetControlTyp(sender));
                Btn.Visible = TBox.Visible;
                BarcodeTextBox = TBox;
            }
        }

        /// <summary>
        /// Link labels only show their full text in a message box and record their type code.
        /// </summary>
        private void MAppForm_LinkLabelClick(object sender, EventArgs e)
        {
            CTypClicked = GetControlTyp(sender);
            MessageDlg.ShowMessage((sender as LinkLabel).Text);
        }

        /// <summary>
        /// Each calendar (1301-1310) drives the date/time picker whose code is 10 higher; for
        /// example, 1303 updates 1313. The new date is combined with the time the picker already
        /// had.
        /// </summary>
        private void MAppForm_DateChanged(object sender, DateRangeEventArgs e)
        {
            MonthCalendar MCalendar = (sender as MonthCalendar);
            DateTimePicker DTime = (GetControl(GetControlTyp(sender) + 10) as DateTimePicker);
            DTime.Value = MCalendar.SelectionStart.Date + DTime.Value.TimeOfDay;
        }

        /// <summary>
        /// Copies the selected entry of a combo box (501-599) or list view (601-650) into link
        /// label 199. With no list view selection the label is cleared, and errors such as a
        /// missing combo box selection are ignored.
        /// </summary>
        private void MAppList_SelectedIndexChanged(object sender, EventArgs e)
        {
            CanCallIForm = false;
            try
            {
                LinkLabel Info = (GetControl(199) as LinkLabel);
                int CTyp = GetControlTyp(sender);
                if ((CTyp >= 501) && (CTyp <= 599))
                    Info.Text = (sender as ComboBox).SelectedItem.ToString();
                else if ((CTyp >= 601) && (CTyp <= 650))
                {
                    ListView AList = (sender as ListView);
                    if (AList.SelectedIndices.Count > 0)
                        Info.Text = AList.Items[AList.SelectedIndices[0]].Text;
                    else
                        Info.Text = "";
                }
            }
            catch { }
            CanCallIForm = true;
        }

        /// <summary>
        /// Keeps the touch list's own selection index in step unless the selection was cleared
        /// (-1), then refreshes the sub-text of the item that lost the selection.
        /// </summary>
        private void MAppTouchList_SelectedIndexChanged(object sender, int oldIndex, int newIndex)
        {
            if (newIndex != -1)
                (sender as TouchListDefaultBox).SelectedIndex2 = newIndex;
            (sender as TouchListDefaultBox).SetSubTextForSelected(oldIndex);
        }

        /// <summary>
        /// Hook for device-specific setup; it does nothing in this class.
        /// </summary>
        public virtual void InitDeviceFunktions()
        {
        }

        public virtual void SwitchBarcodeOn()
        {
        }

        public virtual void SwitchBarcodeOff()
        {
        }

        public virtual void ScanBarcode()
        {
        }

        public virtual void GetGPSData()
        {
        }

        /// <summary>
        /// Invalidates the last GPS reading and zeroes its position and text. Enabled,
        /// SatelliteCount, Speed and Device are left unchanged, and nothing happens if no reading
        /// object exists.
        /// </summary>
        public void ClearGPSData()
        {
            if (GPSResult != null)
            {
                GPSResult.Valid = false;
                GPSResult.Time = DateTime.MinValue;
                GPSResult.Text = "";
                GPSResult.Latitude = 0;
                GPSResult.Longitude = 0;
                GPSResult.Altitude = 0;
            }
        }

        public virtual void StopGPS()
        {
        }

        /// <summary>
        /// Shortcut for mode 0.
        /// </summary>
        public virtual void CreateFoto()
        {
            CreateFoto(0);
        }

        public virtual void CreateFoto(int Mode)
        {

        }

        public virtual void ConnectRAS()
        {
        }

        public virtual void DisconnectRAS()
        {
        }

        /// <summary>
        /// Hook for syncing a job appointment with a calendar; it does nothing here.
        /// </summary>
        public virtual void SyncPOutlook(int AuftragId, string Subject, DateTime Beginn, int Dauer, int Reminder, string Location, string Body, int Flag)
        {

        }

        #region Fonts

        /// <summary>
        /// Style 255 keeps the control's current font style and changes only the size.
        /// </summary>
        public Font GetFont(Control C, int FSize)
        {
            return GetFont(C, FSize, (byte)255);
        }

        public Font GetFont(Control C, int FSize, string StyleName)
        {
            if (StyleName == "R")
                return GetFont(C, FSize, (byte)0);
            else if (StyleName == "B")
                return GetFont(C, FSize, (byte)1);
            else if (StyleName == "I")
                return GetFont(C, FSize, (byte)2);
            else if (StyleName == "U")
                return GetFont(C, FSize, (byte)3);
            else if (StyleName == "S")
                return GetFont(C, FSize, (byte)4);
            else
                return GetFont(C, FSize, (byte)255);
        }

        /// <summary>
        /// Builds a new font in the control's font family at the given point size. Codes 0-4 select
        /// a single style, and any other code keeps the control's existing style.
        /// </summary>
        public Font GetFont(Control C, int FSize, byte Style)
        {
            FontStyle FStyle;
            switch (Style)
            {
                case 0:
                    FStyle = FontStyle.Regular;
                    break;
                case 1:
                    FStyle = FontStyle.Bold;
                    break;
                case 2:
                    FStyle = FontStyle.Italic;
                    break;
                case 3:
                    FStyle = FontStyle.Underline;
                    break;
                case 4:
                    FStyle = FontStyle.Strikeout;
                    break;
                default:
                    FStyle = C.Font.Style;
                    break;
            }
            return new Font(C.Font.Name, (float)FSize, FStyle);
        }

        /// <summary>
        /// Splits an integer color with the low byte first. The lowest byte goes to the red
        /// channel, the next to green and the third to blue, so 255 gives pure red and 255*65536
        /// gives pure blue. Alpha is always opaque.
        /// </summary>
        public System.Drawing.Color GetColor(int C)
        {
            int Bl = C & 255;
            int Gn = (C / 256) & 255;
            int Rt = (C / 65536) & 255;
            return System.Drawing.Color.FromArgb(Bl, Gn, Rt);
        }
        #endregion

        #region Controls
        /// <summary>
        /// Returns the nearest MAppForm among C's parents, or this form if there is none. The check
        /// starts at C.Parent, so C itself is never returned.
        /// </summary>
        public MAppForm GetMAppForm(Control C)
        {
            MAppForm APanel = this;
            Control CParent = C.Parent;
            while (CParent != null)
            {
                if (CParent is MAppForm)
                {
                    APanel = CParent as MAppForm;
                    break;
                }
                CParent = CParent.Parent;
            }
            return APanel;
        }

        /// <summary>
        /// Same as the two-argument form, but keeps the data that SetControl appended to Tag.
        /// </summary>
        public Control GetControl(int CTyp)
        {
            return GetControl(CTyp, false);
        }

        /// <summary>
        /// Returns the control for a type code, creating it on first use. Codes listed in
        /// MAppObject.DisabledCTyp as "|code|" are redirected to 198, a link label that SetControl
        /// always hides.
        /// </summary>
        public Control GetControl(int CTyp, bool RemoveTagListValues)
        {
            Control C = null;
            bool Result = true;

            if (MAppObject.DisabledCTyp.IndexOf(String.Format("|{0}|", CTyp)) >= 0)
                CTyp = 198;

            try
            {
                // If the lookup, the cast or the Tag access throws, for example because the code
                // is not yet registered, the catch block below creates the control.
                C = MAppControls.Objects[MAppControls.IndexOf(CTyp.ToString())] as Control;
                if (C.Tag is System.Collections.ArrayList)
                {
                    // The reset option cuts Tag back to its first two entries, the control and its
                    // code, so SetControl can append fresh row data without old entries.
                    if (RemoveTagListValues && ((C.Tag as System.Collections.ArrayList).Count > 2))
                        (C.Tag as System.Collections.ArrayList).RemoveRange(2, (C.Tag as System.Collections.ArrayList).Count - 2);
                }
                return C;
            }
            catch
            {
                // Chooses the control class by code range: 2-99 sub-form, 101-169 label, 170-179
                // text reader, 180-199 link label, 201-250 text box, 251-299 touch text box,
                // 303-399 button, 401-499 and 1001-1098 panel. Later ranges follow below; codes
                // outside every range create nothing.
                if ((CTyp > 1) && (CTyp <= 99))
                {
                    // A sub-form shares the application object and scale factor of its creator and
                    // is initialized the same way.
                    C = new MAppForm();
                    (C as MAppForm).MAppObject = MAppObject;
                    (C as MAppForm).ScreenFaktor = ScreenFaktor;
                    (C as MAppForm).InitForm();
                    (C as MAppForm).WindowState = FormWindowState.Normal;
                }
                else if ((CTyp >= 101) && (CTyp <= 169))
                    C = new Label();
                else if ((CTyp >= 170) && (CTyp <= 179))
                    C = new TouchTextReader();
                else if ((CTyp >= 180) && (CTyp <= 199))
                {
                    // Link labels report clicks so their full text can be shown.
                    C = new LinkLabel();
                    (C as LinkLabel).Click += new EventHandler(MAppForm_LinkLabelClick);
                }
                else if ((CTyp >= 201) && (CTyp <= 250))
                {
                    C = new TextBox();
                    // Text boxes 207/208 on devices with bit 1 set get the side keyboard button.
                    // All other text boxes open the input dialog as soon as they receive the
                    // focus.
                    if (((MAppObject.DeviceProperties & 1) == 1) &&
                        ((CTyp == 207) || (CTyp == 208)))
                        (C as TextBox).GotFocus += new EventHandler(MAppForm_SetBtnForKeyboardDlg);
                    else
                    {
                        (C as TextBox).GotFocus += new EventHandler(MAppCommon_KeyboardDlg);
                        (C as TextBox).LostFocus += new EventHandler(MAppCommon_HideKeyboardDlg);
                    }
                    (C as TextBox).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);

                }
                else if ((CTyp >= 251) && (CTyp <= 299))
                {
                    // Touch text boxes open the dialog through their extra button instead of on
                    // focus.
                    C = new TouchTextBoxDefault();
                    (C as TouchTextBoxDefault).SetExtraButton();
                    (C as TouchTextBoxDefault).SetSkin();
                    (C as TouchTextBoxDefault).ExtraButton1Clicked += new EventHandler(MAppCommon_KeyboardDlg);
                    (C as TouchTextBoxDefault).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);
                }
                else if ((CTyp >= 303) && (CTyp <= 399))
                {
                    // Every button is routed to MAppButton_Click and to the shared Enter/Escape
                    // handling.
                    C = new MAppButton();
                    (C as MAppButton).Click += new EventHandler(MAppButton_Click);
                    (C as MAppButton).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);
                }
                else if ((CTyp >= 401) && (CTyp <= 499))
                    C = new Panel();
                else if ((CTyp >= 501) && (CTyp <= 599))
                {
                    // Codes above 550 give a pick-only list; 501-550 also allow typed text.
                    C = new ComboBox();
                    if (CTyp > 550)
                        (C as ComboBox).DropDownStyle = ComboBoxStyle.DropDownList;
                    (C as ComboBox).SelectedIndexChanged += new EventHandler(MAppList_SelectedIndexChanged);
                    (C as ComboBox).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);
                }
                else if ((CTyp >= 601) && (CTyp <= 650))
                {
                    // Shows a one-column list with no header, where a single tap selects a whole
                    // row; the column is sized later in SetControl.
                    C = new ListView();
                    (C as ListView).SelectedIndexChanged += new EventHandler(MAppList_SelectedIndexChanged);
                    (C as ListView).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);

                    (C as ListView).View = View.Details;
                    (C as ListView).HeaderStyle = ColumnHeaderStyle.None;
                    (C as ListView).Activation = ItemActivation.OneClick;
                    (C as ListView).FullRowSelect = true;
                    (C as ListView).Columns.Add("", -1, HorizontalAlignment.Left);
                }
                else if ((CTyp >= 651) && (CTyp <= 699))
                {
                    // Touch list boxes (651-699) hold the items that SetControl adds for rows with
                    // APos 14.
                    C = new TouchListDefaultBox();
                    (C as TouchListDefaultBox).OnSelectedIndexChanged += MAppTouchList_SelectedIndexChanged;
                    (C as TouchListDefaultBox).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);
                }
                else if ((CTyp >= 701) && (CTyp <= 799))
                {
                    // 701-799 are multi-line text boxes that use the same dialog wiring as plain
                    // text boxes.
                    C = new TextBox();
                    (C as TextBox).Multiline = true;
                    (C as TextBox).GotFocus += new EventHandler(MAppCommon_KeyboardDlg);
                    (C as TextBox).LostFocus += new EventHandler(MAppCommon_HideKeyboardDlg);
                    (C as TextBox).KeyPress += new KeyPressEventHandler(MAppForm_KeyPress);
                }
                else if ((CTyp >= 801) && (CTyp <= 899))
                    C = new RadioButton();
                else if ((CTyp >= 901) && (CTyp <= 999))
                    C = new CheckBox();
                else if ((CTyp >= 1001) && (CTyp <= 1098))
                    C = new Panel();
                else if (CTyp == 1099)
                {
                    // 1099 is the single signature box.
                    C = new MAppSignumBox();
                    (C as MAppSignumBox).Init();
                }
                else if ((CTyp >= 1201) && (CTyp <= 1299))
                {
                    // 1201-1299 are picture boxes whose images are stretched to the control size
                    // unless SetControl switches them to natural size.
                    C = new PictureBox();
                    (C as PictureBox).SizeMode = PictureBoxSizeMode.StretchImage;
                }
                else if ((CTyp >= 1301) && (CTyp <= 1310))
                {
                    // 1301-1310 are single-date calendars; a date change updates the matching
                    // picker.
                    C = new MonthCalendar();
                    (C as MonthCalendar).MaxSelectionCount = 1;
                    (C as MonthCalendar).ShowToday = true;
                    (C as MonthCalendar).ShowTodayCircle = true;
                    (C as MonthCalendar).DateChanged += new DateRangeEventHandler(MAppForm_DateChanged);
                }
                else if ((CTyp >= 1311) && (CTyp <= 1320))
                {
                    // 1311-1320 are date/time pickers showing day.month.year hours:minutes,
                    // changed with up/down arrows.
                    C = new DateTimePicker();
                    (C as DateTimePicker).Format = DateTimePickerFormat.Custom;
                    (C as DateTimePicker).CustomFormat = "dd.MM.yyyy HH:mm";
                    (C as DateTimePicker).ShowUpDown = true;
                }
                else
                    Result = false;

                // Every new control starts hidden, with Tag = [control, code]. It is registered
                // under its code and parented to this form; SetControl may later move it into a
                // panel.
                if (Result && (C != null))
                {
                    C.Tag = new ArrayList();
                    (C.Tag as ArrayList).Add(C);
                    (C.Tag as ArrayList).Add(CTyp);
                    C.Visible = false;
                    MAppControls.AddObject(CTyp.ToString(), C);
                    this.Controls.Add(C);
                    return C;
                }
                //Info: wenn das Steuerelement nicht existiert, wird statt des Steuerelements die Form zurückgegebn in der die Funktion aufgerufen wird.
                //Dadurch werden nicht existente Steuerelement ignoriert.
                return this;
            }
        }

        /// <summary>
        /// Reads the type code from entry 1 of the Tag list of a control or touch list item. It
        /// returns -1 for other objects, a missing or non-list Tag, a list shorter than two entries
        /// or a non-numeric entry.
        /// </summary>
        public int GetControlTyp(object AObject)
        {
            int CTyp = -1;
            System.Collections.ArrayList CTag = null;

            if (AObject is Control)
                CTag = (AObject as Control).Tag as ArrayList;
            else if (AObject is TouchListItem)
                CTag = (AObject as TouchListItem).Tag as System.Collections.ArrayList;

            if ((CTag != null) && (CTag.Count > 1))
            {
                CTyp = SysUtils.StrToIntDef(CTag[1].ToString(), -1);
            }
            return CTyp;
        }

        /// <summary>
        /// Builds one control or touch-list item from the current QAppForm row. Columns: 5 type
        /// code, 6 parent or target code, 7 extra text, 8 text, 9-12 left/top/width/height, 13 font
        /// size, 14 color, 17 alignment. Any exception ends the row silently, so later steps for
        /// this row are skipped.
        /// </summary>
        public void SetControl()
        {
            string AnzLinesStr, Text = String.Empty;
            int Left, Top, Width, Height, FSize, ColorValue;
            int CTyp = 0;
            int APos, Align, i, Value;
            Control C;
            MAppButton Btn = null;
            PictureBox Image = null;
            TouchListDefaultBox TLBox = null;
            System.Collections.ArrayList CTag = null;

            try
            {
                //Variablen zurücksetzen
                MAppObject.ValueList.Clear();

                //Werte ermitteln
                CTyp = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 5);
                // APos is the hundreds group of the code and selects the kind of handling: for
                // example, 305 gives 3 (button), 1099 gives 10 and 1402 gives 14 (touch-list
                // item). Codes of 0 or below give -1.
                if (CTyp > 0)
                    APos = (CTyp / 100);
                else
                    APos = -1;
                Value = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 6);
                AnzLinesStr = SQLUtils.GetQueryResultString(MAppObject.QAppForm, 7);
                Left = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 9);
                Top = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 10);
                Width = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 11);
                Height = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 12);
                FSize = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 13);
                ColorValue = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 14);
                Align = SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 17), 0);
                Text = SQLUtils.GetQueryResultString(MAppObject.QAppForm, 8);

                //Infotext lesen/Wert
                System.Collections.ArrayList AnzLinesList = new System.Collections.ArrayList();
                // Combo boxes, lists and code 1100-1199 skip this parsing, because their text
                // column is a data source and is read later.
                if ((APos != 5) && (APos != 6) && (APos != 11))
                {
                    Text = MAppObject.GetAppTableValue(Text);
                    // A text with "|" is split into parts. If the first part is empty or numeric,
                    // an empty style flag is inserted in front. Otherwise the first character
                    // becomes the flag and the rest stays as the color; for example, "B255|Hi"
                    // gives ["B","255","Hi"].
                    if (Text.IndexOf("|") >= 0)
                    {
                        MAppObject.StrToValueList(Text, AnzLinesList);
                        if (AnzLinesList.Count > 1)
                        {
                            try
                            {
                                if (AnzLinesList[0].ToString() != "")
                                    Convert.ToInt32(AnzLinesList[0].ToString());
                                AnzLinesList.Insert(0, "");
                            }
                            catch
                            {
                                AnzLinesList.Insert(0, AnzLinesList[0].ToString().Substring(0, 1));
                                AnzLinesList[1] = AnzLinesList[1].ToString().Substring(1);
                            }
                        }
                    }
                    else
                    {
                        // Plain text becomes ["", "", text], with no flag and no color.
                        AnzLinesList.Add("");
                        AnzLinesList.Add("");
                        AnzLinesList.Add(Text);
                    }
                    // Entry 2 is an icon name only if it starts with "btn_"; otherwise an empty
                    // icon slot is inserted. After this the layout is [flag, color, icon, text];
                    // for example, "btn_ok" gives ["","","ok",""] and an empty caption.
                    if (AnzLinesList[2].ToString().IndexOf("btn_") != 0)
                        AnzLinesList.Insert(2, "");
                    else
                    {
                        AnzLinesList[2] = AnzLinesList[2].ToString().Substring(4);
                        if (AnzLinesList.Count < 4)
                            AnzLinesList.Add("");
                    }
                    if (AnzLinesList.Count > 3)
                        Text = AnzLinesList[3].ToString().Trim();
                }

                // Pads the list to four entries so that entries 0-3 are safe to index for every
                // APos.
                for (i = AnzLinesList.Count; i < 4; i++)
                    AnzLinesList.Add("");

                //Text im Ctrl. setzen
                if ((APos >= 0) && (APos <= 19) && (APos != 11))
                {
                    // APos 14 rows are touch-list items, not controls; they are handled further
                    // below.
                    if ((APos != 14))
                    {
                        // Fetches or creates the control and resets its Tag data. The control is
                        // re-enabled here because a "D" flag from an earlier step may have
                        // disabled it.
                        C = GetControl(CTyp, true);
                        C.Enabled = true;
                        CTag = (C.Tag as ArrayList);

                        //Hauptform setzen
                        if (APos == 0)
                        {
                            // A form row makes its form current: code 1 means the main form, and
                            // 2-99 a topmost sub-form with a 3D border. The form's old controls
                            // are hidden before the step's rows fill it.
                            if (CTyp == 1)
                                MAppObject.CurrentForm = MAppObject.MainForm;
                            else
                            {
                                MAppObject.CurrentForm = C as MAppForm;
                                MAppObject.CurrentForm.FormBorderStyle = FormBorderStyle.Fixed3D;
                                MAppObject.CurrentForm.TopMost = true;
                            }
                            MAppObject.CurrentForm.HideAllControls();
                        }

                        // For the main form, a size below -1 means borderless full screen, and a
                        // positive size returns it to a normal window.
                        if (CTyp == 1)
                        {
                            if ((Width < -1) || (Height < -1))
                            {
                                FormBorderStyle = FormBorderStyle.None;
                                WindowState = FormWindowState.Maximized;
                            }
                            if ((Width > 0) || (Height > 0))
                                WindowState = FormWindowState.Normal;
                        }

                        // A parent code in a panel range (401-499 or 1001-1098) puts the control
                        // into that panel and shows the panel; otherwise controls go directly onto
                        // this form.
                        if (((Value >= 401) && (Value <= 499)) ||
                            ((Value >= 1001) && (Value <= 1098)))
                        {
                            C.Parent = GetControl(Value);
                            C.Parent.Visible = true;
                        }
                        else if (CTyp > 1)
                        {
                            C.Parent = this;
                        }

                        //Position+Größe im Ctrl. setzen
                        if (Left >= 0)
                            C.Left = Convert.ToInt32((double)Left * ScreenFaktor);
                        else if (Left < (-1))
                            C.Left = Convert.ToInt32(C.Parent.Width + (double)Left * ScreenFaktor);
                        // Position and size rule: a value of 0 or more is in design units times
                        // the factor, -1 leaves the current value, and below -1 counts back from
                        // the parent's far edge. For example, Left -50 in a parent 480 wide with
                        // factor 2 gives 380.
                        if (Top >= 0)
                            C.Top = Convert.ToInt32((double)Top * ScreenFaktor);
                        else if (Top < (-1))
                            C.Top = Convert.ToInt32(C.Parent.ClientSize.Height + (double)Top * ScreenFaktor);

                        // A negative width or height stretches the control to a margin before the
                        // parent's edge. For example, width -10 with client width 480, factor 2
                        // and Left 20 gives 480 - 20 - 20 = 440.
                        if (Width >= 0)
                            C.Width = Convert.ToInt32((double)Width * ScreenFaktor);
                        else if (Width < (-1))
                            C.Width = Convert.ToInt32(C.Parent.ClientSize.Width + (double)Width * ScreenFaktor - C.Left);
                        if (Height >= 0)
                            C.Height = Convert.ToInt32((double)Height * ScreenFaktor);
                        else if (Height < (-1))
                            C.Height = Convert.ToInt32(C.Parent.ClientSize.Height + (double)Height * ScreenFaktor - C.Top);

                        // For sub-forms the given size is used as the inner (client) area, not the
                        // outer size.
                        if ((APos == 0) && (Width >= 0) && (Height >= 0))
                            C.ClientSize = new Size(C.Width, C.Height);

                        //Sonstige Steuerelementdaten setzen 
                        if ((CTyp >= 301) && (CTyp < 398))
                        {
                            // Buttons with an icon name load its normal, "_h" and "_d" resources.
                            // When both width and height are below -1, the button takes the icon's
                            // size.
                            Btn = (C as MAppButton);
                            if ((AnzLinesList.Count > 2) && (AnzLinesList[2].ToString() != ""))
                            {
                                Btn.IconResName = AnzLinesList[2].ToString();
                                // On VGA screens the larger "48" variant is used when such a
                                // resource exists.
                                if (VGAScreen && (Resources.ResourceManager.GetObject(Btn.IconResName + "48") != null))
                                    Btn.IconResName += "48";
                                Btn.LoadIcon(Resources.ResourceManager.GetObject(Btn.IconResName) as byte[],
                                    Resources.ResourceManager.GetObject(Btn.IconResName + "_h") as byte[],
                                    Resources.ResourceManager.GetObject(Btn.IconResName + "_d") as byte[]);
                                if ((Width < -1) && (Height < -1))
                                {
                                    Btn.Width = Btn.Icon.Width;
                                    Btn.Height = Btn.Icon.Height;
                                }
                                // An icon button without text gets the marker "&". The text step
                                // below then clears its caption instead of skipping it.
                                if (Text == "")
                                    Text = "&";
                            }
                            else
                            {
                                Btn.IconResName = "";
                                Btn.LoadIcon((byte[])null);
                            }
                        }
                        else if (CTyp != 399)
                        {
                            // A signature box is emptied, so every step starts without a
                            // signature.
                            if (CTyp == 1099)
                            {
                                (C as MAppSignumBox).SignumData.Length = 0;
                                (C as MAppSignumBox).SignumOk = false;
                            }
                            else if ((CTyp >= 1201) && (CTyp <= 1299))
                            {
                                // Picture boxes load the image resource named by the text. When
                                // both width and height are below -1, they switch to the image's
                                // natural size; otherwise they stretch again.
                                Image = (C as PictureBox);
                                Image.Image = Resources.ResourceManager.GetObject(Text) as System.Drawing.Image;
                                if ((Width < -1) && (Height < -1))
                                {
                                    Image.SizeMode = PictureBoxSizeMode.Normal;
                                    Image.Size = Image.Image.Size;
                                }
                                else if (Image.SizeMode == PictureBoxSizeMode.Normal)
                                    Image.SizeMode = PictureBoxSizeMode.StretchImage;
                            }
                        }

                        //Inhalt/Text/Caption setzen
                        if (Text != "")
                        {
                            // An empty text leaves the control's current text unchanged, so "&" is
                            // the only way to set an empty caption.
                            if (Text == "&")
                                Text = "";

                            // Where the text goes depends on the code: form title; label text with
                            // "&" doubled so it is shown rather than read as an access key;
                            // emptied text boxes; signature box caption; calendars and pickers set
                            // to now; plain Text for everything else.
                            if ((CTyp >= 01) && (CTyp <= 99))
                                MAppObject.CurrentForm.Text = Text;
                            else if (((CTyp >= 101) && (CTyp <= 169)) || ((CTyp >= 180) && (CTyp <= 199)))
                                C.Text = Text.Replace("&", "&&");
                            else if (((CTyp >= 201) && (CTyp <= 299)) || ((CTyp >= 701) && (CTyp <= 799)))
                                C.Text = "";
                            else if (CTyp == 1099)
                            {
                                (C as MAppSignumBox).SetText(2, 2, Text);
                            }
                            else if ((CTyp >= 1301) && (CTyp <= 1310))
                            {
                                (C as MonthCalendar).SelectionStart = DateTime.Now;
                                (C as MonthCalendar).SelectionEnd = DateTime.Now;
                            }
                            else if ((CTyp >= 1311) && (CTyp <= 1320))
                                (C as DateTimePicker).Value = DateTime.Now;
                            else
                                C.Text = Text;
                        }

                        //Schriftart setzen 
                        if (FSize >= 0)
                        {
                            // The signature box takes its font from this form. Codes 400-499 keep
                            // their font, and a bad style flag leaves the font unchanged.
                            if (CTyp == 1099)
                                (C as MAppSignumBox).AFont = GetFont(this, FSize);
                            else if (APos != 4) //Cbo
                            {
                                try
                                {
                                    C.Font = GetFont(C, FSize, AnzLinesList[0].ToString());
                                }
                                catch {}
                            }
                        }

                        //Farbe setzen
                        if (ColorValue >= 0)
                        {
                            // Forms, panels and most lists take the color as background; list 601,
                            // the signature box and all other controls take it as text color.
                            if ((CTyp != 601) && (CTyp != 1099) &&
                                ((APos == 0) || (APos == 4) || (APos == 6) || (APos == 10)))
                                C.BackColor = GetColor(ColorValue);
                            else
                                C.ForeColor = GetColor(ColorValue);
                        }

                        if (APos == 1)
                        {
                            // Labels (101-169) apply alignment 1 left, 2 center or 3 right, and
                            // the text readers 170-179 are skipped. Entry 1 of the parsed list
                            // then overrides the text color.
                            if (!(C is TouchTextReader))
                            {
                                switch (Align)
                                {
                                    case 1: //links
                                        (C as Label).TextAlign = ContentAlignment.TopLeft;
                                        break;
                                    case 2: //mitte
                                        (C as Label).TextAlign = ContentAlignment.TopCenter;
                                        break;
                                    case 3: //rechts
                                        (C as Label).TextAlign = ContentAlignment.TopRight;
                                        break;
                                }
                            }
                            if (AnzLinesList[1].ToString() != "")
                                C.ForeColor = GetColor(SysUtils.StrToIntDef(AnzLinesList[1].ToString(), 0));
                        }
                        else if (APos == 2)
                        {
                            // Text boxes 201-299 become single-line with no scroll bars; the
                            // alignment codes are the same as for labels.
                            TextBox TBox = null;
                            if (C is TextBox)
                                TBox = (C as TextBox);
                            else if (C is TouchTextBox)
                                TBox = (C as TouchTextBox).TextBox;
                            if (TBox != null)
                            {
                                TBox.Multiline = false;
                                switch (Align)
                                {
                                    case 1: //links
                                        TBox.TextAlign = HorizontalAlignment.Left;
                                        break;
                                    case 2: //mitte
                                        TBox.TextAlign = HorizontalAlignment.Center;
                                        break;
                                    case 3: //rechts
                                        TBox.TextAlign = HorizontalAlignment.Right;
                                        break;
                                }
                                TBox.ScrollBars = ScrollBars.None;
                            }
                        }
                        else if (APos == 7)
                        {
                            // 701-799 become multi-line with both scroll bars.
                            TextBox TBox = null;
                            if (C is TextBox)
                                TBox = (C as TextBox);
                            else if (C is TouchTextBox)
                                TBox = (C as TouchTextBox).TextBox;
                            if (TBox != null)
                            {
                                TBox.Multiline = true;
                                switch (Align)
                                {
                                    case 1: //links/oben
                                        TBox.TextAlign = HorizontalAlignment.Left;
                                        break;
                                    case 2: //mitte/mitte
                                        TBox.TextAlign = HorizontalAlignment.Center;
                                        break;
                                    case 3: //rechts/unten
                                        TBox.TextAlign = HorizontalAlignment.Right;
                                        break;
                                }
                                TBox.ScrollBars = ScrollBars.Both;
                            }
                        }
                        else if (APos == 3)
                        {
                            // The back button (304) is enabled only when there is a step to return
                            // to.
                            if (CTyp == 304)
                                C.Enabled = (MAppObject.StepHistory.Count > 0);
                            if (AnzLinesList[1].ToString() != "")
                                C.ForeColor = GetColor(SysUtils.StrToIntDef(AnzLinesList[1].ToString(), 0));
                        }
                        else if (APos == 5)
                        {
                            (C as ComboBox).Items.Clear();
                            (C as ComboBox).Text = "";
                            // Fills the combo box through GetAppTableValue from the raw text
                            // column. If that gives no items but returns a text, the text is added
                            // as the only item.
                            Text = MAppObject.GetAppTableValue(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 8), (C as ComboBox).Items);
                            if (((C as ComboBox).Items.Count == 0) && (Text != ""))
                                (C as ComboBox).Items.Add(Text);
                        }
                        else if (APos == 6)
                        {
                            // Codes above 650 are touch lists: they are cleared and refilled, with
                            // animation mode 99 only when the list has items, and otherwise the
                            // returned text becomes a header. List views are refilled the same
                            // way, and their column is sized to the content (-1).
                            if (CTyp > 650)
                            {
                                TLBox = (C as TouchListDefaultBox);
                                TLBox.ClearTouchList();
                                Text = MAppObject.GetAppTableValue(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 8), TLBox);
                                if (TLBox.Items.Count > 0)
                                    TLBox.AnimationModus = 99;
                                if ((TLBox.Items.Count == 0) && (Text != ""))
                                    TLBox.AddHeaderItem(Text);
                            }
                            else
                            {
                                (C as ListView).Items.Clear();
                                Text = MAppObject.GetAppTableValue(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 8), (C as ListView).Items);
                                if (((C as ListView).Items.Count == 0) && (Text != ""))
                                    (C as ListView).Items.Add(new ListViewItem(Text));
                                (C as ListView).Columns[0].Width = -1;
                            }
                        }
                        // Flag "H" hides the control and code 198 is always hidden. Flag "D"
                        // disables it, but only if it is enabled at this point.
                        C.Visible = (AnzLinesList[0].ToString() != "H") && (CTyp != 198);
                        if (C.Enabled)
                            C.Enabled = AnzLinesList[0].ToString() != "D";
                    }
                    // A touch-list item is added to the touch list given in column 6, using the
                    // item type code from column 20. Hidden ("H") items are not created.
                    if ((APos == 14) && (AnzLinesList[0].ToString() != "H")) //Listview element
                    {
                        CTyp = SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 20);
                        TLBox = (GetControl(Value) as TouchListDefaultBox);

                        TouchListItem TLItem = null;
                        // The hundreds group of the item code selects the class: 0 header, 2 text
                        // box, 3 click item (its right icon is hidden below 312), 8 radio, 9
                        // check, anything else a plain item.
                        switch (CTyp / 100)
                        {
                            case 0: //HeaderItem mit Text
                                TLItem = new TouchListHeaderItem(TLBox);
                                if (ColorValue > -1)
                                    (TLItem as TouchListHeaderItem).BackgroundColor = GetColor(ColorValue);
                                (TLItem as TouchListHeaderItem).Text = Text;
                                (TLItem as TouchListHeaderItem).IsSelectable = false;
                                break;
                            case 2: //TLTextBox
                                TLItem = new TouchListTextBoxItem(TLBox);
                                break;
                            case 3: //TLClickItem
                                TLItem = new ZENMEZO.Common.TouchControls.TouchListClickItem(TLBox);
                                if (CTyp < 312)
                                    (TLItem as ZENMEZO.Common.TouchControls.TouchListClickItem).ShowRightIcon = false;
                                break;
                            case 8: //TLRadioItem
                                TLItem = new TouchListDefaultRadioItem(TLBox);
                                break;
                            case 9: //TLCheckItem
                                TLItem = new TouchListDefaultCheckItem(TLBox);
                                break;
                            default: //super simple item mit Text
                                TLItem = new TouchListDefaultItem2(TLBox);
                                break;
                        }

                        // An item height of 0 or more is scaled; -1 keeps the item's default
                        // height.
                        if (Height > -1)
                            TLItem.Height = Convert.ToInt32((double)Height * ScreenFaktor);
                        if (TLItem is TouchListDefaultItem)
                        {
                            if (AnzLinesList[2].ToString() != "")
                            {
                                if (VGAScreen && (Resources.ResourceManager.GetObject(AnzLinesList[2].ToString() + "48") != null))
                                    AnzLinesList[2] = AnzLinesList[2] + "48";
                                (TLItem as TouchListDefaultItem).LeftIcon = AlphaImage.FromByteArray(Resources.ResourceManager.GetObject(AnzLinesList[2].ToString()) as byte[]);
                                // A negative Left with an icon places the text just after the
                                // icon, expressed in design units (divided by the factor).
                                if ((Left < 0))
                                    Left = Convert.ToInt32(((TLItem as TouchListDefaultItem).LeftIconPosition.LeftSpace + (TLItem as TouchListDefaultItem).LeftIcon.Width + 2) / ScreenFaktor);
                            }
                            else
                                (TLItem as TouchListDefaultItem).LeftIcon = null;
                            (TLItem as TouchListDefaultItem).ShowLeftIcon = (TLItem as TouchListDefaultItem).LeftIcon != null;
                            // All four background colors are set to the same value, so selecting
                            // the item does not change its background.
                            if (ColorValue > -1)
                            {
                                System.Drawing.Color BGColor = GetColor(ColorValue);
                                (TLItem as TouchListDefaultItem).BackgroundColor = BGColor;
                                (TLItem as TouchListDefaultItem).BackgroundColor2 = BGColor;
                                (TLItem as TouchListDefaultItem).BackgroundColorSelected = BGColor;
                                (TLItem as TouchListDefaultItem).BackgroundColorSelected2 = BGColor;
                            }
                            // A selected item is drawn in italic at the same size.
                            if ((FSize > -1))
                            {
                                (TLItem as TouchListDefaultItem).TextFont = GetFont(TLBox, FSize, AnzLinesList[0].ToString());
                                (TLItem as TouchListDefaultItem).TextFontSelected = GetFont(TLBox, FSize, "I");
                            }
                            if (AnzLinesList[1].ToString() != "")
                            {
                                System.Drawing.Color FGColor = GetColor(SysUtils.StrToIntDef(AnzLinesList[1].ToString(), 0));
                                (TLItem as TouchListDefaultItem).TextFontColor = FGColor;
                                (TLItem as TouchListDefaultItem).TextFontColorSelected = FGColor;
                            }
                            (TLItem as TouchListDefaultItem).Text = Text;
                            // Applies the row's left/top/width/alignment as text margins inside
                            // the list's width.
                            SetTLItemTextPosition((TLItem as TouchListDefaultItem).TextPosition,
                                TLBox.Width, Left, Top, Width, Align);

                            if (TLItem is TouchListTextBoxItem)
                            {
                                // The embedded text box follows the text margins, fonts and
                                // colors. Its initial content comes from column 7, and its extra
                                // button opens the keyboard dialog.
                                TouchTextBoxDefault TLBoxTBox = (TLItem as TouchListTextBoxItem).TouchTextBox;
                                (TLItem as TouchListTextBoxItem).ItemControlPosition = (TLItem as TouchListTextBoxItem).TextPosition.TopSpace;
                                TLBoxTBox.Left = (TLItem as TouchListTextBoxItem).TextPosition.LeftSpace;
                                TLBoxTBox.Width = TLItem.TouchListBox.Width -
                                    (TLItem as TouchListTextBoxItem).TextPosition.LeftSpace - (TLItem as TouchListTextBoxItem).TextPosition.RightSpace;
                                TLBoxTBox.Font = (TLItem as TouchListDefaultItem).TextFont;
                                TLBoxTBox.ForeColor = (TLItem as TouchListDefaultItem).TextFontColor;
                                TLBoxTBox.TextBoxText = AnzLinesStr;
                                TLBoxTBox.SetExtraButton();
                                TLBoxTBox.SetSkin();
                                TLBoxTBox.ExtraButton1Clicked += new EventHandler(MAppCommon_KeyboardDlg);
                            }
                        }
                        else if (TLItem is TouchListDefaultRadioItem)
                        {
                            if (ColorValue > -1)
                                (TLItem as TouchListDefaultRadioItem).BackgroundColor = GetColor(ColorValue);
                            if ((FSize > -1))
                            {
                                (TLItem as TouchListDefaultRadioItem).TextFont = GetFont(TLBox, FSize, AnzLinesList[0].ToString());
                            }
                            if (AnzLinesList[1].ToString() != "")
                                (TLItem as TouchListDefaultRadioItem).TextFontColor = GetColor(SysUtils.StrToIntDef(AnzLinesList[1].ToString(), 0));
                            (TLItem as TouchListDefaultRadioItem).Text = Text;
                            SetTLItemTextPosition((TLItem as TouchListDefaultRadioItem).TextPosition,
                                TLBox.Width, Left, Top, Width, Align);
                        }
                        else if (TLItem is TouchListDefaultCheckItem)
                        {
                            if (ColorValue > -1)
                                (TLItem as TouchListDefaultCheckItem).BackgroundColor = GetColor(ColorValue);
                            if ((FSize > -1))
                            {
                                (TLItem as TouchListDefaultCheckItem).TextFont = GetFont(TLBox, FSize, AnzLinesList[0].ToString());
                            }
                            if (AnzLinesList[1].ToString() != "")
                                (TLItem as TouchListDefaultCheckItem).TextFontColor = GetColor(SysUtils.StrToIntDef(AnzLinesList[1].ToString(), 0));
                            (TLItem as TouchListDefaultCheckItem).Text = Text;
                            SetTLItemTextPosition((TLItem as TouchListDefaultCheckItem).TextPosition,
                                TLBox.Width, Left, Top, Width, Align);
                        }

                        //Data anhängen
                        CTag = new ArrayList();
                        TLItem.Tag = CTag;
                        CTag.Add(TLItem);
                        CTag.Add(CTyp);
                        if (TLItem is TouchListControlItem)
                        {
                            (TLItem as TouchListControlItem).ItemControl.Tag = CTag;
                            CTag[0] = (TLItem as TouchListControlItem).ItemControl;
                        }
                        // Selectable items become unselectable with flag "D".
                        if (TLItem.IsSelectable)
                            TLItem.IsSelectable = AnzLinesList[0].ToString() != "D";
                        TLItem.OnItemClick += TLItem_OnItemClick;
                        TLBox.Items.Add(TLItem);
                    }
                    // Appends the row data to Tag as entries 2-8: text, column 18, column 7,
                    // column 4, column 15, column 16, column 19. SetControlValue and the keyboard
                    // dialog (entries 2 and 3) read them later; forms without a list Tag and
                    // hidden items are skipped.
                    if (CTag != null) //Daten an die Datenstruktur anhängen, um sie später auszuwerten
                    {
                        CTag.Add(Text);
                        CTag.Add(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 18));
                        CTag.Add(AnzLinesStr);
                        CTag.Add(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 4));
                        CTag.Add(SQLUtils.GetQueryResultInt(MAppObject.QAppForm, 15));
                        CTag.Add(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 16));
                        CTag.Add(SQLUtils.GetQueryResultString(MAppObject.QAppForm, 19));
                        MAppObject.SetControlValue(CTag);
                    }
                }
                // Code 1101 starts an external program named by the text, relative to AppPath,
                // with column 7 as the mode. Mode 5000 starts a 5-second timer and a GPS read, and
                // no program is started while the timer is running.
                if (CTyp == 1101) //StartApp
                {
                    Text = SQLUtils.GetQueryResultString(MAppObject.QAppForm, 8);
                    int Mode = SysUtils.StrToIntDef(AnzLinesStr, 0);
                    if (Mode == 5000)
                    {
                        MAppObject.ATimer.Enabled = true;
                        MAppObject.ATimer.Interval = 5000;
                        GetGPSData();
                    }
                    if (!MAppObject.ATimer.Enabled)
                        MAppObject.ExecWinApp(MAppObject.AppPath + Text, SysUtils.StrToIntDef(AnzLinesStr, 0));
                }
                else if (CTyp == 1102) //WoehlerA600
                {
                    // Code 1102 starts the device reading. Its field id is column 15 followed by
                    // the digits of FieldIdOffset; for example, "12" and 3 give 123. KName and KNr
                    // are taken from labels 103 and 106.
                    WoehlerA600 ADevice = new WoehlerA600();
                    ADevice.MAppObject = MAppObject;
                    ADevice.FeldId = SysUtils.StrToIntDef(SQLUtils.GetQueryResultString(MAppObject.QAppForm,
                        15) + SysUtils.IntToStr(MAppObject.FieldIdOffset), 0);
                    ADevice.KName = (GetControl(103) as Label).Text;
                    ADevice.KNr = (GetControl(106) as Label).Text;
                    ADevice.Anlage = SysUtils.IntToStr(MAppObject.FieldIdOffset);
                    ADevice.StartA600();
                }
                else if (CTyp == 1103)
                    SwitchBarcodeOn();
                else if (CTyp == 1104)
                    SwitchBarcodeOff();
            }
            catch { }
        }

        /// <summary>
        /// Touch-list counterpart of MAppButton_Click. It sets the list's transition animation (304
        /// gives 30, 309 gives 0, 311 gives 10, all others 20), then runs the same step actions;
        /// the process range here extends to 398.
        /// </summary>
        private void TLItem_OnItemClick(object sender, ItemEventArgs e)
        {
            if (e.Item.Tag != null)
            {
                int CTyp = Convert.ToInt32((e.Item.Tag as ArrayList)[1]);
                TouchListDefaultBox TLBox = (e.Item.TouchListBox as ZENMEZO.Common.TouchControls.TouchListDefaultBox);
                CanCallIForm = false;
                try
                {
                    switch (CTyp)
                    {
                        case 304: //Zurück
                            TLBox.AnimationModus = 30;
                            break;
                        case 309:
                            TLBox.AnimationModus = 0;
                            break;
                        case 311:
                            TLBox.AnimationModus = 10;
                            break;
                        default:
                            TLBox.AnimationModus = 20;
                            break;
                    }

                    if (CTyp == 304) //Zurück
                        MAppObject.SetPrevStep();
                    else if ((CTyp == 305) || (CTyp == 310))
                    {
                        MAppObject.UpdateData(0);
                        MAppObject.SetNextStep();
                    }
                    else if (CTyp == 308) //Abbruch
                    {
                        // On exit, the list is hidden first.
                        TLBox.Visible = false;
                        MAppObject.MAppExit();
                    }
                    //Start von Prozessen
                    else if ((CTyp == 306) || (CTyp == 307) || (CTyp == 309) || ((CTyp > 310) && (CTyp < 399)))
                    {
                        MAppObject.UpdateData(CTyp);
                        MAppObject.SetNextStep();
                    }
                    else if (e.Item.IsSelectable)
                        e.Item.Selected = true;
                }
                catch { }
                CanCallIForm = true;
            }
        }

        /// <summary>
        /// Converts row geometry into item text margins. Left and Top are scaled, and Top is used
        /// for both the top and bottom space. Width is the text width, so right space = item width
        /// - left space - width*factor; for example, 480 - 20 - 200*2 = 60. A negative result is
        /// ignored.
        /// </summary>
        private void SetTLItemTextPosition(ContentPosition CPosition, int TLItemWidth,
            int Left, int Top, int Width, int Align)
        {
            if (Left >= 0)
                CPosition.LeftSpace = Convert.ToInt32((double)Left * ScreenFaktor);
            if (Top >= 0)
            {
                CPosition.TopSpace = Convert.ToInt32((double)Top * ScreenFaktor);
                CPosition.BottomSpace = CPosition.TopSpace;
            }
            if (Width >= 0)
            {
                Width = TLItemWidth - CPosition.LeftSpace - Convert.ToInt32((double)Width * ScreenFaktor);
                if (Width >= 0)
                    CPosition.RightSpace = Width;
            }
            switch (Align)
            {
                case 1: //links
                    CPosition.HorizontalAlignment = StringAlignment.Near;
                    break;
                case 2: //mitte
                    CPosition.HorizontalAlignment = StringAlignment.Center;
                    break;
                case 3: //rechts
                    CPosition.HorizontalAlignment = StringAlignment.Far;
                    break;
            }
        }

        /// <summary>
        /// Resets one visible control between steps. The Tag is always cut back to [control, code];
        /// while CurrentStep is 2, touch lists keep their items and stay visible. Any other control
        /// has its list items or image cleared and is hidden.
        /// </summary>
        private void HideControl(Control AControl)
        {
            try
            {
                if (AControl.Visible)
                {
                    //Controldaten am MAppObject zurücksetzen
                    if (AControl.Tag != null)
                    {
                        ArrayList CTag = (AControl.Tag as ArrayList);
                        if (CTag.Count > 2)
                            CTag.RemoveRange(2, CTag.Count - 2);
                    }

                    if (!((AControl is TouchListDefaultBox) && (MAppObject.CurrentStep == 2)))
                    {
                        //Steuerelemente entladen, damit sie beim nächsten Laden nicht mehr vorhanden sind                   
                        if (AControl is TouchListDefaultBox)
                            (AControl as TouchListDefaultBox).ClearTouchList();
                        else if (AControl is ListView)
                            (AControl as ListView).Items.Clear();
                        else if (AControl is ComboBox)
                            (AControl as ComboBox).Items.Clear();
                        if (AControl is PictureBox)
                            (AControl as PictureBox).Image = null;
                        AControl.Hide();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the focus to the form, then hides the children of each top-level control, last
        /// first, followed by the control itself. Only these two levels are visited.
        /// </summary>
        public void HideAllControls()
        {
            this.Focus();
            for(int i = 0; i < this.Controls.Count; i++)
            {
                for (int j = this.Controls[i].Controls.Count - 1; j >= 0; j--)
                {
                    HideControl(this.Controls[i].Controls[j]);
                }
                HideControl(this.Controls[i]);
            }
        }

        /// <summary>
        /// Shows a single message: all controls are hidden, label 101 is centered a quarter of the
        /// way down in 9-point regular black text, and DoEvents paints it before the caller
        /// continues.
        /// </summary>
        public void SetInfoLabel(string AMsg)
        {
            HideAllControls();
            Label Label = (GetControl(101) as Label);
            Label.Left = 15;
            Label.Width = this.Width - 30;
            Label.Top = this.Height / 4;
            Label.Height = (int)(50 * ScreenFaktor);
            Label.TextAlign = ContentAlignment.TopCenter;
            Label.Font = GetFont(Label, 9, (byte)0);
            Label.ForeColor = GetColor(0);
            Label.Text = AMsg;
            Label.Visible = true;
            Application.DoEvents();
        }

        /// <summary>
        /// Closes this sub-form: the parent form becomes current (null if the parent is not an
        /// MAppForm), and the step is rolled back.
        /// </summary>
        public void HideForm()
        {
            MAppObject.CurrentForm = MAppObject.CurrentForm.Parent as MAppForm;
            MAppObject.SetPrevStep(true);
            this.Hide();
        }
        #endregion

        public virtual void ResetActiveControl()
        {

        }

        /// <summary>
        /// Design size 240x294 matches the 240-pixel width that SetScreenFaktor uses as its base.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MAppForm
            // 
            AutoScaleMode = AutoScaleMode.Inherit;
            ClientSize = new System.Drawing.Size(240, 294);
            FormBorderStyle = FormBorderStyle.None;
            Name = "MAppForm";
            ResumeLayout(false);
        }
    }
}
