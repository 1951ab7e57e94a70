// Stand-in for the list items of the third-party touch control library mirabyte.Mobile.TouchControls2
// (a .NET CF library, not served by any registry): the item base with its click, a text item painting
// its text in its content position, the header item and a check mark item.
namespace mirabyte.Mobile.TouchControls2
{
    using System.Drawing;
    using System.Drawing.Drawing2D;

    // Spaces between an item's edges and its content, and the content's horizontal alignment.
    public class ContentPosition
    {
        public int LeftSpace, TopSpace, RightSpace, BottomSpace;
        public StringAlignment HorizontalAlignment = StringAlignment.Near;

        public Rectangle Inside(Rectangle R)
        {
            return new Rectangle(R.X + LeftSpace, R.Y + TopSpace, R.Width - LeftSpace - RightSpace, R.Height - TopSpace - BottomSpace);
        }
    }

    public class TouchListItem
    {
        public delegate void ItemClick(object sender, ItemEventArgs e);
        public event ItemClick OnItemClick;

        public object Tag;
        public bool IsSelectable = true;
        private int ItemHeight = 40;

        public TouchListItem(TouchListBox ATouchListBox)
        {
            TouchListBox = ATouchListBox;
        }

        public TouchListBox TouchListBox { get; private set; }

        public int Index
        {
            get { return TouchListBox.Items.IndexOf(this); }
        }

        public int Height
        {
            get { return ItemHeight; }
            set { ItemHeight = value; if (Index >= 0) TouchListBox.LayoutItems(); }
        }

        public bool Selected
        {
            get { return Index >= 0 && TouchListBox.SelectedIndex == Index; }
            set
            {
                if (value)
                    TouchListBox.SelectedIndex = Index;
                else if (Selected)
                    TouchListBox.SelectedIndex = -1;
            }
        }

        // Redraws the item.
        public void Update()
        {
            if (Index >= 0)
            {
                TouchListBox.Invalidate(TouchListBox.GetItemBounds(Index));
                TouchListBox.Update();
            }
        }

        public void DoItemClick()
        {
            if (OnItemClick != null)
                OnItemClick(TouchListBox, new ItemEventArgs(this));
        }

        // A tap on the item.
        protected internal virtual void Click()
        {
            DoItemClick();
        }

        protected internal virtual void Paint(Graphics G, Rectangle R)
        {
        }

        // Called with the item's place whenever the list is laid out.
        protected internal virtual void Place(Rectangle R)
        {
        }

        // Called when the item leaves the list.
        protected internal virtual void Removed()
        {
        }
    }

    // An item showing one text in its text position.
    public class TouchListTextItem : TouchListItem
    {
        private string ItemText = string.Empty;
        public Font TextFont;
        public Color TextFontColor = Color.Black;
        public Color BackgroundColor = Color.White;
        public ContentPosition TextPosition = new ContentPosition();

        public TouchListTextItem(TouchListBox ATouchListBox) : base(ATouchListBox)
        {
            TextFont = ATouchListBox.Font;
            TextPosition.LeftSpace = 5;
        }

        public string Text
        {
            get { return ItemText; }
            set { ItemText = value; Update(); }
        }

        protected internal override void Paint(Graphics G, Rectangle R)
        {
            using (Brush B = new SolidBrush(BackgroundColor))
                G.FillRectangle(B, R);
            DrawText(G, Text, TextFont, TextFontColor, TextPosition.Inside(R), StringAlignment.Center);
            using (Pen P = new Pen(Color.FromArgb(0xD0, 0xD0, 0xD0)))
                G.DrawLine(P, R.Left, R.Bottom - 1, R.Right, R.Bottom - 1);
        }

        protected void DrawText(Graphics G, string S, Font F, Color C, Rectangle R, StringAlignment LineAlignment)
        {
            using (StringFormat SF = new StringFormat())
            using (Brush B = new SolidBrush(C))
            {
                SF.Alignment = TextPosition.HorizontalAlignment;
                SF.LineAlignment = LineAlignment;
                SF.Trimming = StringTrimming.EllipsisWord;
                G.DrawString(S, F, B, R, SF);
            }
        }
    }

    // A title row; it cannot be selected.
    public class TouchListHeaderItem : TouchListTextItem
    {
        public TouchListHeaderItem(TouchListBox ATouchListBox) : base(ATouchListBox)
        {
            IsSelectable = false;
            BackgroundColor = Color.FromArgb(0xE0, 0xE0, 0xE0);
            TextFont = new Font(ATouchListBox.Font, FontStyle.Bold);
            Height = 25;
        }
    }

    // An item with a check mark (a box, or a circle when Round) left of its text; a tap toggles it.
    public class TouchListCheckItem : TouchListTextItem
    {
        private bool IsChecked;
        protected bool Round;

        public TouchListCheckItem(TouchListBox ATouchListBox) : base(ATouchListBox)
        {
            TextPosition.LeftSpace = 30;
        }

        public bool Checked
        {
            get { return IsChecked; }
            set { IsChecked = value; Update(); }
        }

        protected internal override void Click()
        {
            Checked = !Checked;
            base.Click();
        }

        protected internal override void Paint(Graphics G, Rectangle R)
        {
            base.Paint(G, R);
            int S = System.Math.Min(16, R.Height - 8);
            Rectangle M = new Rectangle(R.X + 6, R.Y + (R.Height - S) / 2, S, S);
            G.SmoothingMode = SmoothingMode.AntiAlias;
            if (Round)
            {
                G.FillEllipse(Brushes.White, M);
                G.DrawEllipse(Pens.DimGray, M);
                M.Inflate(-4, -4);
                if (Checked)
                    G.FillEllipse(Brushes.Black, M);
            }
            else
            {
                G.FillRectangle(Brushes.White, M);
                G.DrawRectangle(Pens.DimGray, M);
                if (Checked)
                    using (Pen P = new Pen(Color.Black, 2))
                        G.DrawLines(P, new Point[] { new Point(M.X + 3, M.Y + S / 2), new Point(M.X + S / 2 - 1, M.Bottom - 4), new Point(M.Right - 3, M.Y + 3) });
            }
            G.SmoothingMode = SmoothingMode.Default;
        }
    }
}
