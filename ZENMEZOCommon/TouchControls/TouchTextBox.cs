namespace ZENMEZO.Common.TouchControls
{
using System;
using System.Drawing;
using System.Windows.Forms;

// A control wrapping a TextBox (TextBox); its Text is the box's text, and keys typed into the box come
// as its own KeyPress.
public class TouchTextBox : Control
{
	private readonly TextBox Box = new TextBox();
	protected int Frame;
	protected int ButtonWidth;

	public TouchTextBox()
	{
		SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
		Box.KeyPress += delegate(object sender, KeyPressEventArgs e) { OnKeyPress(e); };
		Controls.Add(Box);
		// A text box's height with the frame: a list item's box (ItemControlPosition 1) keeps it.
		Height = Box.PreferredHeight + 4;
	}

	public TextBox TextBox
	{
		get { return Box; }
	}

	public override string Text
	{
		get { return Box.Text; }
		set { Box.Text = value; }
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		Box.Focus();
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		Box.SetBounds(Frame, Frame, Width - ButtonWidth - 2 * Frame, Height - 2 * Frame);
	}
}

// The program's touch text box: a framed look (SetSkin) and an extra button at the right
// (SetExtraButton) raising ExtraButton1Clicked, which opens the keyboard dialog.
public class TouchTextBoxDefault : TouchTextBox
{
	public event EventHandler ExtraButton1Clicked;
	private readonly Button ExtraButton = new Button();

	public TouchTextBoxDefault()
	{
		ExtraButton.Text = "...";
		ExtraButton.Visible = false;
		ExtraButton.Click += delegate(object sender, EventArgs e) { if (ExtraButton1Clicked != null) ExtraButton1Clicked(this, e); };
		Controls.Add(ExtraButton);
	}

	public string TextBoxText
	{
		get { return TextBox.Text; }
		set { TextBox.Text = value; }
	}

	public void SetExtraButton()
	{
		SetExtraButton(false);
	}

	// VGA screens get a button twice as wide.
	public void SetExtraButton(bool VGA)
	{
		ButtonWidth = VGA ? 48 : 24;
		ExtraButton.Visible = true;
		PerformLayout();
	}

	public void SetSkin()
	{
		Frame = 2;
		BackColor = Color.White;
		TextBox.BorderStyle = BorderStyle.None;
		PerformLayout();
	}

	// The core's HideAllControls hides each control's children too; the button shows again with the box.
	protected override void OnVisibleChanged(EventArgs e)
	{
		base.OnVisibleChanged(e);
		if (Visible && ButtonWidth > 0)
			ExtraButton.Visible = true;
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
		ExtraButton.SetBounds(Width - ButtonWidth, 0, ButtonWidth, Height);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (Frame > 0)
			e.Graphics.DrawRectangle(Pens.Gray, 0, 0, Width - ButtonWidth - 1, Height - 1);
	}
}
}
