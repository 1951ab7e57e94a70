/*
 * Captures a handwritten signature on a panel and keeps it in SignumData as a string of two-digit
 * hex tokens. Init must be called first to create the drawing objects and hook the paint and mouse
 * events. Mouse down starts a stroke with the FF marker, every move and the release append one
 * scaled point, and each move repaints just the new segment. SetText adds a text block framed by
 * FE and 00. On a full repaint, RePaint replays the whole string and decodes points back to panel
 * coordinates through the same stretch factor that SetSignumData used to fit them into a byte.
 */
namespace ZENMEZO.Mobile
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using ZENMEZO.Common;
    using System.Text;

    public class MAppSignumBox : Panel
    {
        /// <summary>
        /// Tokens in SignumData are two hex digits each. FF starts a stroke, FE starts a text block
        /// and 00 ends one; any other token begins a four-digit point.
        /// </summary>
        public const string NewLineTrenner = "FF";
        public const string NewTextTrenner = "FE";
        public const string EndTextTrenner = "00";

        private Pen APen;
        private SolidBrush ABrush;
        private Point Point1;
        private Point Point2;
        private Rectangle ARectangle;
        /// <summary>
        /// True when the next paint must replay all of SignumData. It is false while a stroke is
        /// being drawn, when only the latest segment is painted.
        /// </summary>
        private bool RefreshAll;
        /// <summary>
        /// True between mouse down and mouse up; moves outside that span are ignored.
        /// </summary>
        private bool Writing;
        /// <summary>
        /// Scale from panel pixels to stored bytes. A value of 0 means it is not yet computed; it
        /// is then derived once from the panel size at first use and not recomputed.
        /// </summary>
        private double StretchFaktor;

        /// <summary>
        /// Encoded signature as hex tokens; the methods of this class only append to it.
        /// </summary>
        public StringBuilder SignumData;
        /// <summary>
        /// Font for text blocks. RePaint reads it, but this class never assigns it.
        /// </summary>
        public Font AFont;
        /// <summary>
        /// Set to true on the first mouse up; this class never resets it.
        /// </summary>
        public bool SignumOk;

        /// <summary>
        /// Must be called before the panel is used: it creates the pen, brush and SignumData and
        /// hooks the paint and mouse handlers. Calling it twice hooks every handler twice.
        /// </summary>
        public void Init()
        {
            BackColor = Color.White;
            APen = new Pen(Color.Black);
            ABrush = new SolidBrush(Color.Black);
            Point1 = new Point(0, 0);
            Point2 = new Point(0, 0);
            ARectangle = new Rectangle(0, 0, 0, 0);
            SignumData = new StringBuilder();
            this.Paint += new PaintEventHandler(RePaint);
            MouseDown += new MouseEventHandler(Mouse_Down);
            MouseUp += new MouseEventHandler(Mouse_Up);
            MouseMove += new MouseEventHandler(Mouse_Move);
        }

        /// <summary>
        /// Panels under 256 pixels in both directions are stored 1:1; otherwise the longer side is
        /// mapped onto 255. A 510 by 300 panel gives 0.5, so an X of 400 is stored as 200.
        /// </summary>
        private void SetStretchFaktor()
        {
            if (Width < 256 && Height < 256)
            {
                StretchFaktor = 1;
            }
            else if (Width >= Height)
            {
                StretchFaktor = 255.0 / Width;
            }
            else
            {
                StretchFaktor = 255.0 / Height;
            }
        }

        /// <summary>
        /// Appends one point as four hex digits, X then Y. A point whose scaled X or Y falls
        /// outside 0..255 is dropped entirely, so a drag beyond the panel edge leaves a gap in the
        /// stroke instead of clamping. An X of 254 or 255 is written as 253, since FE and FF in
        /// X's place would read as markers.
        /// </summary>
        private void SetSignumData(int X, int Y)
        {
            if (StretchFaktor == 0)
            {
                SetStretchFaktor();
            }
            try
            {
                // Convert.ToInt32 rounds: at factor 0.5 an X of 401 becomes 200.5, which rounds to
                // the even 200.
                int scaledX = Convert.ToInt32(X * StretchFaktor);
                if (scaledX >= 0 & scaledX < 256)
                {
                    if (scaledX > 253)
                        scaledX = 253;
                    int scaledY = Convert.ToInt32(Y * StretchFaktor);
                    if (scaledY >= 0 & scaledY < 256)
                    {
                        SignumData.Append(SysUtils.ByteToHexStr(Convert.ToByte(scaledX)));
                        SignumData.Append(SysUtils.ByteToHexStr(Convert.ToByte(scaledY)));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes one two-digit hex token to a panel coordinate by undoing the stretch, so at
        /// factor 0.5 a stored 200 returns 400. It returns -1 if decoding throws, and SetPoint
        /// treats that as no point.
        /// </summary>
        private int GetSignumData(string S)
        {
            if (StretchFaktor == 0)
            {
                SetStretchFaktor();
            }
            try
            {
                if (StretchFaktor == 1)
                {
                    return SysUtils.HexStrToInt(S);
                }
                else
                {
                    return Convert.ToInt32(SysUtils.HexStrToInt(S) / StretchFaktor);
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Stores a text block as FE, X, Y, one byte per character, then 00. X and Y are raw byte
        /// coordinates that are decoded through the stretch factor like stroke points. Values below
        /// 2 fall back to 2. A character beyond one byte is stored as '?'.
        /// </summary>
        public void SetText(byte X, byte Y, string AText)
        {
            try
            {
                if (X < 2 | X > 255)
                {
                    X = 2;
                }
                if (Y < 2 | Y > 255)
                {
                    Y = 2;
                }
                SignumData.Append(NewTextTrenner);
                SignumData.Append(SysUtils.ByteToHexStr(X));
                SignumData.Append(SysUtils.ByteToHexStr(Y));
                byte CharByte;
                // The loop is 1-based, so each character is AText[I-1].
                for (int I = 1; I <= AText.Length; I++)
                {
                    CharByte = AText[I - 1] > 255 ? (byte)'?' : Convert.ToByte(AText[I - 1]);
                    SignumData.Append(SysUtils.ByteToHexStr(CharByte));
                }
                SignumData.Append(EndTextTrenner);
                // Text is drawn only in a full repaint, so RefreshAll is set before the whole
                // panel is invalidated.
                RefreshAll = true;
                Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a stroke by writing the FF marker and the first point. Both points are set to the
        /// press position, so the partial repaint draws a single dot.
        /// </summary>
        private void Mouse_Down(object sender, MouseEventArgs e)
        {
            Writing = true;
            RefreshAll = false;
            try
            {
                Point1.X = e.X;
                Point1.Y = e.Y;
                Point2.X = e.X;
                Point2.Y = e.Y;
                SignumData.Append(NewLineTrenner);
                SetSignumData(e.X, e.Y);
                ARectangle.X = e.X;
                ARectangle.Y = e.Y;
                // A 1x1 invalidation limits the paint to the dot's pixel.
                ARectangle.Width = 1;
                ARectangle.Height = 1;
                ((Control)sender).Invalidate(ARectangle);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends a stroke, appends the release point and asks for a full repaint, which redraws
        /// everything from SignumData.
        /// </summary>
        private void Mouse_Up(object sender, MouseEventArgs e)
        {
            Writing = false;
            try
            {
                SetSignumData(e.X, e.Y);
                RefreshAll = true;
                SignumOk = true;
                ((Control)sender).Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extends the current stroke by one segment, from the previous position to the new one.
        /// </summary>
        private void Mouse_Move(object sender, MouseEventArgs e)
        {
            if (Writing)
            {
                RefreshAll = false;
                Point1.X = Point2.X;
                Point1.Y = Point2.Y;
                Point2.X = e.X;
                Point2.Y = e.Y;
                try
                {
                    SetSignumData(e.X, e.Y);
                    ARectangle.X = System.Math.Min(Point1.X, Point2.X);
                    ARectangle.Y = System.Math.Min(Point1.Y, Point2.Y);
                    // The +1 keeps a purely horizontal or vertical segment from producing a
                    // zero-width or zero-height rectangle.
                    ARectangle.Width = System.Math.Abs(Point1.X - Point2.X) + 1;
                    ARectangle.Height = System.Math.Abs(Point1.Y - Point2.Y) + 1;
                    ((Control)sender).Invalidate(ARectangle);
                }
                catch
                {
                }
            }
        }

        private void SetPoint(ref int I)
        {
            if (I <= SignumData.Length - 4)
            {
                try
                {
                    int x = GetSignumData(SignumData.ToString(I, 2));
                    int y = GetSignumData(SignumData.ToString(I + 2, 2));
                    if (x >= 0 && y >= 0)
                    {
                        Point2.X = x;
                        Point2.Y = y;
                    }
                }
                catch
                {
                }
            }
            I = I + 4;
        }

        /// <summary>
        /// In full mode it draws the border, then replays SignumData. Each FF jumps to a stroke's
        /// first point without drawing, each plain point draws a line from the previous one, and
        /// each FE block draws its text at its stored position. Otherwise only the segment from
        /// Point1 to Point2 is drawn, clipped to the rectangle the mouse handler invalidated.
        /// </summary>
        private void RePaint(object sender, PaintEventArgs e)
        {
            int I = 0;
            int Len = SignumData.Length;
            string text = "";
            try
            {
                if (RefreshAll)
                {
                    ARectangle.X = 0;
                    ARectangle.Y = 0;
                    ARectangle.Width = Width - 1;
                    ARectangle.Height = Height - 1;
                    e.Graphics.DrawRectangle(APen, ARectangle);
                    // I < Len-2 stops one token before the end. For 'FF0A0B0C0D' (Len 10), the
                    // second point is still read at I 6.
                    while (I < Len - 2)
                    {
                        int mode;
                        string token = SignumData.ToString(I, 2);
                        if (token == NewLineTrenner)
                        {
                            mode = 1;
                        }
                        else if (token == NewTextTrenner)
                        {
                            mode = 2;
                        }
                        else
                        {
                            mode = 0;
                        }
                        if (mode > 0)
                        {
                            I = I + 2;
                        }
                        if (mode == 0)
                        {
                            Point1.X = Point2.X;
                            Point1.Y = Point2.Y;
                            // Point1 takes the previous end, so the line continues from it.
                            SetPoint(ref I);
                            e.Graphics.DrawLine(APen, Point1.X, Point1.Y, Point2.X, Point2.Y);
                        }
                        else if (mode == 1)
                        {
                            // Moves to the stroke's first point; nothing is drawn for it.
                            SetPoint(ref I);
                        }
                        else if (mode == 2)
                        {
                            // The text position is decoded like a point, and the character tokens
                            // follow until 00.
                            SetPoint(ref I);
                            text = "";
                            while (I < Len - 2)
                            {
                                token = SignumData.ToString(I, 2);
                                I = I + 2;
                                if (token == EndTextTrenner)
                                {
                                    break;
                                }
                                else
                                {
                                    // Each token is one byte turned back into a character, the
                                    // reverse of SetText.
                                    text = text + Convert.ToString(Convert.ToChar(SysUtils.HexStrToInt(token)));
                                }
                            }
                            e.Graphics.DrawString(text, AFont, ABrush, Point2.X, Point2.Y);
                        }
                    } // while
                }
                else
                {
                    // Point1 and Point2 are the values left by the latest mouse handler.
                    e.Graphics.DrawLine(APen, Point1.X, Point1.Y, Point2.X, Point2.Y);
                }
            }
            catch
            {
            }
        }
    } // class MAppSignumBox : Panel
} // namespace
