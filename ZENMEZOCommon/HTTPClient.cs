namespace ZENMEZO.Common
{
using System.IO;
using System.Net;

// HTTP transfer with the portal: GET of a text, POST of a file, download as a stream.
// Without SetProxy the connection is direct (an empty proxy setting means no proxy).
public class HTTPClient
{
	private int Timeout = 100000;
	private IWebProxy Proxy = null;
	private string UserAgent = string.Empty;
	private HttpWebResponse WebResponse = null;
	public Stream ResponseStream = null;

	public void SetTimeout(int Milliseconds)
	{
		Timeout = Milliseconds;
	}

	// Proxy as "host:port" or as an address.
	public void SetProxy(string ProxyServer)
	{
		Proxy = new WebProxy(ProxyServer);
	}

	public void SetUserAgent(string Agent)
	{
		UserAgent = Agent;
	}

	private HttpWebRequest CreateRequest(string URL, string Method)
	{
		HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
		req.Method = Method;
		req.Timeout = Timeout;
		req.ReadWriteTimeout = Timeout;
		req.Proxy = Proxy;
		req.UserAgent = UserAgent;
		return req;
	}

	// Keeps the answer in WebResponse; false when the server answers with an error (e.g. 404).
	// No answer at all throws.
	private bool GetAnswer(HttpWebRequest req)
	{
		try
		{
			WebResponse = (HttpWebResponse)req.GetResponse();
			return true;
		}
		catch (WebException e) when (e.Response != null)
		{
			e.Response.Close();
			return false;
		}
	}

	// The answer's text; an error answer throws.
	public string Get(string URL)
	{
		using (HttpWebResponse resp = (HttpWebResponse)CreateRequest(URL, "GET").GetResponse())
		using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
			return sr.ReadToEnd();
	}

	// Sends the file as the request body; true when the server accepts it.
	public bool Post(string URL, string FileName)
	{
		HttpWebRequest req = CreateRequest(URL, "POST");
		req.ContentType = "application/octet-stream";
		using (FileStream fs = File.OpenRead(FileName))
		{
			req.ContentLength = fs.Length;
			using (Stream rs = req.GetRequestStream())
				fs.CopyTo(rs);
		}
		bool result = GetAnswer(req);
		if (result)
			WebResponse.Close();
		return result;
	}

	// Opens the download of URL into ResponseStream; close it with CloseWebResponse. False for an
	// answer other than OK; an error answer (e.g. 404, an unknown configuration) throws, so the
	// caller's error message is shown.
	public bool GetResponseStream(string URL)
	{
		WebResponse = (HttpWebResponse)CreateRequest(URL, "GET").GetResponse();
		ResponseStream = WebResponse.GetResponseStream();
		return WebResponse.StatusCode == HttpStatusCode.OK;
	}

	public void CloseWebResponse()
	{
		ResponseStream.Close();
		WebResponse.Close();
	}
}
}
