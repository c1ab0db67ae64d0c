/*
 * Uploads each stream in files to the server folder given by mp.path, one multipart POST per file,
 * keeping files and fileNames matched by index. Before sending, each file is scanned so that its
 * boundary never occurs in its bytes. The file is then rewound and streamed in 16 KB chunks, and
 * progress is reported to mp. A cancel request or any failure throws out of the loop into one
 * handler, which shows a message through mp's Dispatcher. mp.uploading is cleared on every path.
 */
using System;
using System.Net;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Text;

namespace _3DGallery
{
    class UploadManager
    {
        Stream[] files;
        string[] fileNames;

        MainPage mp;

        private delegate void dlgShowMessage(string s, string s2);

        /// <summary>
        /// Read before each file and before each chunk; when it is set, the upload stops by
        /// throwing the "Canceled" exception that the handler below recognises.
        /// </summary>
        public bool cancel;

        public UploadManager(Stream[] files, string[] fileNames, MainPage mp)
        {
            this.files = files;
            this.fileNames = fileNames;
            this.mp = mp;
        }

        public void doUpload()
        {
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    if (cancel)
                    {
                        throw new Exception("Canceled");
                    }

                    Stream file = files[i];
                    // The same 16 KB buffer serves both the boundary scan and the copy to the
                    // request stream.
                    byte[] data = new byte[16 * 1024];

                    // Backslashes in mp.path become slashes and outer slashes are trimmed, so a
                    // path such as "\photos\album\" is encoded as "photos/album" and placed
                    // between "/fs/" and "/?mode=upload".
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + mp.authority + "/fs/" + MainPage.UriEncode(mp.path.Replace('\\', '/').Trim(new char[] { '/' })) + "/?mode=upload");

                    request.Method = "POST";

                    string fileName = fileNames[i];
                    mp.setProgressUpload(fileName, 0);

                    string boundary;
                    bool isOK;
                    int pos;
                    byte[] boundaryBytes;
                    int count, j;

                    // The "N" format gives 32 hex digits with no dashes.
                    boundary = Guid.NewGuid().ToString("N");
                    isOK = true;

                    // pos counts how many boundary bytes in a row have matched, and it carries
                    // across chunk reads. A full match sets isOK to false, a new Guid is drawn and
                    // the whole file is rescanned from position 0 until no match is found.
                    do
                    {
                        isOK = true;
                        pos = 0;
                        boundaryBytes = System.Text.Encoding.ASCII.GetBytes(boundary);
                        file.Position = 0;
                        while (file.Position != file.Length && isOK != false)
                        {
                            count = file.Read(data, 0, data.Length);

                            for (j = 0; j < count; j++)
                            {
                                if (data[j] == boundaryBytes[pos])
                                {
                                    pos++;

                                    if (pos == boundaryBytes.Length)
                                    {
                                        isOK = false;
                                        break;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    pos = 0;
                                }
                            }
                        }

                        if (!isOK)
                        {
                            boundary = Guid.NewGuid().ToString("N");
                        }
                    }
                    while (!isOK);

                    try
                    {
                        // If the cookie lookup or header add throws, the error is ignored and the
                        // request is sent without a Cookie header.
                        string cookies = Application.GetCookie(new Uri("http://" + mp.authority + "/"));
                        request.Headers.Add("Cookie: " + cookies);
                    }
                    catch (Exception) { }

                    request.ContentType = "multipart/form-data; boundary=" + boundary;

                    string header = "--" + boundary + "\r\nContent-disposition: form-data; name=\"sfile\"; filename=\"" + MainPage.UriEncode(fileName) + "\"\r\nContent-Type: application/octet-stream" + "\r\n\r\n";
                    string footer = "\r\n--" + boundary + "--\r\n";

                    byte[] headerb = System.Text.Encoding.ASCII.GetBytes(header);
                    byte[] footerb = System.Text.Encoding.ASCII.GetBytes(footer);

                    // ASCII encoding gives one byte per character, so the string lengths equal the
                    // header and footer byte counts. The total must match exactly the bytes
                    // written below.
                    request.ContentLength = file.Length + header.Length + footer.Length;

                    Stream stream = request.GetRequestStream();

                    stream.Write(headerb, 0, headerb.Length);

                    file.Position = 0;

                    int progress = 0;
                    int oldProgress = 0;

                    while (file.Position != file.Length)
                    {
                        if (cancel)
                        {
                            throw new Exception("Canceled");
                        }

                        count = file.Read(data, 0, data.Length);

                        stream.Write(data, 0, count);

                        // For example, Position 8192 of Length 32768 gives 25; only changed
                        // percentages are passed on to mp.
                        progress = (int)(((float)file.Position / (float)file.Length) * 100f);

                        if (progress != oldProgress)
                        {
                            mp.setProgressUpload(fileName, progress);
                            oldProgress = progress;
                        }
                    }

                    stream.Write(footerb, 0, footerb.Length);

                    // GetResponse completes the request and waits for the server, and it throws on
                    // failure, which sends control to the error branch.
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                    response.Close();

                    stream.Close();

                    file.Close();
                    file.Dispose();

                    // Sending -1 follows each finished file, and (null, -1) follows the last one.
                    mp.setProgressUpload(fileName, -1);

                    GC.Collect();
                }

                mp.setProgressUpload(null, -1);

                mp.Dispatcher.Invoke(new dlgShowMessage(mp.showMessage), mp.getText("filesuploaded"), mp.getText("allfilesuploaded"));

                GC.Collect();
            }
            catch (Exception ex)
            {
                // A cancel is told apart from other failures only by the exception message; other
                // failures show their full ToString text.
                if (ex.Message == "Canceled")
                {
                    mp.Dispatcher.Invoke(new dlgShowMessage(mp.showMessage), "Information", mp.getText("operationcanceled"));
                }
                else
                {
                    mp.Dispatcher.Invoke(new dlgShowMessage(mp.showMessage), "Error", ex.ToString());
                }
            }

            // These lines run after success and after any caught exception, so every file is closed
            // and the uploading flag is always reset.
            foreach (Stream f in files) f.Close();
            mp.uploading = false;
        }
    }
}
