/*
 * Base class for HTTP responses. Subclasses set the status, length, MIME type, cache dates,
 * redirect target or session cookie, then implement Send, which writes headers through
 * SendResponseHeaders and the body through SendData or ns directly. Headers are written once and
 * lazily: the first SendData call sends them. After the headers, any preset response byte array is
 * written as the body, and the request is logged through the server's WriteLog.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace httpserv.Responses
{
	public abstract class Response
	{
		public enum ResponseType
		{
			OK = 200,
			MOVED_PERMANENTLY = 301,
			MOVED_TEMPORARILY = 302,
			NOT_MODIFIED = 304,
			ACCESS_FORBIDDEN = 403,
			NOT_FOUND = 404,
			INTERNAL_SERVER_ERROR = 500
		}

		
		public HttpRequest request;
		public bool mustCloseConnection;
		protected ResponseType rt = ResponseType.OK;
		protected long datalength = -1;
		protected DateTime? lastmodified = null;
		protected DateTime? expires = null;
		public bool nocache = true;
		public int maxage = -1;
		protected NetworkStream ns;
		protected byte[] response;

		private string newlocation;
		public string newLocation 
		{
			get { return newlocation; }
			set { newlocation = value; }
		}

		private string sauthent;
		public string sAuthent
		{
			set { sauthent = value; }
		}

		private string smime;
		public string sMime
		{
			get { return smime; }
			set { smime = value; }
		}

		private string sdownloadfilename;
		public string sDownloadfilename
		{
			get { return sdownloadfilename; }
			set { sdownloadfilename = value; }
		}

		protected HttpServer ServerInstance;
		
		protected Response(HttpRequest request)
		{
			this.request = request;
			ns = request.networkStream;
			ServerInstance = request.ServerInstance;
		}
		
		/// <summary>
		/// SendResponseHeaders sets this before writing anything, so the SendData calls it makes do
		/// not recurse into it.
		/// </summary>
		private bool headerSent = false;
		
		public string encoding;
		
		/// <summary>
		/// Each call encodes to UTF-8 and writes to the stream at once.
		/// </summary>
		protected void SendData(string data)
		{
			if (!headerSent) SendResponseHeaders();
			byte[] buffer = Encoding.UTF8.GetBytes(data);
			ns.Write(buffer, 0 , buffer.Length);			
		}
		
		protected bool SendResponseHeaders()
		{
			headerSent = true;
			
			SendData("HTTP/1.1 ");
			switch(this.rt)
			{
			case ResponseType.OK:
				SendData("200 OK");
				break;
			case ResponseType.NOT_MODIFIED:
				SendData("304 NOT MODIFIED");
				break;
			case ResponseType.ACCESS_FORBIDDEN:
				SendData("403 FORBIDDEN");
				break;
			case ResponseType.MOVED_PERMANENTLY:
				SendData("301 MOVED PERMANENTLY");
				break;
			case ResponseType.MOVED_TEMPORARILY:
				SendData("302 MOVED TEMPORARILY");
				break;
			case ResponseType.INTERNAL_SERVER_ERROR:
				SendData("500 INTERNAL SERVER ERROR");
				break;
			default:
				SendData("404 NOT FOUND");
				break;
			}
			
			// Without an explicit length, the length of the preset response body is used.
			if (datalength == -1 && response != null)
			{
				datalength = response.Length;
			}
			
			// Adds the three prefix bytes written before an XML body further down, so
			// Content-Length matches what is sent.
			if (sMime == "text/xml; charset=utf-8") datalength += 3;
			
			// Setting encoding to "utf-8" overrides any MIME type with HTML.
			if (encoding == "utf-8")
			{
			    sMime = "text/html; charset=utf-8";
            }
			
			// Without a known length, the connection is set to close, except for 304 and
			// redirects, which carry no body. Example: a 404 ErrorResponse with datalength -1
			// sends Connection: Close.
			if (datalength > -1)
			{
				SendData("\r\nContent-Length: " + (datalength));
			}
			else if (datalength == -1 && rt != ResponseType.NOT_MODIFIED
				 && rt != ResponseType.MOVED_PERMANENTLY
				 && rt != ResponseType.MOVED_TEMPORARILY)
			{
				mustCloseConnection = true;
			}
			
			if (sMime != null && rt != ResponseType.NOT_MODIFIED) SendData("\r\nContent-Type: " + sMime);
			if (mustCloseConnection) SendData("\r\nConnection: Close");
			else SendData("\r\nConnection: Keep-Alive");

			if (sdownloadfilename != null) SendData("\r\nContent-Disposition: attachment; filename=" + sdownloadfilename);

			if (newLocation != null)
			{
                SendData("\r\nLocation: " + newLocation);
			}
			
			if (lastmodified != null)
			{
				SendData("\r\nLast-Modified: " + Utils.TimeStamp.Get(lastmodified.Value));
			}

			if (expires != null)
			{
				SendData("\r\nExpires: " + Utils.TimeStamp.Get(expires.Value));
			}

			if (maxage > -1)
			{				
				SendData("\r\nCache-control: max-age=" + maxage);
			}
			
			SendData("\r\nDate: " + Utils.TimeStamp.Get(DateTime.UtcNow));
			if (sauthent != null)
			{
				// The session id is sent as cookie SID for the whole site.
				SendData("\r\nSet-Cookie: SID=" + sauthent + "; path=/");
			}

			SendData("\r\n\r\n");
			
			// An IOException while writing the body is logged and makes this return false. The
			// finally block logs the request line in either case.
			try
			{
				if (response != null)
				{
				    if (sMime == "text/xml; charset=utf-8")
				    {
				        byte[] a = { 0xef, 0xbb, 0xbf };
				        ns.Write(a, 0, 3);
				    }
					ns.Write(response, 0 , response.Length);					
				}
			}
			catch (System.IO.IOException ex)
			{
				ServerInstance.WriteToEventLog(-10, ex.Message, false);
                return false;
			}
			finally
			{
            	ServerInstance.WriteLog((int)rt, request.HttpMethod, request.sRequestedPath, request.SUserAgent, Utils.ClientIP.getClientIP(request.client));
			}

			return true;
		}
				
		public abstract bool Send();
	}
}
