/*
 * Paints its whole face in OnPaint: the mouse handlers only flip Pressed, and every state change
 * merely invalidates, so each repaint picks the image from the current Enabled, Pressed and focus
 * state. LoadIcon replaces all three images together.
 */
namespace ZENMEZO.Common.TouchControls
{
using System.Drawing;
using System.Windows.Forms;

// A button drawn as its icon (the pressed icon while pressed, the disabled icon while disabled) or, with
// no icon, as a plain button; its text is drawn centred on top.
public class TouchPictureButtonDefault : Control
{
	public AlphaImage Icon;
	private AlphaImage IconPressed, IconDisabled;
	private bool Pressed;

	public TouchPictureButtonDefault()
	{
		// UserPaint with double buffering sends all drawing through OnPaint without flicker,
		// ResizeRedraw recentres after a size change, and Selectable lets it take focus.
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
		         ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
		MouseDown += delegate { Pressed = true; Invalidate(); };
		MouseUp += delegate { Pressed = false; Invalidate(); };
		TextChanged += delegate { Invalidate(); };
		EnabledChanged += delegate { Invalidate(); };
		GotFocus += delegate { Invalidate(); };
		LostFocus += delegate { Invalidate(); };
	}

	private static AlphaImage Load(byte[] Data)
	{
		// A null array gives no image, so OnPaint falls back to Icon or to a plain button.
		return Data == null ? null : AlphaImage.FromByteArray(Data);
	}

	public void LoadIcon(byte[] Normal)
	{
		// Clears any pressed and disabled images loaded earlier.
		LoadIcon(Normal, null, null);
	}

	public void LoadIcon(byte[] Normal, byte[] Down, byte[] Disabled)
	{
		Icon = Load(Normal);
		IconPressed = Load(Down);
		IconDisabled = Load(Disabled);
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		// Disabled wins over pressed: a disabled button shows IconDisabled, or Icon when there is
		// none, never IconPressed.
		AlphaImage Img = !Enabled && IconDisabled != null ? IconDisabled : Pressed && IconPressed != null ? IconPressed : Icon;
		// Centring uses integer division: a 40-pixel icon in a 45-pixel button starts at x 2, and
		// a larger icon gets a negative offset and is clipped on both sides.
		if (Img == null)
			ControlPaint.DrawButton(e.Graphics, ClientRectangle, !Enabled ? ButtonState.Inactive : Pressed ? ButtonState.Pushed : ButtonState.Normal);
		else
			Img.Draw(e.Graphics, (Width - Img.Width) / 2, (Height - Img.Height) / 2);
		TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
		                      TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
		if (Focused)
			ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
		base.OnPaint(e);
	}
}
}
