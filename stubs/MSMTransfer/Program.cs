// Replaces the transfer portal the programs exchange their data with over HTTP (MAppCommon.DataExchange.cs:
// DataExchangeHTTP, AutoTransferHTTP, GPSTransferHTTP). Call: MSMTransfer PORT DATAFOLDER
// It serves the files of DATAFOLDER/<parameter>/, compressed as the program expects them, and keeps
// what the devices send in DATAFOLDER/<parameter>/inbox/ and gps.log. Ends with the process (Ctrl+C).
namespace MSMTransfer
{
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using ZENMEZO.Common;

static class Program
{
	const string Agent = "_WebTransfer";
	static string DataDir;

	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("Aufruf: MSMTransfer PORT DATENORDNER");
			return 1;
		}
		DataDir = Path.GetFullPath(args[1]);
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
		listener.Start();
		Console.WriteLine("MSMTransfer: http://127.0.0.1:{0}/ mit {1}", args[0], DataDir);
		while (true)
			Answer(listener.GetContext());
	}

	// The download of table N (?KONF&N) is the file the device stores it as; 209 is the program
	// package the program names after its own file (&MSMWM6.zip gives MSMWM6.cab).
	static string TableFile(string N, string Name)
	{
		switch (N)
		{
			case "200": return "MApplication.xml";
			case "201": return "MAuftrag.xml";
			case "202": return "MData.xml";
			case "203": return "Monteure.xml";
			case "204": return "MMaterial.xml";
			case "205": return "MProjectLV.xml";
			case "206": return "MValues.xml";
			case "208": return "AGGHB.sdf";
			case "209": return Name.Replace(".zip", ".cab");
			case "211": return "MBlob.xml";
			case "219": return "SysData.xml";
		}
		return null;
	}

	static void Answer(HttpListenerContext ctx)
	{
		HttpListenerRequest rq = ctx.Request;
		string agent = rq.UserAgent ?? "";
		string[] q = rq.Url.Query.TrimStart('?').Split('&');
		for (int i = 0; i < q.Length; i++)
			q[i] = Uri.UnescapeDataString(q[i]);
		byte[] body = new byte[0];
		string note = "";
		int status = 200;
		try
		{
			if (rq.HttpMethod == "POST")
				note = Receive(rq, agent, ref status);
			else if (q[0] == "")
			{
				// The time check: Sys.SetSysTime reads this text.
				note = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				body = Encoding.UTF8.GetBytes(note);
			}
			else if (!Directory.Exists(Path.Combine(DataDir, q[0])))
				status = 404;
			else if (q.Length > 2 && q[1] == "-99")
			{
				// GPS report: LizenzId,Monteur,position,...,speed
				note = string.Join("&", q, 2, q.Length - 2);
				File.AppendAllText(Path.Combine(DataDir, q[0], "gps.log"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss ") + note + "\n");
			}
			else
			{
				string name = q.Length > 1 ? TableFile(q[1], q.Length > 2 ? q[2] : "") : null;
				string file = name == null ? "" : Path.Combine(DataDir, q[0], name);
				if (!File.Exists(file))
					status = 404;
				else
				{
					string tmp = Path.GetTempFileName();
					Compression.CompressFile(file, tmp);
					body = File.ReadAllBytes(tmp);
					File.Delete(tmp);
					note = file;
				}
			}
		}
		catch (Exception e)
		{
			status = 500;
			note = e.Message;
		}
		ctx.Response.StatusCode = status;
		ctx.Response.ContentLength64 = body.Length;
		ctx.Response.OutputStream.Write(body, 0, body.Length);
		ctx.Response.Close();
		Console.WriteLine("{0:HH:mm:ss} {1} {2} [{3}] {4} {5}", DateTime.Now, rq.HttpMethod, rq.RawUrl, agent, status, note);
	}

	// _WebTransferP + KONF: the compressed export file, kept decompressed.
	// _WebTransferQ + KONF + #Id#AuftragId#FeldId#FeldValue#Created#Creator: a photo file, kept as sent.
	static string Receive(HttpListenerRequest rq, string agent, ref int status)
	{
		if (!agent.StartsWith(Agent + "P") && !agent.StartsWith(Agent + "Q"))
		{
			status = 400;
			return "";
		}
		string[] a = agent.Substring(Agent.Length + 1).Split('#');
		string inbox = Path.Combine(DataDir, a[0], "inbox");
		if (!Directory.Exists(Path.Combine(DataDir, a[0])))
		{
			status = 404;
			return "";
		}
		Directory.CreateDirectory(inbox);
		string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
		string tmp = Path.Combine(inbox, stamp + ".tmp");
		using (FileStream fs = File.Create(tmp))
			rq.InputStream.CopyTo(fs);
		string file;
		if (agent[Agent.Length] == 'P')
		{
			file = Path.Combine(inbox, "ExportData_" + stamp + ".xml");
			if (!Compression.DecompressFile(tmp, file))
			{
				status = 400;
				File.Delete(file);
				file = "";
			}
			File.Delete(tmp);
		}
		else
		{
			file = Path.Combine(inbox, string.Format("Foto_{0}_{1}_{2}{3}", a[2], a[3], a[1], Path.GetExtension(a[4])));
			File.Delete(file);
			File.Move(tmp, file);
		}
		return file;
	}
}
}
