/*
 * Serves a logged-in user's file tree over HTTP. The session ID is taken from the SID cookie or,
 * failing that, the SID query parameter, and requests without a matching session are redirected to
 * /authent/. The request path after its first segment becomes a physical path. The request then
 * either stores a multipart upload, runs a createfolder, delete or rename action, or answers with
 * a file, an image thumbnail, an HTML or XML directory listing, a redirect or a 404. Exec sets the
 * fields responseXml, isUploadingFile and sPhysicalPath early in the call and reads them later in
 * the same call.
 */
using System;
using httpserv.Responses;
using httpserv.Services;
using httpserv;

namespace FileSystemService
{
    /// <summary>
    /// Service subclass whose Exec handles one request end to end and returns the result of
    /// sendResponse for the single Response it builds.
    /// </summary>
    public class FileSystemService : Service
    {
        public FileSystemService()
        {

        }
        public override bool Exec()
        {
            bool logged = false;
            String SID = null;
            // The cookie wins when both the cookie and the query parameter carry a SID.
            if (Request.Cookies.ContainsKey("SID"))
                SID = Request.Cookies["SID"];
            else if (Request.GetParams.ContainsKey("SID"))
                SID = Request.GetParams["SID"];
            if (SID != null)
            {
                // The lookup also receives the client's IP, and any non-null session counts as
                // logged in.
                Session s = Request.ServerInstance.sessions.getSessionFromSID(SID, httpserv.Utils.ClientIP.getClientIP(Request.client));
                if (s != null)
                    logged = true;
            }

            if (!logged)
            {
                // ErrorResponse also carries redirects; this one sends the anonymous client to the
                // login page.
                ErrorResponse response = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                response.newLocation = "/authent/";
                if (Request.ContentLength != 0) //if a file is to be uploaded the connection must be closed or else the next request to be processed will be the binary data of the previous file uploaded
                    response.mustCloseConnection = true;
                return this.sendResponse(response);
            }


            // Example: "/files/My Device/Docs/" splits into "", "files", "My Device", "Docs", "".
            // Starting at index 2 skips the leading empty entry and the first segment, and empty
            // entries are dropped, giving "My Device/Docs/".
            String[] pathvars = Request.sRequestedPath.Split('/');
            int start = 2;
            sPhysicalPath = "";
            for (int i = start; i < pathvars.Length; i++)
            {
                if (pathvars[i] != "")
                {
                    sPhysicalPath += pathvars[i] + '/';
                }
            }
            if (sPhysicalPath.StartsWith("My Device"))
            {
                // Stripping the prefix leaves "/Docs/", so the path becomes root-relative; "My
                // Device/" alone becomes "/".
                sPhysicalPath = sPhysicalPath.Substring("My Device".Length);
            }
            // The first path segment "xml" switches directory output to the XML listing and turns
            // off the upload check below.
            if (pathvars[1] == "xml")
            {
                responseXml = true;
            }
            else if (Request.HttpMethod == "POST" && Request.GetParams.ContainsKey("mode") && Request.GetParams["mode"] == "upload")
            {
                // An upload needs both a POST and mode=upload in the query string.
                isUploadingFile = true;
            }
            if (isUploadingFile)
            {
                // The upload target still uses forward slashes, because the backslash conversion
                // happens only in the non-upload branch.
                MultipartFormData data = new MultipartFormData(Request, sPhysicalPath);
                if (Request.ContentLength > 0)
                {
                    try
                    {
                        // The body is read straight from the raw network stream, using the
                        // request's declared content type and length.
                        data.ReadMultipartBody(Request.ContentType, Request.ContentLength, Request.networkStream);
                        Response r = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                        //the upload might have changed the name of the requested dir/file
                        //i.e. if the file name as %20, SIS  uploaded to /test/a%20file.txt
                        //it will be readable with /test/a file.txt
                        r.newLocation = HtmlPage.UriEncode(Request.sRequestedPath); 
                        // The redirect back to the requested path makes the browser fetch the
                        // updated listing.
                        return this.sendResponse(r);
                    }
                    catch (Exception e)
                    {
                        // Any failure while reading the upload becomes a 500 whose message is the
                        // full exception text.
                        ErrorResponse er = new ErrorResponse(Request, Response.ResponseType.INTERNAL_SERVER_ERROR);
                        er.message = e.ToString();
                        return this.sendResponse(er);
                    }
                }
                else
                {
                    // A POST upload with an empty body stores nothing and redirects to the site
                    // root.
                    Response r = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                    r.newLocation = "/";

                    return this.sendResponse(r);
                }
            }
            else
            {
                if (sPhysicalPath == null)
                {
                    Response r = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                    r.newLocation = Request.sRequestedPath + "/";
                    return this.sendResponse(r);
                }
                // The path switches to backslash separators, so "/Docs/" becomes "\Docs\". Every
                // built path keeps a trailing separator.
                sPhysicalPath = sPhysicalPath.Replace('/', '\\');
                // Any ".." in the path, even inside a name such as "a..b", throws out of Exec
                // uncaught.
                if (sPhysicalPath.IndexOf("..") != -1)
                    throw new Exception(sPhysicalPath);

                /*
                 * Action
                 */
                String sAction = Request.AllParams["action"];
                // The actions below are chained by sAction; confirm gates delete, rename and the
                // redirect at the end.
                String sConfirm = Request.AllParams["confirm"];
                if (sAction != null)
                {
                    try
                    {
                        // Creating a folder does not need confirm. Without confirm=true the
                        // request skips the redirect and falls through to the normal listing.
                        if (sAction == "createfolder")
                        {
                            String path = sPhysicalPath + CheckItemName(Request.AllParams["foldername"]);
                            System.IO.Directory.CreateDirectory(path);
                        }
                        else if (sAction == "delete")
                        {
                            // Without confirm=true nothing is deleted, and the request continues
                            // to the file or listing response.
                            if (sConfirm == "true")
                            {
                                String path = sPhysicalPath + CheckItemName(Request.AllParams["item"]);
                                if (System.IO.File.Exists(path))
                                {
                                    System.IO.File.Delete(path);
                                }
                                else if (System.IO.Directory.Exists(path))
                                {
                                    // The directory is deleted recursively with all its contents.
                                    // If the item is neither a file nor a directory, nothing
                                    // happens and the redirect still follows.
                                    System.IO.Directory.Delete(path, true);
                                }
                            }
                        }
                        else if (sAction == "rename" && sConfirm == "true")
                        {
                            String path = sPhysicalPath + CheckItemName(Request.AllParams["item"]);
                            String newpath = sPhysicalPath + CheckItemName(Request.AllParams["itemname"]);
                            // The move is skipped when the old and new names are identical, since
                            // Directory.Move rejects the same source and destination.
                            if (path != newpath)
                            {
                                System.IO.Directory.Move(path, newpath);
                            }
                        }

                        // After a confirmed action the browser is redirected to the plain path,
                        // without the action parameters.
                        if (sConfirm == "true")
                        {
                            Response errorResp = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                            errorResp.newLocation = HtmlPage.UriEncode(Request.sRequestedPath);
                            return this.sendResponse(errorResp);
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from any action become a 500 carrying the exception text.
                        ErrorResponse er = new ErrorResponse(Request, Response.ResponseType.INTERNAL_SERVER_ERROR);
                        er.message = e.ToString();
                        return this.sendResponse(er);
                    }
                }

                // The trailing separator is trimmed before the file test: "\Docs\a.txt\" is
                // checked as "\Docs\a.txt".
                if (System.IO.File.Exists(sPhysicalPath.TrimEnd('\\')))
                {
                    System.IO.FileInfo info_file = new System.IO.FileInfo(sPhysicalPath.TrimEnd('\\'));
                    String sPath = info_file.FullName;
                    sPath = (new System.Uri(sPath)).AbsolutePath;

                    // A thumbnail is produced only for image MIME types that have a w parameter; h
                    // defaults to w, so ?w=100 fits a 100x100 box. Non-numeric values make
                    // Int32.Parse throw out of Exec.
                    if (httpserv.Utils.FileTypes.GetMimeType(info_file.Extension).StartsWith("image/") && Request.GetParams.ContainsKey("w"))
                    {
                        int w = Int32.Parse(Request.GetParams["w"]);
                        int h = w;
                        if (Request.GetParams.ContainsKey("h"))
                            h = Int32.Parse(Request.GetParams["h"]);
                        ThumbnailResponse response = new ThumbnailResponse(Request, sPhysicalPath, w, h);
                        return this.sendResponse(response);
                    }
                    else
                    {
                        FileResponse response = new FileResponse(Request, sPhysicalPath);
                        // The request's If-Modified value is passed on to the file response
                        // unchanged.
                        response.sDateModified = Request.sIfModified;
                        // The download is forced with a generic MIME type and an encoded file name
                        // when mode=download or when the file's type maps to
                        // application/octet-stream anyway.
                        if (Request.AllParams["mode"] == "download" || httpserv.Utils.FileTypes.GetMimeType(info_file.Extension) == "application/octet-stream")
                        {
                            response.sMime = "application/octet-stream";
                            response.sDownloadfilename = HtmlPage.UriEncode(info_file.Name);
                        }
                        return this.sendResponse(response);
                    }
                }
                else if (System.IO.Directory.Exists(sPhysicalPath) || sPhysicalPath == "")
                {
                    // An empty physical path is the root and is listed like a directory. A listing
                    // is sent only when the URL ends in "/" or in XML mode.
                    if (Request.sRequestedPath.EndsWith("/") || pathvars[1] == "xml")
                    {
                        Response response;
                        if (responseXml)
                        {
                            response = new XmlListingResponse(Request, sPhysicalPath, Request.sRequestedPath);
                        }
                        else
                        {
                            response = new ListingResponse(Request, sPhysicalPath, Request.sRequestedPath);
                        }
                        return this.sendResponse(response);
                    }
                    else
                    {
                        // A directory URL without a trailing slash gets a permanent redirect that
                        // adds it: "/files/Docs" goes to "/files/Docs/".
                        Response errorResp = new ErrorResponse(Request, Response.ResponseType.MOVED_PERMANENTLY);
                        errorResp.newLocation = HtmlPage.UriEncode(Request.sRequestedPath) + '/';
                        return this.sendResponse(errorResp);
                    }
                }
                else
                {
                    // A path that is neither a file nor a directory gets a 404.
                    Response errorResp = new ErrorResponse(Request, Response.ResponseType.NOT_FOUND);
                    return this.sendResponse(errorResp);
                }
            }
        }

        /// <summary>
        /// Returns the name unchanged and passes null through. Any name containing ".." throws.
        /// </summary>
        private static String CheckItemName(String name)
        {
            if (name != null && name.IndexOf("..") != -1)
                throw new Exception(name);
            return name;
        }

        /// <summary>
        /// Set when the first path segment is "xml".
        /// </summary>
        private bool responseXml;
        /// <summary>
        /// Set only for a POST request with mode=upload.
        /// </summary>
        private bool isUploadingFile;
        /// <summary>
        /// Request path below the service segment, first with forward slashes and later with
        /// backslashes.
        /// </summary>
        private String sPhysicalPath;
    }
}
