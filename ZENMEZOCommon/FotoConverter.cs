namespace ZENMEZO.Common
{
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

// Prepares a photo for storing: scales it down to MaxSize and stamps its date onto it.
public class FotoConverter
{
	public int MaxSize;          // longest side in pixels; 0 keeps the size
	public int FotoStampModus;   // 0 = no stamp, otherwise FotoDateTime is written onto the photo
	public string FotoDateTime = string.Empty;
	public int FotoTyp;          // field id of the photo (50-79); the conversion does not depend on it
	private Bitmap Foto;

	public FotoConverter(string FileName)
	{
		// Copied into memory, so the file is not kept open. GDI+ under Mono does not map the
		// program's backslash paths (MONO_IOMAP only covers System.IO): they are turned round here.
		using (Image img = Image.FromFile(FileName.Replace('\\', Path.DirectorySeparatorChar)))
			Foto = new Bitmap(img);
	}

	public void Convert()
	{
		int longSide = Math.Max(Foto.Width, Foto.Height);
		if (MaxSize > 0 && longSide > MaxSize)
		{
			Bitmap b = new Bitmap(Foto.Width * MaxSize / longSide, Foto.Height * MaxSize / longSide);
			using (Graphics g = Graphics.FromImage(b))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(Foto, 0, 0, b.Width, b.Height);
			}
			Foto.Dispose();
			Foto = b;
		}
		if (FotoStampModus != 0)
		{
			// Bottom right, yellow on a black shadow, about 1/25 of the photo's height.
			using (Graphics g = Graphics.FromImage(Foto))
			using (Font f = new Font(FontFamily.GenericSansSerif, Math.Max(Foto.Height / 25, 8), FontStyle.Bold, GraphicsUnit.Pixel))
			{
				SizeF sz = g.MeasureString(FotoDateTime, f);
				float x = Foto.Width - sz.Width - f.Height / 2;
				float y = Foto.Height - sz.Height - f.Height / 2;
				g.DrawString(FotoDateTime, f, Brushes.Black, x + 1, y + 1);
				g.DrawString(FotoDateTime, f, Brushes.Yellow, x, y);
			}
		}
	}

	public void Save(string FileName)
	{
		Foto.Save(FileName.Replace('\\', Path.DirectorySeparatorChar), ImageFormat.Jpeg);
	}
}
}
