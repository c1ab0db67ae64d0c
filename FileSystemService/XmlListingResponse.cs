/*
 * Lists the direct subfolders and then the files of one physical folder as a small XML document.
 * Each name goes into its own folder or file element under a listing root. Both arrays are sorted
 * with ListingResponse.compareText before writing. The UTF-8 bytes are then sent through the base
 * Response's header sending.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using httpserv;
using httpserv.Responses;

namespace FileSystemService
{
    /// <summary>
    /// This class outputs the entries of a folder as an xml document, one text node per name (read by the 3D gallery)
    /// </summary>
    public class XmlListingResponse : Response
    {
        private string sPhysicalPath;

        public XmlListingResponse(HttpRequest request, String sFolder, String sLogicalPath) : base(request)
        {
            this.sPhysicalPath = sFolder;
        }

        public override bool Send()
        {
            string[] folders = Directory.GetDirectories(sPhysicalPath);
            string[] files = Directory.GetFiles(sPhysicalPath);
            Array.Sort(folders, ListingResponse.compareText);
            Array.Sort(files, ListingResponse.compareText);

            // The declaration is written by hand and the writer is told to omit its own, because
            // an XmlWriter over a StringBuilder would declare utf-16 while the body is sent as
            // UTF-8.
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("listing");
                foreach (string folder in folders)
                {
                    // Only the last path component is written, so the reader receives names
                    // relative to the listed folder, never physical paths.
                    writer.WriteElementString("folder", Path.GetFileName(folder));
                }
                foreach (string file in files)
                {
                    writer.WriteElementString("file", Path.GetFileName(file));
                }
                writer.WriteEndElement();
            }
            // The mime type, the UTF-8 bytes and the hand-written declaration all agree on utf-8.
            sMime = "text/xml; charset=utf-8";
            response = Encoding.UTF8.GetBytes(sb.ToString());
            return SendResponseHeaders();
        }
    }
}
