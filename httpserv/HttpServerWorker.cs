/*
 * Serves one accepted TCP connection. HttpServerWorker reads header bytes until a blank line,
 * guarded by a timer that aborts the thread when the client stays silent. HttpRequest parses
 * method, path, headers, cookies, session and form body. Service.getService then picks the
 * authentication service, a service from a configured assembly, or the static resource service,
 * and this repeats while keep-alive holds. Languages supplies translated texts, falling back to
 * English and then to the key. HtmlPage wraps template files in an XHTML page and replaces
 * <%=KEY%> markers with those texts.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
using httpserv.Services;
using httpserv.Responses;
using httpserv.Utils;
using Util;


namespace httpserv
{
	/// <summary>
	/// One worker per accepted client. Its run method executes on thread t and handles every
	/// request sent over that connection.
	/// </summary>
	class HttpServerWorker
	{
		HttpServer ServerInstance = null;

		TcpClient cltSocket = null;
		NetworkStream strmClient = null;
		int threadId;
		/// <summary>
		/// The counter numbers workers in creation order. The number appears only in log messages
		/// and in request.threadId.
		/// </summary>
		static int threadNb = 0;
   

		/// <summary>
		/// The timer ticks every 5000 ms. A tick clears the activity flag, and the next tick aborts
		/// if no byte came in between, so silence lasts 5 to 10 seconds before disconnection. For
		/// example, a byte at 0.1 s, a tick at 5 s clearing the flag, and no more bytes leads to an
		/// abort at the 10 s tick.
		/// </summary>
		static int RECEIVE_TIMEOUT = 5000;
		System.Threading.Timer tReceive = null;
		public HttpServerWorker(HttpServer parent, TcpClient cltSocket)
		{
			this.cltSocket = cltSocket;
			ServerInstance = parent;
			threadId = threadNb;
			threadNb++;
		}

   

		/// <summary>
		/// Runs on a thread-pool thread. Aborting the reader thread is what breaks a ReadByte that
		/// is blocked waiting for the client.
		/// </summary>
		public void TimerTimeOut(object o)
		{
            PendingTimeOut p = (PendingTimeOut)o;
            if (!p.reportedAsActive) {
                p.t.Abort();
                if (cltSocket != null)
                {
                    // closeConnection locks, so this close and the worker's finally block cannot
                    // interleave.
                    closeConnection();
                    ServerInstance.WriteToEventLog(-1, "Connection closed (TIMEOUT)");
                }
            }
            else
            {
                p.reportedAsActive = false;
            }
            
		}

		/// <summary>
		/// Must be set by whoever starts run. It is the key removed from ServerInstance.threads
		/// when the connection ends.
		/// </summary>
		public Thread t;

        /// <summary>
        /// Shared between the reader thread, which sets the flag on each byte, and the timer
        /// thread, which clears it on each tick or aborts when it finds the flag still clear.
        /// </summary>
        private class PendingTimeOut
        {
            public bool reportedAsActive;
            public Thread t;
            public PendingTimeOut(Thread t) {
                this.t = t;
                this.reportedAsActive = false;
            }
            public void ReportAsActive()
            {
                this.reportedAsActive = true;
            }
        }
		public void run()
		{
			ServerInstance.WriteToEventLog(110, "Processing request (thread #" + threadId + ")");

			// The IP is checked before any byte is read. A refused client has its socket closed
			// without any HTTP response.
			string cltIP = ClientIP.getClientIP(cltSocket);
			if (! ServerInstance.isAuthorizedIp(cltIP))
			{
				cltSocket.Close();
				ServerInstance.threads.Remove(t);
				return;
			}


			strmClient = cltSocket.GetStream();

			HttpRequest request = null;
			Service s = null;
			try
			{
				try
				{
					// Plus d'une requête possible si le client supporte le HTTP/1.1
					do
					{
						// Each request on the connection gets a fresh HttpRequest whose ms
						// collects the raw header bytes.
						request = new HttpRequest(ServerInstance, cltSocket);
						request.threadId = threadId;
						// Tant qu'on ne reçoit pas la fin de l'HTTP header
						// la lecture est bloquante.
						// Empêcher le client d'en faire trop traîner.
						// Timer pour déconnecter le client en cas d'inactivité

						int chr, state = 0;

						// A new timer is created for each request and covers only the
						// header-reading phase.
						PendingTimeOut cdReceive = new PendingTimeOut(Thread.CurrentThread);
						tReceive = new System.Threading.Timer(TimerTimeOut, cdReceive, RECEIVE_TIMEOUT, RECEIVE_TIMEOUT);

						// Counts a CR LF CR LF sequence: even states wait for '\r', odd states
						// wait for '\n', and any other byte resets to 0. For "Host: x\r\n\r\n",
						// the last four bytes move the state 1, 2, 3, 4 and end the loop. A bare
						// "\n\n" never ends it.
						while (state != 4)
						{
							chr = strmClient.ReadByte();
							if (chr == -1)
							{
								// Handled by the general catch below, which logs the message
								// before the finally closes the connection.
								throw new Exception("End of stream reached");
							}

							// Report that the client sent us something
							cdReceive.ReportAsActive();

							if (state % 2 == 0)
							{
								if (chr == '\r') state++;
								else state = 0;
							}
							else
							{
								if (chr == '\n') state++;
								else state = 0;
							}
							// Every byte, including the final CR LF CR LF, is kept. Process later
							// splits the text on '\r'.
							request.ms.WriteByte((byte)chr);
						}
						// Possibly next the client will send POST parameters
						{
	                        // stop the timer
							tReceive.Change(Timeout.Infinite, Timeout.Infinite);
							// The timer stops before Process, so reading a POST body and sending
							// the response are not cut off by the receive timeout.
							tReceive.Dispose();
						}
						// Ici la requête a été reçue intégralement. On peut la traiter
						request.Process();

						// Quel service doit traiter la requête ?
						s = Service.getService(request);

						// Traite et envoi la réponse
						s.Exec();
						// The loop continues only if the Connection header was exactly Keep-Alive
						// and the response did not ask to close. Otherwise one request per
						// connection is served.
						ServerInstance.WriteToEventLog(111, "Request processed");
					} while (request.KeepAlive && s.response.mustCloseConnection == false);
				}
				catch (IOException)
				{
					// quelque chose n'a pas marché entre le réseau et la lecture du buffer
				}
				catch (InvalidOperationException)
				{
				}
				catch (Exception ex)
				{
					// Parse errors, unknown methods, malformed paths and service failures end up
					// here. The finally then closes the connection.
					ServerInstance.WriteToEventLog(-1, ex.Message);
				}
			}
			catch(ThreadAbortException)
			{
				// Reached when TimerTimeOut aborts the thread. The runtime raises
				// ThreadAbortException again at the end of this catch, but the finally still runs.
				ServerInstance.threads.Remove(t);
				// inutile de fermer quoi que ce soit
			}
			finally
			{
				// Disposing a timer that was already disposed after the header phase is allowed.
				if (tReceive != null) tReceive.Dispose();
				closeConnection();
                ServerInstance.WriteToEventLog(-1, "Connection closed (CLOSE)");
				ServerInstance.threads.Remove(t);
			}

		}

		/// <summary>
		/// The lock makes the timer thread and the worker close once between them. The nulled
		/// fields turn a second call into a no-op, and the socket is closed only together with its
		/// stream.
		/// </summary>
		private void closeConnection()
		{
			lock (this)
			{
				if (strmClient != null)
				{
					strmClient.Close();
					strmClient = null;
					if (cltSocket != null)
					{
						cltSocket.Close();
						cltSocket = null;
					}
				}
			}
		}
	}
}
namespace httpserv.Services {
    /// <summary>
    /// Base of every request handler. getService creates the instance and binds the request. Exec
    /// sends the reply and leaves it in response, which the worker reads for mustCloseConnection.
    /// </summary>
    public abstract class Service {
        private HttpRequest request;
        public HttpRequest Request {
            get { return this.request; }
            // The setter allows one assignment only and throws on a second. getService writes the
            // private field directly instead.
            set {
                if (this.request == null) {
                    this.request = value;
                }
                else {
                    throw new Exception();
                }
            }
        }
        public Response response;
        public abstract bool Exec();

        // returns an instance of the correct class, and sets the HttpRequest

        public static Service getService(HttpRequest request) {
            // Examples: "/files/a" splits into "", "files" and "a", so the first segment picks the
            // service. "/" gives "" and "", and the empty name falls through to the resource
            // service. A path not starting with '/' throws before index 1 is read.
            string[] splitPath = request.sRequestedPath.Split('/');
            if (splitPath[0] != "") {
                throw new Exception(); // Possibly a hacking attempt
            }
            switch (splitPath[1]) {
                case "authent":
                    AuthentService service = new AuthentService();
                    service.request = request;
                    return service;
                default:
                    // Check if we have a configured service for this name
                    System.Reflection.Assembly serviceAssembly = null;
                    // slServices maps a first path segment to an assembly. The first type in
                    // GetTypes order that derives from Service is created through its
                    // parameterless constructor, once per request.
                    if (request.ServerInstance.slServices.TryGetValue(splitPath[1], out serviceAssembly)) {
                        Type[] typeList = serviceAssembly.GetTypes();
                        int myRealServiceIndex = -1;
                        for (int a = 0; a < typeList.Length; a++) {
                            if (typeList[a].IsSubclassOf(typeof(Service))) {
                                myRealServiceIndex = a;
                                break;
                            }
                        }
                        if (myRealServiceIndex == -1) {
                            throw new Exception("The loaded assembly does not implement the Service class");
                        }
                        Service servicetoRun = (Service)Activator.CreateInstance(typeList[myRealServiceIndex]);
                        servicetoRun.request = request;
                        return servicetoRun; 
                    }
                    else {
                        // It's just a resource request : send the file
                        ResourceService resservice = new ResourceService();
                        resservice.request = request;
                        return resservice;
                    }
            }
        }

        /// <summary>
        /// Storing r before sending lets the worker's loop check mustCloseConnection afterwards.
        /// </summary>
        public bool sendResponse(Response r) {
            this.response = r;
            return r.Send();
        }
    }
}
namespace httpserv.Services {
    class AuthentService : Service {
        public AuthentService()
            : base() {
        }
        /// <summary>
        /// A POST, or a GET carrying a user parameter, is a login attempt, and any other request
        /// gets the login page. The user name is lowercased, so "?user=Bob&amp;pwd=x" logs in as
        /// "bob". A login is attempted only when the user exists. Success redirects to "/" with the
        /// session id in sAuthent, and failure sends an access-forbidden response. Exec returns
        /// true in every case.
        /// </summary>
        public override bool Exec() {
            Response resp = null;
            // AllParams looks in the POST parameters first and then in the GET parameters.
            if (this.Request.HttpMethod == "POST" || (this.Request.HttpMethod == "GET" && this.Request.AllParams["user"] != null)) {
                string user = Request.AllParams["user"];
                string pass = Request.AllParams["pwd"];
                Session session = null;
                if (user != null && pass != null) {
                    user = user.ToLower();
                    var newuser = Request.ServerInstance.users.getUserByName(user);
                    if (newuser != null) {
                        string cltIP = ClientIP.getClientIP(Request.client);
                        session = Request.ServerInstance.sessions.login(user, pass, cltIP);
                    }
                }
                if (session != null) {
                    resp = new ErrorResponse(this.Request, Response.ResponseType.MOVED_PERMANENTLY);
                    resp.newLocation = "/";
                    resp.sAuthent = session.sid;
                }
                else {
                    // Send back the authent page, but tell it's forbidden
                    resp = new ErrorResponse(this.Request, Response.ResponseType.ACCESS_FORBIDDEN);
                }
            }
            if (resp == null) {
                resp = new AuthentResponse(this.Request);
            }
            resp.Send();
            // Stored so the worker's keep-alive check can see mustCloseConnection.
            this.response = resp;
            return true;
        }
    }
}
namespace httpserv.Services
{
    class AuthentResponse : Response
    {
        public AuthentResponse(HttpRequest request)
            : base(request)
        {
        }
        public override bool Send()
        {
            HtmlPage hp = new HtmlPage();
            hp.headers = "<META http-equiv=\"Page-Exit\" CONTENT=\"progid:DXImageTransform.Microsoft.Pixelate(MaxSquare=150, Duration=0.8)\" />";
            hp.title = Languages.getText("appname");
            hp.styleSheets.Add("/style.css");
            // User agents containing "MSIE 7" or "MSIE 8" get the login template, and every other
            // agent gets loginbasic.
            if (request.SUserAgent.IndexOf("MSIE 7") != -1 || request.SUserAgent.IndexOf("MSIE 8") != -1)
            {
                hp.loadTemplate("login");
            } else {
                hp.loadTemplate("loginbasic");
            }
            base.encoding = "utf-8";
            base.response = Encoding.UTF8.GetBytes(hp.ToString());
            SendResponseHeaders();
            return true;
        }
    }
}
namespace httpserv.Services {
    class ResourceService : Service {
        static string resourcespath = AppPath.getAppPath() + "/res/public/";

        /// <summary>
        /// Walks basePath one segment at a time and accepts only names that equal an entry actually
        /// listed, compared case-sensitively. Because directory listings contain no "." or ".."
        /// entries, those segments never match. The result is rebuilt from the real entry names
        /// with a leading '/'. For "css/style.css" it returns "/css/style.css". It returns null
        /// when any segment is missing, when a segment is empty as in "a//b", or when the last
        /// segment names a directory rather than a file.
        /// </summary>
        public static string validateInput(string basePath, string file) {
            // to check that the requested file actually lies under the base path, we split the request and check the existence
            // of each step. If a directory or the final file doesn't exist, we return null.
            string filepathWithCaseSensitivity = "";
            bool lastExists = false;

            string[] friendlyNames = file.Split('/');

            DirectoryInfo md = new DirectoryInfo(basePath);
            for (int fileIndex = 0; fileIndex < friendlyNames.Length && md != null; fileIndex++) {

                var objsFiles = md.GetFiles();
                var objsDirectories = md.GetDirectories();
                md = null;

                for (int directoryIndex = 0; directoryIndex < objsDirectories.Length; directoryIndex++) {
                    if (objsDirectories[directoryIndex].Name == friendlyNames[fileIndex]) {
                        md = objsDirectories[directoryIndex];
                        filepathWithCaseSensitivity += "/" + objsDirectories[directoryIndex].Name;
                        break;
                    }
                }
                // The file list is checked only for the last segment, and only if no directory of
                // that name matched.
                if (md == null && fileIndex == friendlyNames.Length - 1) {
                    // we haven't found a subdirectory, we eventually check the last argument of the request to see if it's a real file
                    for (int _fileIndex = 0; _fileIndex < objsFiles.Length; _fileIndex++) {
                        if (objsFiles[_fileIndex].Name == friendlyNames[fileIndex]) {
                            lastExists = true;
                            filepathWithCaseSensitivity += "/" + objsFiles[_fileIndex].Name;
                            break;
                        }
                    }
                }
            }
            if (!lastExists)
                return null;
            return filepathWithCaseSensitivity;
        }
		
		public override bool Exec()
		{
            string vPath = resourcespath;

            // Trimming turns "/" into "", which becomes default.html, and turns "/a/b/" into
            // "a/b".
            string requestedResource = Request.sRequestedPath.Trim('/');

			if (requestedResource == "")
				requestedResource = "default.html";

            requestedResource = validateInput(vPath, requestedResource);
            if (requestedResource == null) {
                ErrorResponse rNotFound = new ErrorResponse(Request, Response.ResponseType.NOT_FOUND);
                return sendResponse(rNotFound);
            }
			// The appended path is the validated one with its on-disk spelling, not the raw
			// request.
			vPath = vPath + requestedResource;

			FileResponse f = new FileResponse(this.Request, vPath);
			f.sDateModified = this.Request.sIfModified;
			f.nocache = false;
			response = f;
			return sendResponse(f);
		}
	}
}

namespace httpserv
{
	/// <summary>
	/// Loads res/languages/&lt;two-letter culture code&gt;, or the English file when that file does
	/// not exist. Keys are stored uppercased. When a key is missing from the loaded language,
	/// getText adds the English entries once.
	/// </summary>
	public class Languages
	{
		public static Dictionary<string, string> currentLanguage;
		static bool loadedEn = false;
		static Languages()
		{
		  	currentLanguage = new Dictionary<string,string>();
			string progpath = Util.AppPath.getAppPath();
			string msgpath = progpath + @"/res/languages/";
			string current = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			
			if (File.Exists(msgpath + current))
			{
				msgpath += current;
			}
			else
			{	// Fallback to english
				msgpath = progpath + "/res/languages/en";
				loadedEn = true;
			}

			// Marks English as already present so getText never loads it a second time.
			if (current == "en") loadedEn = true;

			LoadLang(msgpath);
		}

		private static void LoadLang(string languageFile)
		{
			StreamReader sr = File.OpenText(languageFile);
			while(sr.EndOfStream == false)
			{
				string strLine = sr.ReadLine();
				int posegal = strLine.IndexOf('=');
				if (posegal != -1)
				{
                    // A duplicate key keeps its first value. When English is merged in later, it
                    // only fills keys that the current language lacks.
                    string key = strLine.Substring(0, posegal).ToUpper(); 
					if(currentLanguage.ContainsKey(key) == false)
					{
						currentLanguage.Add(key, strLine.Substring(posegal + 1));
					}
				}
			}
			sr.Close();
		}

		/// <summary>
		/// Synchronized on a static method locks on the type. This serializes server threads that
		/// may add English entries to the shared dictionary.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public static string getText(string id)
		{
			// Uppercasing makes lookups case-insensitive, so getText("log") and getText("LOG")
			// find the same entry.
			id = id.ToUpper();
			if(currentLanguage.ContainsKey(id) == true)
			{
				return currentLanguage[id];
			}
			// Not in this language - English available ?
			if(loadedEn == false)
			{
				// English is loaded at most once. A key that is still missing comes back as the
				// uppercased id, so getText("log") would show LOG.
				loadedEn = true;
				// load English messages
                string progpath = Util.AppPath.getAppPath();
				string msgpath = progpath + @"/res/languages/en";
				LoadLang(msgpath);

				// try again, in English
				if(currentLanguage.ContainsKey(id) == true)
				{
					return currentLanguage[id];
				}
			}
			// Still not ? Well, too bad, return the code itself
			return id;
		}
	}
}

namespace httpserv.Utils
{
    public class TimeStamp
	{
        private static string[] weekDays = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        private static string[] months =   { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
		/// <summary>
		/// Builds an HTTP date from fixed English day and month names, whatever the current
		/// culture. The time is printed as given and labelled GMT, so callers must pass UTC. A
		/// Tuesday in March gives "Tue, dd Mar yyyy HH:mm:ss GMT".
		/// </summary>
		public static string Get(DateTime t)
		{
            return weekDays[(int)t.DayOfWeek] + ", " + t.ToString("dd ", System.Globalization.CultureInfo.InvariantCulture) + months[t.Month - 1] + t.ToString(" yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " GMT";
		}
	}
}

namespace httpserv.Utils
{
    public class TypeInfo
    {
        private string mimeType;
        public string MimeType
        {
            get { return this.mimeType; }
        }

        private string icon;
        public string Icon
        {
            get { return this.icon; }
        }

        public TypeInfo(string mimeType, string icon)
        {
            this.mimeType = mimeType;
            this.icon = icon;
        }
    }

    /// <summary>
    /// Maps a file extension to a mime type and a listing icon. Lookups trim leading dots and
    /// lowercase, so ".JPG" finds image/jpeg. An unknown extension gives application/octet-stream
    /// and document.png, and a null extension gives text/html and document.png.
    /// </summary>
    public class FileTypes
    {
        static SortedList<string, TypeInfo> slTypes;

        static FileTypes()
        {
			slTypes = new SortedList<string, TypeInfo>(40);
            slTypes.Add("html", new TypeInfo("text/html","document.png"));
            slTypes.Add("htm",  new TypeInfo("text/html","document.png"));
            slTypes.Add("xml",  new TypeInfo("text/xml","document.png"));
            slTypes.Add("txt",  new TypeInfo("text/plain","document.png"));
            slTypes.Add("css",  new TypeInfo("text/css","document.png"));
            slTypes.Add("bmp",  new TypeInfo("image/bitmap","picture.png"));
            slTypes.Add("png",  new TypeInfo("image/png","picture.png"));
            slTypes.Add("gif",  new TypeInfo("image/gif","picture.png"));
            slTypes.Add("jpg",  new TypeInfo("image/jpeg","picture.png"));
            slTypes.Add("jpeg", new TypeInfo("image/jpeg","picture.png"));
            slTypes.Add("ico",  new TypeInfo("image/x-icon","picture.png"));
            slTypes.Add("tiff", new TypeInfo("image/tiff","picture.png"));
            slTypes.Add("tif",  new TypeInfo("image/tiff","picture.png"));
            slTypes.Add("js",   new TypeInfo("application/javascript","document.png"));
            slTypes.Add("exe",  new TypeInfo("application/octet-stream","app.png"));
            slTypes.Add("rar",  new TypeInfo("application/octet-stream","zip.png"));
            slTypes.Add("cab",  new TypeInfo("application/octet-stream","app.png"));
            slTypes.Add("zip",  new TypeInfo("application/zip","zip.png"));
            slTypes.Add("rtf",  new TypeInfo("text/rtf","document.png"));
            slTypes.Add("pdf",  new TypeInfo("application/pdf","document.png"));
            slTypes.Add("ogg",  new TypeInfo("application/ogg","audio.png"));
            slTypes.Add("avi",  new TypeInfo("video/x-msvideo","video.png"));
            slTypes.Add("mpg",  new TypeInfo("video/mpeg","video.png"));
            slTypes.Add("mp4",  new TypeInfo("video/mp4","video.png"));
            slTypes.Add("asf",  new TypeInfo("video/x-ms-asf","audio.png"));
            slTypes.Add("asx",  new TypeInfo("video/x-ms-asx","audio.png"));
            slTypes.Add("wmv",  new TypeInfo("video/x-ms-wmv","video.png"));
            slTypes.Add("wma",  new TypeInfo("audio/x-ms-wma","audio.png"));
            slTypes.Add("wav",  new TypeInfo("audio/x-wav","audio.png"));
            slTypes.Add("mp3",  new TypeInfo("audio/mpeg","audio.png"));
            slTypes.Add("mov",  new TypeInfo("video/quicktime","video.png"));
            slTypes.Add("flv",  new TypeInfo("video/flv","video.png"));
            slTypes.Add("swf",  new TypeInfo("application/x-shockwave-flash","document.png"));
            slTypes.Add("aac",  new TypeInfo("audio/aac", "audio.png"));
            slTypes.Add("mid",  new TypeInfo("audio/mid","audio.png"));
            slTypes.Add("manifest", new TypeInfo("application/manifest","document.png"));
            slTypes.Add("xaml", new TypeInfo("application/xaml+xml", "document.png"));
            slTypes.Add("application",new TypeInfo("application/x-ms-application","document.png"));
            slTypes.Add("xbap", new TypeInfo("application/x-ms-xbap", "document.png"));
            slTypes.Add("deploy",new TypeInfo("application/octet-stream","document.png"));
            slTypes.Add("xps", new TypeInfo("application/vnd.ms-xpsdocument", "document.png"));
        }

		public static string GetMimeType(string ext)
		{
            if (ext == null) {
                return "text/html";
            }
            ext = ext.TrimStart('.').ToLower();
            string mimeType = "application/octet-stream";
            if (slTypes.ContainsKey(ext))
                mimeType = slTypes[ext].MimeType;
            return mimeType;
		}

		public static string GetIcon(string ext)
		{
            if (ext == null) {
                return "document.png";
            }
            ext = ext.TrimStart('.').ToLower();
            string icon = "document.png";
            if (slTypes.ContainsKey(ext))
                icon = slTypes[ext].Icon;
            return icon;

		}
	}
}

namespace httpserv.Utils
{
    public class ClientIP
    {
        // answers "127.0.0.1"
        public static String getClientIP(System.Net.Sockets.TcpClient client)
        {
            return ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        }

    }
}

namespace httpserv
{
	/// <summary>
	/// Built once per request by the worker, which fills ms with the header bytes before calling
	/// Process exactly once. Process releases ms and parses everything else, including any
	/// url-encoded body.
	/// </summary>
	public class HttpRequest
	{
		HttpServer serverInstance;
        private NetworkStream ns;
		protected string requestedPath;
		private string httpMethod;
		private AuthentStateType authentication = AuthentStateType.NOT_TRIED;
		public MemoryStream ms = null;
		public int threadId;
        public CAllParams AllParams;

        public HttpServer ServerInstance
        {
            get { return serverInstance; }
        }

        public NetworkStream networkStream
        {
            get { return this.ns; }
        }


        public Dictionary<string, string> GetParams
        {
            get { return getParams; }
        }

        public Dictionary<string, string> PostParams
        {
            get { return postParams; }
        }

        public Dictionary<string, string> Cookies
        {
            get { return cookies; }
        }

        public string HttpMethod
        {
            get { return httpMethod; }
        }

        public AuthentStateType Authentication
        {
            get { return authentication; }
            set { authentication = value; }
        }

        public string sRequestedPath
        {
            get { return requestedPath; }
        }

        private string sifModified;
        public string sIfModified
        {
            get { return sifModified; }
        }

        private string contentType;
        public string ContentType
        {
            get { return contentType; }
        }

        // for flex/silverlight
        private string uaPixels;
        public string UaPixels
        {
            get { return uaPixels; }
        }

        private string sUserAgent = "";
        public string SUserAgent
        {
            get { return sUserAgent; }
        }

        protected string sConnection;
        protected string sReferer;

        private int nContentLength = 0;
        public int ContentLength
        {
            get { return nContentLength; }
        }

        private bool keepAlive;
        public bool KeepAlive
        {
            get { return keepAlive; }
        }

		Dictionary<string, string> getParams = new Dictionary<string, string>(5);
		Dictionary<string, string> postParams = new Dictionary<string, string>(5);
		Dictionary<string, string> cookies = new Dictionary<string, string>(1);

        public string host;   //value of Host: attribute
        public TcpClient client;

		/// <summary>
		/// Requires ": " with exactly one space. "Host:x" is ignored, and with the greedy name
		/// group "A: b: c" yields the name "A: b" and the value "c".
		/// </summary>
		Regex regHeader = new Regex("^(?<name>.+): (?<value>.+)$",RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Matches lines such as "GET /a.png?x=1 HTTP/1.1", giving the method GET and the path
		/// "/a.png?x=1". The path runs up to the last " HTTP/".
		/// </summary>
		Regex regRequest = new Regex("^(?<method>[a-z]+) (?<path>.+) HTTP/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		// HTTP/1.0 or HTTP/1.1


		public HttpRequest(HttpServer serverInstance, TcpClient client)
		{
            // CAllParams holds references to the same two dictionaries, so parameters filled in
            // later by Process are visible through it.
            this.AllParams = new CAllParams(this.postParams, this.getParams);
			ns = client.GetStream();
            this.client = client;
			this.serverInstance = serverInstance;
			ms = new MemoryStream(1024);
		}


		public void Process()
		{

			string strHeaderContent = Encoding.GetEncoding(1252).GetString(ms.ToArray(), 0, (int)ms.Length); // always a safe encoding, but it should not contain anything in high ASCII range
			// Break the lines
			string[] lines = strHeaderContent.Split('\r');

			// The first character should be \n
			for (int index = 0; index < lines.Length; index++)
			{
				// Splitting on '\r' leaves '\n' at the start of every following line, and it is
				// stripped here. The final CR LF CR LF leaves empty trailing lines.
				lines[index] = lines[index].TrimStart('\n');
				string logLine = lines[index];
				// The request line is logged only up to '?', and any Cookie line is masked. For
				// example, "GET /authent?user=a&pwd=b HTTP/1.1" is logged as "GET /authent?...".
				int queryPos = logLine.IndexOf('?');
				if (index == 0 && queryPos != -1)
					logLine = logLine.Substring(0, queryPos) + "?...";
				else if (logLine.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase))
					logLine = "Cookie: ...";
				serverInstance.WriteToEventLog(222, logLine, true);
			}

			ms.Close();
			ms = null;

			if (lines.Length == 0)
			{
				throw new Exception("Not an HTTP header");
			}

			string strReq = lines[0];
			Match regHeaderValue = regRequest.Match(strReq);
			if (regHeaderValue.Success == true)
			{
				this.httpMethod = regHeaderValue.Result("${method}").ToUpper();
				if ( (this.httpMethod != "GET") && (this.httpMethod!="POST") )
				{
					throw new Exception("Unexpected HTTP method : " + this.httpMethod);
				}
				this.requestedPath = regHeaderValue.Result("${path}");
				int pos = -1, poscap = -1;
				// The query starts at the first '?'. Only if there is none does an encoded "%3f"
				// in any case count, and it is three characters long. So "/a%3Fx=1" gives the path
				// "/a" and the parameters "x=1".
				if ((pos = this.requestedPath.IndexOf('?')) != -1 || (poscap = this.requestedPath.ToLower().IndexOf("%3f")) != -1)
				{
					string strEncodedGetParams = this.requestedPath;
                    if (pos == -1) pos = poscap;
					this.requestedPath = strEncodedGetParams.Substring(0, pos);
					strEncodedGetParams = strEncodedGetParams.Substring(pos + (poscap == -1 ? 1 : 3));
					// readParams will also use %XX to decode the params
					readParams(strEncodedGetParams, getParams);
				}
                // Parsing through a Uri with a placeholder host unescapes the path and removes dot
                // segments, so "/a/../b%20c" becomes "/b c". A path that Uri rejects throws, and
                // the worker's general catch handles it.
                Uri u = new Uri("http://localhost" + this.requestedPath);
                this.requestedPath = u.LocalPath;

			}
			else
			{
                throw new Exception("Not a valid HTTP header");
			}

			string cookieStr = null;

			// Read other header values
			for (int i = 1; i < lines.Length; i++)
			{
				regHeaderValue = regHeader.Match(lines[i]);
				if (regHeaderValue.Success == true)
				{
					// Header names are compared case-insensitively. A repeated header keeps its
					// last value, and unknown headers are ignored.
					switch (regHeaderValue.Result("${name}").ToLower())
					{
						case "if-modified-since":
							this.sifModified = regHeaderValue.Result("${value}");
							break;
						case "cookie":
							cookieStr = regHeaderValue.Result("${value}");
							break;
                        case "referer":
                            this.sReferer = regHeaderValue.Result("${value}");
                            break;
                        case "user-agent":
                            this.sUserAgent = regHeaderValue.Result("${value}");
                            break;
                        case "connection":
                            this.sConnection = regHeaderValue.Result("${value}");
                            break;
                        case "content-length":
                            // A non-numeric value makes int.Parse throw, and the worker's catch
                            // ends the connection.
                            this.nContentLength = int.Parse(regHeaderValue.Result("${value}"));
                            if (this.nContentLength < 0)
                            {
                                throw new Exception("Invalid Content-Length");
                            }
                            break;
                        case "content-type":
                            this.contentType = regHeaderValue.Result("${value}");
                            break;
                        case "ua-pixels":
                            this.uaPixels = regHeaderValue.Result("${value}");
                            break;
                        case "host":
                            this.host = regHeaderValue.Result("${value}");
                            break;
					}
				}
			}
            // The comparison is exact and case-sensitive, so "keep-alive", or no Connection header
            // at all, means one request per connection.
            if (this.sConnection == "Keep-Alive")
            {
                this.keepAlive = true;
            }
			if (cookieStr != null)
			{
				// Cookie: SID=8906b017-599c-41f8-800d-e9cf35b980c8; pays=France; ville=Paris
				string[] allCookies = cookieStr.Split(';');
				foreach (string cookie in allCookies)
				{
					// Splitting on '=' keeps only the part between the first two '=' signs, so
					// "a=b=c" stores "b". A repeated cookie name makes Dictionary.Add throw, which
					// ends the connection through the worker's catch.
					string[] cookienameval = cookie.Trim().Split('=');
					if (cookienameval.Length == 1)
					{
						this.cookies.Add(UrlDecode(cookienameval[0]), null);
					}
					else
					{
						this.cookies.Add(UrlDecode(cookienameval[0]), UrlDecode(cookienameval[1]));
					}
				}
			}
			// Check for connection
			if (this.cookies.ContainsKey("SID"))
			{
				// The session is looked up by SID together with the client IP. An unknown SID
				// leaves NOT_TRIED, and an admin user yields SUCCESSFULL_ADMIN.
				Session currentSession = serverInstance.sessions.getSessionFromSID(this.cookies["SID"], ClientIP.getClientIP(client));
				if (currentSession == null)
				{
					this.authentication = HttpRequest.AuthentStateType.NOT_TRIED;
				}
				else
				{
					if (currentSession.user.IsAdmin == true)
						this.authentication = HttpRequest.AuthentStateType.SUCCESSFULL_ADMIN;
					else
						this.authentication = HttpRequest.AuthentStateType.SUCCESSFULL;
				}
			}
			else
			{
				this.authentication = HttpRequest.AuthentStateType.NOT_TRIED;
			}


			// If the client posted some content
			if (this.nContentLength != 0 && this.ContentType != null && this.ContentType.Split(';')[0].Trim() == "application/x-www-form-urlencoded")
			{
                // Read the rest of the content
                MemoryStream postParameters = new MemoryStream();
                byte[] readBuffer = new byte[4096];
                int totalRead = 0;
                while (totalRead < this.nContentLength)
                {
                    // Reads no more than the remaining Content-Length, in chunks of up to 4096
                    // bytes. For a length of 5000 the reads are 4096 and then 904 bytes. A closed
                    // stream ends the loop early with a shorter body.
                    int nread = ns.Read(readBuffer, 0, Math.Min(readBuffer.Length, this.nContentLength - totalRead));
                    if (nread <= 0) break;
                    postParameters.Write(readBuffer, 0, nread);
                    totalRead += nread;
                }
				byte[] postBytes = postParameters.ToArray();
				postParameters.Close();
				// The body is decoded as UTF-8 first. readParams then percent-decodes each name
				// and value.
				string strPostContent = Encoding.UTF8.GetString(postBytes, 0, postBytes.Length);
				readParams(strPostContent, postParams);
			}

		}

		/// <summary>
		/// Splits on '&amp;' and then '='. "a" stores a as null, "a=1" stores "1", and "a=1=2"
		/// throws. A later duplicate overwrites an earlier one, and an empty string stores the key
		/// "" as null.
		/// </summary>
		protected static void readParams(string queryString, Dictionary<string, string> parameters)
		{
			string[] allParams = queryString.Split('&');
			foreach (string eachOp in allParams)
			{
				string[] onepair = eachOp.Split('=');
				if(onepair.Length == 1)
				{
					parameters[UrlDecode(onepair[0])] = null;
				}
				else if(onepair.Length == 2)
				{
					parameters[UrlDecode(onepair[0])] = UrlDecode(onepair[1]);
				}
				else
				{
					throw new Exception("Invalid query string");
				}
			}
		}

        public static string UrlDecode(string url)
        {
            // Converting '+' to a space before unescaping keeps an escaped plus, so "a+b%2B"
            // decodes to "a b+".
            return Uri.UnescapeDataString(url.Replace("+", " "));
        }

		/// <summary>
		/// Defines Authentication status of the request
		/// </summary>
		public enum AuthentStateType
		{
			NOT_TRIED = 0,
			SUCCESSFULL = 1,
			SUCCESSFULL_ADMIN,
			FAILED,
			EXPIRED
		}
        // Internal classes
        public class CAllParams
        {
            Dictionary<string, string> postColl, getColl;
            public CAllParams(Dictionary<string, string> postColl, Dictionary<string, string> getColl)
            {
                this.postColl = postColl;
                this.getColl = getColl;
            }
            public string this[string s]
            {
                get
                {
                    // A name present in both collections returns the POST value. A missing name
                    // returns null.
                    if (postColl.ContainsKey(s))
                        return postColl[s];
                    if (getColl.ContainsKey(s))
                        return getColl[s];
                    return null;
                }
            }
        }
    }
}

namespace httpserv {
    /// <summary>
    /// ToString assembles docStart1, then title, stylesheet links and extra headers, then
    /// docStart2, then the body with &lt;%=KEY%&gt; markers replaced, then docEnd.
    /// </summary>
    public class HtmlPage {
        public static string docStart1 = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\">\r\n"+
        "<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n<head>\r\n";
        public static string docStart2 = "</head>\r\n<body>\r\n";
        public static string docEnd = "</body>\r\n</html>";
        public string title;
        public string headers = "";
        public List<string> styleSheets = new List<string>(1);


        System.Text.StringBuilder sbBody = new StringBuilder(8192);
        /// <summary>
        /// The static constructor points this at Languages.currentLanguage itself. English entries
        /// that getText adds later therefore also show up here.
        /// </summary>
        public static Dictionary<string, string> replacements = new Dictionary<string, string>();
        public class MenuItem {
            public string text;
            public string url;

            public string image;

            public string id;
            public MenuItem(string text, string url, string image, string id) {
                this.text = text;
                this.url = url;
                this.image = image;
                this.id = id;
            }
        }

        public void AppendString(string data) {
            this.sbBody.Append(data);
        }

        #region static initialize
        /// <summary>
        /// The lazy group stops at the first "%&gt;", so "&lt;%=A%&gt;x&lt;%=B%&gt;" gives two
        /// matches, A and B.
        /// </summary>
        static System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("<%=(?<name>.+?)%>", System.Text.RegularExpressions.RegexOptions.Compiled);
        private static string me_replacement(System.Text.RegularExpressions.Match m) {
            string key = m.Result("${name}");
            // The key is looked up as written, while Languages stores uppercased keys, so markers
            // must be uppercase to match. An unmatched key is output as the bare name, without
            // encoding.
            if (replacements.ContainsKey(key)) {
                return HtmlPage.HtmlEncode(replacements[key]);
            }
            return key;
        }
        static HtmlPage() {
            replacements = Languages.currentLanguage;
        }
        #endregion

        public void loadTemplate(string name) {
            // Replaces any text appended before the call, so the template must be loaded first.
            sbBody = new StringBuilder(HtmlPage.loadContent(name));
        }

        public static string loadContent(string name) {
            FileStream f = new FileStream(Util.AppPath.getAppPath() + "/res/public/" + name + ".inc", FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader sr = new StreamReader(f);
            string content = sr.ReadToEnd();
            sr.Close();
            f.Close();
            // Markers are replaced once when the file is read. ToString replaces again over the
            // whole body, which also resolves markers in text appended with AppendString.
            content = regex.Replace(content, me_replacement);
            return content;
        }

        public override string ToString() {
            System.Text.StringBuilder s = new StringBuilder(8 * 1024);
            s.Append(HtmlPage.docStart1);
            if (title != null) {
                s.Append("\t<title>" + title + "</title>");
            }
            foreach (string sheet in styleSheets) {
                s.Append("\t<link rel=\"stylesheet\" type=\"text/css\" href=\"" + sheet + "\" />");
            }
            s.Append(headers);
            s.Append(HtmlPage.docStart2);
            s.Append(regex.Replace(sbBody.ToString(), me_replacement));
            s.Append(HtmlPage.docEnd);
            return s.ToString();

        }

        // only encode "unsafe" chars
        public static string HtmlEncode(string str) {
            // Characters above 127, and '<', '>' and '"', become numeric references, so "é<" gives
            // "&#233;&#60;". '&' and the apostrophe pass unchanged, and null returns null.
            if (str == null) return null;

            StringBuilder sb = new StringBuilder((int)(str.Length * 1.3));

            for (int i = 0; i < str.Length; i++) {
                char ch = str[i];
                if (ch > 127 || ch == '<' || ch == '>' || ch == '"') {
                    sb.Append(String.Format("&#{0};", (int)ch));
                }
                else {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        public static string UriEncode(string str) {
            if (str == null) return null;
            // EscapeUriString leaves '#', ';' and '&' as they are, so they are escaped here to
            // remain part of the name. For example, "a b#1.jpg" becomes "a%20b%231.jpg".
            return Uri.EscapeUriString(str).Replace("#", "%23").Replace(";", "%3B").Replace("&", "%26"); // to help the WPF Uri() parser
        }
    }
}
