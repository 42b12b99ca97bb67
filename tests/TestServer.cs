using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

// An in-process HTTP server on 127.0.0.1 and a free port that serves Pages by path. It also acts
// as a proxy: a request for a whole URL, whatever its host, is answered from the same Pages.
// Login and ProxyLogin ("user:password") make it ask for that Basic login (401 or 407).
sealed class TestServer : IDisposable
{
	readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
	public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
	public string Login, ProxyLogin;

	public TestServer()
	{
		Pages["/Calculator.wsdl"] = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calculator.wsdl"));
		listener.Start();
		Task.Run(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); Task.Run(() => Serve(client)); } });
	}

	public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

	public string Url(string path) { return "http://127.0.0.1:" + Port + path; }

	void Serve(TcpClient client)
	{
		using (client)
		{
			NetworkStream stream = client.GetStream();
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string target = reader.ReadLine().Split(' ')[1];
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line; (line = reader.ReadLine()) != "";)
				headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();

			string status = "200 OK", challenge = "", body;
			if (!Allows(headers, "Proxy-Authorization", ProxyLogin))
			{
				status = "407 Proxy Authentication Required";
				challenge = "Proxy-Authenticate: Basic realm=\"proxy\"\r\n";
				body = "";
			}
			else if (!Allows(headers, "Authorization", Login))
			{
				status = "401 Unauthorized";
				challenge = "WWW-Authenticate: Basic realm=\"service\"\r\n";
				body = "";
			}
			else if (!Pages.TryGetValue(target.StartsWith("/") ? target : new Uri(target).AbsolutePath, out body))
			{
				status = "404 Not Found";
				body = "";
			}
			byte[] content = Encoding.UTF8.GetBytes(body);
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + challenge +
				"Content-Type: text/xml\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(head, 0, head.Length);
			stream.Write(content, 0, content.Length);
		}
	}

	static bool Allows(Dictionary<string, string> headers, string name, string login)
	{
		string value;
		if (login == null)
			return true;
		if (!headers.TryGetValue(name, out value) || !value.StartsWith("Basic "))
			return false;
		string given = Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(6)));
		// With a domain, Mono sends domain\user as the user name.
		return given.Substring(given.IndexOf('\\') + 1) == login;
	}

	public void Dispose()
	{
		listener.Stop();
	}
}
