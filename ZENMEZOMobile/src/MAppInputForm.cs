/*
 * Provides an on-screen keyboard dialog made of a headline, a text box and a six-by-six grid of
 * keys, each identified by the code Row*10+Column. SetControls creates and places the controls
 * once and must run before SetControlText. SetControlText reads Modus and ValidationStr to label
 * the keys as lowercase letters, uppercase letters, numbers or shifted symbols, and it disables
 * keys that a typed field may not use. One click handler serves every key: it either edits
 * InputBox at the caret through SetInputText or switches Modus and relabels the keys. OK and ESC
 * close a modal form through their button DialogResult, and Enter or Escape typed in the text box
 * set the form result directly.
 */
namespace ZENMEZO.Mobile
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using ZENMEZO.Common;

    public class MAppInputForm : Form
    {
        /// <summary>
        /// Created by SetControls and shown only while the form is maximized, as decided in
        /// SetControlText.
        /// </summary>
        protected Panel HeadlinePanel;
        /// <summary>
        /// Vertical space reserved for the headline, in unscaled pixels: 35 while maximized, 0
        /// otherwise. It is added to the text box and key rows before ScreenFaktor is applied.
        /// </summary>
        protected int HeadlinePanelOffset;
        protected const string OkLabel = "OK";
        protected const string ZahlenLabel = "123";
        protected const string BuchstabenLabel = "abc";
        protected const string EscLabel = "ESC";
        protected const string ClsLabel = "CLS";
        protected const string ClrLabel = "CLR";
        protected const string ShiftLabel = "Umsch";

        /// <summary>
        /// Holds the keys by [Row-1, Column-1], and a key's code is Row*10+Column, so [5,3] is code
        /// 64. Slots 54, 55 and 66 stay null because the wide keys 53 and 65 cover their places, so
        /// every loop over the grid must skip nulls.
        /// </summary>
        private Button[,] BtnArray = new Button[6, 6];
        /// <summary>
        /// Scratch reference shared by the click handler, SetControls and SetControlText. Each of
        /// them overwrites it, so its value means nothing between calls.
        /// </summary>
        private Button Btn;
        public TextBox InputBox;
        public Label Headline;
        public string ValidationStr = string.Empty;
        /// <summary>
        /// Keyboard layout: 1 is lowercase letters, 2 uppercase letters, 3 numbers and symbols, and
        /// 4 the shifted number layout. Odd values are unshifted and even values shifted, which the
        /// Shift arithmetic in the click handler relies on.
        /// </summary>
        public int Modus;
        /// <summary>
        /// Multiplier applied to every pixel position and size; at 2, a 35-pixel key is 70 pixels
        /// wide. It must be set before SetControls, which reads it.
        /// </summary>
        public double ScreenFaktor = 1;

        /// <summary>
        /// Single handler for every key, dispatched on the button's current text, so relabeling a
        /// key in SetControlText also changes what it does. Command labels are tested first, and
        /// any other text falls through to be typed as a character.
        /// </summary>
        private void MAppInputForm_Click(object sender, EventArgs e)
        {
            Btn = sender as Button;
            // Only the space bar, code 53, has empty text.
            if (Btn.Text == "")
            {
                SetInputText(" ");
            }
            else if (Btn.Text == EscLabel)
            {
            }
            else if (Btn.Text == ClsLabel)
            {
                // CLS empties the whole text, unlike CLR, which deletes only the selection or one
                // character.
                InputBox.Text = "";
            }
            else if (Btn.Text == ClrLabel)
            {
                // An empty string makes SetInputText act as backspace.
                SetInputText("");
            }
            else if (Btn.Text == ZahlenLabel)
            {
                // The type rule is cleared first so SetControlText cannot override the choice.
                // With 'Typ:C' still set, for instance, Modus 3 would be turned back into 1.
                ValidationStr = "";
                Modus = 3;
                SetControlText();
            }
            else if (Btn.Text == BuchstabenLabel)
            {
                ValidationStr = "";
                Modus = 1;
                SetControlText();
            }
            else if (Btn.Text == OkLabel)
            {
            }
            else if (Btn.Text == ShiftLabel)
            {
                // 2*(Modus%2)-1 is +1 for odd and -1 for even Modus, so Shift toggles 1 with 2 and
                // 3 with 4.
                Modus = Modus + (2 * (Modus % 2) - 1);
                SetControlText();
            }
            else
            {
                // Only the first character is typed, so the '&&' label of key 46 in Modus 4
                // inserts a single '&'.
                SetInputText(Btn.Text.Substring(0, 1));
                // Shift lasts for one character: after typing in an even (shifted) layout, the
                // form returns to the matching unshifted one, for example from 2 to 1.
                if (Modus % 2 == 0)
                {
                    Modus = Modus - 1;
                    SetControlText();
                }
            }
            // Every key reaches this line, including ESC and OK, which do nothing in the handler;
            // the DialogResult set on them in SetControls closes a modal form. Returning focus
            // keeps the caret and selection that the next SetInputText call reads.
            InputBox.Focus();
        }

        /// <summary>
        /// Handles Enter and Escape typed in InputBox, the only control this handler is attached
        /// to.
        /// </summary>
        void MAppInputForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == Convert.ToChar(13))//CR
            {
                // Assigning DialogResult closes the form when it is shown modally.
                DialogResult = DialogResult.OK;
            }
            else if (e.KeyChar == Convert.ToChar(27))//ESC
            {
                // Keyboard Escape gives Cancel, whereas the on-screen ESC key gives Abort, so a
                // caller can tell the two apart.
                DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Builds all controls once and must run before SetControlText, which reads HeadlinePanel,
        /// InputBox and BtnArray. Only the command keys get labels here; the letter and number
        /// labels and the text of key 64 come from SetControlText.
        /// </summary>
        public void SetControls()
        {
            int I;
            Font BigFont = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold);
            Font MidFont = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Bold);
            Font SmallFont = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Regular);
            try
            {
                HeadlinePanelOffset = 35;
                HeadlinePanel = new Panel();
                HeadlinePanel.Top = 0;
                HeadlinePanel.Left = 0;
                // At ScreenFaktor 1 the headline strip is 35 pixels tall, and the label inside it
                // keeps a 5-pixel margin on each side.
                HeadlinePanel.Height = Convert.ToInt32(HeadlinePanelOffset * ScreenFaktor);
                HeadlinePanel.Width = Width;
                HeadlinePanel.BackColor = Color.Blue;
                this.Controls.Add(HeadlinePanel);

                Headline = new Label();
                this.Controls.Add(Headline);
                // Setting Parent moves the label from the form into the panel so it draws on the
                // blue strip.
                Headline.Parent = HeadlinePanel;
                Headline.Top = Convert.ToInt32(5 * ScreenFaktor);
                Headline.Left = Convert.ToInt32(5 * ScreenFaktor);
                Headline.Height = Convert.ToInt32((HeadlinePanelOffset - 10) * ScreenFaktor);
                Headline.Width = HeadlinePanel.Width - Convert.ToInt32(10 * ScreenFaktor);
                Headline.ForeColor = Color.White;
                Headline.Font = MidFont;

                InputBox = new TextBox();
                InputBox.Text = "";
                InputBox.Top = Convert.ToInt32((HeadlinePanelOffset + 5) * ScreenFaktor);
                InputBox.Left = Convert.ToInt32(3 * ScreenFaktor);
                InputBox.Height = Convert.ToInt32(30 * ScreenFaktor);
                InputBox.Width = Convert.ToInt32(235 * ScreenFaktor);
                InputBox.Font = BigFont;
                InputBox.KeyPress += new KeyPressEventHandler(MAppInputForm_KeyPress);
                this.Controls.Add(InputBox);

                for (int Row = 1; Row <= 6; Row++)
                {
                    for (int Column = 1; Column <= 6; Column++)
                    {
                        // Key code: row 2, column 3 gives 23. Row and column start at 1, so the
                        // array indexes subtract 1.
                        I = Row * 10 + Column;
                        // No button is created for 54, 55 and 66, because the widened keys 53 and
                        // 65 fill those places.
                        if (I == 54 | I == 55 | I == 66)
                        {
                            BtnArray[Row - 1, Column - 1] = null;
                        }
                        else
                        {
                            Btn = new Button();

                            Btn.Click += new EventHandler(MAppInputForm_Click);
                            BtnArray[Row - 1, Column - 1] = Btn;
                            // Keys sit on a 40-pixel pitch with 5 pixels between them. At factor
                            // 1, key 11 has Top 75 (40 + 35) and Left 3, level with the text box
                            // edge, and key 62 has Top 275 and Left 43.
                            Btn.Top = Convert.ToInt32((Row * 40 + HeadlinePanelOffset) * ScreenFaktor);
                            Btn.Left = Convert.ToInt32((Column * 40 - 37) * ScreenFaktor);
                            Btn.Height = Convert.ToInt32(35 * ScreenFaktor);
                            Btn.Width = Convert.ToInt32(35 * ScreenFaktor);

                            // Rows 1 to 5 use the large font and row 6 the medium one; the switch
                            // below overrides this for keys 56 and 65.
                            if (Row < 6)
                            {
                                Btn.Font = BigFont;
                            }
                            else
                            {
                                Btn.Font = MidFont;
                            }

                            switch (I)
                            {
                                case 53:
                                    // The space bar spans columns 3 to 5: Left 83 plus Width 115
                                    // ends at 198, the right edge of column 5.
                                    Btn.Width = Convert.ToInt32(115 * ScreenFaktor);
                                    Btn.Text = "";
                                    break;
                                case 56:
                                    Btn.Font = SmallFont;
                                    Btn.Text = ShiftLabel;
                                    break;
                                case 61:
                                    Btn.Text = EscLabel;
                                    Btn.DialogResult = DialogResult.Abort;
                                    break;
                                case 62:
                                    Btn.Text = ClsLabel;
                                    break;
                                case 63:
                                    Btn.Text = ClrLabel;
                                    break;
                                case 65:
                                    Btn.Font = BigFont;
                                    // OK spans columns 5 and 6: Left 163 plus Width 75 ends at
                                    // 238, the right edge of column 6.
                                    Btn.Width = Convert.ToInt32(75 * ScreenFaktor);
                                    Btn.Text = OkLabel;
                                    Btn.DialogResult = DialogResult.OK;
                                    break;
                                // Key 64 is the layout toggle, and SetControlText gives it its
                                // '123' or 'abc' label.
                                case 64:
                                    break;
                                default:
                                    break;
                            }
                            this.Controls.Add(Btn);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Edits InputBox at the caret. A non-empty AChar replaces any selection and is inserted,
        /// leaving the caret after it. An empty AChar deletes the selection or, when nothing is
        /// selected, the character before the caret.
        /// </summary>
        private void SetInputText(string AChar)
        {
            int Start;
            int Length;
            // Captured before any Text assignment, since the assignments below replace the text
            // that the selection indexes into.
            Start = InputBox.SelectionStart;
            Length = InputBox.SelectionLength;
            if (Length > 0)
            {
                InputBox.Text = InputBox.Text.Remove(Start, Length);
            }
            if (AChar == "")
            {
                // Backspace: with 'abc' and the caret at 3, Start becomes 2, the text becomes 'ab'
                // and the caret 2. At position 0 nothing is removed.
                if (Length == 0 && Start > 0)
                {
                    Start = Start - 1;
                    InputBox.Text = InputBox.Text.Remove(Start, 1);
                }
                InputBox.Select(Start, 0);
            }
            else
            {
                // With 'abc', 'b' selected (Start 1, Length 1) and AChar 'x', the selection has
                // already been removed to give 'ac'. This line then yields 'axc' with the caret at
                // 2.
                InputBox.Text = InputBox.Text.Substring(0, Start) + AChar + InputBox.Text.Substring(Start, InputBox.Text.Length - Start);
                InputBox.Select(Start + 1, 0);
            } // if (AChar == "")
        }

        /// <summary>
        /// Applies Modus and ValidationStr to the keyboard: it sets the headline offset, derives
        /// the restriction, then labels every key and enables or disables it. The click handler
        /// calls it after each layout change. SetControls must have run first, since HeadlinePanel
        /// is used outside the try block.
        /// </summary>
        public void SetControlText()
        {
            int I;
            int Restriction = 0;
            // The headline shows only when the form is maximized; otherwise its 35 pixels are
            // reclaimed and the text box and keys move up.
            HeadlinePanel.Visible = WindowState == FormWindowState.Maximized;
            if (WindowState == FormWindowState.Maximized)
            {
                HeadlinePanelOffset = 35;
            }
            else
            {
                HeadlinePanelOffset = 0;
            }
            InputBox.Top = Convert.ToInt32((HeadlinePanelOffset + 5) * ScreenFaktor);
            // Restriction is 0 for none, 1 for the date type D, 2 for the numeric type N and 3 for
            // the type I. Any other type letter leaves it at 0.
            if (SysUtils.Copy(ValidationStr, 1, 4) == "Typ:")
            {
                string TypStr = SysUtils.Copy(ValidationStr, 5, 1);
                if (TypStr == "D") //Datumswert
                {
                    Restriction = 1;
                }
                else if (TypStr == "N") //NumerischeOperation
                {
                    Restriction = 2;
                }
                else if (TypStr == "I")
                {
                    Restriction = 3;
                }
                else if (TypStr == "C" && Modus > 2) //Character
                {
                    // A character field shown in a number layout falls back to lowercase letters,
                    // while letter layouts are left as they are.
                    Modus = 1;
                }
            }
            // Every restricted type and the Z type land in the number layout whatever Modus was,
            // so a Shift pressed under a restriction is undone on the next call.
            if (Restriction > 0 || SysUtils.Copy(ValidationStr, 1, 5) == "Typ:Z")
            {
                Modus = 3;
            }
            try
            {
                // The key at code 64 toggles between the letter and number layouts. It is disabled
                // whenever Restriction is above 0, so restricted fields cannot leave the number layout.
                Btn = BtnArray[5, 3];
                Btn.Enabled = true;
                if (Modus == 1 || Modus == 2) // Buchstaben
                {
                    // In Modus 4 neither branch matches, and key 64 keeps the 'abc' label it got
                    // in Modus 3.
                    Btn.Text = ZahlenLabel;
                }
                else if (Modus == 3) // Zahlen
                {
                    Btn.Text = BuchstabenLabel;
                }
                Btn.Enabled = Restriction == 0;
                for (int Row = 1; Row <= 6; Row++)
                {
                    for (int Column = 1; Column <= 6; Column++)
                    {
                        Btn = BtnArray[Row - 1, Column - 1];
                        if (Btn != null)
                        {
                            // Every key is enabled first, so a restriction from an earlier call
                            // does not linger; the block below disables keys again when
                            // Restriction is above 0.
                            Btn.Enabled = true;
                            // Rows move with HeadlinePanelOffset, which may have changed above.
                            Btn.Top = Convert.ToInt32((Row * 40 + HeadlinePanelOffset) * ScreenFaktor);
                            // Codes below 53 are rows 1 to 4 plus 51 and 52, which makes 26 keys,
                            // exactly one per letter.
                            if (Row * 10 + Column < 53)
                            {
                                if (Modus == 1 || Modus == 2) // Buchstaben
                                {
                                    // Modus 1 gives 90+6*Row+Column, so key 11 is 97 'a' and key
                                    // 52 is 122 'z'. Modus 2 is 32 lower, so key 11 is 65 'A'.
                                    Btn.Text = Convert.ToChar(122 - 32 * Modus + 6 * Row + Column).ToString();
                                }
                                else if (Modus == 3 || Modus == 4) // Zahlen
                                {
                                    // Only Modus 3 sets the digit and symbol labels. In Modus 4
                                    // those keys keep them, and only the keys in the switch
                                    // change.
                                    if (Modus == 3)
                                    {
                                        I = Row * 10 + Column;
                                        if (I == 11 | I == 12 | I == 13 | I == 21 | I == 22 | I == 23 | I == 31 | I == 32 | I == 33)
                                        {
                                            // Keypad order with 7 8 9 on top: key 11 gives 9-3+1 =
                                            // 7, key 31 gives 1, and key 33 gives 3.
                                            Btn.Text = SysUtils.IntToStr(9 - 3 * Row + Column);
                                        }
                                        else if (I == 24)
                                        {
                                            Btn.Text = "€";
                                        }
                                        else if (I == 26)
                                        {
                                            Btn.Text = Convert.ToChar(37).ToString();
                                        }
                                        else if (I == 34 | I == 35)
                                        {
                                            // Key 34 gives 42 '*', and key 35 gives 43 '+'.
                                            Btn.Text = Convert.ToChar(38 + Column).ToString();
                                        }
                                        else if (I == 36)
                                        {
                                            Btn.Text = Convert.ToChar(45).ToString();
                                        }
                                        else if (I == 41)
                                        {
                                            Btn.Text = "0";
                                        }
                                        else if (I == 42 | I == 43)
                                        {
                                            // Key 42 gives 44 ',' and key 43 gives 46 '.'. The
                                            // restriction block singles out these keys for the N
                                            // and D types.
                                            Btn.Text = Convert.ToChar(40 + 2 * Column).ToString();
                                        }
                                        else if (I == 44)
                                        {
                                            Btn.Text = Convert.ToChar(58).ToString();
                                        }
                                        else if (I == 45)
                                        {
                                            Btn.Text = Convert.ToChar(47).ToString();
                                        }
                                    }

                                    // These keys change between Modus 3 and 4, giving each a
                                    // shifted character. In Modus 3 the case for 45 yields 47,
                                    // matching the '/' set above.
                                    switch (Row * 10 + Column)
                                    {
                                        case 14:
                                            // Modus 3 gives 228 'ä' and Modus 4 gives 196 'Ä';
                                            // keys 15 and 16 follow the same pattern.
                                            Btn.Text = Convert.ToChar(324 - 32 * Modus).ToString();
                                            break;
                                        case 15:
                                            Btn.Text = Convert.ToChar(342 - 32 * Modus).ToString();
                                            break;
                                        case 16:
                                            Btn.Text = Convert.ToChar(348 - 32 * Modus).ToString();
                                            break;
                                        case 25:
                                            Btn.Text = Convert.ToChar(187 * Modus - 525).ToString();
                                            break;
                                        case 45:
                                            Btn.Text = Convert.ToChar(45 * Modus - 88).ToString();
                                            break;
                                        case 46:
                                            // Modus 3 gives 64 '@' and Modus 4 gives 38 '&'. The
                                            // ampersand is doubled because a single '&' in button
                                            // text marks a mnemonic and would not show.
                                            Btn.Text = Convert.ToChar(142 - 26 * Modus).ToString();
                                            if (Modus == 4)
                                            {
                                                Btn.Text = Btn.Text + Btn.Text;
                                            }
                                            break;
                                        case 51:
                                            Btn.Text = Convert.ToChar(132 - 23 * Modus).ToString();
                                            break;
                                        case 52:
                                            Btn.Text = Convert.ToChar(8 * Modus + 9).ToString();
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            // With a restriction active, symbol keys and the layout key at 64
                            // are disabled. Code 42 stays enabled only for N. Codes 43, 44 and
                            // the space bar at 53 stay enabled only for D.
                            if (Restriction > 0)
                            {
                                I = Row * 10 + Column;
                                if (I == 14 | I == 15 | I == 16 | I == 24 | I == 25 | I == 26 | I == 34 | I == 35 | I == 45 | I == 46 | I == 51 | I == 52 | I == 64)
                                {
                                    Btn.Enabled = false;
                                }
                                else if (I == 42)
                                {
                                    Btn.Enabled = Restriction == 2;
                                }
                                else if (I == 43 | I == 44 | I == 53)
                                {
                                    Btn.Enabled = Restriction == 1;
                                }
                                else
                                {
                                    // Digits, '0', '-', Shift and the command keys stay enabled.
                                    Btn.Enabled = true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Returns the caret to the text box after the keys have been relabeled.
            InputBox.Focus();
        }
    } // class MAppInputForm : Form
} // namespace
