/*
 * Renders the HTML page for one folder of the device's file system, or the device home page when
 * no physical folder is given. The constructor splits the requested logical path into a URL prefix
 * and a folder path and notes whether the client is desktop IE6. Send then lists the folder, sorts
 * it with compareText, picks a classic, pictures or music view (from the query or from the share
 * of image and audio files) and writes the page through SendData. The optional confirmation forms
 * for delete and rename are emitted before the listing. The home page is built by displayMenu,
 * which lists special folders, removable folders, disk space and battery level.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using httpserv;
using httpserv.Responses;
using httpserv.Utils;

namespace FileSystemService
{
    /// <summary>
    /// This class outputs an html page containing the listing of files/directories in the current directory
    /// </summary>
    public class ListingResponse : Response
    {
        /// <summary>
        /// The three layouts of the listing; classic is the enum's zero value, so a currentView
        /// that is never assigned means the classic table.
        /// </summary>
        private enum ViewTypes { classic, pictures, music }
        /// <summary>
        /// Chosen in Send from the "view" or "mode" parameters or from the folder's file types,
        /// then read while writing the page and again in the finally block that closes the table.
        /// </summary>
        private ViewTypes currentView;
        /// <summary>
        /// Physical folder on disk, the URL part before the second slash, and the folder path after
        /// it; an empty physical path selects the home page produced by displayMenu.
        /// </summary>
        private string sPhysicalPath, sLogicalPrefixPath, sLogicalPath;
        /// <summary>
        /// Toolbar entries filled in Send only when the logical path has a parent, then written out
        /// as links with 24x24 icons.
        /// </summary>
        private List<HtmlPage.MenuItem> menu = new List<HtmlPage.MenuItem>();
        /// <summary>
        /// Set in the constructor; makes htmlImage use the filter-based span instead of an img tag.
        /// </summary>
        private bool isDesktopIE6;

        // CTOR
        public ListingResponse(HttpRequest request, String sFolder, String sLogicalPath) : base(request)
        {
            // The page is declared as UTF-8, matching the localized texts and the encoded file
            // names written into it.
            encoding = Encoding.UTF8.WebName;

            // Finds the second '/' of the logical path; for "/fs/My Device/Music/" the first hit
            // is 0 and the second is 3.
            int index = -1;
            for (int i = 0; i < 2; i++)
            {
                index = sLogicalPath.IndexOf('/', index + 1);
            }
            // Fewer than two slashes leaves index at -1, for example "/fs", and the page cannot be
            // built.
            if (index == -1)
            {
                throw new Exception();
            }
            // With the example above, sLogicalPath becomes "/My Device/Music/" and the prefix
            // "/fs"; the prefix is put back in front of the parent-folder link.
            this.sLogicalPath = sLogicalPath.Substring(index);
            this.sLogicalPrefixPath = sLogicalPath.Substring(0, index);
            this.sPhysicalPath = sFolder;

            // Only an IE6 user agent without a UaPixels value counts as the desktop browser that
            // needs the PNG workaround in htmlImage.
            if (request.SUserAgent != null && request.SUserAgent.IndexOf("MSIE 6") != -1 && request.UaPixels == null)
            {
                isDesktopIE6 = true;
            }
        }
        //----------------------------------------------

        private void htmlImage(string img, int w, int h)
        {
            // IE6 does not draw PNG alpha through an img tag, so the image is loaded by the
            // AlphaImageLoader filter into an inline-block span of the same size.
            if (isDesktopIE6)
            {
                SendData("<span style=\"line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='"+img+"', sizingMethod='scale');width:"+w+"px;height:"+h+"px;\"></span>");
            }
            else
            {
                // Every other browser gets a plain img tag; in both branches the width and height
                // are forced in pixels.
                SendData("<img src=\"" + img + "\" style=\"width:"+w+"px;height:"+h+"px;\">");
            }
        }

        /// <summary>
        /// Compare two strings that end in a (not neccessarily to-scale) version number, i.e. "file-10" or "img_12.gif"
        /// </summary>
        public static int compareText(string x, string y)
        {
            // Any exception during the comparison is turned into 0, so the pair sorts as equal
            // instead of stopping Array.Sort.
            try
            {
                // A null value sorts before any string, and two nulls are equal.
                if (x == null)
                {
                    if (y == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    if (y == null)
                    {
                        return 1;
                    }
                    else
                    {
                        int retval = 0;
                        int index1, index2;
                        char ch1, ch2;
                        int nx, ny;
                        char chx, chy;

                        // Walks both strings with separate indexes, because a run of digits may
                        // consume a different number of characters in each string.
                        for (index1 = 0, index2 = 0; index1 < x.Length && index2 < y.Length; index1++, index2++)
                        {
                            // Letters are compared without case, so "Photo" and "photo" only
                            // differ later, by length or not at all.
                            ch1 = Char.ToLower(x[index1]);
                            ch2 = Char.ToLower(y[index2]);
                            // When both current characters are digits, the whole digit runs are
                            // read as numbers and compared by value: "img_9.gif" against
                            // "img_12.gif" gives 9 and 12, so -1, whereas a character compare
                            // would put "12" first.
                            if (Char.IsDigit(ch1) && Char.IsDigit(ch2))
                            {
                                nx = (ch1 - '0');
                                ny = (ch2 - '0');
                                // Extends the number of x while the next character is a digit,
                                // leaving index1 on the last digit so the loop increment moves
                                // past the run.
                                while (index1 + 1 < x.Length)
                                {
                                    chx = x[index1 + 1];
                                    if (!Char.IsDigit(chx))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        index1++;
                                        nx = nx * 10 + (chx - '0');
                                    }
                                }
                                // Same for y; the two runs may have different lengths, as in "a01"
                                // against "a1", where both give 1.
                                while (index2 + 1 < y.Length)
                                {
                                    chy = y[index2 + 1];
                                    if (!Char.IsDigit(chy))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        index2++;
                                        ny = ny * 10 + (chy - '0');
                                    }
                                }
                                // Equal numbers do not decide the order; the scan continues after
                                // both runs.
                                if (nx < ny)
                                {
                                    return -1;
                                }
                                else if (nx > ny)
                                {
                                    return 1;
                                }
                            }
                            else
                            {
                                // A digit against a non-digit, or two non-digits, is compared as a
                                // lowered character.
                                retval = ch1.CompareTo(ch2);
                                if (retval != 0)
                                {
                                    return retval;
                                }
                            }
                        }
                        // No difference was found in the shared part, so the shorter string sorts
                        // first; "a01" against "a1" ends here with 1 because 3 is longer than 2.
                        if (x.Length == y.Length)
                        {
                            return 0;
                        }
                        else if (x.Length < y.Length)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                }

            }
            catch (Exception)
            {
                return 0;
            }
        }
        //----------------------------------------------

        // To comply with Response
        public override bool Send()
        {
            // Stay null on the home page, where no folder is read.
            string[] folders = null;
            string[] files = null;
            // Cleared when the home page is drawn, because displayMenu closes its own tables and
            // the finally block must not add another "</table>".
            bool closeTable = true;
            try
            {
                if (sPhysicalPath != "")
                {
                    // Both arrays hold full paths; since they share one folder, compareText
                    // effectively orders by name, with numbers in names in numeric order.
                    folders = Directory.GetDirectories(sPhysicalPath);
                    files = Directory.GetFiles(sPhysicalPath);
                    Array.Sort(folders, compareText);
                    Array.Sort(files, compareText);
                }

                // An explicit "view" parameter wins; an unknown value leaves currentView at its
                // current value, classic unless set before.
                String view = request.AllParams["view"];
                if (view != null)
                {
                    if (view == "pictures")
                    {
                        currentView = ViewTypes.pictures;
                    }
                    else if (view == "music")
                    {
                        currentView = ViewTypes.music;
                    }
                    else if (view == "classic")
                    {
                        currentView = ViewTypes.classic;
                    }
                }
                else if (request.AllParams["mode"] != null)
                {
                    currentView = ViewTypes.classic;
                }
                else
                {
                    // Without parameters the view is guessed from the file types; folders are not
                    // counted and the home page keeps classic.
                    if (sPhysicalPath != "")
                    {
                        int numMusicFiles = 0, numPictureFiles = 0, numFiles = 0;
                        string mime;
                        for (; numFiles < files.Length; numFiles++)
                        {
                            // Each file's extension is mapped to a MIME type and only the "audio/"
                            // and "image/" prefixes are counted; numFiles ends equal to
                            // files.Length.
                            mime = FileTypes.GetMimeType(getFileExt(files[numFiles]));
                            if (mime.StartsWith("audio/"))
                            {
                                numMusicFiles++;
                            }
                            else if (mime.StartsWith("image/"))
                            {
                                numPictureFiles++;
                            }
                        }
                        // Pictures need more than 60% image files: with 10 files, 7 images gives 7
                        // > 6 and the pictures view, while 6 images does not; an empty folder
                        // gives 0 > 0 and falls through to classic.
                        if (numPictureFiles > (0.6 * numFiles))
                        {
                            currentView = ViewTypes.pictures;
                            // The 3D gallery needs Internet Explorer with .NET 3.5 or later, otherwise we stay with "pictures"
                            if (request.SUserAgent != null && (request.SUserAgent.IndexOf(".NET CLR 3.5") != -1 || request.SUserAgent.IndexOf(".NET CLR 4") != -1) && request.SUserAgent.IndexOf("MSIE")!=-1)
                            {
                                // The redirect goes to the 3D gallery with the logical path, its
                                // leading slash removed and URI-encoded, as the "path" query
                                // value; this page's listing is not written in that case.
                                Response resp = new ErrorResponse(request, Response.ResponseType.MOVED_TEMPORARILY);
                                resp.newLocation = "/3DGallery.xbap?path=" + HtmlPage.UriEncode(sLogicalPath.TrimStart('/'));
                                resp.mustCloseConnection = true;
                                return resp.Send();
                            }
                        }
                        else if (numMusicFiles > (0.4 * numFiles))
                        {
                            currentView = ViewTypes.music;
                        }
                        else
                        {
                            currentView = ViewTypes.classic;
                        }
                    }
                }

                // Locates the start of the last segment: for "/My Device/Music/" the trimmed path
                // is "/My Device/Music", the last slash is at 10, and index becomes 11.
                int index = sLogicalPath.TrimEnd('/').LastIndexOf("/");
                if (index != -1)
                {
                    index++;
                    // The toolbar exists only below the root; for "/" the trimmed path is empty,
                    // LastIndexOf gives -1 and no menu is built.
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("home"), "/fs/", "/img/favorites.png", "menu"));
                    // Cuts the last segment but keeps its slash, so the example gives "/My
                    // Device/" and the link "/fs/My Device/".
                    string sPathToParent = sLogicalPath.Remove(index, sLogicalPath.Length - index);
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("parentfolder"), sLogicalPrefixPath + sPathToParent, "/img/parentfolder.png", "parentfolder"));
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("addafile"), "javascript:showFormUpload();", "/img/addfile.png", "addafile"));
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("changeview"), "javascript:showChangeView();", "/img/personalization.png", "changeview"));
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("editfoldercontent"), "javascript:showEdit();", "/img/rename.png", "edit"));
                }

                // The stylesheet and script are written between the two halves of the shared
                // document start.
                SendData(HtmlPage.docStart1);
                SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
                SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
                SendData(HtmlPage.docStart2);

                // Browsing directories HTML code
                String html = null;
                // Builds the breadcrumb; "/My Device/Music/" splits into "", "My Device", "Music",
                // "", and the loop skips the first and last empty entries.
                String[] s = sLogicalPath.Split('/');

                String urlPart = "/fs/";
                String device=Languages.getText("mydevice");
                // Each segment adds its encoded name and a slash to urlPart, so every link points
                // to the folder reached so far.
                for (int i = 1; i < s.Length - 1; i++)
                {
                    if (s[i] != "")
                    {
                        urlPart += HtmlPage.UriEncode(s[i]) + "/";
                        // The first segment is shown with the localized device name rather than
                        // its raw text.
                        if (i == 1)
                        {
                            html += "<a class=\"pathPart\" href=\"" + urlPart + "\">" + HtmlPage.HtmlEncode(device) + "</a>/";
                        }
                        else
                        {
                            html += "<a class=\"pathPart\" href=\"" + urlPart + "\">" + HtmlPage.HtmlEncode(s[i]) + "</a>/";
                        }
                    }
                }
                // No segment was written, as on the home page, so the application name is used as
                // the title.
                if (html == null)
                {
                    html = Languages.getText("appname");
                }
                bool iconIsSet = false;
                // In the music view a folder.jpg in the folder is used as the header image; names
                // are compared in lower case.
                if (currentView == ViewTypes.music && files != null)
                {
                    foreach (String file in files)
                    {
                        if (Path.GetFileName(file).ToLower() == "folder.jpg")
                        {
                            iconIsSet = true;
                            break;
                        }
                    }
                }
                // Three header forms: the home icon on the home page, the folder.jpg cover in
                // music view, or the open-folder icon.
                if (sPhysicalPath == "")
                {
                    SendData("<div class=\"header\"><h1>");
                    htmlImage("/img/homeicon.png",64,64);
                    SendData(html + "</h1>");
                }
                else if (currentView == ViewTypes.music && iconIsSet != false)
                {
                    // The relative src makes the browser load folder.jpg from the listed folder
                    // itself.
                    SendData("<div class=\"header\"><h1><img src=\"folder.jpg\" style=\"height:64px;margin-right:5px;\">" + html + "</h1>");
                }
                else
                {
                    SendData("<div class=\"header\"><h1>");
                    htmlImage("/img/folderopen.png",48,48);
                    SendData(html + "</h1>");
                }

                // Each toolbar entry becomes a link whose id, url, icon and text come from the
                // MenuItem built above.
                for (int i = 0; i < menu.Count; i++)
                {
                    SendData("<a id=\"" + menu[i].id + "\" class=\"menuItem\" href=\"" + menu[i].url + "\">");
                    htmlImage(menu[i].image, 24, 24);
                    SendData(menu[i].text + "</a>");
                }

                // Hidden panels for upload, edit and change view; they start with display:none and
                // are only shown by script on the page.
                SendData("<div id=\"divFormUpload\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                SendData(HtmlPage.loadContent("upload"));
                // The gallery link passes the same path form as the automatic redirect above.
                SendData(Languages.getText("msgupload") + " : <a href=\"/3DGallery.xbap?path=" + HtmlPage.UriEncode(sLogicalPath.TrimStart('/')) + "\">" + Languages.getText("clickhere") + "</a><br/>");
                SendData(Languages.getText("fileuploadnote"));
                SendData("</div>");

                SendData("<div id=\"divEdit\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                // These links reload the same folder with a "mode" that adds delete or rename
                // links to each row of the classic table.
                SendData("<table><tr><td><a href=\"?mode=delete\">" + Languages.getText("delete") + " " + Languages.getText("fileorfolder") + "</a> | <a href=\"?mode=rename\">"
                    + Languages.getText("rename") + " " + Languages.getText("fileorfolder") + "</a> | </td><td>");
                // The folder name is posted with action=createfolder; that action is excluded
                // below, so the normal listing is still written.
                SendData("<form name=\"frm\" action=\"?action=createfolder\" method=\"post\"><table><tr><td>"
                            + Languages.getText("addafolder") + " : </td><td><input class=\"textinput\" type=\"text\" name=\"foldername\" width=\"280px;\"/>");
                SendData("<input class=\"submitbtn\" type=\"submit\" name=\"sendButtonFolder\" id=\"sendBtnFolder\" value=\"OK\"/></td></tr></table></form>");
                SendData("</td></tr></table></div>");

                SendData("<div id=\"divChangeView\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                // Each choice reloads the folder with an explicit "view" parameter, which
                // overrides the automatic choice above.
                SendData("<div><a href=\"?view=classic\" class=\"viewChoice\">" + Languages.getText("classicmode")
                            + "</a> | <a href=\"/3DGallery.xbap?path=" + HtmlPage.UriEncode(sLogicalPath.TrimStart('/')) + "\" class=\"viewChoice\">" + Languages.getText("gallerymode")
                            + " (WPF/3D) </a> | <a href=\"?view=pictures\" class=\"viewChoice\">" + Languages.getText("gallerymode")
                            + "</a> | <a href=\"?view=music\" class=\"viewChoice\">" + Languages.getText("audiomode") + "</a></div>");
                SendData("</div></div><div class=\"separator\">&nbsp;</div>");

                // Actions
                string action = request.AllParams["action"];

                // Delete and rename requests show a confirmation box instead of the listing; the
                // item name comes from the "item" parameter.
                if (action!=null && action!="createfolder")
                {
                    String fileOrFolder = request.AllParams["item"];
                    if (action == "delete")
                    {

                        bool isFolder = false;
                        // The item name is appended directly to the physical path to decide which
                        // confirmation text to show.
                        if (Directory.Exists(sPhysicalPath + fileOrFolder))
                        {
                            isFolder = true;
                        }

                        SendData("<div class=\"msgconfirm\"><h2>" + Languages.getText(isFolder ? "deleteconfirmationfolder" : "deleteconfirmationfile") + "</h2>");
                        SendData("<pre>" + HtmlPage.HtmlEncode(sPhysicalPath + fileOrFolder) + "</pre>");
                        // The "yes" link repeats the request with confirm=true; "no" returns to
                        // delete mode without an action.
                        SendData("<a href=\"?mode=delete&action=delete&item=" + HtmlPage.UriEncode(fileOrFolder) + "&confirm=true\">" + Languages.getText("yes") + "</a> | <a href=\"?mode=delete\">" + Languages.getText("no") + "</a></div>");
                    }
                    else if (action == "rename")
                    {
                        bool isFolder = false;
                        if (Directory.Exists(sPhysicalPath + fileOrFolder))
                        {
                            isFolder = true;
                        }
                        SendData("<div class=\"msgconfirm\"><h2>" + Languages.getText(isFolder ? "renameconfirmationfolder" : "renameconfirmationfile") + "</h2>");
                        SendData("<pre>" + HtmlPage.HtmlEncode(sPhysicalPath + fileOrFolder) + "</pre>");
                        // The rename form posts the new name as "itemname" and keeps the original
                        // item, URI-encoded, in the action URL.
                        SendData("<form name=\"frmRename\" action=\"?action=rename&item=" + HtmlPage.UriEncode(fileOrFolder) + "&confirm=true\" method=\"post\">");
                        // The field is prefilled with the current name, HTML-encoded because it
                        // sits inside an attribute value.
                        SendData(Languages.getText("newname") + " : <input class=\"textinput\" type=\"text\" value=\"" + HtmlPage.HtmlEncode(fileOrFolder) + "\" name=\"itemname\" width=\"280px;\"/>");
                        SendData("<input class=\"submitbtn\" type=\"submit\" name=\"sendButtonRename\" id=\"sendBtnRename\" value=\"OK\"/></form>");
                        SendData("</div>");
                    }
                }
                else
                {

                    // Display content
                    if (currentView == ViewTypes.classic && sPhysicalPath != "")
                    {
                        SendData("<div class=\"list\">");
                    }
                    else if (sPhysicalPath != "")
                    {
                        SendData("<div class=\"listGallery\">");
                    }
                    if (currentView == ViewTypes.classic && sPhysicalPath != "")
                    {
                        // In delete or rename mode a 110px first column is declared for the action
                        // links written in each row.
                        SendData("<table border=\"0\" width=\"100%\">" + ((request.AllParams["mode"] == "delete" || request.AllParams["mode"] == "rename") ? "<col width=\"110px\"/>" : "") + "<col/><col class=\"details\"/>");
                    }
                    // The home page content comes entirely from displayMenu.
                    if (sPhysicalPath == "")
                    {
                        displayMenu(device);
                        closeTable = false;
                    }
                    else if (currentView == ViewTypes.classic)
                    {
                        // Folders are listed before files, each as a link to its own name plus
                        // "/", so the browser resolves it below the current folder.
                        foreach (string folder in folders)
                        {
                            String folderName = Path.GetFileName(folder);
                            SendData("\n<tr>");
                            String encodedPath = HtmlPage.UriEncode(folderName);
                            if (request.AllParams["mode"] == "delete")
                            {
                                SendData("<td><a href=\"?mode=delete&action=delete&item=" + encodedPath + "\">");
                                htmlImage("/img/delete.png", 24, 24);
                                SendData(Languages.getText("delete") + "</a></td>");
                            }
                            else if (request.AllParams["mode"] == "rename")
                            {
                                SendData("<td><a href=\"?mode=rename&action=rename&item=" + encodedPath + "\">");
                                htmlImage("/img/rename.png", 24, 24);
                                SendData(Languages.getText("rename") + "</a></td>");
                            }
                            // Folder rows leave the size column empty.
                            SendData("<td><a href=\"" + encodedPath + "/\">");
                            htmlImage("/img/folderclosed.png", 24, 24);
                            SendData(HtmlPage.HtmlEncode(folderName) + "</a></td><td align=\"right\"></td></tr>");
                        }
                        foreach (string file in files)
                        {
                            String fileName = Path.GetFileName(file);
                            string ext = getFileExt(fileName);
                            SendData("\n<tr>");

                            String encodedPath = HtmlPage.UriEncode(fileName);
                            if (request.AllParams["mode"] == "delete")
                            {
                                SendData("<td><a href=\"?mode=delete&action=delete&item=" + encodedPath + "\">");
                                htmlImage("/img/delete.png", 24, 24);
                                SendData(Languages.getText("delete") + "</a></td>");
                            }
                            else if (request.AllParams["mode"] == "rename")
                            {
                                SendData("<td><a href=\"?mode=rename&action=rename&item=" + encodedPath + "\">");
                                htmlImage("/img/rename.png", 24, 24);
                                SendData(Languages.getText("rename") + "</a></td>");
                            }
                            // The file link is relative to the current folder; the icon is chosen
                            // by extension through FileTypes.GetIcon.
                            SendData("\n<td><a href=\"" + encodedPath + "\">");
                            htmlImage("/img/" + FileTypes.GetIcon(ext), 24, 24);
                            // Size is rounded up to whole kilobytes: 1 byte shows 1, 1500 bytes
                            // show 2 and an empty file shows 0.
                            SendData(HtmlPage.HtmlEncode(fileName) + "</a></td><td align=\"right\">" + ((int)(Math.Ceiling((new FileInfo(file).Length) / (1024f)))) + " " + Languages.getText("kb") + "</td></tr>");
                        }
                    }
                    else if (currentView == ViewTypes.pictures)
                    {
                        // The pictures view shows folders as large icons, then image thumbnails,
                        // then other files.
                        showFolders(folders);
                        SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("pictures")) + " :</h3>");
                        // cpt numbers the images from 1 so that a row can be closed after every
                        // fifth thumbnail.
                        int cpt = 1;
                        bool needNewRow = true;
                        SendData("<table class=\"pictureThumbnail\">");
                        foreach (string file in files)
                        {
                            String fileName = Path.GetFileName(file);
                            string ext = getFileExt(fileName);
                            if (FileTypes.GetMimeType(ext).StartsWith("image/"))
                            {
                                if (needNewRow)
                                {
                                    SendData("\n<tr>");
                                    needNewRow = false;
                                }
                                String fileNameEscaped = HtmlPage.HtmlEncode(fileName);
                                // The same encoded file name is the link target and, with
                                // "?w=128", the thumbnail source, so the server is asked for a 128
                                // pixel wide image.
                                SendData("<td><a href=\"" + HtmlPage.UriEncode(fileName) + "\"><img title=\"" + fileNameEscaped + "\" alt=\""
                                       + fileNameEscaped + "\" src=\"" + HtmlPage.UriEncode(fileName) + "?w=128\"/></a></td>");
                                // With cpt starting at 1, this closes a row after images 5, 10, 15
                                // and so on; the next image opens a new row.
                                if (cpt != 1 && (cpt % 5) == 0)
                                {
                                    SendData("</tr>");
                                    needNewRow = true;
                                }
                                cpt++;
                            }
                        }
                        SendData("</table>");
                        // Non-image files are listed under a header that is written only once,
                        // before the first such file.
                        bool otherFileFound = false;
                        foreach (string file in files)
                        {
                            String fileName = Path.GetFileName(file);
                            string ext = getFileExt(fileName);
                            if (!FileTypes.GetMimeType(ext).StartsWith("image/"))
                            {
                                if (!otherFileFound)
                                {
                                    otherFileFound = true;
                                    SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("otherfiles")) + " :</h3>");
                                }
                                SendData("<a href=\"" + HtmlPage.UriEncode(fileName) + "\">");
                                htmlImage("/img/" + FileTypes.GetIcon(ext), 24, 24);
                                SendData(HtmlPage.HtmlEncode(fileName) + "</a><br>");
                            }
                        }
                    }
                    else if (currentView == ViewTypes.music)
                    {
                        bool otherFileFound = false;
                        // The music view shows folders, the audio player markup, the audio files
                        // as player links, then the remaining files.
                        showFolders(folders);
                        SendData("<h3>" + HtmlPage.HtmlEncode(Languages.getText("music")) + " :</h3>");
                        SendData(HtmlPage.loadContent("audioplayer"));
                        // The session id is taken from the SID cookie, or else from the SID query
                        // parameter, and added to every play URL; without either it stays empty.
                        String cookie = "";
                        if (request.Cookies.ContainsKey("SID"))
                        {
                            cookie = request.Cookies["SID"];
                        }
                        else if (request.GetParams.ContainsKey("SID"))
                        {
                            cookie = request.GetParams["SID"];
                        }

                        foreach (string file in files)
                        {
                            String fileName = Path.GetFileName(file);
                            string ext = getFileExt(fileName);
                            // Each audio file gets a link that calls play with an absolute URL
                            // built from the request host, "/fs", the logical path and the file
                            // name.
                            if (FileTypes.GetMimeType(ext).StartsWith("audio/"))
                            {
                                // jsEncode escapes the URL so that it can sit inside the
                                // single-quoted script literal of the href.
                                SendData("<a href=\"javascript:play('" + jsEncode("http://" + request.host + "/fs" + HtmlPage.UriEncode(sLogicalPath) + HtmlPage.UriEncode(fileName) + "?SID=" + cookie) + "');\">");
                                htmlImage("/img/" + FileTypes.GetIcon(ext), 24, 24);
                                // A second link opens the same file with mode=download in a new
                                // window.
                                SendData(HtmlPage.HtmlEncode(fileName) + "</a> - <a href=\"" + HtmlPage.UriEncode(fileName) + "?mode=download\" target=\"_blank\">"
                                    + Languages.getText("download") + "</a><br>");
                            }
                        }

                        // Lists non-audio files under one "other files" header, written before the
                        // first such file.
                        otherFileFound = false;
                        foreach (string file in files)
                        {
                            String fileName = Path.GetFileName(file);
                            string ext = getFileExt(fileName);
                            if (!FileTypes.GetMimeType(ext).StartsWith("audio/"))
                            {
                                if (!otherFileFound)
                                {
                                    otherFileFound = true;
                                    SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("otherfiles")) + " :</h3>");
                                }
                                SendData("<a href=\"" + HtmlPage.UriEncode(fileName) + "\">");
                                htmlImage("/img/" + FileTypes.GetIcon(ext), 24, 24);
                                SendData(HtmlPage.HtmlEncode(fileName) + "</a><br>");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while reading folders or writing the page ends the content with an
                // error icon and the exception message; the finally block still closes the page.
                htmlImage("/img/error.png", 32, 32);
                SendData("Error : " + e.Message); 
            }
            finally
            {
                // Closes the classic table unless the home page already closed its own tables.
                if (currentView == ViewTypes.classic)
                {
                    if (closeTable)
                    {
                        SendData("</table>");
                    }
                }
                // The folder pages opened a list or gallery div; the home page's div is closed
                // inside displayMenu.
                if (sPhysicalPath != "")
                {
                    SendData("</div>");
                }
                // The shared document end is always written, whichever path the method took.
                SendData(HtmlPage.docEnd);
            }
            // The method reports success even after an error message was written.
            return true;
        }

        private void showFolders(String[] folders)
        {
            // The "folders" header is written once, before the first folder, and not at all for a
            // folder with no subfolders.
            bool foldersHeaderSent = false;
            foreach (String folder in folders)
            {
                if (!foldersHeaderSent)
                {
                    foldersHeaderSent = true;
                    SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("folders")) + " :</h3>");
                }

                String folderName = Path.GetFileName(folder);
                String toolTip = null;

                // Names over 16 characters are shortened to 14 plus "...", with the full name kept
                // for the title: "Summer holiday photos" shows "Summer holiday...".
                if (folderName.Length > 16)
                {
                    toolTip = folderName;
                    folderName = folderName.Substring(0, 14) + "...";
                }
                // The link always uses the full name, so shortening only changes the visible
                // label.
                String linkName = toolTip == null ? folderName : toolTip;
                toolTip = HtmlPage.HtmlEncode(toolTip);
                SendData("\n<a " 
                    + (toolTip != null ? "title=\"" + toolTip + "\" alt=\"" + toolTip + "\" " : "") 
                    + "class=\"folder\" href=\"" + HtmlPage.UriEncode(linkName) + "/\">");
                htmlImage("/img/folderclosed.png", 32, 32);
                SendData(HtmlPage.HtmlEncode(folderName) + "</a>");
            }
        }

        private void displayItem(string path, string img, string txt)
        {
            // Links are built from "My Device" plus the encoded device path and a slash, relative
            // to the current page.
            SendData("\n<tr><td><a href=\"My Device"+HtmlPage.UriEncode(path)+"/\">");
            htmlImage(img, 32, 32);
            SendData(HtmlPage.HtmlEncode(txt) + "</a></td><td></td></tr>");
        }

        public void displayMenu(string myDevice)
        {
            // Writes the home page: sleep notice, common folders, media folders, storage with free
            // space, the device root, other features and the battery level.
            SendData("<div class=\"list\">");
            
            // Turning the option on through the link below stores it in the settings at once, so
            // the notice is not shown again.
            if (request.AllParams["preventsleep"] == "on")
            {
                RemoteAccess2.Settings.preventSleep = true;
                RemoteAccess2.Settings.saveSettings();
            }
            if (!RemoteAccess2.Settings.preventSleep)
            {
                SendData("<div style=\"border-color:orange;border-style:solid;border-width:1px;background-color:#FFEEDD;padding:5px 5px 5px 5px;width:790px;\"><span style=\"font-weight:bold;\">" + Languages.getText("preventsleeptitle") + "</span><p>" + Languages.getText("preventsleeptext") + "</p><a href=\"/fs/?preventsleep=on\">" + Languages.getText("preventsleeplink") + "</a></div><br/>");
            }

            SendData("<h3>" + HtmlPage.HtmlEncode(Languages.getText("commonfolders")) + " :</h3>");
            SendData("<table border=\"0\" width=\"100%\"><col/><col class=\"details\"/>");

            // One buffer is reused for each special folder lookup; each success converts
            // backslashes to slashes before the path is turned into a link.
            StringBuilder sb = new StringBuilder(255);
            // SHGetSpecialFolderPath returns false when the folder cannot be resolved, and that
            // entry is then left out.
            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sb, PlatformAPI.Folders.CSIDL_PERSONAL, false))
            {
                displayItem(sb.Replace('\\','/').ToString(),"/img/foldergreen.png",Languages.getText("mydocuments"));
            }
            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sb, PlatformAPI.Folders.CSIDL_MYPICTURES, false))
            {
                displayItem(sb.Replace('\\', '/').ToString(), "/img/folderpicture.png", Languages.getText("mypictures"));
            }
            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sb, PlatformAPI.Folders.CSIDL_MYMUSIC, false))
            {
                displayItem(sb.Replace('\\', '/').ToString(), "/img/foldermusic.png", Languages.getText("mymusic"));
            }
            if (PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, sb, PlatformAPI.Folders.CSIDL_MYVIDEO, false))
            {
                displayItem(sb.Replace('\\', '/').ToString(), "/img/foldervideo.png", Languages.getText("myvideos"));
            }

            // The device root; its subfolders are examined for the media and storage sections
            // below.
            DirectoryInfo startFolder = new DirectoryInfo("\\");
            SendData("</table><br/><br/><h3>" + HtmlPage.HtmlEncode(Languages.getText("mediafolders")) + " :</h3><table border=\"0\" width=\"100%\">");

            // A "\Music" folder at the root is always offered under media folders when it exists.
            if (Directory.Exists("\\Music"))
            {
                displayItem("/Music/", "/img/foldermusic.png", "Music");
            }

            foreach (DirectoryInfo dir in startFolder.GetDirectories())
            {
                try
                {
                    // Only root folders that carry both the Directory and the Temporary attribute
                    // are treated as removable device folders here.
                    if ((dir.Attributes & (FileAttributes.Directory | FileAttributes.Temporary)) == (FileAttributes.Directory | FileAttributes.Temporary))
                    {
                        DirectoryInfo removableDeviceFolder = new DirectoryInfo(dir.FullName);
                        // Each first-level folder on the device is classified by the MIME types of
                        // the files directly inside it.
                        foreach (DirectoryInfo typeFolder in removableDeviceFolder.GetDirectories())
                        {
                            FileInfo[] files = typeFolder.GetFiles();
                            int total = 0;
                            int numberPics = 0;
                            int numberMusic = 0;
                            int numberVideo = 0;
                            for (int j = 0; j < files.Length; j++)
                            {
                                total++;
                                string extension = FileTypes.GetMimeType(files[j].Extension);
                                if (extension.StartsWith("image/"))
                                {
                                    numberPics++;
                                }
                                else if (extension.StartsWith("video/"))
                                {
                                    numberVideo++;
                                }
                                else if (extension.StartsWith("audio/"))
                                {
                                    numberMusic++;
                                }
                            }
                            // Thresholds are checked in this order: more than 60% images, more
                            // than 40% audio, more than 40% video, then more than 50% media
                            // overall; 10 files with 3 images and 3 audio miss the first three but
                            // 6 > 5 gives a plain folder icon.
                            if (numberPics > 0.6 * total)
                            {
                                displayItem(typeFolder.FullName.Replace('\\', '/'),"/img/folderpicture.png",typeFolder.Name);
                            }
                            else if (numberMusic > 0.4 * total)
                            {
                                displayItem(typeFolder.FullName.Replace('\\', '/'), "/img/foldermusic.png", typeFolder.Name);
                            }
                            else if (numberVideo > 0.4 * total)
                            {
                                displayItem(typeFolder.FullName.Replace('\\', '/'), "/img/foldervideo.png", typeFolder.Name);
                            }
                            else if ((numberMusic + numberPics + numberVideo) > 0.5 * total)
                            {
                                displayItem(typeFolder.FullName.Replace('\\', '/'), "/img/folderclosed.png", typeFolder.Name);
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }
            // Reused for every storage folder and for the root below; GetDiskFreeSpaceEx fills
            // them through ref parameters.
            long freeSpace = 0;
            long totalSpace = 0;
            long totalFreeSpace = 0;
            foreach (DirectoryInfo dir in startFolder.GetDirectories())
            {
                try
                {
                    // The same attribute test as above selects the storage folders that get a
                    // space bar.
                    if ((dir.Attributes & (FileAttributes.Directory | FileAttributes.Temporary)) == (FileAttributes.Directory | FileAttributes.Temporary))
                    {
                        String path = dir.FullName;
                        PlatformAPI.GetDiskFreeSpaceEx(path, ref freeSpace, ref totalSpace, ref totalFreeSpace);
                        // Sizes are divided in whole megabytes before becoming float, so the
                        // fractions are dropped: total 2048 MB and free 512 MB give 1536 MB used
                        // and 75%.
                        float totalSpaceMB = totalSpace / 1048576L;
                        float usedSpaceMB = (totalSpace - totalFreeSpace) / 1048576L;
                        int usedSpacePercent = (int)((usedSpaceMB / totalSpaceMB) * 100.0f);
                        SendData("\n<tr><td style=\"width:200px;\"><a href=\"My Device"+HtmlPage.UriEncode(dir.FullName.Replace('\\','/'))+"/\">");
                        htmlImage("/img/memorycard.png", 32, 32);
                        SendData(HtmlPage.HtmlEncode(dir.Name) + "</a></td>");
                        SendData("\n<td>");
                        // The bar shows the used share, followed by free and total megabytes.
                        showProgressBar(usedSpacePercent);
                        SendData("" + (totalFreeSpace / 1048576L) + " " + Languages.getText("mbremaining") + " " + Languages.getText("of") + " " + (totalSpace / 1048576L) + " " + Languages.getText("mb") + " </td></tr>");
                    }
                }
                catch (System.Exception) { }
            }
            SendData("\n</table><br><br><h3>" + HtmlPage.HtmlEncode(Languages.getText("browsefs")) + " :</h3><table border=\"0\" width=\"100%\">");
            try
            {
                // The device root gets the same used-space bar, with the localized device name as
                // its link text.
                PlatformAPI.GetDiskFreeSpaceEx("\\", ref freeSpace, ref totalSpace, ref totalFreeSpace);
                float totalSpaceMB = totalSpace / 1048576L;
                float usedSpaceMB = (totalSpace - totalFreeSpace) / 1048576L;
                int usedSpacePercent = (int)((usedSpaceMB / totalSpaceMB) * 100.0f);
                SendData("\n<tr><td style=\"width:200px;\"><a href=\"My Device/\">");
                htmlImage("/img/device.png", 32, 32);
                SendData(myDevice + "</a></td>");
                SendData("\n<td>");
                showProgressBar(usedSpacePercent);
                SendData("" + (totalFreeSpace / 1048576L) + " " + Languages.getText("mbremaining") + " " + Languages.getText("of") + " " + (totalSpace / 1048576L) + " " + Languages.getText("mb") + " </td></tr></tr></table>");
            }
            catch (System.Exception) { }

            SendData("<br><br><h3>" + HtmlPage.HtmlEncode(Languages.getText("otherfeatures")) + " :</h3>");
            
            // The registry editor link appears only when the settings enable it.
            if (RemoteAccess2.Settings.enableRegistry)
            {
                SendData("\n<div style=\"width:680px;margin:5px 5px 5px 5px;\"><a href=\"/regedit/\">");
                htmlImage("/img/registry.png",32,32);
                SendData(Languages.getText("registryeditor") + "</a></div>");
            }

            SendData("\n<div style=\"width:680px;margin:5px 5px 5px 5px;\">");
            htmlImage("/img/remotecontrol.png", 32, 32);
            SendData(HtmlPage.HtmlEncode(Languages.getText("remotecontrol")) + " (<a style=\"display:inline;\" href=\"http://www.product-site.example/windows_mobile_wifi_remote_access/?src=rc-feature\">" + Languages.getText("featuresv2") + " : " + Languages.getText("moreinfo") + "</a>)</div>");
            
            SendData("\n<div style=\"width:680px;margin:5px 5px 5px 5px;\">");
            htmlImage("/img/messaging.png",32,32);
            SendData(HtmlPage.HtmlEncode(Languages.getText("sendsms")) + " (<a style=\"display:inline;\" href=\"http://www.product-site.example/windows_mobile_wifi_remote_access/?src=sms-feature\">" + Languages.getText("featuresv2") + " : " + Languages.getText("moreinfo") + "</a>)</div>");

            // BatteryLifePercent is filled by GetSystemPowerStatusEx2; the battery section is
            // skipped when the value is 255, the API's value for an unknown level.
            int batteryLevel = -1;
            PlatformAPI.SYSTEM_POWER_STATUS_EX2 sps = new PlatformAPI.SYSTEM_POWER_STATUS_EX2();
            PlatformAPI.GetSystemPowerStatusEx2(sps, (uint)Marshal.SizeOf(sps), true);
            batteryLevel = sps.BatteryLifePercent;
            if (batteryLevel != 255)
            {
                SendData("\n<br><br><h3>" + HtmlPage.HtmlEncode(Languages.getText("batterylevel")) + " :</h3>");
                showProgressBar(batteryLevel);
                if (RemoteAccess2.Settings.enableSleepTimeout)
                {
                    // The "\n" markers in the localized text become line breaks, and NNN is
                    // replaced with the configured sleep timeout.
                    SendData("<br/><div style=\"width: 400px;\"><b>" + HtmlPage.HtmlEncode(Languages.getText("information")) + ":</b><br/>" + HtmlPage.HtmlEncode(Languages.getText("batteryinfo")).Replace("\\n", "<br/>\n").Replace("NNN", RemoteAccess2.Settings.sleepTimeout.ToString()) + "</div>");
                }
            }

            // Closes the "list" div opened at the start of this method, which the finally block in
            // Send leaves open on the home page.
            SendData("</div>");
            SendData("<div class=\"separator\" style=\"margin-top:8px;margin-bottom:0px;\">&nbsp;</div>");
            // The update link passes the version from the settings as a query parameter.
            SendData("<a target=\"_blank\" href=\"http://www.product-site.example/windows_mobile_wifi_remote_access/?version=" + RemoteAccess2.Settings.VERSION + "\"><p style=\"padding:4px 4px 4px 4px;margin: 0 0 0 0;\">" + Languages.getText("updatetitle") + "</p></a>");
        }

        public void showProgressBar(int pct)
        {
            // The bar is 200px wide, so the filled part is 2 pixels per percent: 75 gives 150px;
            // the number is written in front of it.
            SendData("<div style=\"float:left;width:40px;font-size:12px;height:16px;\">" + pct + " % </div><div style=\"font-size:0px;background-repeat:repeat-x;float:left;display:inline;width:200px;height:16px;background-color:#FFEEDD;\"><div style=\"float:left;display:inline;background-color:orange;background-image:url('/img/gauge.png'); width:" + (pct * 2) + "px;height:16px;\"></div></div> ");
        }

        // a string literal of a script in a link: every character but letters, digits and / : . ? = _ - as \uXXXX
        private static string jsEncode(string str)
        {
            return System.Text.RegularExpressions.Regex.Replace(str, "[^A-Za-z0-9/:.?=_-]", delegate(System.Text.RegularExpressions.Match m) { return "\\u" + ((int)m.Value[0]).ToString("x4"); });
        }

        public string getFileExt(string filename)
        {
            // The extension includes the dot, as FileTypes expects: "song.mp3" gives ".mp3",
            // "archive.tar.gz" gives ".gz" and a name with no dot gives null.
            int index = filename.LastIndexOf('.');
            if (index != -1)
            {
                return filename.Substring(index);
            }
            else
            {
                return null;
            }
        }
    }
}
