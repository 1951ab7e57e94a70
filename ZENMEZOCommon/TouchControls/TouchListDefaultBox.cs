namespace ZENMEZO.Common.TouchControls
{
using mirabyte.Mobile.TouchControls2;

// The program's touch list: a TouchListBox that keeps the index of the chosen entry (SelectedIndex2) and
// shows the sub text of a multiline item only while it is selected.
public class TouchListDefaultBox : TouchListBox
{
	public int SelectedIndex2 = -1;
	public bool VGAMode;

	// VGA screens have twice the pixels, so a drag starts after twice the distance.
	protected override int DragDistance
	{
		get { return VGAMode ? 16 : 8; }
	}

	public void ClearTouchList()
	{
		Items.Clear();
		SelectedIndex2 = -1;
	}

	// Hides the sub text of the multiline item OldIndex and shows that of the selected one.
	public void SetSubTextForSelected(int OldIndex)
	{
		if (OldIndex >= 0 && Items[OldIndex] is TouchListMultilineItem)
			(Items[OldIndex] as TouchListMultilineItem).ShowSubText = false;
		if (SelectedIndex >= 0 && Items[SelectedIndex] is TouchListMultilineItem)
			(Items[SelectedIndex] as TouchListMultilineItem).ShowSubText = (Items[SelectedIndex] as TouchListMultilineItem).SubText != "";
		Invalidate();
	}

	// The text of the entry SelectedIndex2, or "" when there is none.
	public string GetSelectedText()
	{
		if (SelectedIndex2 >= 0 && SelectedIndex2 < Items.Count && Items[SelectedIndex2] is TouchListTextItem)
			return (Items[SelectedIndex2] as TouchListTextItem).Text;
		return "";
	}
}

// The input modes of the program's keyboard dialog (MAppInputForm.Modus).
public static class TouchListEntryModus
{
	public const int SimpleInput = 1;
}
}
