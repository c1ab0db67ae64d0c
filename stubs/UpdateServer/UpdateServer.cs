/*
 * Stand-in for the vendor's update server, which can't be had here. It takes the requests that
 * UpdateWindow sends, proxy-style (the absolute URL in the request line), and answers them from
 * its data folder:
 *   latest                the latest version
 *   marketplace           versions (one a line) whose users update from the Marketplace
 *   languages/<lang>      translations, each with its TRANSLATIONREVISION=<n> line
 *   package.cab           the update package
 * Start: mono UpdateServer.exe <port> <data folder>, then start the program with
 * http_proxy=http://127.0.0.1:<port>/
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateServer
{
	public class Server
	{
		private TcpListener listener;
		private string data;

		public Server(int port, string data)
		{
			this.listener = new TcpListener(IPAddress.Loopback, port);
			this.data = data;
		}

		public static void Main(string[] args)
		{
			Server server = new Server(int.Parse(args[0]), args[1]);
			server.listener.Start();
			Console.WriteLine("Update server stand-in listening on 127.0.0.1:" + args[0]);
			server.run();
		}

		public void Start()
		{
			listener.Start();
			Thread t = new Thread(run);
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void run()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					return;
				}
				using (client)
				{
					serve(client.GetStream());
				}
			}
		}

		private void serve(NetworkStream ns)
		{
			StreamReader reader = new StreamReader(ns, Encoding.ASCII);
			string requestLine = reader.ReadLine();
			while (!String.IsNullOrEmpty(reader.ReadLine()))
			{
			}
			Uri url = new Uri(requestLine.Split(' ')[1]);
			Dictionary<string, string> query = new Dictionary<string, string>();
			foreach (string pair in url.Query.TrimStart('?').Split('&'))
			{
				string[] nameValue = pair.Split('=');
				if (nameValue.Length == 2) query[nameValue[0]] = Uri.UnescapeDataString(nameValue[1]);
			}
			byte[] body = answer(url.AbsolutePath, query);
			string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0" : "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length;
			byte[] headBytes = Encoding.ASCII.GetBytes(head + "\r\nContent-Type: text/plain; charset=utf-8\r\nConnection: close\r\n\r\n");
			ns.Write(headBytes, 0, headBytes.Length);
			if (body != null) ns.Write(body, 0, body.Length);
		}

		private byte[] answer(string path, Dictionary<string, string> query)
		{
			string text = null;
			if (path == "/updates/" && query.ContainsKey("lang"))
			{
				text = translation(query["lang"], int.Parse(query["langrevision"]));
			}
			else if (path == "/updates/" && query.ContainsKey("version"))
			{
				text = version(query["version"]);
			}
			else if (path == "/download/wrm/" && query.ContainsKey("lang"))
			{
				return read(Path.Combine("languages", Path.GetFileName(query["lang"])));
			}
			else if (path == "/download/" && query.ContainsKey("id") && query["id"] == "16")
			{
				return read("package.cab");
			}
			return text == null ? null : Encoding.UTF8.GetBytes(text);
		}

		private byte[] read(string file)
		{
			string path = Path.Combine(data, file);
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}

		private string version(string current)
		{
			string latest = File.ReadAllText(Path.Combine(data, "latest")).Trim();
			if (current == latest) return "OK";
			string marketplace = Path.Combine(data, "marketplace");
			if (File.Exists(marketplace) && Array.IndexOf(File.ReadAllLines(marketplace), current) != -1) return "MARKETPLACE";
			return "Version " + latest + " is available.";
		}

		private string translation(string lang, int revision)
		{
			string file = Path.Combine(Path.Combine(data, "languages"), Path.GetFileName(lang));
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					if (line.StartsWith("TRANSLATIONREVISION=") && int.Parse(line.Substring(20)) > revision)
					{
						return "A newer translation (revision " + line.Substring(20) + ") is available for '" + lang + "'. Download it?";
					}
				}
			}
			return "NOT FOUND";
		}
	}
}
