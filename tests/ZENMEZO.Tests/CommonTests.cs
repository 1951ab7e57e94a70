using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZENMEZO.Common;

public class CommonTests
{
	static string TempFile(string name)
	{
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
	}

	// A local server: GET answers the user agent and the asked path, POST keeps the body,
	// "?missing" gives 404.
	[Fact]
	public void HttpClientGetPostDownloadAndProxy()
	{
		TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
		tl.Start();
		int port = ((IPEndPoint)tl.LocalEndpoint).Port;
		tl.Stop();
		string url = "http://127.0.0.1:" + port + "/t/";
		byte[] posted = null;
		using (HttpListener srv = new HttpListener())
		{
			srv.Prefixes.Add(url);
			srv.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext c = srv.GetContext();
						byte[] body;
						if (c.Request.HttpMethod == "POST")
						{
							MemoryStream ms = new MemoryStream();
							c.Request.InputStream.CopyTo(ms);
							posted = ms.ToArray();
							body = new byte[0];
						}
						else
							body = Encoding.UTF8.GetBytes(c.Request.UserAgent + "|" + c.Request.RawUrl);
						c.Response.StatusCode = c.Request.RawUrl.EndsWith("?missing") ? 404 : 200;
						c.Response.OutputStream.Write(body, 0, body.Length);
						c.Response.Close();
					}
				}
				catch { }
			}) { IsBackground = true }.Start();

			HTTPClient hc = new HTTPClient();
			hc.SetTimeout(10000);
			hc.SetUserAgent("_WebTransferPK1");
			Assert.Equal("_WebTransferPK1|/t/", hc.Get(url));

			string f = TempFile(".xml");
			File.WriteAllText(f, "<Daten/>");
			Assert.True(hc.Post(url, f));
			Assert.Equal("<Daten/>", Encoding.UTF8.GetString(posted));
			File.Delete(f);

			Assert.True(hc.GetResponseStream(url + "?K1&200"));
			Assert.Equal("_WebTransferPK1|/t/?K1&200", new StreamReader(hc.ResponseStream).ReadToEnd());
			hc.CloseWebResponse();
			Assert.Throws<WebException>(() => hc.GetResponseStream(url + "?missing"));

			// Through a proxy (a socket here) the request line carries the whole address.
			tl.Start();
			hc.SetProxy("127.0.0.1:" + ((IPEndPoint)tl.LocalEndpoint).Port);
			new Thread(() =>
			{
				using (TcpClient c = tl.AcceptTcpClient())
				{
					StreamReader r = new StreamReader(c.GetStream());
					string line = r.ReadLine();
					while (r.ReadLine() != "") { }
					byte[] b = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + line.Length + "\r\nConnection: close\r\n\r\n" + line);
					c.GetStream().Write(b, 0, b.Length);
				}
			}) { IsBackground = true }.Start();
			Assert.Equal("GET http://portal.invalid/x HTTP/1.1", hc.Get("http://portal.invalid/x"));
			tl.Stop();
			srv.Stop();
		}
	}

	[Fact]
	public void CompressionRoundTripAndBadInput()
	{
		string src = TempFile(".xml"), gz = src + ".gz", back = src + ".back";
		File.WriteAllText(src, new string('x', 10000) + "Ende");
		Assert.True(Compression.CompressFile(src, gz));
		Assert.True(new FileInfo(gz).Length < 1000);
		Assert.True(Compression.DecompressFile(gz, back));
		Assert.Equal(File.ReadAllText(src), File.ReadAllText(back));
		Assert.False(Compression.DecompressFile(src, back));
		Assert.False(Compression.CompressFile(src + ".none", gz));
		File.Delete(src); File.Delete(gz); File.Delete(back);
	}

	// The photo is scaled to the longest side; the stamp changes the bottom right corner only when set.
	[Fact]
	public void FotoConverterScalesAndStamps()
	{
		string src = TempFile(".jpg"), plain = src + "_P.jpg", stamped = src + "_S.jpg";
		using (Bitmap b = new Bitmap(1600, 1200))
		{
			using (Graphics g = Graphics.FromImage(b))
				g.Clear(Color.Blue);
			b.Save(src, System.Drawing.Imaging.ImageFormat.Jpeg);
		}
		foreach (int modus in new[] { 0, 2 })
		{
			FotoConverter fc = new FotoConverter(src);
			fc.MaxSize = 640;
			fc.FotoStampModus = modus;
			fc.FotoDateTime = "12.03.2024 10:15:00";
			fc.Convert();
			fc.Save(modus == 0 ? plain : stamped);
		}
		using (Bitmap p = new Bitmap(plain))
		using (Bitmap s = new Bitmap(stamped))
		{
			Assert.Equal(new Size(640, 480), p.Size);
			int changed = 0;
			for (int x = 320; x < 640; x++)
				for (int y = 400; y < 480; y++)
				{
					Assert.True(p.GetPixel(x, y).B > 200 && p.GetPixel(x, y).R < 60);
					if (s.GetPixel(x, y).R > 150)
						changed++;
				}
			Assert.True(changed > 100);
		}
		File.Delete(src); File.Delete(plain); File.Delete(stamped);
	}

	// GetControl relies on an unknown name giving -1, and Objects[-1] throwing.
	[Fact]
	public void StringListFindsObjectsByName()
	{
		TStringList l = new TStringList();
		object o = new object();
		l.AddObject("101", new object());
		l.AddObject("201", o);
		Assert.Same(o, l.Objects[l.IndexOf("201")]);
		Assert.Equal(-1, l.IndexOf("999"));
		Assert.ThrowsAny<ArgumentException>(() => l.Objects[l.IndexOf("999")]);
		l.ClearAll();
		Assert.Equal(-1, l.IndexOf("201"));
	}

	[Fact]
	public void SetSysTimeLeavesThisClockAlone()
	{
		Sys.SetSysTime("01.01.2001 10:00:00");
		Sys.SetSysTime("keine Zeit");
		Assert.True(DateTime.Now.Year > 2020);
	}
}
