/*
 * Streams a file from disk as the response body, with caching headers. It answers 304 when
 * sDateModified equals the file's formatted last-write time. A missing file produces a 404
 * ErrorResponse. Exceptions raised before streaming produce a 500 ErrorResponse that carries the
 * exception text.
 */
using System;
using System.IO;
using httpserv.Utils;

namespace httpserv.Responses
{
	
	public class FileResponse : Response
	{
		private string sFilePath;
		private string sdateModified = null;
		
		public string sDateModified
		{
			set { sdateModified = value; }
			get { return sdateModified; }
		}
		
		public FileResponse(HttpRequest request, string sFilePath) : base(request) 
		{
			this.sFilePath = sFilePath;
		}
		
		public override bool Send()
		{
			string error;
			Response r = null;
			
			try
			{
					// A trailing backslash is trimmed, so a file path written with a trailing
					// separator still resolves.
					FileInfo info = new FileInfo(sFilePath.TrimEnd('\\'));
					if (!info.Exists)
					{
                        r = new ErrorResponse(request, ResponseType.NOT_FOUND);
						r.Send();
						return false;
					}
					
					FileStream fs = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
					
					int pos;
					byte[] data = new byte[4096];
					long length = fs.Length;
					try
					{	
						// Plain string comparison, so only the exact text produced by
						// TimeStamp.Get counts as a match.
						if (TimeStamp.Get(info.LastWriteTime).Equals(sdateModified))
						{
							rt = ResponseType.NOT_MODIFIED;
							expires = DateTime.Now.AddDays(1);
							maxage = 86400;
							return SendResponseHeaders();
						}
						// The MIME type is taken from the extension only when none was set
						// beforehand.
						if (sMime == null) sMime = FileTypes.GetMimeType(info.Extension);
						
						lastmodified = info.LastWriteTime;

						// nocache starts as true in Response. Unless it is cleared, Expires is set
						// one day in the past.
						if (!nocache)
						{
							expires = DateTime.Now.AddDays(1);			
							maxage = 86400;//3600*24 = 1 day
						}
						else
						{
							expires = DateTime.Now.AddDays(-1);
						}

						datalength = length;
						SendResponseHeaders();
						// Copies in 4096-byte chunks until the position reaches the length read at
						// open, the same value sent as Content-Length.
						while(fs.Position != length)
						{
							pos = fs.Read(data, 0, data.Length);
							ns.Write(data, 0, pos);
						} 
					}
					catch (Exception) {}
					finally
					{
						fs.Close();
					}
                
					return true;
			}
			catch (UnauthorizedAccessException)
			{
				error = "Access denied";
			}
			catch (NotSupportedException)	
			{
				error = "Unsupported";
			}
			catch (IOException ex)	
			{
				error = "IO Error : " + ex.ToString();
			}
			catch (Exception ex)
			{
				error = ex.ToString();
			}

            r = new ErrorResponse(request, ResponseType.INTERNAL_SERVER_ERROR);
			((ErrorResponse)r).message = error;
			r.Send();			
			return false;
		}
	}
}
