// Stand-in for Microsoft.WindowsMobile.Forms.CameraCaptureDialog (the Windows Mobile camera dialog).
// There is no camera here: ShowDialog draws a picture of the asked Resolution (a gradient with the
// time written on it), stores it as a JPEG in the Personal folder, sets FileName and answers OK.
namespace Microsoft.WindowsMobile.Forms
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    public enum CameraCaptureMode { Still }

    public enum CameraCaptureStillQuality { Normal, High }

    public class CameraCaptureDialog : System.ComponentModel.Component
    {
        public CameraCaptureMode Mode { get; set; }
        public CameraCaptureStillQuality StillQuality { get; set; }
        public Size Resolution { get; set; } = new Size(640, 480);
        public string FileName { get; set; } = "";

        public DialogResult ShowDialog()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            int n = 1;
            while (File.Exists(FileName = Path.Combine(dir, $"IMG_{n:D4}.jpg")))
                n++;
            using (var bmp = new Bitmap(Resolution.Width, Resolution.Height))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var brush = new LinearGradientBrush(new Rectangle(Point.Empty, Resolution), Color.SteelBlue, Color.Wheat, 45f))
                using (var font = new Font(FontFamily.GenericSansSerif, Resolution.Height / 12f, GraphicsUnit.Pixel))
                {
                    g.FillRectangle(brush, 0, 0, Resolution.Width, Resolution.Height);
                    g.DrawString(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), font, Brushes.Black, Resolution.Width / 20f, Resolution.Height / 2f);
                }
                var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                var quality = new EncoderParameters(1);
                quality.Param[0] = new EncoderParameter(Encoder.Quality, StillQuality == CameraCaptureStillQuality.High ? 95L : 75L);
                bmp.Save(FileName, jpeg, quality);
            }
            return DialogResult.OK;
        }
    }
}
