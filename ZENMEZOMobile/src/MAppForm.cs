/*
 * Builds its controls on demand from numeric control types (CTyp) and configures them one query
 * row at a time. It also turns button, key and touch-list clicks into step navigation on the
 * shared MAppObject. GetControl finds a control by CTyp in MAppControls, or creates it by numeric
 * range, wires its events and gives it a Tag ArrayList: slot 0 holds the control and slot 1 holds
 * the CTyp. SetControl reads the current row of MAppObject.QAppForm, parses its text into flag,
 * colour, icon and caption, and positions the control scaled by ScreenFaktor. It then appends more
 * row values to the Tag and hands that list to MAppObject.SetControlValue. Clicks call UpdateData
 * followed by SetNextStep, or call SetPrevStep, and HideAllControls trims every Tag back to two
 * slots before the next step. CanCallIForm gates the text input dialog, so focus changes caused by
 * clicks or by the dialog itself don't reopen it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using Microsoft.Win32;
using mirabyte.Mobile.TouchControls2;
using ZENMEZO.Data;
using ZENMEZO.Common;
using ZENMEZO.Common.TouchControls;

namespace ZENMEZO.Mobile
{
  /// <summary>
  /// A nested form (CTyp 2 to 99) is itself an MAppForm created by GetControl, so it has its own
  /// MAppControls registry. GetMAppForm finds which instance owns a given control.
  /// </summary>
  public class MAppForm : System.Windows.Forms.Form
  {
    /// <summary>
    /// Must be assigned before InitForm, because SetScreenFaktor reads MAppObject.DeviceTyp;
    /// GetControl hands the same object to every nested form it creates.
    /// </summary>
    public MAppCommon MAppObject;
    /// <summary>
    /// True only on WinMobile with a screen at least 480 pixels wide; SetControl then prefers
    /// resources with a "48" suffix for button and list icons.
    /// </summary>
    private bool VGAScreen;
    /// <summary>
    /// Set to false while a click or selection is being processed and back to true afterwards;
    /// MAppCommon_KeyboardDlg opens the dialog only while it is true.
    /// </summary>
    public bool CanCallIForm;
    /// <summary>
    /// The CTyp of the last button, image or link label handled by MAppButton_Click or
    /// MAppForm_LinkLabelClick.
    /// </summary>
    public int CTypClicked;
    /// <summary>
    /// Keys are the CTyp as a decimal string and the objects are the controls, so GetControl(305)
    /// looks up the key "305".
    /// </summary>
    public ZENMEZO.Common.TStringList MAppControls = new ZENMEZO.Common.TStringList();
    /// <summary>
    /// Points at the text box that last took focus through MAppForm_SetBtnForKeyboardDlg or
    /// TouchListTextBox_GotFocus. While the input dialog is open it points at the dialog's input
    /// box instead.
    /// </summary>
    public System.Windows.Forms.TextBox BarcodeTextBox;
    public MAppForm.GPSData GPSResult;
    public MAppForm.FotoData FotoResult;
    /// <summary>
    /// Stays 1 except on WinMobile, where every layout value from the form-definition rows is
    /// multiplied by it.
    /// </summary>
    public double ScreenFaktor = 1;

    /// <summary>
    /// Derives the scale from the screen width, using 240 pixels as the base width.
    /// </summary>
    private void SetScreenFaktor()
    {
      if (MAppObject.DeviceTyp == MAppConst.DeviceTyp.WinMobile)
      {
        VGAScreen = Screen.PrimaryScreen.Bounds.Width > 479;
        // Division by 240.0 keeps the fraction: 480 gives 2.0, 240 gives 1.0 and 320 gives about
        // 1.33.
        ScreenFaktor = Screen.PrimaryScreen.Bounds.Width / 240.0;
      }
      else 
      {
        ScreenFaktor = 1;
      }
      if ((MAppObject.DeviceTyp == MAppConst.DeviceTyp.Desktop) && (ScreenFaktor != 1))
      {
        Left = (Screen.PrimaryScreen.WorkingArea.Width - Convert.ToInt32(Width * ScreenFaktor)) / 2;
        Top = (Screen.PrimaryScreen.WorkingArea.Height - Convert.ToInt32(Height * ScreenFaktor)) / 2;
      }
    }

    /// <summary>
    /// Uses the shared progress bar with CTyp 1340.
    /// </summary>
    public void SetProgressBar(int AValue)
    {
      SetProgressBar(AValue, null);
    }

    /// <summary>
    /// A negative value starts a run with that many steps, zero fills the bar and a positive value
    /// sets the position. For example, -50 then 10 then 0 shows 0/50, then 10/50, then full. A
    /// positive value above Maximum makes ProgressBar throw.
    /// </summary>
    public void SetProgressBar(int AValue, System.Windows.Forms.ProgressBar AProgressBar)
    {
      if (AProgressBar == null)
      {
        // If the bar doesn't exist yet, GetControl creates it hidden; the Visible assignment below
        // shows it.
        AProgressBar = GetControl(1340) as System.Windows.Forms.ProgressBar;
      }
      if (AValue < 0)
      {
        // Maximum is set first, so the new range is in place before Value is moved to Minimum.
        AProgressBar.Maximum = -AValue;
        AProgressBar.Minimum = 0;
        AProgressBar.Value = AProgressBar.Minimum;
      }
      else if (AValue == 0)
      {
        AProgressBar.Value = AProgressBar.Maximum;
      }
      else
      {
        AProgressBar.Value = AValue;
      }
      AProgressBar.Visible = true;
      // Lets the bar repaint while the caller keeps working on the UI thread.
      Application.DoEvents();
    }

    /// <summary>
    /// Call this once after MAppObject is set; GetControl does so for nested forms.
    /// </summary>
    public void InitForm()
    {
      ControlBox = false;
      // Text boxes, lists, combo boxes and buttons also route their KeyPress here (wired in
      // GetControl and SetControl), so Enter and Escape behave the same in every field.
      KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
      SetScreenFaktor();
    }

    /// <summary>
    /// Enter acts like the forward buttons and Escape like the back buttons. The sender button
    /// comes first, then the visible button 310 or 305 (or 311 or 304), then the first matching
    /// click item in touch list 651.
    /// </summary>
    private void MAppForm_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
    {
      TouchListDefaultBox TL = null;
      System.EventArgs Args = new EventArgs();
      int CTyp;
      // If 651 is listed in DisabledCTyp, GetControl returns control 198 instead, so the type is
      // checked as well as visibility.
      if ((GetControl(651).Visible) && (GetControl(651) is TouchListDefaultBox))
      {
        TL = GetControl(651) as TouchListDefaultBox;
      }
      if (e.KeyChar == (char)Keys.Enter)
      {
        if (sender is MAppButton)
        {
          MAppButton_Click(sender, Args);
        }
        else if (GetControl(310).Visible)
        {
          MAppButton_Click(GetControl(310) as MAppButton, Args);
        }
        else if (GetControl(305).Visible)
        {
          MAppButton_Click(GetControl(305) as MAppButton, Args);
        }
        else if (TL != null)
        {
          for (int I = 0; I < TL.Items.Count; I++)
          {
            if (TL.Items[I] is TouchListClickItem)
            {
              // Slot 1 of an item's Tag is the item CTyp, stored as a boxed int by SetControl,
              // which this cast relies on.
              CTyp = (int)((System.Collections.ArrayList)TL.Items[I].Tag)[1];
              if ((CTyp == 305) || (CTyp == 310))
              {
                (TL.Items[I] as TouchListClickItem).ClickEnabled = true;
                (TL.Items[I] as TouchListClickItem).DoItemClick();
                // Only the first click item carrying a forward CTyp is triggered. ClickEnabled is
                // set just before so that TLItem_OnItemClick doesn't ignore it.
                break;
              }
            }
          }
        }
      }
      else if (e.KeyChar == (char)Keys.Escape)
      {
        // Escape checks 311 before 304, the reverse of the number order, matching the preference
        // Enter gives 310 over 305.
        if (GetControl(311).Visible)
        {
          MAppButton_Click(GetControl(311) as MAppButton, Args);
        }
        else if (GetControl(304).Visible)
        {
          MAppButton_Click(GetControl(304) as MAppButton, Args);
        }
        else if (TL != null)
        {
          for (int I = 0; I < TL.Items.Count; I++)
          {
            if (TL.Items[I] is TouchListClickItem)
            {
              CTyp = (int)((System.Collections.ArrayList)TL.Items[I].Tag)[1];
              // The same lookup as for Enter, here for the back-type items 304 and 311.
              if ((CTyp == 304) || (CTyp == 311))
              {
                (TL.Items[I] as TouchListClickItem).ClickEnabled = true;
                (TL.Items[I] as TouchListClickItem).DoItemClick();
                break;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// The central click dispatcher for MAppButton controls, clickable images (1250 to 1299) and
    /// the calls from key and double-click handling. It first closes nested forms above the clicked
    /// one, then acts by CTyp.
    /// </summary>
    public void MAppButton_Click(object sender, System.EventArgs e)
    {
      int CTyp = 0; 
      bool ok = false;
      // Closed for the whole dispatch and reopened at the end even when an exception was
      // swallowed, so focus moves caused by navigation don't open the input dialog.
      CanCallIForm = false;
      // Without BtnFocus, a click moves focus to the control at once. With BtnFocus, the rule
      // below can require a focusing click first.
      if (!MAppObject.BtnFocus)
      {
        (sender as System.Windows.Forms.Control).Focus();
      }
      MAppForm MForm = GetMAppForm(sender as System.Windows.Forms.Control);
      // HideForm makes the parent of the current form current, so each pass goes one level up
      // until the form owning the sender is current again.
      while (MForm != MAppObject.CurrentForm)
      {
        MAppObject.CurrentForm.HideForm();
      }
      try
      {
        CTyp = GetControlTyp(sender);
        CTypClicked = CTyp;
        // 303 closes the current nested form. Optionally it first appends a value from this form
        // to a text box on the parent form.
        if (CTyp == 303)
        {
          if ((sender as System.Windows.Forms.Control).Tag is System.Collections.ArrayList)
          {
            ArrayList Values = (sender as System.Windows.Forms.Control).Tag as ArrayList;
            // Slot 7 is query column 16 appended in SetControl. It holds "FromCTyp|ToCTyp":
            // "512|205" takes the selection of combo 512 and appends it to text box 205 on the
            // parent form.
            if ((Values.Count > 7) && (Values[7].ToString() != ""))
            {
              string AnzeigeText = Values[7].ToString();
              int I = AnzeigeText.IndexOf("|");
              int FromCTyp = ZENMEZO.Common.SysUtils.StrToIntDef(AnzeigeText.Substring(0, I), 0);
              int ToCTyp = ZENMEZO.Common.SysUtils.StrToIntDef(AnzeigeText.Substring(I + 1), 0);
              System.Windows.Forms.Control C = GetControl(FromCTyp);
              if (C.Visible && (MForm.Parent is MAppForm) && 
                 ((MForm.Parent as MAppForm).GetControl(ToCTyp) is System.Windows.Forms.TextBox))
              {
                // In each list-type source below, index 0 counts as no selection and falls through
                // to an empty text.
                if ((C is System.Windows.Forms.ComboBox) && ((C as System.Windows.Forms.ComboBox).SelectedIndex > 0))
                {
                  AnzeigeText = (C as System.Windows.Forms.ComboBox).Items[(C as System.Windows.Forms.ComboBox).SelectedIndex].ToString();
                }
                else if ((C is System.Windows.Forms.ListView) && ((C as System.Windows.Forms.ListView).SelectedIndices.Count > 0) && ((C as System.Windows.Forms.ListView).SelectedIndices[0] > 0))
                {
                  AnzeigeText = (C as System.Windows.Forms.ListView).Items[(C as System.Windows.Forms.ListView).SelectedIndices[0]].Text;
                }
                else if ((C is TouchListBox) && ((C as TouchListBox).SelectedIndex > 0))
                {
                  AnzeigeText = ((C as TouchListBox).Items[(C as TouchListBox).SelectedIndex] as TouchListDefaultItem).Text;
                }
                else if ((C is System.Windows.Forms.Label) || (C is System.Windows.Forms.TextBox))
                {
                  AnzeigeText = C.Text;
                }
                else
                {
                  AnzeigeText = "";
                }
                // The value is appended with a space and trimmed: "Main" plus "Street" gives "Main
                // Street", and an empty target plus "X" gives "X".
                AnzeigeText = (MForm.Parent as MAppForm).GetControl(ToCTyp).Text + " " + AnzeigeText;
                (MForm.Parent as MAppForm).GetControl(ToCTyp).Text = AnzeigeText.Trim();
              }
            }
          }
          // Clears this form's controls before HideForm steps back to the parent with
          // SetPrevStep(true).
          HideAllControls();
          HideForm();
        }
        else if (CTyp == 304)
        {
          // 304 steps back through MAppObject's step history; SetControl enables that button only
          // when the history is non-empty.
          MAppObject.SetPrevStep();
        }
        else if ((CTyp == 305) || (CTyp == 310))
        {
          // 305 and 310 are the plain forward buttons: UpdateData gets 0 instead of the CTyp.
          MAppObject.UpdateData(0);
          MAppObject.SetNextStep();
        }
        // A separate chain from the one above, so 303 to 305 fall through it to the switch
        // unchanged.
        if (CTyp == 308)
        {
          MAppObject.MAppExit();
        }
        else if ((CTyp == 306) || (CTyp == 307) || (CTyp == 309) || ((CTyp > 310) && (CTyp < 390)))
        {
          // With BtnFocus on, a button above 320 that isn't focused only takes focus on the first
          // click and acts on the second. For example, 325 needs two clicks, while 315 acts at
          // once.
          if ((MAppObject.BtnFocus) && !(sender as MAppButton).Focused && (CTyp > 320))
          {
            (sender as System.Windows.Forms.Control).Focus();
          }
          else
          {
            // The CTyp is passed so the data step can tell which of several forward-type buttons
            // was used.
            MAppObject.UpdateData(CTyp);
            MAppObject.SetNextStep();
          }
        }
        else if ((CTyp > 1249) && (CTyp < 1300))
        {
          MAppObject.UpdateData(CTyp);
          MAppObject.SetNextStep();
        }
        switch (CTyp)
        {
          // UserParam holds the CTyp of the text box that MAppForm_SetBtnForKeyboardDlg placed
          // this button beside, and defaults to 207. The gate is opened only for this call,
          // because the dialog opens only while it is true.
          case 396: // *Virtuelle Tastatur
            CanCallIForm = true;
            MAppCommon_KeyboardDlg(GetControl(ZENMEZO.Common.SysUtils.StrToIntDef((sender as MAppButton).UserParam, 207)), e);
            CanCallIForm = false;
            break;
          case 398: // STBetriebdaten verbinden!
            // Connection settings come from text boxes 201, 202 and 203.
            MAppObject.HTTPURL = GetControl(201).Text;
            MAppObject.HTTPKonf = GetControl(202).Text;
            MAppObject.HTTPProxy = GetControl(203).Text;
            // With no URL entered, a built-in address is used. The configuration text is then kept
            // only if the Replace changed it and at most five characters remain; otherwise it is
            // emptied, which leads to the error branch below.
            if (MAppObject.HTTPURL == "")
            {
              MAppObject.HTTPURL = "http://www.portal-host.example/msmtransfer/msmtransfer.exe";
              MAppObject.HTTPKonf = MAppObject.HTTPKonf.Replace("40431" + ZENMEZO.Common.SysUtils.IntToStr(System.DateTime.Now.DayOfYear * System.DateTime.Now.Day), "");
              if ((MAppObject.HTTPKonf == GetControl(202).Text) || (MAppObject.HTTPKonf.Length > 5))
              {
                MAppObject.HTTPKonf = "";
              }
            }
            if ((MAppObject.HTTPURL != "") && (MAppObject.HTTPKonf != ""))
            {
              // Each stage runs only if the previous one returned true, so the first failure ends
              // the chain silently.
              ok = MAppObject.DataExchangeHTTP(1, 0);
              if (ok) ok = MAppObject.ImportData();
              if (ok) ok = MAppObject.ReadSysData();
              if (ok) ok = MAppObject.ExecAuftragStatus();
              if (ok) ok = MAppObject.SetForm();
            }
            else
            {
              // Without both a URL and a configuration the application shows an error and exits.
              ZENMEZO.Common.MessageDlg.ShowErrorMsg("Die Anwendung kann nicht initialisiert werden und wird beendet.");
              MAppObject.MAppExit();
            }
            break;
        }
      }
      catch
      {
      }
      CanCallIForm = true;
    }

    /// <summary>
    /// Opens the text input dialog for a field, or enables the soft input panel. It is wired to
    /// text box and memo GotFocus and to the extra button of touch text boxes, and called directly
    /// for button 396. A hidden or zero-sized sender never opens it.
    /// </summary>
    private void MAppCommon_KeyboardDlg(object sender, System.EventArgs e)
    {
      if (CanCallIForm && (sender as System.Windows.Forms.Control).Visible && ((sender as System.Windows.Forms.Control).Height > 0) && ((sender as System.Windows.Forms.Control).Width > 0))
      {
        CanCallIForm = false;
        // Devices other than WinMobile use the soft input panel and return here without the
        // dialog, ready for the next field.
        MAppObject.SIPMode = MAppObject.DeviceTyp != MAppConst.DeviceTyp.WinMobile;
        if (MAppObject.SIPMode) 
        {
          MAppObject.SIP.Enabled = true;
          CanCallIForm = true;
          return;
        }
        else
        {
          // The dialog takes the main form's window state and border so it covers the screen the
          // same way.
          MAppObject.IForm.WindowState = MAppObject.MainForm.WindowState;
          MAppObject.IForm.FormBorderStyle = MAppObject.MainForm.FormBorderStyle;
          ArrayList Values;
          if ((sender as System.Windows.Forms.Control).Tag is System.Collections.ArrayList)
          {
            Values = (sender as System.Windows.Forms.Control).Tag as ArrayList;
            // Slot 2 is the caption text and slot 3 is query column 18, both appended by
            // SetControl. A Tag trimmed to two slots leaves the previous title and validation
            // string in place.
            if (Values.Count > 3)
            {
              MAppObject.IForm.Text = Values[2].ToString();
              MAppObject.IForm.ValidationStr = Values[3].ToString();
            }
          }
          MAppObject.IForm.Headline.Text = MAppObject.IForm.Text;
          System.Windows.Forms.TextBox OriginalTextBox = null;
          if (sender is TouchTextBox)
          {
            OriginalTextBox = (sender as TouchTextBox).TextBox;
          }
          else if (sender is System.Windows.Forms.TextBox)
          {
            OriginalTextBox = sender as System.Windows.Forms.TextBox;
          }
          if (OriginalTextBox != null)
          {
            MAppObject.IForm.InputBox.Text = OriginalTextBox.Text;
            MAppObject.IForm.InputBox.MaxLength = OriginalTextBox.MaxLength;
            // An empty validation string switches the dialog to Modus 1 before SetControlText
            // prepares it.
            if (MAppObject.IForm.ValidationStr == "")
            {
              MAppObject.IForm.Modus = 1;
            }
            MAppObject.IForm.SetControlText();
            // While the dialog is open, BarcodeTextBox points at its input box; the saved box is
            // restored whatever the result.
            System.Windows.Forms.TextBox SaveBarcodeTextBox = this.BarcodeTextBox;
            BarcodeTextBox = MAppObject.IForm.InputBox;
            // Only OK copies the text back; any other result leaves the field as it was.
            if (MAppObject.IForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
              OriginalTextBox.Text = MAppObject.IForm.InputBox.Text;
            }
            BarcodeTextBox = SaveBarcodeTextBox;
          }
          MAppObject.IForm.Hide();
          // The focus that comes back to the field when the dialog closes must arrive while
          // CanCallIForm is still false, or it would open the dialog again.
          System.Windows.Forms.Application.DoEvents();
          // Mono: a mouse-down on the field is still being handled; once this returns it selects the field
          // again and captures the mouse, whose release the dialog took (a native edit control does neither).
          // So the focus move and the flag's reset wait until it is done, and the capture is let go.
          BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
          {
            // Only plain TextBox senders get capture released and focus moved on, to 305 if
            // visible and otherwise to 310.
            if (sender is System.Windows.Forms.TextBox)
            {
              (sender as System.Windows.Forms.Control).Capture = false;
              if (GetControl(305).Visible)
              {
                GetControl(305).Focus();
              }
              else if (GetControl(310).Visible)
              {
                GetControl(310).Focus();
              }
            }
            CanCallIForm = true;
          });
          return;
        }
      }
    }

    /// <summary>
    /// Wired to LostFocus of the same boxes; it matters only in soft input panel mode, where the
    /// panel is turned off again.
    /// </summary>
    private void MAppCommon_HideKeyboardDlg(object sender, System.EventArgs e)
    {
      if (MAppObject.SIPMode)
      {
        MAppObject.SIP.Enabled = false;
      }
    }

    /// <summary>
    /// Used instead of the automatic dialog for boxes 207 and 208 when bit 1 of DeviceProperties is
    /// set. A square "T" button 396 is placed 5 pixels right of the focused box, with the same top
    /// and height.
    /// </summary>
    private void MAppForm_SetBtnForKeyboardDlg(object sender, System.EventArgs e)
    {
      MAppButton Btn;
      if (sender is System.Windows.Forms.TextBox)
      {
        System.Windows.Forms.TextBox TBox = sender as System.Windows.Forms.TextBox;
        Btn = GetControl(396) as MAppButton;
        Btn.Top = TBox.Top;
        Btn.Left = TBox.Left + TBox.Width + 5;
        Btn.Height = TBox.Height;
        Btn.Width = Btn.Height;
        Btn.Text = "T";
        // Storing the box's CTyp lets the 396 click in MAppButton_Click open the dialog for
        // exactly this box.
        Btn.UserParam = ZENMEZO.Common.SysUtils.IntToStr(GetControlTyp(sender));
        // The button is shown only if the box is visible.
        Btn.Visible = TBox.Visible;
        BarcodeTextBox = TBox;
      }
    }

    /// <summary>
    /// Records the CTyp like a button click, then shows the link text in a message box. Label 199
    /// receives its text from list selections in MAppList_SelectedIndexChanged.
    /// </summary>
    private void MAppForm_LinkLabelClick(object sender, System.EventArgs e)
    {
      CTypClicked = GetControlTyp(sender);
      ZENMEZO.Common.MessageDlg.ShowMessage((sender as System.Windows.Forms.LinkLabel).Text);
    }

    /// <summary>
    /// With DoubleClickSelection on, a double tap on a touch list moves forward through 310 or else
    /// 305, in the same order as Enter.
    /// </summary>
    private void MAppForm_TouchListDoubleClick(object sender, System.EventArgs e)
    {
      if (MAppObject.DoubleClickSelection)
      {
        if (GetControl(310).Visible)
        {
          MAppButton_Click(GetControl(310) as MAppButton, e);
        }
        else if (GetControl(305).Visible)
        {
          MAppButton_Click(GetControl(305) as MAppButton, e);
        }
      }
    }

    /// <summary>
    /// A calendar (1300 to 1309) writes into the date picker whose CTyp is 10 higher, such as 1300
    /// to 1310. The date changes and the time of day stays: 08:30 remains 08:30 on the newly chosen
    /// day.
    /// </summary>
    private void MAppForm_DateChanged(object sender, System.Windows.Forms.DateRangeEventArgs e)
    {
      System.Windows.Forms.MonthCalendar MC = sender as System.Windows.Forms.MonthCalendar;
      System.Windows.Forms.DateTimePicker DTP = GetControl(GetControlTyp(sender) + 10) as System.Windows.Forms.DateTimePicker;
      DTP.Value = MC.SelectionStart.Date + DTP.Value.TimeOfDay;
    }

    private void MAppForm_SelectAuftragTreeNode(object sender, System.Windows.Forms.TreeViewEventArgs e)
    {
      // Only mouse selections rebuild the tree branch; selections made from code have a different
      // Action and are ignored.
      if (e.Action == System.Windows.Forms.TreeViewAction.ByMouse)
      {
        MAppObject.CreateAuftragTree(e.Node.TreeView, e.Node, true);
      }      
    }

    /// <summary>
    /// Mirrors the current selection of a combo box (501 to 599) or list view (601 to 650) into
    /// link label 199. An empty list view selection clears the label.
    /// </summary>
    private void MAppList_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      System.Windows.Forms.LinkLabel LL;
      CanCallIForm = false;
      try
      {
        int CTyp;
        LL = GetControl(199) as System.Windows.Forms.LinkLabel;
        CTyp = GetControlTyp(sender);
        if (CTyp >= 501 && CTyp <= 599)
        {
          LL.Text = (sender as System.Windows.Forms.ComboBox).SelectedItem.ToString();
        }
        else if (CTyp >= 601 && CTyp <= 650)
        {
          System.Windows.Forms.ListView LV = sender as System.Windows.Forms.ListView;
          if (LV.SelectedIndices.Count > 0)
          {
            LL.Text = LV.Items[LV.SelectedIndices[0]].Text;
          }
          else
          {
            LL.Text = "";
          }
        }
      }
      catch
      {
      }
      CanCallIForm = true;
    }

    private void MAppTouchList_SelectedIndexChanged(object sender, int oldIndex, int newIndex)
    {
      try
      {
        // newIndex -1 means the selection was cleared, so SelectedIndex2 keeps its last value.
        if (newIndex > -1)
        {
          (sender as TouchListDefaultBox).SelectedIndex2 = newIndex;
        }
        // The old index can lie beyond a list that has since shrunk, so its sub text is refreshed
        // only while it is still in range.
        if (oldIndex < (sender as TouchListDefaultBox).Items.Count)
        {
          (sender as TouchListDefaultBox).SetSubTextForSelected(oldIndex);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// This and the device hooks below are empty in this class and do nothing unless a derived form
    /// overrides them. SetControl calls GetGPSData for CTyp 1101 and SwitchBarcodeOn or
    /// SwitchBarcodeOff for 1103 and 1104.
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
    /// Resets the position fields but leaves Enabled, SatelliteCount, Speed and Device unchanged.
    /// It does nothing while GPSResult is null.
    /// </summary>
    public void ClearGPSData()
    {
      if (GPSResult != null)
      {
        GPSResult.Valid = false;
        GPSResult.Time = System.DateTime.MinValue;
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
    /// The parameterless form uses Mode 0.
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

    public virtual void SyncPOutlook(int AuftragId, string Subject, System.DateTime Beginn, int Dauer, int Reminder, string Location, string Body, int Flag)
    {
    }

    /// <summary>
    /// Style byte 255 keeps the control's current style.
    /// </summary>
    public Font GetFont(System.Windows.Forms.Control C, int FSize)
    {
      return GetFont(C, FSize, (byte)255);
    }

    /// <summary>
    /// Maps the style letter from slot 0 of the parsed control text ("R", "B", "I", "U", "S") to a
    /// style byte. Any other letter, including the "H" and "D" flags or an empty string, keeps the
    /// current style.
    /// </summary>
    public Font GetFont(System.Windows.Forms.Control C, int FSize, string StyleName)
    {
      if (StyleName == "R")
      {
        return GetFont(C, FSize, (byte)0);
      }
      else if (StyleName == "B")
      {
        return GetFont(C, FSize, (byte)1);
      }
      else if (StyleName == "I")
      {
        return GetFont(C, FSize, (byte)2);
      }
      else if (StyleName == "U")
      {
        return GetFont(C, FSize, (byte)3);
      }
      else if (StyleName == "S")
      {
        return GetFont(C, FSize, (byte)4);
      }
      else
      {
        return GetFont(C, FSize, (byte)255);
      }
    }

    /// <summary>
    /// Builds a new font in the control's family at FSize points with a single style; styles aren't
    /// combined.
    /// </summary>
    public Font GetFont(System.Windows.Forms.Control C, int FSize, byte Style)
    {
      FontStyle AStyle;
      switch (Style)
      {
        case 0 : AStyle = FontStyle.Regular ;
          break;
        case 1 :  AStyle = FontStyle.Bold ;
          break;
        case 2 :  AStyle = FontStyle.Italic;
          break;
        case 3 : AStyle = FontStyle.Underline;
          break;
        case 4 : AStyle = FontStyle.Strikeout;
          break;
        default : AStyle = C.Font.Style;
          break;
      }
      return new Font(C.Font.Name, FSize, AStyle);
    }

    /// <summary>
    /// The integer stores red in the low byte, green in the next and blue in the third. For
    /// example, 255 gives red, 65280 gives green and 16711680 gives blue.
    /// </summary>
    public System.Drawing.Color GetColor(int C)
    {
      int R , G, B;
      R = C & 0xFF;
      G = (C / 256) & 0xFF;
      B = (C / 65536) & 0xFF;
      return System.Drawing.Color.FromArgb(R,G,B);
    }

    /// <summary>
    /// Returns the first MAppForm among the control's ancestors, starting at its parent, or this
    /// form when none is found.
    /// </summary>
    public MAppForm GetMAppForm(System.Windows.Forms.Control C)
    {
      MAppForm AMAppForm;
      AMAppForm = this;
      for (System.Windows.Forms.Control AParent = C.Parent; AParent != null; AParent = AParent.Parent) 
      {
        if (AParent is MAppForm)
        {
          AMAppForm = AParent as MAppForm;
          break;
        }      
      }
      return AMAppForm;
    }

    public System.Windows.Forms.Control GetControl(int CTyp)
    {
      return GetControl(CTyp, false);
    }

    /// <summary>
    /// Looks up a control by CTyp or creates it; unknown ranges return the form itself, so callers
    /// always get a control back.
    /// </summary>
    public System.Windows.Forms.Control GetControl(int CTyp, bool RemoveTagListValues)
    {
      System.Windows.Forms.Control C = null;
      bool ok = true;
      // DisabledCTyp is a string of bar-delimited numbers. If it contains "|305|", a request for
      // 305 gets the placeholder 198 instead, which SetControl always hides.
      if (MAppObject.DisabledCTyp.IndexOf(string.Format("|{0}|", CTyp)) >= 0)
      {
        CTyp = 198;
      }
      try
      {
        // A missing key gives IndexOf -1, and the indexer then throws; the catch block below is
        // where new controls are made.
        C = MAppControls.Objects[MAppControls.IndexOf(CTyp.ToString())] as System.Windows.Forms.Control;
        if (C.Tag is ArrayList)
        {
          // SetControl asks for the trim so that the values it appends start again at slot 2.
          if (RemoveTagListValues && ((C.Tag as ArrayList).Count > 2))
          {
            (C.Tag as ArrayList).RemoveRange(2, ((C.Tag as ArrayList).Count - 2));
          }
        }
        return C;
      }
      catch
      {
        // The CTyp range decides the control kind; the hundreds digit (CTyp / 100) is what
        // SetControl calls the group.
        if ((CTyp > 1) && (CTyp < 100))// Form
        {
          // A nested form gets the shared MAppObject before InitForm, because SetScreenFaktor
          // reads its DeviceTyp.
          C = new MAppForm();
          (C as MAppForm).MAppObject = MAppObject;
          (C as MAppForm).ScreenFaktor = this.ScreenFaktor;
          (C as MAppForm).InitForm();
          (C as MAppForm).WindowState = System.Windows.Forms.FormWindowState.Normal;
        }
        else if ((CTyp >= 100) && (CTyp < 170))// Label
        {
          C = new System.Windows.Forms.Label();
        }
        else if ((CTyp >= 170) && (CTyp < 180))// TextReader
        {
          C = new TouchTextReader();
        }
        else if ((CTyp >= 180) && (CTyp < 200))// Label2
        {
          C = new System.Windows.Forms.LinkLabel();
          (C as System.Windows.Forms.LinkLabel).Click += new System.EventHandler(MAppForm_LinkLabelClick);
        }
        else if ((CTyp >= 200) && (CTyp < 250)) // TextBox
        {
          C = new System.Windows.Forms.TextBox();
          // Boxes 207 and 208 get the side keyboard button when bit 1 is set; every other text box
          // opens the dialog as soon as it gets focus.
          if( ((MAppObject.DeviceProperties & 1) == 1) && ((CTyp == 207) || (CTyp == 208)))
          {
            (C as System.Windows.Forms.TextBox).GotFocus += new System.EventHandler(MAppForm_SetBtnForKeyboardDlg);
          }
          else
          {
            (C as System.Windows.Forms.TextBox).GotFocus += new System.EventHandler(MAppCommon_KeyboardDlg);
            (C as System.Windows.Forms.TextBox).LostFocus += new System.EventHandler(MAppCommon_HideKeyboardDlg);
          }
          (C as System.Windows.Forms.TextBox).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
        }
        else if ((CTyp >= 250) && (CTyp < 300)) // TouchTextBox
        {
          C = new TouchTextBoxDefault();
          (C as TouchTextBoxDefault).SetExtraButton();
          (C as TouchTextBoxDefault).SetSkin();
          (C as TouchTextBoxDefault).ExtraButton1Clicked += new System.EventHandler(MAppCommon_KeyboardDlg);
          (C as TouchTextBoxDefault).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
        }
        else if ((CTyp >= 303) && (CTyp < 400)) // Button
        {
          C = new MAppButton();
          (C as MAppButton).Click += new System.EventHandler(MAppButton_Click);
          (C as MAppButton).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
        }
        else if ((CTyp >= 400) && (CTyp < 500)) // Panel
        {
          C = new System.Windows.Forms.Panel();
        }
        else if ((CTyp >= 500) && (CTyp < 600))// ComboBox
        {
          C = new System.Windows.Forms.ComboBox();
          // Combo boxes 550 to 599 allow only list choices, while 500 to 549 also accept typed
          // text.
          if (CTyp > 549)
          {
            (C as System.Windows.Forms.ComboBox).DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
          }
          (C as System.Windows.Forms.ComboBox).SelectedIndexChanged += new System.EventHandler(MAppList_SelectedIndexChanged);
          (C as System.Windows.Forms.ComboBox).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
        }
        else if ((CTyp >= 600) && (CTyp <= 650))// ListView
        {
          C = new System.Windows.Forms.ListView();
          (C as System.Windows.Forms.ListView).SelectedIndexChanged += new System.EventHandler(MAppList_SelectedIndexChanged);
          (C as System.Windows.Forms.ListView).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
          (C as System.Windows.Forms.ListView).View = System.Windows.Forms.View.Details;
          (C as System.Windows.Forms.ListView).HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
          (C as System.Windows.Forms.ListView).Activation = System.Windows.Forms.ItemActivation.OneClick;
          (C as System.Windows.Forms.ListView).FullRowSelect = true;
          (C as System.Windows.Forms.ListView).Columns.Add("", -1, System.Windows.Forms.HorizontalAlignment.Left);
        }
        else if ((CTyp > 650) && (CTyp < 700))// TouchListBox
        {
          C = new ZENMEZO.Common.TouchControls.TouchListDefaultBox();
          (C as TouchListDefaultBox).OnSelectedIndexChanged += new mirabyte.Mobile.TouchControls2.TouchListBox.SelectedIndexChanged(MAppTouchList_SelectedIndexChanged);
          (C as TouchListDefaultBox).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
          (C as TouchListDefaultBox).DoubleClick += new EventHandler(MAppForm_TouchListDoubleClick);
        }
        else if ((CTyp >= 700) && (CTyp < 800)) // MemoField
        {
          C = new System.Windows.Forms.TextBox();
          (C as System.Windows.Forms.TextBox).Multiline = true;
          (C as System.Windows.Forms.TextBox).GotFocus += new System.EventHandler(MAppCommon_KeyboardDlg);
          (C as System.Windows.Forms.TextBox).LostFocus += new System.EventHandler(MAppCommon_HideKeyboardDlg);
          (C as System.Windows.Forms.TextBox).KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
        }
        else if ((CTyp >= 800) && (CTyp < 900)) // RadioItem
        {
          C = new MAppRadioButton();
        }
        else if ((CTyp >= 900) && (CTyp < 1000)) // CheckBox
        {
          C = new MAppCheckBox();
        }
        else if ((CTyp >= 1000) && (CTyp < 1099))// Panel2
        {
          C = new System.Windows.Forms.Panel();
        }
        else if (CTyp == 1099) //Signum
        {
          C = new MAppSignumBox();
          (C as MAppSignumBox).Init();
        }
        else if ((CTyp >= 1200) && (CTyp < 1300))// Image
        {
          C = new System.Windows.Forms.PictureBox();
          (C as System.Windows.Forms.PictureBox).SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
          // Only images 1250 and above react to clicks, matching the range MAppButton_Click treats
          // as navigation.
          if (CTyp > 1249)
          {
            (C as System.Windows.Forms.PictureBox).Click += new System.EventHandler(MAppButton_Click);
          }
        }
        else if ((CTyp >= 1300) && (CTyp < 1310)) // Calendar
        {
          C = new System.Windows.Forms.MonthCalendar();
          (C as System.Windows.Forms.MonthCalendar).MaxSelectionCount = 1;
          (C as System.Windows.Forms.MonthCalendar).ShowToday = true;
          (C as System.Windows.Forms.MonthCalendar).ShowTodayCircle = true;
          (C as System.Windows.Forms.MonthCalendar).DateChanged += new System.Windows.Forms.DateRangeEventHandler(MAppForm_DateChanged);
        }
        else if ((CTyp >= 1310) && (CTyp < 1320)) // DateTimePicker
        {
          C = new System.Windows.Forms.DateTimePicker();
          (C as System.Windows.Forms.DateTimePicker).Format = System.Windows.Forms.DateTimePickerFormat.Custom;
          (C as System.Windows.Forms.DateTimePicker).CustomFormat = "dd.MM.yyyy HH:mm";
          (C as System.Windows.Forms.DateTimePicker).ShowUpDown = true;
        }
        else if ((CTyp >= 1320) && (CTyp < 1330)) // Treeview
        {
          C = new System.Windows.Forms.TreeView();
          (C as System.Windows.Forms.TreeView).ShowPlusMinus = true;
          (C as System.Windows.Forms.TreeView).PathSeparator = "|||";
          // Only tree 1321 is the order tree that rebuilds branches on selection.
          if (CTyp == 1321)
          {
            (C as System.Windows.Forms.TreeView).AfterSelect += new System.Windows.Forms.TreeViewEventHandler(MAppForm_SelectAuftragTreeNode);
          }
        }
        else if ((CTyp >= 1330) && (CTyp < 1340)) // Browser
        {
          C = new System.Windows.Forms.WebBrowser();
          (C as System.Windows.Forms.WebBrowser).ScriptErrorsSuppressed = false;
        }
        else if ((CTyp >= 1340) && (CTyp < 1350)) // MAppProgressBar
        {
          C = new System.Windows.Forms.ProgressBar();
        }
        else
        {
          // Includes CTyp 1 and below, 300 to 302, 1100 to 1198 and 1350 and up; these aren't
          // created or registered.
          ok = false;
        }
        if (ok && (C != null))
        {
          // Every created control gets the two-slot Tag that GetControlTyp and HideControl rely
          // on.
          C.Tag = new ArrayList();
          (C.Tag as ArrayList).Add(C);
          (C.Tag as ArrayList).Add(CTyp);
          // New controls stay hidden until SetControl decides visibility.
          C.Visible = false;
          MAppControls.AddObject(CTyp.ToString(), C);
          // The control belongs to the form GetControl was called on, even if SetControl later
          // gives it a panel as parent.
          this.Controls.Add(C);
          return C;
        }
        else
        {
          // Returning the form lets CTyp 1 resolve to the form itself, and keeps callers from
          // getting null for unknown ranges.
          return this;
        }
      }
    }

    /// <summary>
    /// Reads slot 1 of a control's or touch list item's Tag as text and parses it, so a boxed int
    /// and a numeric string both work. It returns -1 for no Tag list, fewer than two slots, or a
    /// non-number.
    /// </summary>
    public int GetControlTyp(object AObject)
    {
      int CTyp = -1;
      ArrayList TagList = null;
      if (AObject is System.Windows.Forms.Control)
      {
        TagList = (AObject as System.Windows.Forms.Control).Tag as ArrayList;
      }
      else if (AObject is TouchListItem)
      {
        TagList = (AObject as TouchListItem).Tag as ArrayList;
      }
      if ((TagList != null) && (TagList.Count > 1))
      {
        CTyp = ZENMEZO.Common.SysUtils.StrToIntDef(TagList[1].ToString(), -1);
      }
      return CTyp;
    }

    /// <summary>
    /// Applies the current row of MAppObject.QAppForm to one control, one touch list item, or one
    /// action (1101 to 1105); the caller moves through the rows. Columns: 5 CTyp, 6 ParentCTyp, 7
    /// Sql, 8 text, 9 to 12 L/T/W/H, 13 font size, 14 colour, 17 alignment, 18 Qry, 20 item CTyp. A
    /// form row (group 0) hides the form's controls, so it has to come before the rows for that
    /// form's controls.
    /// </summary>
    public void SetControl()
    {
      string Sql, Qry;
      string TextStr = string.Empty;
      int L,T,W,H,FSize;
      int CTyp = 0;
      int CTypGroup, FColor, Align, ParentCTyp;
      System.Windows.Forms.Control C;
      MAppButton Btn = null;
      System.Windows.Forms.PictureBox Img = null;
      TouchListDefaultBox TL = null;
      ArrayList ControlValues = null;
      ArrayList TagValues = null;
      try
      {
        // The value list is emptied for every row, so nothing carries over from the previous
        // control.
        MAppObject.ValueList.Clear();
        CTyp = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 5);
        if (CTyp > 0)
        {
          // The CTyp group: 305 gives 3 (button) and 1321 gives 13.
          CTypGroup  = CTyp / 100;
        }
        else
        {
          CTypGroup  = -1;
        }
        ParentCTyp = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 6);
        Sql = SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 7);
        L = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 9);
        T = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 10);
        W = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 11);
        H = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 12);
        FSize = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 13);
        FColor  = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 14);
        Align = ZENMEZO.Common.SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 17), 0);
        Qry = SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 18);
        TextStr = SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 8);
        ControlValues = new ArrayList();
        // Combo boxes (5), lists (6) and action rows (11) use column 8 for other purposes, so they
        // skip the text parsing.
        if ((CTypGroup != 5)  && (CTypGroup != 6) && (CTypGroup != 11))
        {    
          TextStr = MAppObject.GetAppTableValue(TextStr, null);
          // The parsed list ends as flag letter, colour, icon name, caption. "B255|btn_ok|OK"
          // becomes B / 255 / ok / OK, and a plain "Hello" becomes "" / "" / "" / Hello.
          if (TextStr.IndexOf("|") >= 0)
          {
            MAppObject.StrToValueList(TextStr, ControlValues);
            if (ControlValues.Count > 1)
            {
              try
              {
                if (ControlValues[0].ToString() != "")
                {
                  // A leading number is a colour with no flag letter, so an empty flag goes in
                  // front: "255|Hello" becomes "" / 255 / Hello.
                  System.Convert.ToInt32(ControlValues[0].ToString());
                }
                ControlValues.Insert(0, "");
              }
              catch
              {
                // A leading non-number gives its first character as the flag and keeps the rest as
                // the colour: "H255" becomes H and 255.
                ControlValues.Insert(0, ControlValues[0].ToString().Substring(0,1));
                ControlValues[1] = ControlValues[1].ToString().Substring(1); 
              }
            }
          }
          else
          {
            ControlValues.Add("");
            ControlValues.Add("");
            ControlValues.Add(TextStr);
          }
          // Only a third part starting with "btn_" is an icon name; its prefix is removed.
          // Otherwise an empty icon slot is inserted so that the caption sits in slot 3.
          if (ControlValues[2].ToString().IndexOf("btn_") != 0) 
          {
            ControlValues.Insert(2, "");
          }
          else
          {
            ControlValues[2] = ControlValues[2].ToString().Substring(4);
            if (ControlValues.Count < 4)
            {
              ControlValues.Add("");
            }
          }
          if (ControlValues.Count > 3)
          {
            TextStr = ControlValues[3].ToString().Trim();
          }
        }
        // Pads every row to four parts, including groups 5, 6 and 11, so that slots 0 to 3 can be
        // read without range checks.
        for (int I = ControlValues.Count; I < 4; I++)
        {
          ControlValues.Add("");
        } 
        // Groups 0 to 19 except 11 configure controls or items. Group 14 rows build touch list
        // items and don't get a control of their own.
        if ((CTypGroup >= 0) && (CTypGroup <= 19) && (CTypGroup != 11))
        {
          if (CTypGroup != 14)
          {
            // Creates the control if needed and trims its Tag, so the values appended at the end
            // start at slot 2.
            C = GetControl(CTyp, true);
            C.Enabled = true;
            TagValues = (C.Tag as ArrayList);
            if (CTypGroup == 0) //Formulare
            {
              if (CTyp == 1) //Hauptform
              {
                // CTyp 1 is the main form, which GetControl returns as this form itself.
                MAppObject.CurrentForm = MAppObject.MainForm;
              }
              else
              {
                MAppObject.CurrentForm = C as MAppForm;
                MAppObject.CurrentForm.FormBorderStyle = FormBorderStyle.Fixed3D;
                MAppObject.CurrentForm.TopMost = true;
              }
              MAppObject.CurrentForm.HideAllControls();
            }
            // A negative size (below -1) makes the main form borderless and maximized, and a
            // positive size restores the normal state. W -2 with H 300 does both, ending in
            // Normal.
            if (CTyp == 1)
            {
              if ((H < -1) || (W < -1))
              {
                  FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                  WindowState = System.Windows.Forms.FormWindowState.Maximized;
              }
              if ((H > 0) || (W > 0))
              {
                  WindowState = System.Windows.Forms.FormWindowState.Normal;
              }
            }
            // A ParentCTyp of 400 to 499 or 1000 to 1098 names the panel that hosts the control.
            if (((ParentCTyp >= 400) && (ParentCTyp < 500)) || ((ParentCTyp >= 1000) && (ParentCTyp < 1099)))
            {
              C.Parent = GetControl(ParentCTyp);
              C.Parent.Visible = true;
            }
            else if (CTyp > 1)
            {
              C.Parent = this;
            }
            // Layout codes: all four -1 keeps the current layout, all four -2 fills the parent,
            // and -2 patterns with T=0 or L=0 dock to the top, bottom, left or right with a scaled
            // height or width. Full fill is tested before bottom, which would also match it.
            if ((L == -1) && (T == -1) && (W == -1) && (H == -1))
            {
              C.Dock = C.Dock;
            }
            else if ((L == -2) && (T == -2) && (W == -2) && (H == -2))
            {
              C.Dock = DockStyle.Fill;
            }
            else if ((L == -2) && (T == 0) && (W == -2))
            {
              C.Dock = DockStyle.Top;
              C.Height = Convert.ToInt32(H * ScreenFaktor);
            }
            else if ((L == -2) && (T == -2) && (W == -2))
            {
              C.Dock = DockStyle.Bottom;
              C.Height = Convert.ToInt32(H * ScreenFaktor);
            }
            else if ((L == 0) && (T == -2) && (H == -2))
            {
              C.Dock = DockStyle.Left;
              C.Width = Convert.ToInt32(W * ScreenFaktor);
            }
            else if ((L == -2) && (T == -2) && (H == -2))
            {
              C.Dock = DockStyle.Right;
              C.Width = Convert.ToInt32(W * ScreenFaktor);
            }
            else
            {
              C.Dock = DockStyle.None;
            }

            // Undocked values of 0 or above are scaled absolute positions, values below -1 are
            // measured back from the parent's far edge, and -1 leaves that coordinate alone.
            if (C.Dock == DockStyle.None)
            {
              if (L >= 0)
              {
                C.Left = Convert.ToInt32(L * ScreenFaktor);
              }
              else if ((L < -1) & (C.Parent != null))
              {
                // For Left, the parent's full Width is used, while Top, Width and Height use its
                // ClientSize.
                C.Left = Convert.ToInt32(C.Parent.Width + L * ScreenFaktor);
              }
              if (T >= 0)
              {
                C.Top = Convert.ToInt32(T * ScreenFaktor);
              }
              else if ((T < -1) & (C.Parent != null))
              {
                C.Top = Convert.ToInt32(C.Parent.ClientSize.Height + T * ScreenFaktor);
              }
              // Width and Height come after Left and Top because relative sizes subtract them.
              // With factor 2, client width 480, L=10 and W=-20: Left is 20 and Width is
              // 480-40-20=420.
              if (W >= 0)
              {
                C.Width = Convert.ToInt32(W * ScreenFaktor);
              }
              else if ((W < -1) & (C.Parent != null))
              {
                C.Width = Convert.ToInt32(C.Parent.ClientSize.Width + W * ScreenFaktor - C.Left);
              }
              if (H >= 0)
              {
                C.Height = Convert.ToInt32(H * ScreenFaktor);
              }
              else if ((H < -1) & (C.Parent != null))
              {
                C.Height = Convert.ToInt32(C.Parent.ClientSize.Height + H * ScreenFaktor - C.Top);
              }
            }
            // For forms, the width and height describe the client area rather than the outer
            // bounds.
            if ((CTypGroup == 0) && (W >= 0) && (H >= 0)) //Formulare Anpassung der Größe
            {
              C.ClientSize = new System.Drawing.Size(C.Width, C.Height);
            }
            // Buttons take their icon from the resources, with "_h" and "_d" variants passed
            // alongside. A size below -1 in both directions makes the button take the icon's size.
            if ((CTyp >= 300) && (CTyp < 398))
            {
              Btn = C as MAppButton;
              if (ControlValues.Count > 2 && ControlValues[2].ToString() != "")
              {
                Btn.IconResName = ControlValues[2].ToString();
                if (VGAScreen && (Properties.Resources.ResourceManager.GetObject(Btn.IconResName + "48") != null))
                {
                  Btn.IconResName += "48";
                }
                Btn.LoadIcon(Properties.Resources.ResourceManager.GetObject(Btn.IconResName) as byte[],
                             Properties.Resources.ResourceManager.GetObject(Btn.IconResName + "_h") as byte[], 
                             Properties.Resources.ResourceManager.GetObject(Btn.IconResName + "_d") as byte[]);
                if ((W < -1) && (H < -1))
                {
                  Btn.Width = Btn.Icon.Width;
                  Btn.Height = Btn.Icon.Height;
                }
                // An icon button with no caption gets the "&" marker, so the text step below runs
                // and blanks out any caption left from an earlier step.
                if (TextStr == "")
                {
                  TextStr = "&";
                }
              }
              else
              {
                // Without an icon name, any earlier icon is removed.
                Btn.IconResName = "";
                Btn.LoadIcon(null);
              }
            }
            else if (CTyp != 399)
            {
              // The signature box is emptied on every setup.
              if (CTyp == 1099)
              {
                (C as MAppSignumBox).SignumData.Length = 0;
                (C as MAppSignumBox).SignumOk = false;
              }
              else if ((CTyp >= 1200) && (CTyp < 1300))
              {
                Img = C as System.Windows.Forms.PictureBox;
                // An icon name loads an embedded image; otherwise the caption text is used as a
                // file path for the bitmap.
                if ((ControlValues.Count > 2) && (ControlValues[2].ToString() != ""))
                {
                  System.IO.MemoryStream MS = new System.IO.MemoryStream(Properties.Resources.ResourceManager.GetObject(ControlValues[2].ToString()) as byte[]);
                  Img.Image = new System.Drawing.Bitmap(MS);
                }
                else
                {
                  Img.Image = new System.Drawing.Bitmap(TextStr);
                }
                // A size below -1 in both directions shows the image at its natural size. On
                // scaled screens the image also moves by size times (factor - 1), so a 32x32 image
                // at factor 2 shifts 32 pixels right and down.
                if ((W < -1) && (H < -1))
                {
                  Img.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal;
                  Img.Size = Img.Image.Size;
                  if (ScreenFaktor > 1)
                  {
                    Img.Left = Img.Left + System.Convert.ToInt32(Img.Size.Width * (ScreenFaktor - 1)); 
                    Img.Top = Img.Top + System.Convert.ToInt32(Img.Size.Height * (ScreenFaktor - 1));
                  }
                }
                else if (Img.SizeMode == System.Windows.Forms.PictureBoxSizeMode.Normal)
                {
                  // Restores stretching when an earlier step left the image at its natural size.
                  Img.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
                }
              }
            }
            if (TextStr != "")
            {
              if (TextStr == "&")
              {
                TextStr = "";
              }
              if ((CTyp > 0) && (CTyp < 100)) //Form
              {
                MAppObject.CurrentForm.Text = TextStr;
              }
              else if (((CTyp >= 100) && (CTyp < 170)) || ((CTyp >= 180) && (CTyp < 200)))
              {
                // Labels double each ampersand so it shows literally instead of marking a
                // mnemonic.
                C.Text = TextStr.Replace("&", "&&");
              }
              else if ((CTyp >= 170) && (CTyp < 180)) //TextReader
              {
                (C as TouchTextReader).Text = TextStr;
              }
              else if (((CTyp >= 200) && (CTyp < 300)) || ((CTyp >= 700) && (CTyp < 800)))
              {
                // Text boxes and memos are emptied; the row's caption isn't shown in them.
                C.Text = "";
              }
              else if (CTyp == 1099)
              {
                (C as MAppSignumBox).SetText(2, 2, TextStr);
              }
              else if ((CTyp >= 1300) && (CTyp < 1310))
              {
                (C as System.Windows.Forms.MonthCalendar).SelectionStart = System.DateTime.Now;
                (C as System.Windows.Forms.MonthCalendar).SelectionEnd = System.DateTime.Now;
              }
              else if ((CTyp >= 1310) && (CTyp < 1320))
              {
                (C as System.Windows.Forms.DateTimePicker).Value = System.DateTime.Now;
              }
              else if ((CTyp >= 1330) && (CTyp < 1340))
              {
                // Browser text without an http prefix is taken as a path on a fixed site address.
                if (!TextStr.StartsWith("http"))
                {
                  TextStr = "http://www.portal-host.example/" + TextStr;
                }
                (C as System.Windows.Forms.WebBrowser).Navigate(new System.Uri(TextStr));
              }
              else
              {
                C.Text = TextStr;
              }
            }
            // Group 4 panels keep their font, and the signature box takes the form's font. Other
            // controls use the flag letter as the font style.
            if (FSize >= 0)
            {
              if ((CTyp == 1099))
              {
                (C as MAppSignumBox).AFont = GetFont(this, FSize);
              }
              else if (CTypGroup != 4)
              {
                try
                {
                  C.Font = GetFont(C, FSize, ControlValues[0].ToString());
                }
                catch
                {
                }
              }
            }
            if (FColor >= 0)
            {
              // For forms, panels, lists and group 10 panels, the colour is the background, except
              // for list 601 and the signature box, where it is the text colour like everywhere
              // else.
              if ((CTyp != 601) && (CTyp != 1099) && ((CTypGroup == 0) || (CTypGroup == 4) || (CTypGroup == 6) || (CTypGroup == 10)))
              {
                C.BackColor = GetColor(FColor);
              }
              else if (C is TouchTextBoxDefault)
              {
                (C as TouchTextBoxDefault).ForeColor = GetColor(FColor);
              }
              else
              {
                C.ForeColor = GetColor(FColor);
              }
            }
            // A text reader takes its parent's background and a line height of twice the font
            // size: 9 points at factor 2 gives 36. Alignment 1 to 3 sets top left, centre or
            // right, and other values keep the current alignment.
            if (CTypGroup == 1) // Label
            {
              if (C is TouchTextReader)
              {
                (C as TouchTextReader).BackColor = C.Parent.BackColor;
                (C as TouchTextReader).LineHeight = Convert.ToInt32(FSize * 2 * ScreenFaktor);
              }
              else
              {
                switch (Align)
                {
                  case 1:
                    (C as System.Windows.Forms.Label).TextAlign = System.Drawing.ContentAlignment.TopLeft;
                    break;
                  case 2:
                    (C as System.Windows.Forms.Label).TextAlign = System.Drawing.ContentAlignment.TopCenter;
                    break;
                  case 3:
                    (C as System.Windows.Forms.Label).TextAlign = System.Drawing.ContentAlignment.TopRight;
                    break;
                }
              }
              // A colour in slot 1 of the parsed text overrides the text colour set from column
              // 14.
              if (ControlValues[1].ToString() != "")
              {
                C.ForeColor = GetColor(ZENMEZO.Common.SysUtils.StrToIntDef(ControlValues[1].ToString(), 0));
              }
            }
            else if ((CTypGroup == 2) || (CTypGroup == 7)) // TextBox
            {
              System.Windows.Forms.TextBox TxtBox = null;
              if (C is System.Windows.Forms.TextBox)
              {
                TxtBox = C as System.Windows.Forms.TextBox;
              }
              else if (C is TouchTextBox)
              {
                TxtBox = (C as TouchTextBox).TextBox;
              }
              if (TxtBox != null)
              {
                // Group 2 (200 to 299) stays single-line with no scroll bars, and group 7 memos
                // become multiline with both scroll bars.
                TxtBox.Multiline = (CTypGroup == 7);
                switch (Align)
                {
                    case 1:
                        TxtBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
                        break;
                    case 2:
                        TxtBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
                        break;
                    case 3:
                        TxtBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
                        break;
                }
                if (CTypGroup == 2)
                {
                    TxtBox.ScrollBars = System.Windows.Forms.ScrollBars.None;
                }
                else
                {
                    TxtBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
                }
                TxtBox.MaxLength = MAppObject.GetMaxTextBoxLength(Qry);
              }
            }
            else if (CTypGroup == 3) // Button
            {
              if (CTyp == 304)
              {
                // The back button is enabled only when there is a step to go back to.
                C.Enabled = MAppObject.StepHistory.Count > 0;
              }
              if (ControlValues[1].ToString() != "")
              {
                C.ForeColor = GetColor(ZENMEZO.Common.SysUtils.StrToIntDef(ControlValues[1].ToString(), 0));
              }
            }
            else if (CTypGroup == 5) // ComboBox
            {
              (C as System.Windows.Forms.ComboBox).Items.Clear();
              (C as System.Windows.Forms.ComboBox).Text = "";
              // The combo box is refilled from the column 8 source, and the returned text is what
              // ends up in Tag slot 2.
              TextStr = MAppObject.GetAppTableValue(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 8), (C as System.Windows.Forms.ComboBox).Items);
            }
            else if (CTypGroup == 6) // List
            {
              if (CTyp > 650)
              {
                TL = C as ZENMEZO.Common.TouchControls.TouchListDefaultBox;
                TL.VGAMode = VGAScreen;
                Qry = SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 8);
                // A column 8 containing "SQL:" in any case fills the touch list directly, with
                // animation turned off. Otherwise the list is only prepared, and its items come
                // from the group 14 rows that follow.
                if ((Qry != "") && (Qry.ToUpper().IndexOf("SQL:") > -1))
                {
                  TL.AnimationModus = 99;
                  TL.ClearTouchList();
                  TextStr = MAppObject.GetAppTableValue(Qry, TL);
                }
                else
                {
                  if (MAppObject.UseTouchListAnimation)
                  {
                    // Mode 99 marks animation as off, so it is switched to the normal forward mode
                    // 20 before the animation is prepared.
                    if (TL.AnimationModus == 99)
                    {
                      TL.AnimationModus = 20;
                    }
                    try
                    {
                      TL.PrepareAnimation();
                    }
                    catch
                    {
                    }
                  }
                  else
                  {
                    TL.AnimationModus = 99;
                  }
                  TL.ClearTouchList();
                }
              }
              else
              {
                (C as System.Windows.Forms.ListView).Items.Clear();
                // Width -1 refits the single column to the new items.
                TextStr = MAppObject.GetAppTableValue(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 8), (C as System.Windows.Forms.ListView).Items);
                (C as System.Windows.Forms.ListView).Columns[0].Width = -1;
              }
            }
            else if ((CTypGroup == 13) && (CTyp >= 1320) && (CTyp < 1330)) // Treeview
            {
              if (CTyp == 1321)
              {
                (C as System.Windows.Forms.TreeView).Nodes.Clear();
                (C as System.Windows.Forms.TreeView).SelectedNode = null;
                // The order tree is rebuilt from the root.
                MAppObject.CreateAuftragTree(C as System.Windows.Forms.TreeView, null, false);
              }            
            }
            // Placeholder 198 is always hidden, so a disabled CTyp never shows up; the "H" flag
            // hides any control.
            C.Visible = (ControlValues[0].ToString() != "H") && (CTyp != 198);
            if (C is TouchTextReader)
            {
              (C as TouchTextReader).TouchListBox.Visible = C.Visible;
            }
            if (C is TouchTextBoxDefault)
            {
              (C as TouchTextBoxDefault).TextBox.Visible = C.Visible;
            }
            // The "D" flag can only disable; it never enables a control that is already disabled.
            if (C.Enabled)
            {
              C.Enabled = ControlValues[0].ToString() != "D";
            }
            if (C is TouchTextBoxDefault)
            {
              (C as TouchTextBoxDefault).TextBox.Enabled = C.Enabled;
            }
          }

          // For group 14 rows, column 20 holds the item CTyp, whose hundreds select the item kind.
          // ParentCTyp is the CTyp of the touch list, and "H" rows are skipped.
          if ((CTypGroup == 14) && (ControlValues[0].ToString() != "H")) // TouchListItem
          {
            // Item hundreds: 0 header, 2 text box, 3 click, 5 combo, 7 memo, 8 radio, 9 check. Any
            // other item CTyp is a single-line item below 180 and a multiline item otherwise.
            CTyp = SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 20);
            TL = GetControl(ParentCTyp) as ZENMEZO.Common.TouchControls.TouchListDefaultBox;
            TouchListItem TLItem = null;
            switch (CTyp / 100)
            {
              case 0 : //TouchListHeaderItem
                TLItem = new mirabyte.Mobile.TouchControls2.TouchListHeaderItem(TL);
                if (FColor > -1)
                {
                  (TLItem as mirabyte.Mobile.TouchControls2.TouchListHeaderItem).BackgroundColor = GetColor(FColor);
                }
                (TLItem as mirabyte.Mobile.TouchControls2.TouchListHeaderItem).Text = TextStr;
                (TLItem as mirabyte.Mobile.TouchControls2.TouchListHeaderItem).IsSelectable = false;
                break;
              case 2 ://TouchListTextBoxItem
                TLItem = new ZENMEZO.Common.TouchControls.TouchListTextBoxItem(TL);
                break;
              case 3 ://TouchListClickItem
                TLItem = new ZENMEZO.Common.TouchControls.TouchListClickItem(TL);
                // Click item icons: 304 gets right icon 1, 308 gets 4, 311 gets 2, and every other
                // click item gets 0.
                switch (CTyp - 300)
                {
                  case 4 :
                    (TLItem as ZENMEZO.Common.TouchControls.TouchListClickItem).SetRightIcon(1);
                    break;
                  case 8 :
                    (TLItem as ZENMEZO.Common.TouchControls.TouchListClickItem).SetRightIcon(4);
                    break;
                  case 11 :
                    (TLItem as ZENMEZO.Common.TouchControls.TouchListClickItem).SetRightIcon(2);
                    break;
                  default :
                    (TLItem as ZENMEZO.Common.TouchControls.TouchListClickItem).SetRightIcon(0);
                    break;
                }
                break;
              case 5 ://TouchListComboBoxItem
                TLItem = new ZENMEZO.Common.TouchControls.TouchListComboBoxItem(TL);
                break;
              case 7 ://TouchListMemoItem
                TLItem = new ZENMEZO.Common.TouchControls.TouchListMemoItem(TL);
                break;
              case 8 ://TouchListRadioItem
                TLItem = new ZENMEZO.Common.TouchControls.TouchListDefaultRadioItem(TL);
                break;
              case 9 ://TouchListCheckItem
                TLItem = new ZENMEZO.Common.TouchControls.TouchListDefaultCheckItem(TL);
                break;
              default :
                if (CTyp < 180)
                {
                  TLItem = new ZENMEZO.Common.TouchControls.TouchListDefaultItem2(TL);
                }
                else
                {
                  TLItem = new ZENMEZO.Common.TouchControls.TouchListMultilineItem(TL);
                }
                break;
            }
            // An item height of -1 keeps the list's default height.
            if (H > -1)
            {
              TLItem.Height = Convert.ToInt32(H * ScreenFaktor);
            }
            if (TLItem is TouchListDefaultItem)
            {
              if (ControlValues[2].ToString() != "")
              {
                // The "48" variant replaces the name in slot 2, so the icon is then loaded in its
                // larger size.
                if (VGAScreen && (Properties.Resources.ResourceManager.GetObject(ControlValues[2].ToString() + "48") != null))
                {
                  ControlValues[2] += "48";
                }
                (TLItem as TouchListDefaultItem).LeftIcon = AlphaImage.FromByteArray(Properties.Resources.ResourceManager.GetObject(ControlValues[2].ToString()) as byte[]); 
                if (L < 0)
                {
                  // The value is divided by the factor because SetTLItemTextPosition multiplies it
                  // back. Left space 4, icon 48 and factor 2 give 27, then 54 pixels.
                  L = Convert.ToInt32(((TLItem as TouchListDefaultItem).LeftIconPosition.LeftSpace + (TLItem as TouchListDefaultItem).LeftIcon.Width + 2) / ScreenFaktor);
                }
              }
              else
              {
                (TLItem as TouchListDefaultItem).LeftIcon = null;
              }
              (TLItem as TouchListDefaultItem).ShowLeftIcon = (TLItem as TouchListDefaultItem).LeftIcon != null;      
              // All four background colours are set to the same value, so selecting the item
              // doesn't change its background; only the font changes to italic.
              if (FColor > -1)
              {
                Color TLFColor = GetColor(FColor);
                (TLItem as TouchListDefaultItem).BackgroundColor = TLFColor;
                (TLItem as TouchListDefaultItem).BackgroundColor2 = TLFColor;
                (TLItem as TouchListDefaultItem).BackgroundColorSelected = TLFColor;
                (TLItem as TouchListDefaultItem).BackgroundColorSelected2 = TLFColor;
              }
              if (FSize > -1)
              {
                (TLItem as TouchListDefaultItem).TextFont = GetFont(TL, FSize, ControlValues[0].ToString());
                (TLItem as TouchListDefaultItem).TextFontSelected = GetFont(TL, FSize, "I");
              }
              if (ControlValues[1].ToString() != "")
              {
                Color TLFColor = GetColor(ZENMEZO.Common.SysUtils.StrToIntDef(ControlValues[1].ToString(), 0));
                (TLItem as TouchListDefaultItem).TextFontColor = TLFColor;
                (TLItem as TouchListDefaultItem).TextFontColorSelected = TLFColor;
              }
              SetTLItemTextPosition((TLItem as TouchListDefaultItem).TextPosition, TL.Width, L, T, W, Align); 
              // The embedded box spans the item between the text margins. It gets the dialog
              // button, Enter/Escape handling, and focus tracking into BarcodeTextBox.
              if (TLItem is TouchListTextBoxItem)
              {
                TouchTextBoxDefault TBox = (TLItem as TouchListTextBoxItem).TouchTextBox;
                (TLItem as TouchListTextBoxItem).ItemControlPosition = 1;
                TBox.Left = (TLItem as TouchListTextBoxItem).TextPosition.LeftSpace;
                TBox.Width = TLItem.TouchListBox.Width - (TLItem as TouchListTextBoxItem).TextPosition.LeftSpace - (TLItem as TouchListTextBoxItem).TextPosition.RightSpace;
                TBox.Font = (TLItem as TouchListDefaultItem).TextFont;
                TBox.ForeColor = (TLItem as TouchListDefaultItem).TextFontColor;
                TBox.SetExtraButton(VGAScreen);
                TBox.SetSkin();
                TBox.TextBox.MaxLength = MAppObject.GetMaxTextBoxLength(Qry);
                TBox.ExtraButton1Clicked += new EventHandler(MAppCommon_KeyboardDlg);
                TBox.TextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
                TBox.TextBox.GotFocus += new EventHandler(TouchListTextBox_GotFocus);
              }
              else if (TLItem is TouchListComboBoxItem)
              {
                System.Windows.Forms.ComboBox TLCBox = (TLItem as TouchListComboBoxItem).ComboBox;
                (TLItem as TouchListComboBoxItem).ItemControlPosition = 1;
                TLCBox.Left = (TLItem as TouchListComboBoxItem).TextPosition.LeftSpace;
                TLCBox.Width = TLItem.TouchListBox.Width - (TLItem as TouchListComboBoxItem).TextPosition.LeftSpace - (TLItem as TouchListComboBoxItem).TextPosition.RightSpace;
                TLCBox.Height = TLItem.Height - (TLItem as TouchListComboBoxItem).TextPosition.TopSpace - (TLItem as TouchListComboBoxItem).TextPosition.BottomSpace;
                TLCBox.Font = (TLItem as TouchListComboBoxItem).TextFont;
                TLCBox.ForeColor = (TLItem as TouchListComboBoxItem).TextFontColor;
                TLCBox.Items.Clear();
                TLCBox.Text = "";
                TextStr = MAppObject.GetAppTableValue(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 8), TLCBox.Items);
                // If the source adds no entries but returns text, that text becomes the only
                // entry.
                if ((TLCBox.Items.Count == 0) && (TextStr != ""))
                {
                  TLCBox.Items.Add(TextStr);
                }
                TLCBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
              }
              else if (TLItem is TouchListMemoItem)
              {
                System.Windows.Forms.TextBox TLMemo = (TLItem as TouchListMemoItem).Memo;
                (TLItem as TouchListMemoItem).ItemControlPosition = 1;
                TLMemo.Left = (TLItem as TouchListMemoItem).TextPosition.LeftSpace;
                TLMemo.Width = TLItem.TouchListBox.Width - (TLItem as TouchListMemoItem).TextPosition.LeftSpace - (TLItem as TouchListMemoItem).TextPosition.RightSpace;
                TLMemo.Height = TLItem.Height - (TLItem as TouchListMemoItem).TextPosition.TopSpace - (TLItem as TouchListMemoItem).TextPosition.BottomSpace;
                TLMemo.Font = (TLItem as TouchListDefaultItem).TextFont;
                TLMemo.ForeColor = (TLItem as TouchListDefaultItem).TextFontColor;
                TLMemo.MaxLength = MAppObject.GetMaxTextBoxLength(Qry);
                // Like memo controls, the embedded memo opens the input dialog on focus and turns
                // the soft input panel off when focus leaves.
                TLMemo.GotFocus += new System.EventHandler(MAppCommon_KeyboardDlg);
                TLMemo.LostFocus += new System.EventHandler(MAppCommon_HideKeyboardDlg);
                TLMemo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(MAppForm_KeyPress);
              }
              else
              {
                (TLItem as TouchListDefaultItem).Text = TextStr;
              }
            }
            else if (TLItem is TouchListDefaultRadioItem)
            {
              if (FColor > -1)
              {
                (TLItem as TouchListDefaultRadioItem).BackgroundColor = GetColor(FColor);
              }
              if (FSize > -1)
              {
                (TLItem as TouchListDefaultRadioItem).TextFont = GetFont(TL, FSize, ControlValues[0].ToString());
              }
              if (ControlValues[1].ToString() != "")
              {
                (TLItem as TouchListDefaultRadioItem).TextFontColor = GetColor(ZENMEZO.Common.SysUtils.StrToIntDef(ControlValues[1].ToString(), 0));
              }
              (TLItem as TouchListDefaultRadioItem).Text = TextStr;
              SetTLItemTextPosition((TLItem as TouchListDefaultRadioItem).TextPosition, TL.Width, L, T, W, Align); 
            }
            else if (TLItem is TouchListDefaultCheckItem)
            {
              if (FColor > -1)
              {
                (TLItem as TouchListDefaultCheckItem).BackgroundColor = GetColor(FColor);
              }
              if (FSize > -1)
              {
                (TLItem as TouchListDefaultCheckItem).TextFont = GetFont(TL, FSize, ControlValues[0].ToString());
              }
              if (ControlValues[1].ToString() != "")
              {
                (TLItem as TouchListDefaultCheckItem).TextFontColor = GetColor(ZENMEZO.Common.SysUtils.StrToIntDef(ControlValues[1].ToString(), 0));
              }
              (TLItem as TouchListDefaultCheckItem).Text = TextStr;
              SetTLItemTextPosition((TLItem as TouchListDefaultCheckItem).TextPosition, TL.Width, L, T, W, Align); 
            }
            // Slot 1 of an item's Tag is the item CTyp from column 20, not the row CTyp. Control
            // items share the same list with their embedded control and put that control in slot
            // 0, so both give the same CTyp and values.
            TagValues = new System.Collections.ArrayList();
            TLItem.Tag = TagValues;
            TagValues.Add(TLItem);
            TagValues.Add(CTyp);
            if (TLItem is TouchListControlItem)
            {
              (TLItem as TouchListControlItem).ItemControl.Tag = TagValues;
              TagValues[0] = (TLItem as TouchListControlItem).ItemControl;
            }
            // The "D" flag makes the item unselectable and also hides a click item's right icon.
            if (TLItem.IsSelectable)
            {
              TLItem.IsSelectable = ControlValues[0].ToString() != "D";
            }
            if (TLItem is TouchListClickItem)
            {
              (TLItem as TouchListClickItem).ShowRightIcon = (TLItem as TouchListClickItem).ShowRightIcon && (ControlValues[0].ToString() != "D");
            }
            TLItem.OnItemClick += new mirabyte.Mobile.TouchControls2.TouchListItem.ItemClick(TLItem_OnItemClick);

            // Item 101 is placed first in the list, and all other items follow in row order.
            if (CTyp == 101)
            {
              TL.Items.Insert(0, TLItem);
            }
            else
            {
              TL.Items.Add(TLItem);
            }
          }
          // Appends slots 2 to 8 in a fixed order: caption, column 18, column 7, column 4, column
          // 15 as int, column 16, column 19. MAppButton_Click reads slot 7 and
          // MAppCommon_KeyboardDlg reads slots 2 and 3. A hidden group 14 row leaves TagValues
          // null and adds nothing.
          if (TagValues != null)
          {
            TagValues.Add(TextStr);
            TagValues.Add(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 18));
            TagValues.Add(Sql);
            TagValues.Add(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 4));
            TagValues.Add(SQLUtilsCE.GetQueryResultInt(MAppObject.QAppForm, 15));
            TagValues.Add(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 16));
            TagValues.Add(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 19));
            MAppObject.SetControlValue(TagValues);
          }
        }
        if (CTyp == 1101)
        {
          TextStr = SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 8);
          int TimerInterval = ZENMEZO.Common.SysUtils.StrToIntDef(Sql, 0);
          // A column 7 value of exactly 5000 starts the shared timer at that interval and requests
          // GPS data. The program in column 8 is started only while the timer is off.
          if (TimerInterval == 5000)
          {
            MAppObject.ATimer.Enabled = true;
            MAppObject.ATimer.Interval = TimerInterval;
            GetGPSData();
          }
          if (!MAppObject.ATimer.Enabled)
          {
            MAppObject.ExecWinApp(MAppObject.AppPath + TextStr, ZENMEZO.Common.SysUtils.StrToIntDef(Sql, 0));
          }
        }
        if (CTyp == 1102)
        {
          WoehlerA600 WA600 = new WoehlerA600();
          WA600.MAppObject = MAppObject;
          // The field id is joined as text, not added: column 15 "12" with offset 3 gives 123.
          WA600.FeldId = ZENMEZO.Common.SysUtils.StrToIntDef(SQLUtilsCE.GetQueryResultString(MAppObject.QAppForm, 15) + 
                                                         ZENMEZO.Common.SysUtils.IntToStr(MAppObject.FieldIdOffset), 0);
          // The object takes its two text values from labels 103 and 106.
          WA600.KName = (GetControl(103) as System.Windows.Forms.Label).Text;
          WA600.KNr = (GetControl(106) as System.Windows.Forms.Label).Text;
          WA600.Anlage = ZENMEZO.Common.SysUtils.IntToStr(MAppObject.FieldIdOffset); 
          WA600.StartA600();
        }
        if (CTyp == 1103)
        {
          SwitchBarcodeOn();
        }
        if (CTyp == 1104)
        {
          SwitchBarcodeOff();
        }
        if (CTyp == 1105)
        {
          Navigation ANavigation = new Navigation();
          ANavigation.StartNavigation();
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Makes the focused text box of a touch list item the target of BarcodeTextBox.
    /// </summary>
    private void TouchListTextBox_GotFocus(object sender, EventArgs e)
    {
      if (sender is System.Windows.Forms.TextBox)
      {
        BarcodeTextBox = sender as System.Windows.Forms.TextBox;
      }
    }

    /// <summary>
    /// Handles clicks on touch list items and follows the same CTyp rules as MAppButton_Click,
    /// without the BtnFocus two-click rule. The forward range runs up to 398 here. Click items
    /// whose ClickEnabled is false are ignored.
    /// </summary>
    private void TLItem_OnItemClick(object sender, mirabyte.Mobile.TouchControls2.ItemEventArgs e)
    {
      bool Clickable = true;
      if (e.Item is TouchListClickItem)
      {
        Clickable = (e.Item as TouchListClickItem).ClickEnabled;
      }
      if (Clickable && (e.Item.Tag != null))
      {
        int CTyp = (int)(e.Item.Tag as ArrayList)[1];
        TouchListDefaultBox TL = e.Item.TouchListBox as TouchListDefaultBox;
        CanCallIForm = false;
        try
        {
          if (MAppObject.UseTouchListAnimation)
          {
            // The list's animation mode follows the action: 30 for back, 0 for 309, 10 for 311 and
            // 20 for other forward moves. Mode 99 means no animation.
            switch (CTyp)
            {
              case 304 :
                TL.AnimationModus = 30; // Animationstil zurück
                break;
              case 309 : 
                TL.AnimationModus = 0; // Animationstyp zur Mitte, langsam
                break;
              case 311: 
                TL.AnimationModus = 10; // Animationstyp zurück
                break;
              default:
                TL.AnimationModus = 20; // Animationstil normale Navigation, weiter (nexttask)
                break;
            }
          }
          else
          {
            TL.AnimationModus = 99;
          }
          if (CTyp == 304)
          {
            MAppObject.SetPrevStep();
          }
          else if ((CTyp == 305) || (CTyp == 310))
          {
            // Forward via 305 or 310 resets the list's stored selection to the first row before
            // the data step.
            TL.SelectedIndex2 = 0;
            MAppObject.UpdateData(0);
            MAppObject.SetNextStep();
          }
          else if (CTyp == 308)
          {
            TL.Visible = false;
            MAppObject.MAppExit();
          }
          else if ((CTyp == 306) || (CTyp == 307) || (CTyp == 309) || ((CTyp > 310) && (CTyp < 399)))
          {
            MAppObject.UpdateData(CTyp);
            MAppObject.SetNextStep();
            // After a navigating click, the item's right icon is reset to icon 0.
            if (e.Item is TouchListClickItem)
            {
              (e.Item as TouchListClickItem).SetRightIcon(0);
            }
          }
          else if (e.Item.IsSelectable)
          {
            // Items that don't navigate simply become selected.
            e.Item.Selected = true;
          }
        }
        catch
        {
        }
        CanCallIForm = true;
      }
    }

    /// <summary>
    /// Converts unscaled left, top and width values into the item's text margins; -1 keeps a
    /// margin. With item width 480, Left 10, Width 100 and factor 2, LeftSpace is 20 and RightSpace
    /// is 480-20-200=260. A negative result keeps the old RightSpace.
    /// </summary>
    public void SetTLItemTextPosition(mirabyte.Mobile.TouchControls2.ContentPosition CPosition, int TLItemWidth, int Left, int Top, int Width, int Align)
    {
      if (Left >= 0)
      {
        CPosition.LeftSpace = Convert.ToInt32(Left * ScreenFaktor);
      }
      if (Top >= 0)
      {
        CPosition.TopSpace = Convert.ToInt32(Top * ScreenFaktor);
        // The bottom margin copies the top, so text is centred vertically between equal margins.
        CPosition.BottomSpace = CPosition.TopSpace;
      }
      if (Width >= 0)
      {
        Width = TLItemWidth - CPosition.LeftSpace - Convert.ToInt32(Width * ScreenFaktor);
        if (Width >= 0)
        {
          CPosition.RightSpace = Width;
        }
      }
      switch (Align)
      {
        case 1:
          CPosition.HorizontalAlignment = StringAlignment.Near;
          break;
        case 2:
          CPosition.HorizontalAlignment = StringAlignment.Center;
          break;
        case 3:
          CPosition.HorizontalAlignment = StringAlignment.Far;
          break;
        default :
          break;
      }
    }

    /// <summary>
    /// Only visible controls are processed. The Tag is trimmed back to control and CTyp, and list,
    /// combo and image contents are dropped.
    /// </summary>
    private void HideControl(System.Windows.Forms.Control AControl)
    {
      try
      {
        if (AControl.Visible)
        {
          AControl.Hide();
          if (AControl.Tag != null)
          {
            ArrayList TagList = AControl.Tag as ArrayList;
            if (TagList.Count > 2)
            {
              TagList.RemoveRange(2 , TagList.Count - 2);
            }
          }
          if (AControl is System.Windows.Forms.ListView)
          {
            (AControl as System.Windows.Forms.ListView).Items.Clear();
          }
          else if (AControl is System.Windows.Forms.ComboBox)
          {
            (AControl as System.Windows.Forms.ComboBox).Items.Clear();
          }
          else if (AControl is System.Windows.Forms.PictureBox)
          {
            (AControl as System.Windows.Forms.PictureBox).Image = null;
          }
          else if (AControl is ZENMEZO.Common.TouchControls.TouchListDefaultBox)
          {
            TouchListDefaultBox TL = AControl as TouchListDefaultBox;
            // A touch list is emptied only in modes above 39. In the animation modes 0 to 30 it
            // keeps its items until SetControl clears it for the next step.
            if (TL.AnimationModus > 39)
            {
              TL.ClearTouchList();
            }
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Focus moves to the form first, so a focused field loses focus before it is hidden. Only
    /// top-level controls and their direct children are visited.
    /// </summary>
    public void HideAllControls()
    {
      this.Focus();
      for (int I = 0; I < Controls.Count; I++)
      {
        for (int J = Controls[I].Controls.Count - 1 ; J >= 0; J--)// umgekehrte Reihenfolge!
        {
          HideControl(Controls[I].Controls[J]);
        }
        HideControl(Controls[I]);
      }
    }

    public void SetInfoLabel(string AMsg)
    {
      SetInfoLabel(AMsg, false);
    }

    /// <summary>
    /// Shows a message in label 101, starting a quarter of the way down. Without a progress bar
    /// every other control is hidden first. With one, existing controls stay and bar 1340 is placed
    /// 10 pixels below the label at its width.
    /// </summary>
    public void SetInfoLabel(string AMsg, bool ShowProgressBar)
    {
      if (!ShowProgressBar)
      {
        HideAllControls();
      }
      System.Windows.Forms.Label LabelControl = GetControl(101) as System.Windows.Forms.Label;
      LabelControl.Left = 15;
      LabelControl.Width = Width - 30;
      LabelControl.Top = Height / 4;
      LabelControl.Height = (int)(50 * ScreenFaktor); 
      LabelControl.TextAlign = System.Drawing.ContentAlignment.TopCenter;
      LabelControl.Font = GetFont(LabelControl, 9, (byte) 0);
      LabelControl.ForeColor = GetColor(0);
      LabelControl.Text = AMsg;
      LabelControl.Visible = true;
      if (ShowProgressBar)
      {
        System.Windows.Forms.ProgressBar AProgressBar = GetControl(1340) as System.Windows.Forms.ProgressBar;
        if (AProgressBar.Left != LabelControl.Left)
        {
          AProgressBar.Left = LabelControl.Left;
        }
        if (AProgressBar.Top != LabelControl.Top)
        {
          AProgressBar.Top = LabelControl.Top + LabelControl.Height + 10;
        }
        if (AProgressBar.Width != LabelControl.Width)
        {
          AProgressBar.Width = LabelControl.Width;
        }
        AProgressBar.Visible = true;
      }
      Application.DoEvents();
    }

    /// <summary>
    /// The current form's parent becomes current, or null when that parent isn't an MAppForm. The
    /// loop in MAppButton_Click relies on this to step up one level per call.
    /// </summary>
    public void HideForm()
    {
      MAppObject.CurrentForm = MAppObject.CurrentForm.Parent as MAppForm;
      MAppObject.SetPrevStep(true);
      this.Hide();
    }

    public virtual void ResetActiveControl()
    {
    }

    /// <summary>
    /// A 240-pixel-wide client area matches the base width that ScreenFaktor is measured against.
    /// </summary>
    private void InitializeComponent()
    {
      this.SuspendLayout();
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
      this.ClientSize = new System.Drawing.Size(240, 294);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Name = "MAppForm";
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Result of GetGPSData in a device-specific form; ClearGPSData resets its position fields.
    /// </summary>
    public class GPSData
    {
      public bool Enabled = false;
      public bool Valid = false;
      public System.DateTime Time = System.DateTime.MinValue;
      public int SatelliteCount = 0;
      public double Latitude = 0.0;
      public double Longitude = 0.0;
      public double Speed = 0.0;
      public double Altitude = 0.0;
      public string Text = "";
      public string Device = "";
    }

    /// <summary>
    /// Result of CreateFoto in a device-specific form; FeldId starts at 50 and the export ids at 0.
    /// </summary>
    public class FotoData
    {
      public bool Valid = false;
      public string FotoFile = string.Empty;
      public int CExportId = 0;
      public int NExportId = 0;
      public int PExportId = 0;
      public int FeldId = 50;
      public string Status = string.Empty;
      public string DateStr = string.Empty;
    }
  }
}
