/*
 * Reads the listening port and a table of service aliases and their assemblies from
 * res/config.xml, then builds the user and session stores, each holding a reference back to this
 * server. Start runs a background thread that accepts TCP connections and gives each one to an
 * HttpServerWorker on its own background thread. Each worker thread is recorded in threads so that
 * Stop can abort it. Checking client IPs and writing request log lines are both handed to
 * subscribers of the IpAuth and logChanged events, and addresses that pass are cached in
 * authorizedIPs.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace httpserv
{
	public class HttpServer
	{
		private ushort port;
		private TcpListener lstnSocket;
		private bool bRunning;	
		public Thread tLoop;
		public Users users;
		public Sessions sessions;
		public List<string> authorizedIPs;
		
		public ushort Port
		{
			get { return this.port; }
		}
		public static int batteryLevel = -1;

		/// <summary>
		/// Maps each service alias to its assembly. Several aliases can share one Assembly
		/// instance, because ReadSettings reuses an assembly that is already loaded when its file
		/// name matches.
		/// </summary>
		Dictionary<string, Assembly> slservices = new Dictionary<string, Assembly>(10);
		
		public List<Thread> threads = new List<Thread>(10);

		public Dictionary<string, Assembly> slServices
		{
			get { return slservices; }
		}

		public HttpServer()
		{
			ReadSettings();
			users = new Users(this);
			sessions = new Sessions(this);
			authorizedIPs = new List<string>();
		}
		
		
		/// <summary>
		/// The port stays 8081 unless the config file has a port element. Elements other than port
		/// and service are ignored.
		/// </summary>
		private void ReadSettings()
		{
			
			port = 8081;

			string execPath = Util.AppPath.getAppPath();
			
			XmlTextReader textReader = new XmlTextReader(execPath + "/res/config.xml");
			textReader.XmlResolver = null;
			while (textReader.Read()) 
  			{
				if (textReader.NodeType == XmlNodeType.Element)
				{
					switch(textReader.Name)
					{
						case "port":
							port = (ushort)textReader.ReadElementContentAsInt();
							break;
						case "service":
							// Only service elements with exactly two attributes are used. The
							// assembly is resolved as soon as both alias and dll have been seen,
							// whichever order they come in.
							if (textReader.AttributeCount == 2)
							{
								String alias = null;
								String dllName = null;

								textReader.MoveToFirstAttribute();
								do
								{
									if (textReader.Name == "alias")
									{
										alias = textReader.ReadContentAsString();
									}
									else if (textReader.Name == "dll")
									{
										dllName = textReader.ReadContentAsString();
									}
									if (alias != null && dllName != null) 
									{
										Assembly assembly = null;
										// File names are compared case-insensitively against the
										// code bases of services already loaded. For example,
										// aliases "a" and "b" that both name "X.dll" share one
										// loaded assembly. A repeated alias makes Dictionary.Add
										// throw ArgumentException.
										foreach(KeyValuePair<string, Assembly> kv in slservices)
										{
											string f = Path.GetFileName(kv.Value.GetName().CodeBase).ToLower();
											if (f == dllName.ToLower()) assembly = kv.Value;
										}
										if (assembly == null) assembly = Assembly.LoadFrom(dllName);
										slservices.Add(alias, assembly);
									}
									
								}while(textReader.MoveToNextAttribute());
							}							
				             break;
                       
				    }
				}
			}
			textReader.Close();
		}

		public delegate bool dlgIpAuth(string ip);
		private dlgIpAuth ipAuthHandler;

		public event dlgIpAuth IpAuth
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { ipAuthHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { ipAuthHandler -= value; }
		}

		/// <summary>
		/// The cached list is checked first. Otherwise the subscribers decide; with several
		/// attached, the multicast delegate returns the last subscriber's result. An IP that is
		/// accepted is cached, so later calls for it skip the handler.
		/// </summary>
		public bool isAuthorizedIp(string ip)
		{
			if (authorizedIPs.Contains(ip)) return true;
			if (ipAuthHandler(ip))
			{
				authorizedIPs.Add(ip);
				return true;
			}

			return false;
		}

		public void WriteToEventLog(int code, string message, bool important = false)
		{
		}

		#region log
		public delegate void dlgLogChanged(string s);

		private dlgLogChanged logChangedHandler;
		
		/// <summary>
		/// Formats one tab-separated line (status code, method, path, user agent, IP) and passes it
		/// to the logChanged subscribers.
		/// </summary>
		public void WriteLog(int httpcode, string method, string requestedPath, string useragent, string ip)
		{
			logChangedHandler(httpcode + "\t" + method + "\t" + requestedPath + "\t" + useragent + "\t" + ip);
		}

		public event dlgLogChanged logChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { logChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { logChangedHandler -= value; }
		}

		#endregion log

		#region engine
		
		public void Stop()
		{	
			this.bRunning = false;
			// Stopping the listener unblocks AcceptTcpClient in run with a SocketException, which
			// run's catch block handles.
			lstnSocket.Stop();
			
			WriteToEventLog(0x00000002, "Stopping server", true);

			// Each thread is removed from the list before Abort is called. This way the loop still
			// moves forward when Abort throws.
			lock(threads)
			{
				while(threads.Count > 0) 
				{
					try
					{
						Thread t = threads[0];
						threads.Remove(t);
						t.Abort();
					}
					catch (Exception)
					{ }
				}
			}
		}

		
		public void Start()
		{
			this.tLoop = new Thread (new ThreadStart (this.run));
			tLoop.IsBackground = true;
			tLoop.Start();
		}
		
		private void run()
		{
			WriteToEventLog(0x00000001, "Server started", true);

			try
			{
				// Binds to all local interfaces on the configured port.
				lstnSocket = new TcpListener(IPAddress.Any, port);
				
				lstnSocket.Start(); 
				bRunning = true;
				while(bRunning) 
				{
					WriteToEventLog(100,  "Awaiting connection", false);
					TcpClient tc = lstnSocket.AcceptTcpClient();
					
					String s = ((IPEndPoint)tc.Client.RemoteEndPoint).Address.ToString();
					WriteToEventLog(101, "Connected with " + s, false);

					// One worker and one thread per connection. The worker receives its own Thread
					// through worker.t before the thread starts.
					HttpServerWorker worker = new HttpServerWorker(this, tc);
					Thread t = new Thread(new ThreadStart(worker.run));
					threads.Add(t);
					worker.t = t;
					t.IsBackground = true;
					t.Start();
				}
				
				lstnSocket.Stop();
				WriteToEventLog(0x00000003, "Server stopped", true);
			}
			catch (SocketException)
			{
				// A SocketException from binding, listening or accepting ends the loop and is
				// logged with this single message.
				WriteToEventLog(0, "Port " + port + " inaccessible", true);
			}
		}
		

		#endregion engine
	}
}
