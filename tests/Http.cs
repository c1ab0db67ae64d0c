using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using httpserv;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// The server's answer: status code, headers and body
	public class Answer
	{
		public int Code;
		public string Headers;
		public byte[] Body;
		public string Text { get { return Encoding.UTF8.GetString(Body); } }

		/// <summary>
		/// Returns the first header whose name matches, ignoring case, or null when none does. For
		/// "Content-Type: text/plain" it returns "text/plain".
		/// </summary>
		public string Header(string name)
		{
			foreach (string line in Headers.Split(new string[] { "\r\n" }, StringSplitOptions.None))
			{
				if (line.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase)) return line.Substring(name.Length + 2);
			}
			return null;
		}
	}

	// Talks HTTP to the server on this machine, as a browser would, one connection a request
	public static class Http
	{
		public static int Port = 8081;

		public static Answer Send(string method, string path, string sid = null, string headers = "", string contentType = null, byte[] body = null)
		{
			StringBuilder request = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: localhost\r\nUser-Agent: tests\r\n" + headers);
			if (sid != null) request.Append("Cookie: SID=" + sid + "\r\n");
			if (body != null) request.Append("Content-Type: " + contentType + "\r\nContent-Length: " + body.Length + "\r\n");
			request.Append("\r\n");
			using (TcpClient client = new TcpClient("127.0.0.1", Port))
			{
				NetworkStream ns = client.GetStream();
				byte[] head = Encoding.ASCII.GetBytes(request.ToString());
				try
				{
					// If the server has already dropped the connection, the write fails and the
					// request gives null.
					ns.Write(head, 0, head.Length);
				}
				catch (IOException)
				{
					return null;
				}
				if (body != null) ns.Write(body, 0, body.Length);
				MemoryStream ms = new MemoryStream();
				try
				{
					// No Content-Length is used here: reading runs until the server closes the
					// connection, and a reset keeps whatever had arrived.
					ns.CopyTo(ms);
				}
				catch (IOException)
				{
				}
				return ms.Length == 0 ? null : Parse(ms.ToArray());
			}
		}

		public static Answer Parse(byte[] data)
		{
			Answer answer = new Answer();
			// Code page 28591 (ISO-8859-1) turns each byte into exactly one character, so string
			// offsets equal byte offsets and end can index the raw data.
			string all = Encoding.GetEncoding(28591).GetString(data);
			int end = all.IndexOf("\r\n\r\n");
			answer.Headers = all.Substring(0, end);
			// In "HTTP/1.1 200 OK" the code fills characters 9 to 11.
			answer.Code = int.Parse(answer.Headers.Substring(9, 3));
			answer.Body = new byte[data.Length - end - 4];
			Array.Copy(data, end + 4, answer.Body, 0, answer.Body.Length);
			return answer;
		}

		public static Answer Get(string path, string sid = null, string headers = "")
		{
			return Send("GET", path, sid, headers);
		}

		public static Answer Post(string path, string form, string sid = null)
		{
			return Send("POST", path, sid, "", "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(form));
		}

		public static string Login(string user, string password)
		{
			string cookie = Post("/authent/", "user=" + user + "&pwd=" + password).Header("Set-Cookie");
			// For "SID=ab12; path=/" this takes the characters between "SID=" and the semicolon,
			// giving ab12.
			return cookie.Substring(4, cookie.IndexOf(';') - 4);
		}

		// Waits until the server accepts connections (or, with false, refuses them)
		public static void WaitListening(bool listening)
		{
			// It tries up to 100 times, 100 ms apart, so about ten seconds pass before the
			// timeout.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", Port))
					{
						if (listening) return;
					}
				}
				catch (SocketException)
				{
					if (!listening) return;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException("server " + (listening ? "not started" : "not stopped"));
		}
	}

	// The web server as the program starts it, configured from res/ in the program's folder
	public class ServerFixture : IDisposable
	{
		public HttpServer Server;

		public ServerFixture()
		{
			// Relative paths the server opens, such as those under res/, then resolve against the
			// program's folder.
			Environment.CurrentDirectory = Util.AppPath.getAppPath();
			Server = new HttpServer();
			// The handler accepts every client address, and the empty logChanged handler discards
			// log lines.
			Server.IpAuth += delegate(string ip) { return true; };
			Server.logChanged += delegate(string line) { };
			Server.Start();
			Http.WaitListening(true);
		}

		public void Dispose()
		{
			Server.Stop();
			// Waiting until connections are refused frees the port before the next fixture starts
			// its server.
			Http.WaitListening(false);
		}
	}
}
