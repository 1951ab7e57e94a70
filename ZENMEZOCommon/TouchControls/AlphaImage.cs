namespace ZENMEZO.Common.TouchControls
{
using System.Drawing;
using System.IO;

// An image with its transparency, read from PNG (or other image) bytes.
public class AlphaImage
{
	public Bitmap Image;

	public static AlphaImage FromByteArray(byte[] Data)
	{
		using (MemoryStream MS = new MemoryStream(Data))
		using (Image Img = System.Drawing.Image.FromStream(MS))
			return new AlphaImage { Image = new Bitmap(Img) };
	}

	public int Width
	{
		get { return Image.Width; }
	}

	public int Height
	{
		get { return Image.Height; }
	}

	public void Draw(Graphics G, int X, int Y)
	{
		G.DrawImage(Image, X, Y, Width, Height);
	}
}
}
