/*
 * Parses a multipart/form-data request body straight from the network stream into Part objects.
 * Each part is kept in memory as text or written to a file under the upload folder.
 * ReadMultipartBody reads header lines byte by byte, then scans the part content in blocks for the
 * CRLF--boundary delimiter. Bytes read past the content, the delimiter included, are pushed back
 * into cache with Rewind. ReadByte and Read serve bytes from cache before reading the stream.
 * index counts body bytes consumed and is compared with the declared length. File parts go to
 * temporary .uploadtmp files, which rename later moves to their final names.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace httpserv
{
	public class Part
	{
		public string name;
		public string value;
		private bool isFile;
		public string originalFileName;
		public string folder;
		/// <summary>
		/// Size threshold of 16384 bytes for keeping a named part in memory. The memory stream also
		/// starts with this capacity.
		/// </summary>
		private static readonly int MAX_MEMORY_LENGTH = 1024 * 16;
		private MemoryStream ms;
		private FileStream fs;
		public bool closed;
		private string tmpName;
		private string finalName;
		
		public bool IsFile
		{
			// Switching from false to true creates the temporary file at once. Switching back to
			// false creates nothing and closes nothing.
			set
			{
				if (isFile != value)
				{
					if (value)
					{
						createFile();
					}
				}
				isFile= value;
			}
			get
			{
				return isFile;
			}
		}
		
		public Part(string folder) 
		{
			isFile = false;
			ms = new MemoryStream(MAX_MEMORY_LENGTH);
			// The folder is normalized to backslashes with the trailing ones removed; createFile
			// adds exactly one back.
			this.folder = folder.Replace('/','\\').TrimEnd('\\');
		}

		/// <summary>
		/// Data goes to memory until the part is a file. A part that has a file name but is still
		/// in memory moves to disk once it passes 16 KB: the buffered bytes are copied to the file
		/// first, then the memory stream is dropped.
		/// </summary>
		public void addData(byte[] buffer, int start, int length)
		{
			if  (!isFile) ms.Write(buffer, start, length);
			else
			{
				fs.Write(buffer, start, length);
			}
			
			if (!isFile && !string.IsNullOrEmpty(originalFileName) && ms.Length > MAX_MEMORY_LENGTH)
			{
				isFile = true;
				createFile();
				byte[] buf = ms.ToArray();			
				fs.Write(buf, 0, buf.Length);
				ms.SetLength(0);
				ms = null;
			}
		}
		
		/// <summary>
		/// Non-file parts get their bytes decoded as UTF-8 into value. File parts keep the path
		/// that createFile stored in value.
		/// </summary>
		public void close()
		{
			if (isFile) fs.Close();
			else
			{
				byte[] buf = ms.ToArray();
				value = Encoding.UTF8.GetString(buf, 0, buf.Length);
			}
			ms = null;
			closed = true;
		}
		
		private void createFile()
		{
			string folderPath = folder + "\\";
			DirectoryInfo info = new DirectoryInfo(folderPath);
			if (!info.Exists) info.Create();
			// Any client-supplied directory is dropped and only the last path segment is kept. For
			// example, "C:\docs\report.pdf" becomes "report.pdf".
			string fileName = originalFileName.Replace('\\', '/');
			
			if (fileName.LastIndexOf('/') != -1)
			{
				fileName = fileName.Substring(fileName.LastIndexOf('/')+1);
			}
			value = folderPath + fileName;
			
			// On a name clash, " (n)" is inserted before the extension, counting from 2. For
			// example, "report (2).pdf", then "report (3).pdf"; a name without a dot gets the
			// suffix at the end.
			int nb = 1;
			while (File.Exists(value))
			{
				nb++;
				string s = "";
				string f = fileName;
				int k = fileName.LastIndexOf('.');
				if (k != -1)
				{
					f = fileName.Substring(0, k);
					s = fileName.Substring(k);
				}
				value = folderPath + f + " (" + nb + ")" + s;
			}
			
			finalName = value;
			
			// Writing goes to value plus ".uploadtmp". finalName is only taken once rename runs.
			tmpName = value + ".uploadtmp";
			fs = File.Create(tmpName);
		}
		
		public void rename()
		{
			FileInfo info = new FileInfo(tmpName);
			info.MoveTo(finalName);
		}
	}
	
	public class MultipartFormData
	{
		private HttpRequest request;
		private const int receiveBuffersSize = 32768;
		
		private List<Part> parts = new List<Part>();
		private string folder;
		
		public MultipartFormData(HttpRequest request, string folder) 
		{
			this.request = request;
			this.folder = folder;
		}
		
		/// <summary>
		/// Number of body bytes consumed so far, counting bytes served from cache. Rewind decreases
		/// it.
		/// </summary>
		private int index;
		
		/// <summary>
		/// Holds bytes that were pushed back. msPosWriten is the index of the last valid cached
		/// byte, or -1 when the cache is empty; currentPos is the next cached byte to serve.
		/// </summary>
		byte[] cache = new byte[receiveBuffersSize+1];
		int msPosWriten = -1;
		int currentPos = -1;
				
		public byte ReadByte(NetworkStream ns)
		{
			byte b = 0;
			if (msPosWriten == -1)
			{
				b = (byte)ns.ReadByte();
			}
			else
			{
				b = cache[currentPos++];
				// After the last cached byte is served, the cache is marked empty so later reads
				// go to the stream.
				if (currentPos-1 == msPosWriten) msPosWriten = -1;
			}
			index++;
			
			return b;
		}
		
		/// <summary>
		/// Loops until exactly size bytes have arrived. A read that returns zero bytes means the
		/// stream ended early and raises an exception.
		/// </summary>
		public static void readBytesBlocking(NetworkStream ns, byte[] b, int offset, int size)
		{
			int i = 0;
			while(i != size)
			{
				IAsyncResult r = ns.BeginRead(b, offset + i, size - i, null, null);
				r.AsyncWaitHandle.WaitOne();
				int j = ns.EndRead(r);
				i += j;
				if (j == 0) throw new Exception("size exception");
			}
		}
		
		public void Read(NetworkStream ns, byte[] b, int count)
		{
			if (msPosWriten == -1)
			{
				readBytesBlocking(ns, b, 0, count);
			}		
			else
			{
				int v = count;
				int u = 0;
				// Example: cache holds indices 0..9 (msPosWriten 9), currentPos is 4 and count is
				// 100. Then v = 6 bytes come from the cache and u = 94 from the stream. With count
				// 3 instead, all 3 come from the cache and the cache stays active.
				if (currentPos + count >= msPosWriten)
				{
					v = msPosWriten - currentPos + 1;
					u = count - v;
					msPosWriten = -1;
				}
				
				for (int i = 0; i < v; i++)
				{
					b[i] = cache[currentPos++];
				}
				
				if (u > 0)
				{
					readBytesBlocking(ns, b, v, u);
				}
			}
			index += count;
		}
		
		public void Rewind(byte[] buffer, int offset, int count)
		{
			// Only one push-back can be held at a time. Rewinding while cached bytes remain
			// throws.
			if (msPosWriten != -1)
			{
				throw new Exception("");
			}

			currentPos = 0;
			while(currentPos < count)
			{
				cache[currentPos] = buffer[offset + currentPos];
				currentPos++;
			}
			// Example: rewinding 40 bytes leaves msPosWriten at 39 and currentPos at 0, and index
			// moves back by 40.
			msPosWriten = currentPos = currentPos - 1;
			currentPos = 0;
			index-=count;
		}
				
		/// <summary>
		/// Returns false when the content type is not multipart/form-data with a boundary
		/// parameter. Throws when the loop reaches the declared length without seeing the closing
		/// boundary.
		/// </summary>
		public bool ReadMultipartBody(string type, int len, NetworkStream ns)
		{
			bool atEndTag = false;
			
			// Expects exactly one ';'. For example, "multipart/form-data; boundary=XYZ" yields the
			// boundary "XYZ".
			string[] typeParts = type.Split(';');
			if (typeParts.Length == 2 && typeParts[0].ToLower().Trim() == "multipart/form-data")
			{
				string[] boundaryParts = typeParts[1].Split('=');
				if (boundaryParts.Length == 2 && boundaryParts[0].ToLower().Trim() == "boundary")
				{
					string boundary = boundaryParts[1];

					// Every part's content ends where this CRLF--boundary sequence begins.
					byte[] endBuffer = Encoding.ASCII.GetBytes("\r\n--" + boundary);
                    
					Part currentPart = null;

					MemoryStream lineMemoryStream = new MemoryStream(512);
					
					while(index < len)
					{
						lineMemoryStream.SetLength(0);
 						bool completeBrk = false;
						bool brk = true;
						// Reads one line, including its CR LF, or stops when the declared length
						// is reached.
						while(index < len && brk != false)
						{
							byte b = ReadByte(ns);
							if (b == 13)
							{
								completeBrk = true;
							}
							else if (b == 10)
							{
								if (completeBrk)
								{
									brk = false;
								}
							}
							lineMemoryStream.WriteByte(b);
						}

						if (atEndTag) return true;

                        
						byte[] lineBuffer = lineMemoryStream.GetBuffer();
						// The last two bytes, assumed to be CR LF, are left out of the decoded
						// line.
						string line = Encoding.UTF8.GetString(lineBuffer, 0, (int)lineMemoryStream.Length - 2);
                        
						// Non-empty lines are boundaries or headers. An empty line starts reading
						// content for the current part, unless that part is already closed; in
						// that case it is the CRLF left in front of the next boundary, and nothing
						// matches it.
						if (line != "" ||
							(line == "" && currentPart.closed))
						{
                            Console.WriteLine(line);
							if (line == "--"+boundary)
							{
								currentPart = new Part(folder);
							}
							else if (line == "--" + boundary + "--")
							{
                                Console.WriteLine("End of multipart");
								atEndTag = true;
							}
							else
							{
								string[] lineParts = new string[2];
								int n = line.IndexOf(':');
								if (n != -1)
								{
									lineParts[0] = line.Substring(0, n);
									lineParts[1] = line.Substring(n+1, line.Length - n - 1);
									
									if (lineParts[0].ToLower() == "content-disposition")
									{
										// The first pass counts the ';' characters outside double
										// quotes to size the array. The second pass splits there,
										// so a quoted filename that contains ';' stays in one
										// piece.
										int nb = 0;
										string s = lineParts[1];
										bool inStringParameter = false;	
										for(int i = 0; i < s.Length; i++)
										{
											if (s[i] == '"') 
											{
												inStringParameter = !inStringParameter;
											}
											else if (!inStringParameter && s[i] == ';')
											{
												nb++;
											}
										}
										string[] parameters = new string[nb+1];
										nb = 0;
										int lastIndex = 0;
										for(int i = 0; i < s.Length; i++)
										{
											if (s[i] =='"')
											{
												inStringParameter = !inStringParameter;
											}
											if (!inStringParameter && s[i] == ';')
											{
												parameters[nb] = s.Substring(lastIndex, i - lastIndex);
												nb++;
												lastIndex = i+1;
											}
											else if (i == s.Length -1)
											{
												parameters[nb] = s.Substring(lastIndex, i + 1 - lastIndex);
												nb++;
												lastIndex = i+1;
											}
										}
										if (parameters[0].Trim() == "form-data")
										{
											for(int i = 1; i < parameters.Length; i++)
											{
												string param = parameters[i];
												string[] paramParts = param.Split('=');
												if (paramParts.Length == 2 && paramParts[0].Trim() == "name")
												{
													currentPart.name = paramParts[1].Trim('"');
												}
												else if (paramParts.Length == 2 && paramParts[0].Trim() == "filename")
												{
													string pname = paramParts[1].Trim('"');
													currentPart.originalFileName = Uri.UnescapeDataString(pname);
													// An empty filename="" leaves the part in memory. A
													// non-empty one switches it to a file at once.
													if (currentPart.originalFileName != "") currentPart.IsFile = true;
												}
											}
										}
									}
								}
							}
						}
						else
						{

							// Scans blocks of at most 32768 bytes, never past the declared length,
							// until the whole delimiter has been matched.
							int endBufferPos = 0;
							while (index < len && endBufferPos < endBuffer.Length)
							{
								byte[] buffer = new byte[receiveBuffersSize];
								endBufferPos = 0;

								int l = buffer.Length;
								if ((l + index) > len) l = len - index;

								Read(ns, buffer, l);
								
								int i = 0;
								while (i < l)
								{
									byte b = buffer[i++];
									// On a mismatch the match starts over. The same byte is then
									// tested against the first delimiter byte, so a delimiter
									// starting right after a partial match is still found.
									if (b != endBuffer[endBufferPos]) endBufferPos = 0;
									if (b == endBuffer[endBufferPos])
									{
										endBufferPos++;
										if (endBufferPos == endBuffer.Length)
										{
											break;
										}
									}
								}
								// length stops before any fully or partly matched delimiter bytes.
								// Example: a 1000-byte block where a 20-byte delimiter ends at i =
								// 600 gives length 580. Bytes 580..999 are then rewound, so the
								// next line read begins with the delimiter's CRLF.
								int length = i - endBufferPos;
								currentPart.addData(buffer, 0, length);
								

								if (l != length)
								{
									Rewind(buffer, length, l - length);
								}				
							}
							// The part is finished only after its delimiter has been found or the
							// body length is used up.
							currentPart.close();
							parts.Add(currentPart);
						}
					}
					lineMemoryStream.Close();
					lineMemoryStream = null;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			
			if (!atEndTag) throw new Exception("Malformed multipart request");

			foreach(Part p in parts)
			{
				// Moves each temporary upload file to its final name.
				if (p.IsFile) p.rename();
			}
			

			return atEndTag;
		}				
	}
}
