/*
 * Sends an image scaled to fit a w×h box as a JPEG, or the file's original bytes when the image is
 * smaller than the box in both dimensions. Decoding uses an IImagingFactory COM object created
 * from a class ID. The image is drawn into a 24-bit bitmap, saved to memory, and streamed in 4 KB
 * chunks after the headers. A static lock makes all instances render one at a time. A matching
 * modification timestamp short-circuits to Not Modified, a missing file gives 404, and other
 * failures give 500 with the exception text.
 */
using System;
using httpserv.Responses;
using httpserv.Utils;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Drawing;
namespace FileSystemService
{
    public class ThumbnailResponse : Response
    {
        private String sFilePath;
        private String sdateModified;
        /// <summary>
        /// Holds the client's modification timestamp and is compared with the file's last-write
        /// time in Send.
        /// </summary>
        public String sDateModified { get { return sdateModified; } set { sdateModified = value; } }
        int w;
        int h;
        /// <summary>
        /// One lock shared by every instance, so only one image is decoded and drawn at a time in
        /// the process.
        /// </summary>
        static object obj = new object();
        public ThumbnailResponse(httpserv.HttpRequest request, String sFilePath, int w, int h)
            : base(request)
        {
            this.sFilePath = sFilePath;
            this.w = w;
            this.h = h;
        }
        public override bool Send()
        {
            IImage image, thumb;
            ImageInfo info;
            String exception = null;
            Response error = null;
            bool FileTooSmall = false;
            System.IO.Stream fs = null;
            try
            {
                System.IO.FileInfo info_file = new System.IO.FileInfo(sFilePath.TrimEnd('\\'));
                // A missing file sends its 404 directly and returns false without taking the lock.
                if (!info_file.Exists)
                {
                    error = new ErrorResponse(request, Response.ResponseType.NOT_FOUND);
                    error.Send();
                    return false;
                }
                lock (obj)
                {
                    try
                    {
                        // When the timestamps match, only Not Modified headers are sent and their
                        // result is returned; the finally block still runs.
                        if (TimeStamp.Get(info_file.LastWriteTime) == sdateModified)
                        {
                            rt = Response.ResponseType.NOT_MODIFIED;
                            return base.SendResponseHeaders();
                        }
                        GC.Collect();
                        IImagingFactory imgFactory =
                        (IImagingFactory)Activator.CreateInstance(
                            Type.GetTypeFromCLSID(
                                new Guid("327ABDA8-072B-11D3-9D7B-0000F81EF32E")));
                        imgFactory.CreateImageFromFile(sFilePath, out image);
                        image.GetImageInfo(out info);
                        // Scaling is skipped only when both sides are strictly smaller. For
                        // example, an 80x200 image in a 100x100 box is still scaled.
                        if (info.Width < w && info.Height < h)
                            FileTooSmall = true;
                        if (!FileTooSmall)
                        {
                            int nSrcWidth = (int)info.Width;
                            int nSrcHeight = (int)info.Height;
                            double srcRatio = (double)nSrcWidth / (double)nSrcHeight;
                            int nDestWidth = w;
                            int nDestHeight = h;
                            double destRatio = (double)nDestWidth / (double)nDestHeight;
                            // Example with a 100x100 box: a 400x300 source (ratio 1.33) becomes
                            // 100x75, and a 300x400 source (ratio 0.75) becomes 75x100.
                            if (srcRatio > destRatio)
                                nDestHeight = (int)(w / srcRatio);
                            else
                                nDestWidth = (int)(srcRatio * h);

                            // The image's thumbnail is requested with zero width and height. If
                            // its TileWidth is below w, the thumbnail is released and the full
                            // image is drawn; otherwise the full image is released.
                            image.GetThumbnail(0, 0, out thumb);
                            thumb.GetImageInfo(out info);

                            if (info.TileWidth < w)
                            {
                                Marshal.ReleaseComObject(thumb);
                                thumb = image;
                            }
                            else
                            {
                                Marshal.ReleaseComObject(image);
                            }

                            // The bitmap is exactly the target size, and the gray fill shows
                            // wherever the drawing does not cover it.
                            Bitmap bmp = new Bitmap(nDestWidth, nDestHeight, PixelFormat.Format24bppRgb);
                            Graphics g = null;


                            using (bmp)
                            {

                                g = Graphics.FromImage(bmp);
                                IntPtr hdc = g.GetHdc();
                                Rectangle r = new Rectangle(0, 0, nDestWidth, nDestHeight);
                                g.Clear(System.Drawing.Color.Gray);
                                // Draw scales the source into rectangle r on the bitmap's device
                                // context. The COM object is released right after drawing.
                                thumb.Draw(hdc, ref r, IntPtr.Zero);
                                g.Dispose();
                                Marshal.ReleaseComObject(thumb);
                                GC.Collect();

                                // 64000 is only the initial capacity; the stream grows as the JPEG
                                // is written.
                                fs = new System.IO.MemoryStream(64000);
                                bmp.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                        else
                        {
                            Marshal.ReleaseComObject(image);
                            // Small images are sent unchanged, opened read-only while still
                            // allowing other readers.
                            fs = System.IO.File.Open(sFilePath.TrimEnd('\\'), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                        }

                        // Rewinds the stream, because Save leaves the position at the end of the
                        // JPEG data.
                        fs.Position = 0;
                        int bytesread = 0;
                        byte[] buf = new byte[4096];
                        long length = fs.Length;

                        // Scaled output is always JPEG; unscaled output keeps the MIME type of the
                        // file's extension.
                        if (!FileTooSmall)
                            sMime = httpserv.Utils.FileTypes.GetMimeType("jpg");
                        else
                            sMime = httpserv.Utils.FileTypes.GetMimeType(info_file.Extension);
                        lastmodified = info_file.LastWriteTime;
                        expires = DateTime.Now.AddDays(1);
                        // Caching allows one day: expires is now plus one day, and max-age is
                        // 86400 seconds.
                        maxage = 24 * 3600;
                        datalength = length;

                        SendResponseHeaders();

                        // Copies in 4 KB chunks until the stream position reaches the length
                        // captured before the headers were sent.
                        while (fs.Position != length)
                        {
                            bytesread = fs.Read(buf, 0, buf.Length);
                            ns.Write(buf, 0, bytesread);
                        }
                        fs.Close();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // Closes the stream on every path out of the lock, including errors;
                        // closing an already closed stream has no effect.
                        if (fs != null)
                            fs.Close();
                        GC.Collect();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including the one rethrown from the inner block, is turned into
                // the 500 response below.
                exception = e.ToString();
            }
            if (exception == null)
                exception = "";
            error = new ErrorResponse(request, Response.ResponseType.INTERNAL_SERVER_ERROR);
            (error as ErrorResponse).message = exception;
            error.Send();
            return false;
        }
    }
}
