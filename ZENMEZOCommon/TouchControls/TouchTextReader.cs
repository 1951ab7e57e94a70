/*
 * Every change that alters the wrapping (text, line height, size, font, fore colour) rebuilds the
 * whole list through Fill. Fill measures the words with TextRenderer and adds one non-selectable
 * Line per output line via AddLine.
 */
namespace ZENMEZO.Common.TouchControls
{
using System;
using System.Drawing;
using System.Windows.Forms;
using mirabyte.Mobile.TouchControls2;

// A read-only text shown in a touch list (TouchListBox), one item of LineHeight pixels per line: the
// text is broken at its line ends and between words where a line gets wider than the list.
public class TouchTextReader : Control
{
	private readonly TouchListBox List = new TouchListBox();
	private int ReaderLineHeight = 18;

	private class Line : TouchListTextItem
	{
		public Line(TouchListBox ATouchListBox) : base(ATouchListBox)
		{
			IsSelectable = false;
		}

		protected override void Paint(Graphics G, Rectangle R)
		{
			DrawText(G, Text, TextFont, TextFontColor, TextPosition.Inside(R), StringAlignment.Center);
		}
	}

	public TouchTextReader()
	{
		List.Dock = DockStyle.Fill;
		Controls.Add(List);
	}

	public TouchListBox TouchListBox
	{
		get { return List; }
	}

	public override string Text
	{
		get { return base.Text; }
		// The base text is set first, so Fill reads the new value.
		set { base.Text = value; Fill(); }
	}

	public int LineHeight
	{
		get { return ReaderLineHeight; }
		set { ReaderLineHeight = value; Fill(); }
	}

	public override Color BackColor
	{
		get { return base.BackColor; }
		// The list fills the control, so its colour is the one that shows.
		set { base.BackColor = value; List.BackColor = value; }
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		Fill();
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		Fill();
	}

	protected override void OnForeColorChanged(EventArgs e)
	{
		base.OnForeColorChanged(e);
		Fill();
	}

	private void Fill()
	{
		List.Items.Clear();
		// 25 pixels of the list's width are kept back from the text.
		int W = List.ClientSize.Width - 25;
		// Dropping \r lets both CRLF and LF line ends split the paragraphs.
		foreach (string Para in Text.Replace("\r", "").Split('\n'))
		{
			string S = "";
			foreach (string Word in Para.Split(' '))
			{
				// A word joins the line unless the result gets wider than W; a single word wider
				// than W still gets its own line, because S is empty then.
				if (S != "" && TextRenderer.MeasureText(S + " " + Word, Font).Width > W)
				{
					AddLine(S);
					S = Word;
				}
				else
					S = S == "" ? Word : S + " " + Word;
			}
			// An empty paragraph, as from two line ends in a row, still adds an empty line.
			AddLine(S);
		}
	}

	private void AddLine(string S)
	{
		Line Item = new Line(List);
		Item.Height = ReaderLineHeight;
		Item.TextFont = Font;
		Item.TextFontColor = ForeColor;
		Item.Text = S;
		List.Items.Add(Item);
	}
}
}
