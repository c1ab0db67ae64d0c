/*
 * Sends an error or redirect response. Redirects send only headers, including Location. Every
 * other type gets an HTML page with a heading for its status, and the 404 text is the default for
 * any type not handled here.
 */
using System;

namespace httpserv.Responses
{
	public class ErrorResponse : Response
	{
		public string message;
		
		public ErrorResponse(HttpRequest request, ResponseType rt) : base(request) 
		{
			this.rt = rt;
		}

		public override bool Send()
		{
		    // With encoding set to "utf-8", SendResponseHeaders switches Content-Type to
		    // text/html. datalength stays -1, so non-redirect pages are sent with Connection:
		    // Close.
		    encoding = "utf-8";
            if (rt != ResponseType.MOVED_PERMANENTLY && rt != ResponseType.MOVED_TEMPORARILY)
			{
			    SendData(HtmlPage.docStart1);
                SendData("<link rel=\"Stylesheet\" type=\"text/css\" href=\"/style2.css\"/>");
				SendData(HtmlPage.docStart2);
			}
			switch(rt)
			{
				case ResponseType.MOVED_PERMANENTLY:
				case ResponseType.MOVED_TEMPORARILY:
					// newLocation must be set before Send is called for a redirect; otherwise Send
					// throws.
					if (newLocation == null) throw new Exception();
					return SendResponseHeaders();
				case ResponseType.INTERNAL_SERVER_ERROR:
					// Logged with code 5000, and the error message placed in the path column.
					ServerInstance.WriteLog(5000, "", message, "", "");
				    SendData("<h1>Error 500 : Internal server error</h1><p>Sorry for this problem. You can send me a bug report to help me solve it.<br/><pre>" + (message != null ? " Error message: " + message : "") + "</pre></p><a href=\"http://www.webserver-author.example/windows_mobile_wifi_remote_access/\">http://www.webserver-author.example/windows_mobile_wifi_remote_access/</a>");
					break;
				case ResponseType.ACCESS_FORBIDDEN:
					SendData("<h1>Error 403 : Access forbidden</h1><p>You are not authorized to access this resource. Please try to log in again with a different username/password.</p>");
					break;
				default:
					SendData("<h1>Error 404 : File not found</h1><p>The requested URL doesn't match an existing resource.</p>");
					break;
			}
			SendData(HtmlPage.docEnd);

			return true;
		}
	}
}
