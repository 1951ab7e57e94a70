namespace ZENMEZO.Common.TouchControls
{
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using mirabyte.Mobile.TouchControls2;

// A list entry with a background gradient, other colours and font while selected, a left icon and a sub
// text below the text. Empty colours and a null selected font mean "as when not selected".
public class TouchListDefaultItem : TouchListTextItem
{
	public Font TextFontSelected;
	public Color TextFontColorSelected = Color.Empty;
	public Color BackgroundColor2 = Color.Empty;
	public Color BackgroundColorSelected = Color.FromArgb(0xCC, 0xE8, 0xFF);
	public Color BackgroundColorSelected2 = Color.Empty;
	public AlphaImage LeftIcon;
	public ContentPosition LeftIconPosition = new ContentPosition();
	public bool ShowLeftIcon;
	public string SubText = "";
	public Color SubTextFontColor = Color.Gray;
	public Color SubTextFontColorSelected = Color.Empty;
	public bool ShowSubText;

	public TouchListDefaultItem(TouchListBox ATouchListBox) : base(ATouchListBox)
	{
		LeftIconPosition.LeftSpace = 4;
		LeftIconPosition.TopSpace = 4;
	}

	private static Color Or(Color C, Color Default)
	{
		return C.IsEmpty ? Default : C;
	}

	protected override void Paint(Graphics G, Rectangle R)
	{
		bool Sel = Selected;
		Color C1 = Sel ? BackgroundColorSelected : BackgroundColor;
		Color C2 = Or(Sel ? BackgroundColorSelected2 : BackgroundColor2, C1);
		using (Brush B = new LinearGradientBrush(R, C1, C2, LinearGradientMode.Vertical))
			G.FillRectangle(B, R);
		G.DrawLine(Pens.LightGray, R.Left, R.Bottom - 1, R.Right, R.Bottom - 1);
		if (ShowLeftIcon && LeftIcon != null)
			LeftIcon.Draw(G, R.X + LeftIconPosition.LeftSpace, R.Y + LeftIconPosition.TopSpace);
		Rectangle T = TextPosition.Inside(R);
		T.Width -= PaintRight(G, R);
		Font F = Sel && TextFontSelected != null ? TextFontSelected : TextFont;
		Color FC = Sel ? Or(TextFontColorSelected, TextFontColor) : TextFontColor;
		if (ShowSubText && SubText != "")
		{
			T.Height /= 2;
			DrawText(G, Text, F, FC, T, StringAlignment.Far);
			T.Y += T.Height;
			using (Font SF = new Font(F.FontFamily, F.Size * 0.85f))
				DrawText(G, SubText, SF, Sel ? Or(SubTextFontColorSelected, SubTextFontColor) : SubTextFontColor, T, StringAlignment.Near);
		}
		else
			DrawText(G, Text, F, FC, T, StringAlignment.Center);
	}

	// Paints what lies at the item's right end and returns the width it takes from the text.
	protected virtual int PaintRight(Graphics G, Rectangle R)
	{
		return 0;
	}
}

// A text row that cannot be selected (a label in the list).
public class TouchListDefaultItem2 : TouchListDefaultItem
{
	public TouchListDefaultItem2(TouchListBox ATouchListBox) : base(ATouchListBox)
	{
		IsSelectable = false;
	}
}

// An entry carrying a value (TextValue), with up to two icons: 1 left, 2 at the right end. The box shows
// its sub text while it is selected.
public class TouchListMultilineItem : TouchListDefaultItem
{
	public string TextValue = "";
	private AlphaImage Icon2;

	public TouchListMultilineItem(TouchListBox ATouchListBox) : base(ATouchListBox)
	{
	}

	public void LoadIcon(int Nr, byte[] Data)
	{
		if (Nr == 1)
		{
			LeftIcon = AlphaImage.FromByteArray(Data);
			ShowLeftIcon = true;
		}
		else
			Icon2 = AlphaImage.FromByteArray(Data);
		Update();
	}

	protected override int PaintRight(Graphics G, Rectangle R)
	{
		if (Icon2 == null)
			return 0;
		Icon2.Draw(G, R.Right - Icon2.Width - 4, R.Y + LeftIconPosition.TopSpace);
		return Icon2.Width + 4;
	}
}

// An entry that is clicked: it carries a value, its id and the step to go to (-1: none), and shows an
// arrow at the right (SetRightIcon: 0 forward, 1 back, 2 up, 4 exit).
public class TouchListClickItem : TouchListDefaultItem
{
	public string ItemValue = "";
	public int ItemValueId;
	public int ItemNextStep = -1;
	public bool ClickEnabled = true;
	public bool ShowRightIcon;
	private int RightIcon;

	public TouchListClickItem(TouchListBox ATouchListBox) : base(ATouchListBox)
	{
	}

	public void SetRightIcon(int Nr)
	{
		RightIcon = Nr;
		ShowRightIcon = true;
		Update();
	}

	protected override int PaintRight(Graphics G, Rectangle R)
	{
		if (!ShowRightIcon)
			return 0;
		int S = System.Math.Min(12, R.Height / 3), X = R.Right - S - 8, Y = R.Y + R.Height / 2;
		Point[] P;
		if (RightIcon == 1)
			P = new Point[] { new Point(X + S, Y - S), new Point(X, Y), new Point(X + S, Y + S) };
		else if (RightIcon == 2)
			P = new Point[] { new Point(X, Y + S / 2), new Point(X + S / 2, Y - S / 2), new Point(X + S, Y + S / 2) };
		else if (RightIcon == 4)
			P = new Point[] { new Point(X, Y - S / 2), new Point(X + S, Y + S / 2), new Point(X + S / 2, Y), new Point(X + S, Y - S / 2), new Point(X, Y + S / 2) };
		else
			P = new Point[] { new Point(X, Y - S), new Point(X + S, Y), new Point(X, Y + S) };
		using (Pen Pn = new Pen(Color.DimGray, 3))
		{
			G.SmoothingMode = SmoothingMode.AntiAlias;
			G.DrawLines(Pn, P);
			G.SmoothingMode = SmoothingMode.Default;
		}
		return S + 12;
	}
}

// An entry hosting a control (ItemControl) in its text position. ItemControlPosition 0: the control
// fills the text position; 1: the control keeps the left, width and height it was given, and only its
// top follows the item.
public class TouchListControlItem : TouchListDefaultItem
{
	public Control ItemControl;
	public int ItemControlPosition;

	public TouchListControlItem(TouchListBox ATouchListBox, Control AControl) : base(ATouchListBox)
	{
		ItemControl = AControl;
		IsSelectable = false;
	}

	protected override void Place(Rectangle R)
	{
		if (ItemControl.Parent != TouchListBox)
			TouchListBox.Controls.Add(ItemControl);
		Rectangle C = TextPosition.Inside(R);
		if (ItemControlPosition == 1)
			ItemControl.Top = C.Top;
		else
			ItemControl.Bounds = C;
	}

	protected override void Removed()
	{
		ItemControl.Dispose();
	}
}

public class TouchListTextBoxItem : TouchListControlItem
{
	public TouchListTextBoxItem(TouchListBox ATouchListBox) : base(ATouchListBox, new TouchTextBoxDefault())
	{
	}

	public TouchTextBoxDefault TouchTextBox
	{
		get { return ItemControl as TouchTextBoxDefault; }
	}
}

public class TouchListComboBoxItem : TouchListControlItem
{
	public TouchListComboBoxItem(TouchListBox ATouchListBox) : base(ATouchListBox, new ComboBox())
	{
	}

	public ComboBox ComboBox
	{
		get { return ItemControl as ComboBox; }
	}
}

public class TouchListMemoItem : TouchListControlItem
{
	public TouchListMemoItem(TouchListBox ATouchListBox) : base(ATouchListBox, new TextBox())
	{
		Memo.Multiline = true;
		Memo.ScrollBars = ScrollBars.Vertical;
		Height = 80;
	}

	public TextBox Memo
	{
		get { return ItemControl as TextBox; }
	}
}

// A check box entry with the values it stands for when checked and when not.
public class TouchListDefaultCheckItem : TouchListCheckItem
{
	public string CheckedValue = "";
	public string UnCheckedValue = "";

	public TouchListDefaultCheckItem(TouchListBox ATouchListBox) : base(ATouchListBox)
	{
	}
}

// A radio entry: a tap checks it and unchecks the other radio entries of the list.
public class TouchListDefaultRadioItem : TouchListCheckItem
{
	public string CheckedValue = "";

	public TouchListDefaultRadioItem(TouchListBox ATouchListBox) : base(ATouchListBox)
	{
		Round = true;
	}

	protected override void Click()
	{
		foreach (TouchListItem Item in TouchListBox.Items)
			if (Item is TouchListDefaultRadioItem && Item != this)
				(Item as TouchListDefaultRadioItem).Checked = false;
		Checked = true;
		DoItemClick();
	}
}
}
