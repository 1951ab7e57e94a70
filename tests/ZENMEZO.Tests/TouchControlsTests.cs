using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using mirabyte.Mobile.TouchControls2;
using Xunit;
using ZENMEZO.Common.TouchControls;

// The touch list as MAppForm builds it (items 40 high, the selection handler of
// MAppTouchList_SelectedIndexChanged), on a form shown under Xvfb.
public class TouchControlsTests
{
	class TestList : TouchListDefaultBox
	{
		public void Drag(int FromY, int ToY)
		{
			OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 20, FromY, 0));
			OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 20, ToY, 0));
			OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 20, ToY, 0));
		}

		public void Key(Keys K)
		{
			OnKeyDown(new KeyEventArgs(K));
		}
	}

	static T Add<T>(TestList TL, T Item, List<string> Log) where T : TouchListItem
	{
		Item.Height = 40;
		Item.OnItemClick += (s, e) => Log.Add("click " + ((e.Item as TouchListClickItem)?.ItemValue ?? e.Item.Index.ToString()));
		TL.Items.Add(Item);
		return Item;
	}

	// Items 0 header, 1 click, 2 check, 3 and 4 radio, 5 text box, 6 combo box, 7 memo, 8 multiline,
	// 9 label; the list shows 5 of them.
	static TestList NewList(Form F, List<string> Log)
	{
		TestList TL = new TestList { Width = 240, Height = 200 };
		F.Controls.Add(TL);
		F.Show();
		TL.OnSelectedIndexChanged += (s, o, n) =>
		{
			Log.Add("sel " + o + ">" + n);
			if (n > -1)
				TL.SelectedIndex2 = n;
			if (o < TL.Items.Count)
				TL.SetSubTextForSelected(o);
		};
		Add(TL, new TouchListHeaderItem(TL), Log).Text = "Kopf";
		TouchListClickItem C = Add(TL, new TouchListClickItem(TL), Log);
		C.Text = "Weiter";
		C.ItemValue = "W1";
		C.SetRightIcon(0);
		Add(TL, new TouchListDefaultCheckItem(TL), Log).Text = "Check";
		Add(TL, new TouchListDefaultRadioItem(TL), Log).Text = "Radio A";
		Add(TL, new TouchListDefaultRadioItem(TL), Log).Text = "Radio B";
		Add(TL, new TouchListTextBoxItem(TL), Log);
		Add(TL, new TouchListComboBoxItem(TL), Log);
		Add(TL, new TouchListMemoItem(TL), Log);
		TouchListMultilineItem M = Add(TL, new TouchListMultilineItem(TL), Log);
		M.Text = "Auftrag";
		M.SubText = "Kunde";
		Add(TL, new TouchListDefaultItem2(TL), Log).Text = "Hinweis";
		return TL;
	}

	// A tap selects a selectable item and clicks it (check toggles, radio excludes the others); a
	// tap on the header does nothing; a drag scrolls and clicks nothing; ClearTouchList empties all.
	[Fact]
	public void TapSelectsAndClicksDragScrollsClearEmpties()
	{
		List<string> Log = new List<string>();
		using (Form F = new Form())
		{
			TestList TL = NewList(F, Log);
			TL.Drag(20, 20);
			TL.Drag(60, 60);
			Assert.Equal("Weiter", TL.GetSelectedText());
			TL.Drag(100, 100);
			TL.Drag(140, 140);
			TL.Drag(180, 180);
			Assert.Equal(new[] { "sel -1>1", "click W1", "sel 1>2", "click 2", "sel 2>3", "click 3", "sel 3>4", "click 4" }, Log);
			Assert.True((TL.Items[2] as TouchListDefaultCheckItem).Checked);
			Assert.False((TL.Items[3] as TouchListDefaultRadioItem).Checked);
			Assert.True((TL.Items[4] as TouchListDefaultRadioItem).Checked);

			TouchTextBoxDefault TB = (TL.Items[5] as TouchListTextBoxItem).TouchTextBox;
			TL.Drag(190, 100);
			Assert.Equal(8, Log.Count);
			Assert.Equal(-90, TL.GetItemBounds(0).Top);
			Assert.Equal(TL.GetItemBounds(5).Top, TB.Top);
			Assert.Same(TL, TB.Parent);

			TL.ClearTouchList();
			Assert.Empty(TL.Items);
			Assert.Equal(-1, TL.SelectedIndex2);
			Assert.Equal("", TL.GetSelectedText());
			Assert.True(TB.IsDisposed);
		}
	}

	// Up and Down skip items that cannot be selected (header, hosted controls, label) and stop at the
	// ends; the multiline item shows its sub text only while selected.
	[Fact]
	public void ArrowKeysSelectSelectableItems()
	{
		List<string> Log = new List<string>();
		using (Form F = new Form())
		{
			TestList TL = NewList(F, Log);
			TouchListMultilineItem M = TL.Items[8] as TouchListMultilineItem;
			foreach (Keys K in new[] { Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down })
				TL.Key(K);
			Assert.True(M.ShowSubText);
			Assert.True(TL.GetItemBounds(8).Bottom <= TL.ClientSize.Height);
			TL.Key(Keys.Down);
			TL.Key(Keys.Up);
			Assert.False(M.ShowSubText);
			Assert.Equal(new[] { "sel -1>1", "sel 1>2", "sel 2>3", "sel 3>4", "sel 4>8", "sel 8>4" }, Log);
		}
	}

	// The extra button raises ExtraButton1Clicked with the touch text box as sender (the keyboard
	// dialog reads its TextBox); the text reader breaks its text into lines of LineHeight.
	[Fact]
	public void TextBoxExtraButtonAndTextReaderLines()
	{
		using (Form F = new Form())
		{
			TouchTextBoxDefault TB = new TouchTextBoxDefault { Width = 200, Height = 24 };
			TouchTextReader TR = new TouchTextReader { Top = 30, Width = 150, Height = 100 };
			F.Controls.Add(TB);
			F.Controls.Add(TR);
			F.Show();
			object Sender = null;
			TB.SetExtraButton();
			TB.ExtraButton1Clicked += (s, e) => Sender = s;
			TB.Controls.OfType<Button>().Single().PerformClick();
			Assert.Same(TB, Sender);

			TR.LineHeight = 20;
			TR.Text = "eins zwei drei vier fuenf sechs sieben acht\nneun";
			List<TouchListItem> Lines = TR.TouchListBox.Items.ToList();
			Assert.True(Lines.Count > 2);
			Assert.All(Lines, L => Assert.Equal(20, L.Height));
			Assert.Equal("neun", (Lines.Last() as TouchListTextItem).Text);
			Assert.Equal("eins zwei drei vier fuenf sechs sieben acht", string.Join(" ", Lines.Take(Lines.Count - 1).Select(L => (L as TouchListTextItem).Text)));
		}
	}
}
