    /*
     * Serves a web registry editor behind a session check. RegeditService.Exec finds the session
     * and carries out confirmed deletes; after a confirmed delete it redirects, and otherwise it
     * hands a RegeditResponse the session token. RegeditResponse.Send then builds the page from
     * the query string. It can list the four hives, show one key's subkeys and values, confirm a
     * delete, or apply a POSTed new subkey or value edit. Registry paths move between these
     * methods as slash-joined strings that start with a hive name, and getKey opens them as
     * writable keys.
     */
    using System;
    using System.Collections.Generic;


    using httpserv;
    using httpserv.Responses;

    namespace RegeditService
    {
        /// <summary>
        /// Entry point for /regedit/ requests: it authenticates, then either deletes and redirects
        /// or delegates page rendering to RegeditResponse.
        /// </summary>
        class RegeditService : httpserv.Services.Service
        {
            public RegeditService()
            {
            }

            /* return true if the connection can handle another request */
            public override bool Exec()
            {
                // Stays false unless a live session is found for the SID, and every branch below
                // the redirect depends on it.
                bool bAuthorized = false;

                string SID = null;
                // The cookie takes precedence. The GET parameter is only consulted when no SID
                // cookie is present.
                if (Request.Cookies.ContainsKey("SID"))
                {
                    SID = Request.Cookies["SID"];
                }
                else if (Request.GetParams.ContainsKey("SID"))
                {
                    SID = Request.GetParams["SID"];
                }

                httpserv.Session s = null;
                if (SID!=null)
                {
                    // The lookup is given the client IP as well as the SID, so a null result means
                    // the pair is not accepted and the request is treated as unauthenticated.
                    s = Request.ServerInstance.sessions.getSessionFromSID(SID, httpserv.Utils.ClientIP.getClientIP(Request.client));
                    if (s!=null)
                    {
                        bAuthorized = true;
                    }
                }

                // Unauthenticated requests go no further, and no registry access happens for them.
                if (!bAuthorized)
                {
                    ErrorResponse r = new ErrorResponse(Request, Response.ResponseType.MOVED_TEMPORARILY);
                    r.newLocation = "/authent/";
                    // When the request declared a body, the redirect is also marked to close the
                    // connection rather than keep it alive.
                    if (Request.ContentLength!=0)
                    {
                        r.mustCloseConnection = true;
                    }
                    return sendResponse(r);
                }

                // These reads treat absent parameters as null, which is what the null and equality
                // tests below rely on.
                string action = Request.AllParams["action"];
                string confirm = Request.AllParams["confirm"];
                string key = Request.AllParams["key"];
                string target = Request.AllParams["target"];   // can be="key" or "value"

                if (action!=null)
                {
                    try
                    {
                        // A delete needs all three conditions: action=delete, confirm=true, and a
                        // token equal to the one Send embedded in the Yes link for this same
                        // session. Without confirm the request falls through to Send, which only
                        // shows the confirmation prompt.
                        if (action=="delete" && confirm=="true" && Request.AllParams["token"]==s.token)
                        {
                            string item = Request.AllParams["item"];  // a key or a registry value name

                            // If the key path does not resolve, getKey returns null. The call on
                            // it then throws, and the catch below reports that as a 500.
                            Microsoft.Win32.RegistryKey rkDelete = RegeditResponse.getKey(key);
                            // Any target other than "key", including a missing one, deletes a
                            // value named item instead of a subtree.
                            if (target=="key")
                            {
                                rkDelete.DeleteSubKeyTree(item);
                            }else
                            {
                                rkDelete.DeleteValue(item);
                            }
                            rkDelete.Close();
                        }

                        // Every confirm=true request redirects, whether or not the token matched.
                        // The new URL drops action, confirm and token, so reloading the landing
                        // page does not repeat the delete.
                        if (confirm=="true")
                        {
                            ErrorResponse rRedir = new ErrorResponse(Request, Response.ResponseType.MOVED_PERMANENTLY);
                            rRedir.newLocation = "/regedit/?mode="+Request.AllParams["mode"]+"&key="+HtmlPage.UriEncode(key);
                            return sendResponse(rRedir);
                        }
                    }catch (Exception e)
                    {
                        // Any failure during the delete or the redirect is reported as a 500 with
                        // the full exception text.
                        ErrorResponse re = new ErrorResponse(Request, Response.ResponseType.INTERNAL_SERVER_ERROR);
                        re.message = e.ToString();
                        return sendResponse(re);
                    }
                }

                // The token is copied onto the response before sending, because Send puts it into
                // the confirmation link it builds.
                RegeditResponse resp = new RegeditResponse(Request);
                resp.token = s.token;
                sendResponse(resp);

                return true;
            }
        }

        /// <summary>
        /// Renders the editor page and applies POSTed changes. The key field is set at the start of
        /// Send and is then read by printKey, printValue and showAddEditValue, so those helpers
        /// only work when called from within Send.
        /// </summary>
        class RegeditResponse : httpserv.Responses.Response
        {
            /// <summary>
            /// Set only when the user agent contains "MSIE 6" and no UaPixels value is present.
            /// htmlImage uses it to choose its markup.
            /// </summary>
            private bool isDesktopIE6 = false;
            private List<HtmlPage.MenuItem> menu = new List<HtmlPage.MenuItem>();
            private string key;
            /// <summary>
            /// Written into the Yes link of a delete confirmation so that Exec can compare it with
            /// the session's token.
            /// </summary>
            public string token;    // the session's, asked back by a confirmed delete

            public RegeditResponse(HttpRequest req) : base(req)
            {
                encoding = "utf-8";

                // Both conditions must hold. A user agent containing "MSIE 6" with a UaPixels
                // value keeps the standard img markup.
                if (request.SUserAgent!=null && request.SUserAgent.IndexOf("MSIE 6")!=-1 && request.UaPixels==null)
                {
                    isDesktopIE6 = true;
                }
            }

            /// <summary>
            /// Resolves a path such as "HKEY_CURRENT_USER/Software/X" to an open, writable
            /// RegistryKey. It returns null for an unknown hive name or for any missing segment.
            /// </summary>
            public static Microsoft.Win32.RegistryKey getKey(string key)
            {
                string[] keyParts = key.Split('/');
                Microsoft.Win32.RegistryKey rk = null;
                // The first segment must equal a hive's ToString() name, such as
                // "HKEY_LOCAL_MACHINE", exactly. Only these four hives are recognised.
                if (keyParts[0]==Microsoft.Win32.Registry.ClassesRoot.ToString())
                {
                    rk = Microsoft.Win32.Registry.ClassesRoot;
                }else if (keyParts[0]==Microsoft.Win32.Registry.CurrentUser.ToString())
                {
                    rk = Microsoft.Win32.Registry.CurrentUser;
                }else if (keyParts[0]==Microsoft.Win32.Registry.LocalMachine.ToString())
                {
                    rk = Microsoft.Win32.Registry.LocalMachine;
                }else if (keyParts[0]==Microsoft.Win32.Registry.Users.ToString())
                {
                    rk = Microsoft.Win32.Registry.Users;
                }

                if (rk==null) return null;

                // The loop walks the segments and stops early once OpenSubKey returns null. For
                // "HKEY_CURRENT_USER/Software/X" it opens Software without closing the hive, then
                // opens X and closes Software, and returns X. A path with only a hive name returns
                // the hive object itself.
                for (int rkInd=1; rkInd<keyParts.Length && rk!=null; rkInd++)
                {
                    Microsoft.Win32.RegistryKey parent = rk;
                    rk = rk.OpenSubKey(keyParts[rkInd], true);
                    // The parent is closed only from the second step on, so the static hive object
                    // is never closed here, while each intermediate key is closed once its child
                    // is open.
                    if (rkInd>1) parent.Close();
                }
                return rk;
            }

            /* return true if the connection can handle another request */
            public override bool Send()
            {
                // The headers must go out before any body data, since every later step streams
                // HTML straight to the client.
                SendResponseHeaders();

                SendData(HtmlPage.docStart1);
                SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
                SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
                SendData(HtmlPage.docStart2);
                SendData("<h1>");
                htmlImage("/img/registry.png", 48, 48);
                SendData(HtmlPage.HtmlEncode(Languages.getText("registryeditor")) + "</h1>");

                string resp = "";

                // The key is read from AllParams and trimmed of slashes at both ends, so
                // "/HKEY_USERS/S-1/" and "HKEY_USERS/S-1" name the same key. This also absorbs the
                // leading slash in the root-level links built by printKey.
                key = request.AllParams["key"];
                string keyEnc = "";
                string breadCrumb = "<a href=\"/regedit/\">"+HtmlPage.HtmlEncode(Languages.getText("root"))+"</a>/";
                if (key!=null)
                {
                    key = key.Trim('/');
                    string[] keyParts = key.Split('/');
                    // Each crumb links to the cumulative prefix with a trailing slash. For
                    // "HKEY_CURRENT_USER/Software" the crumbs link to ?key=HKEY_CURRENT_USER/ and
                    // ?key=HKEY_CURRENT_USER/Software/.
                    for (int i=0; i<keyParts.Length; i++)
                    {
                        keyEnc += HtmlPage.UriEncode(keyParts[i])+"/";
                        breadCrumb += "<a href=\"?key="+keyEnc+"\">"+HtmlPage.HtmlEncode(keyParts[i])+"</a>/";
                    }
                }

                SendData("<h2>"+breadCrumb+"</h2>");

                menu.Add(new HtmlPage.MenuItem(HtmlPage.HtmlEncode(Languages.getText("home")), "/fs/", "/img/favorites.png", "menu"));
                if (key!=null)
                {
                    // The edit entry is offered only inside a key and calls the page script
                    // showEdit, which is expected to reveal divEdit below.
                    menu.Add(new HtmlPage.MenuItem(HtmlPage.HtmlEncode(Languages.getText("editcontent")), "javascript:showEdit();", "/img/rename.png", "edit"));
                }

                for (int i=0; i<menu.Count; i++)
                {
                    SendData("<a id=\""+menu[i].id+"\" class=\"menuItem\" href=\""+menu[i].url+"\">");
                    htmlImage(menu[i].image, 24, 24);
                    SendData(menu[i].text+"</a>");
                }

                SendData("<div id=\"divEdit\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                // The hidden panel links to the same key with mode=delete. That mode makes
                // printKey and printValue prefix each entry with a delete link.
                SendData("<table><tr><td><a href=\"?key="+HtmlPage.UriEncode(key)+"&mode=delete\">"+Languages.getText("delete")+" "+Languages.getText("registrykeyorvalue")+"</a>");
                SendData("</td></tr></table></div>");

                SendData("<div class=\"separator\">&nbsp;</div>");

                if (key==null)
                {
                    SendData("<div class=\"warning\">"+HtmlPage.HtmlEncode(Languages.getText("registrywarning"))+"</div>");
                }


                string action = request.AllParams["action"];
                string target = request.AllParams["target"]; // can be key or value
                // Any action parameter suppresses the key listing. Only "delete" produces output
                // here. A confirmed delete never reaches this point, because Exec redirects first,
                // so this branch only shows the prompt.
                if (action!=null)
                {
                    string item = request.AllParams["item"];    // key or value
                    if (action=="delete")
                    {
                        bool bDelKey = false;   // false=value to delete
                        if (target=="key")
                        {
                            bDelKey = true;
                        }

                        // The Yes link repeats the request with confirm=true and the session
                        // token, which is what Exec checks before deleting. The No link returns to
                        // the same key in delete mode.
                        SendData("<div class=\"msgconfirm\">" +
                            "<h2>"+Languages.getText((bDelKey ? "deleteconfirmationkey" : "deleteconfirmationvalue"))+"</h2>" +
                            "<pre>"+HtmlPage.HtmlEncode(key+"/"+item)+"</pre>" +
                            "<a href=\"?mode=delete&action=delete&key="+HtmlPage.UriEncode(key)+"&item="+HtmlPage.UriEncode(item)+
                            "&target="+(target!=null ? HtmlPage.UriEncode(target) : "")+"&confirm=true&token="+token+"\">"+Languages.getText("yes")+"</a> | <a href=\"?key="+HtmlPage.UriEncode(key)+"&mode=delete\">"+
                            Languages.getText("no")+"</a></div>");
                    }
                }else
                if (key==null)
                {
                    // At the root, the four hive names are listed. this.key is null here, so each
                    // link becomes ?key=/HKEY_… and the later Trim removes the leading slash.
                    this.printKey(Microsoft.Win32.Registry.ClassesRoot.ToString());
                    this.printKey(Microsoft.Win32.Registry.CurrentUser.ToString());
                    this.printKey(Microsoft.Win32.Registry.LocalMachine.ToString());
                    this.printKey(Microsoft.Win32.Registry.Users.ToString());
                }else
                {
                    // value and datatype come from the links built by printValue. They select
                    // which value the edit form loads and which kind is preselected.
                    string val = request.AllParams["value"];
                    string datatype = request.AllParams["datatype"];
                    Microsoft.Win32.RegistryKey rk = getKey(key);
                    if (rk==null)
                    {
                        // An unresolvable key ends the page right away, closing the document with
                        // docEnd and returning before the listing.
                        SendData("<p style=\"background-color:#FFEEEE;border-color:#DD0000;border-style:solid;\">"+HtmlPage.HtmlEncode(Languages.getText("keynotfound"))+"</p>"+HtmlPage.docEnd);
                        return true;
                    }

                    // A POST either creates a subkey, when newkey was sent, or writes a value. The
                    // outcome message is kept in resp and sent before the listing, so the listing
                    // already reflects the change.
                    if (request.HttpMethod=="POST")
                    {
                        // add new subkey or edit a value
                        string newKey = request.AllParams["newkey"];
                        string regVal = request.AllParams["regvalue"];
                        string regData = request.AllParams["valuedata"];

                        try
                        {
                            if (newKey!=null)
                            {
                                // add new subkey
                                rk.CreateSubKey(newKey);
                                resp = "<p style=\"background-color:#EEFFEE;border-color:#00DD00;border-style:solid;\">"+HtmlPage.HtmlEncode(Languages.getText("keyadded"))+"</p>";
                            }else
                            {
                                // An unrecognised or missing datatype leaves the kind as Unknown,
                                // and regData is then written as the plain string.
                                Microsoft.Win32.RegistryValueKind RegKind = Microsoft.Win32.RegistryValueKind.Unknown;
                                if (datatype=="Binary")
                                {
                                    RegKind = Microsoft.Win32.RegistryValueKind.Binary;
                                }else if (datatype=="DWord")
                                {
                                    RegKind = Microsoft.Win32.RegistryValueKind.DWord;
                                }else if (datatype=="QWord")
                                {
                                    RegKind = Microsoft.Win32.RegistryValueKind.QWord;
                                }else if (datatype=="String")
                                {
                                    RegKind = Microsoft.Win32.RegistryValueKind.String;
                                }else if (datatype=="MultiString")
                                {
                                    RegKind = Microsoft.Win32.RegistryValueKind.MultiString;
                                }else if (datatype=="ExpandString")
                                {
                                    RegKind = Microsoft.Win32.RegistryValueKind.ExpandString;
                                }

                                // convert regData to the good kind of object
                                object data = regData;
                                if (RegKind == Microsoft.Win32.RegistryValueKind.Binary)
                                {
                                    // Parses the BitConverter.ToString format that getTextValue
                                    // produces. "0A-FF-01" becomes the bytes 0x0A, 0xFF, 0x01, and
                                    // a part that is not hex throws into the catch below.
                                    string[] parts = regData.Split('-');
                                    data = new byte[parts.Length];
                                    for (int i=0; i<parts.Length; i++)
                                    {
                                        ((byte[])data)[i] = System.Convert.ToByte(parts[i], 16);
                                    }
                                } else if (RegKind == Microsoft.Win32.RegistryValueKind.DWord)
                                {
                                    // The input is parsed as unsigned, then its bits are stored as
                                    // int. "4294967295" is stored as -1, and getTextValue shows it
                                    // as 4294967295 again.
                                    uint nVal = UInt32.Parse(regData);
                                    data = (int)nVal;
                                } else if (RegKind == Microsoft.Win32.RegistryValueKind.QWord)
                                {
                                    // Same round trip in 64 bits: "18446744073709551615" is stored
                                    // as -1L.
                                    ulong nVal = UInt64.Parse(regData);
                                    data = (long)nVal;
                                } else if (RegKind == Microsoft.Win32.RegistryValueKind.MultiString)
                                {
                                    // Each textarea line becomes one string, with the CR of a CRLF
                                    // ending removed. "a\r\nb" becomes ["a","b"], matching how
                                    // getTextValue joins the strings with CRLF.
                                    string[] parts = ((string)data).Split('\n');
                                    for (int i=0; i<parts.Length; i++)
                                    {
                                        parts[i] = parts[i].Trim('\r');
                                    }
                                    data = parts;
                                }

                                // Only the add form has a regvalue field, so a non-null regVal
                                // means a new value under that name. The edit form instead posts
                                // the hidden value field, which is read into val.
                                if (regVal!=null)
                                {
                                    // add new value
                                    rk.SetValue(regVal, data, RegKind);
                                    resp = "<p style=\"background-color:#EEFFEE;border-color:#00DD00;border-style:solid;\">"+HtmlPage.HtmlEncode(Languages.getText("valueadded"))+"</p>";
                                }else
                                {
                                    // update value
                                    rk.SetValue(val, data, RegKind);
                                    resp = "<p style=\"background-color:#EEFFEE;border-color:#00DD00;border-style:solid;\">"+HtmlPage.HtmlEncode(Languages.getText("valueupdated"))+"</p>";
                                }
                            }
                        }catch (Exception e)
                        {
                            // Any parse or registry failure is shown inline with the exception
                            // text. The page then still renders the listing.
                            resp = "<p style=\"background-color:#FFEEEE;border-color:#DD0000;border-style:solid;\">Error : "+HtmlPage.HtmlEncode(e.ToString())+"</p>";
                        }
                    }


                    SendData(resp);

                    SendData("<br/><h3>"+HtmlPage.HtmlEncode(Languages.getText("keys"))+" :</h3>");
                    // Subkeys and values are fetched and sorted before any output, so both lists
                    // appear in sorted order.
                    string[] subKeys = rk.GetSubKeyNames();
                    Array.Sort(subKeys);
                    string[] values = rk.GetValueNames();
                    Array.Sort(values);
                    for (int i=0; i<subKeys.Length; i++)
                    {
                        printKey(subKeys[i]);
                    }
                    if (subKeys.Length==0)
                    {
                        SendData(HtmlPage.HtmlEncode(Languages.getText("empty"))+"<br/>");
                    }

                    // The add-key form posts back to the same key with a newkey field, which is
                    // handled by the newKey branch above.
                    SendData("<br/>"+
                            "<h3>"+HtmlPage.HtmlEncode(Languages.getText("addkey"))+" :</h3>" +
                            "<form method=\"POST\" action=\"?key="+HtmlPage.UriEncode(key)+"\">"+ HtmlPage.HtmlEncode(Languages.getText("addkey")) +" : <input class=\"textinput\" type=\"text\" name=\"newkey\"/>" +
                            "<input class=\"submitbtn\" type=\"submit\" value=\"OK\"/></form>");


                    SendData("<br/><br/>"+
                        "<h3>"+HtmlPage.HtmlEncode(Languages.getText("values"))+" :</h3>");
                    for (int i=0; i<values.Length; i++)
                    {
                        // Each value is rendered as text by getTextValue. Its kind name, such as
                        // "DWord", is passed on as the datatype and icon suffix.
                        object oVal = getTextValue(rk, values[i]);

                        Microsoft.Win32.RegistryValueKind rvk = rk.GetValueKind(values[i]);

                        printValue(values[i], oVal.ToString(), ""+rvk);
                    }
                    if (values.Length==0)
                    {
                        SendData(HtmlPage.HtmlEncode(Languages.getText("empty"))+"<br/>");
                    }
                    // When the URL names a value, the form opens in edit mode for it with that
                    // kind preselected. Otherwise a blank add form is shown.
                    if (val!=null)
                    {
                        showAddEditValue(rk, val, datatype);
                    }else
                    {
                        showAddEditValue(rk, null, null);
                    }

                    // This closes the key opened by getKey for this page.
                    rk.Close();
                }
                SendData("<p>&nbsp;</p>");

                SendData(HtmlPage.docEnd);

                GC.Collect();

                return true;
            }

            /// <summary>
            /// Turns a value into the text used both for display and for the edit textarea, in the
            /// format the POST branch in Send parses back. byte[] data becomes "0A-FF-01", and
            /// DWord -1 becomes "4294967295". MultiString parts are joined with CRLF but get no
            /// trailing CRLF after the last one.
            /// </summary>
            private string getTextValue(Microsoft.Win32.RegistryKey rk, string val)
            {
                object oVal = rk.GetValue(val);
                Microsoft.Win32.RegistryValueKind rvk = rk.GetValueKind(val);
                // The byte[] check comes first and goes by runtime type, so any kind whose data
                // arrives as a byte array takes the hex-dash form.
                if (oVal is byte[])
                {
                    oVal = BitConverter.ToString((byte[])oVal);
                } else if (rvk == Microsoft.Win32.RegistryValueKind.DWord)
                {
                    int i = (int)oVal;
                    oVal = (((uint)i).ToString());
                } else if (rvk == Microsoft.Win32.RegistryValueKind.QWord)
                {
                    long l = (long)oVal;
                    oVal = (((ulong)l).ToString());
                } else if (rvk == Microsoft.Win32.RegistryValueKind.MultiString)
                {
                    string[] s = (string[])oVal;
                    string res = "";
                    for (int i=0; i<s.Length; i++)
                    {
                        res = res + s[i] + ( ( i!=s.Length-1 )? "\r\n" : "");
                    }
                    oVal = res;
                }
                // Kinds without a conversion above are expected to be strings already, as String
                // and ExpandString values are.
                return (string)oVal;
            }

            /// <summary>
            /// Builds the add or edit form that POSTs to the current key. With val set, it posts a
            /// hidden value field plus valuedata. Without it, it posts regvalue plus valuedata. The
            /// Send POST branch tells the two cases apart by those fields.
            /// </summary>
            public void showAddEditValue(Microsoft.Win32.RegistryKey rk, string val, string kind)
            {
                if (val!=null)
                {
                    SendData("<br/><h3>"+HtmlPage.HtmlEncode(Languages.getText("editvalue"))+"</h3>");
                }else
                {
                    SendData("<br/><h3>"+HtmlPage.HtmlEncode(Languages.getText("addvalue"))+"</h3>");
                }
                SendData("<form action=\"?key="+HtmlPage.UriEncode(key)+"\" method=\"POST\">");

                if (val!=null)
                {
                    // The value name travels as a hidden field, so the update writes back to the
                    // same name. The name itself cannot be changed here.
                    SendData("<input type=\"hidden\" name=\"value\" value=\""+HtmlPage.HtmlEncode(val)+"\"/>");
                    SendData("<table>");

                    object oVal = getTextValue(rk, val);

                    SendData("<tr>" +
                        "<td>"+HtmlPage.HtmlEncode(Languages.getText("value"))+" :</td>" +
                        "<td>"+HtmlPage.HtmlEncode(val)+"</td>" +
                        "</tr>");
                    SendData("<tr>" +
                        "<td>"+HtmlPage.HtmlEncode(Languages.getText("data"))+" : </td>" +
                        "<td><textarea class=\"textinput\" rows=\"3\" cols=\"80\" name=\"valuedata\">"+HtmlPage.HtmlEncode(oVal.ToString())+
                        "</textarea></td></tr>");
                }else
                {
                    SendData("<table>");

                    SendData("<tr>" +
                        "<td>"+HtmlPage.HtmlEncode(Languages.getText("value"))+" :</td>" +
                        "<td><input style=\"width:380px;\" class=\"textinput\" type=\"text\" name=\"regvalue\"/></td>" +
                        "</tr>");
                    SendData("<tr><td>"+HtmlPage.HtmlEncode(Languages.getText("data"))+" :</td><td><textarea class=\"textinput\" rows=\"3\" cols=\"80\" name=\"valuedata\"></textarea></td></tr>");
                }

                SendData("<tr>" +
                    "<td>"+HtmlPage.HtmlEncode(Languages.getText("kind"))+" :</td>" +
                    "<td>");
                // Exactly one radio is checked when kind matches one of the six names. In add mode
                // kind is null, so none is checked, and a submit without a choice leaves the kind
                // as Unknown.
                SendData("<br/><img src=\"/img/registryBinary.png\"/><label for=\"inputBinary\"><input id=\"inputBinary\" type=\"radio\" name=\"datatype\" value=\"Binary\""+(kind=="Binary" ? " checked=\"true\"" : "")+"/>Binary</label>");
                SendData("<br/><img src=\"/img/registryDWord.png\"/><label for=\"inputDWord\"><input id=\"inputDWord\" type=\"radio\" name=\"datatype\" value=\"DWord\""+(kind=="DWord" ? " checked=\"true\"" : "")+"/>DWord</label>");
                SendData("<br/><img src=\"/img/registryQWord.png\"/><label for=\"inputQWord\"><input id=\"inputQWord\" type=\"radio\" name=\"datatype\" value=\"QWord\""+(kind=="QWord" ? " checked=\"true\"" : "")+"/>QWord</label>");
                SendData("<br/><img src=\"/img/registryString.png\"/><label for=\"inputS\"><input id=\"inputS\" type=\"radio\" name=\"datatype\" value=\"String\""+(kind=="String" ? " checked=\"true\"" : "")+"/>String</label>");
                SendData("<br/><img src=\"/img/registryMultiString.png\"/><label for=\"inputMS\"><input id=\"inputMS\" type=\"radio\" name=\"datatype\" value=\"MultiString\""+(kind=="MultiString" ? " checked=\"true\"" : "")+"/>MultiString</label>");
                SendData("<br/><img src=\"/img/registryExpandString.png\"/><label for=\"inputES\"><input id=\"inputES\" type=\"radio\" name=\"datatype\" value=\"ExpandString\""+(kind=="ExpandString" ? " checked=\"true\"" : "")+"/>ExpandString</label>");
                SendData("</td></tr>");
                SendData("<tr><td colspan=\"2\" style=\"text-align:right;\"><input class=\"submitbtn\" type=\"submit\" value=\"OK\" style=\"width:100px; height:30px;\"/></td></tr>");
                SendData("</table>");
                SendData("</form>");

            }

            /// <summary>
            /// Writes one subkey link. The child path is this.key plus "/" plus the name. In delete
            /// mode it first writes a delete link with target=key, whose item is the subkey name
            /// relative to the current key.
            /// </summary>
            public void printKey(string key)
            {
                string keyEnc = HtmlPage.UriEncode(key);
                if (request.AllParams["mode"]=="delete")
                {
                    SendData("<a href=\"?mode=delete&action=delete&key="+HtmlPage.UriEncode(this.key)+"&item="+keyEnc+"&target=key\">");
                    htmlImage("/img/delete.png", 24, 24);
                    SendData(Languages.getText("delete")+"</a>");
                }
                // At the root, this.key is null, which gives "/regedit/?key=/" plus the hive name.
                // The leading slash is stripped when Send trims the key.
                string lnk = "/regedit/?key="+(this.key!=null ? HtmlPage.UriEncode(this.key) : "")+"/"+keyEnc;
                SendData("<a href=\""+lnk+"\">");
                htmlImage("/img/folderclosed.png", 32, 32);
                SendData(HtmlPage.HtmlEncode(key)+"</a><br/>");
            }

            /// <summary>
            /// Writes one value line as "name = data". In delete mode a delete link with
            /// target=value comes first. The edit link passes the kind name as datatype so the form
            /// preselects it.
            /// </summary>
            public void printValue(string val, string data, string type)
            {
                string valEnc = HtmlPage.UriEncode(val);
                if (request.AllParams["mode"]=="delete")
                {
                    SendData("<a href=\"?mode=delete&action=delete&key="+HtmlPage.UriEncode(key)+"&item="+valEnc+"&target=value\">");
                    htmlImage("/img/delete.png", 24, 24);
                    SendData(Languages.getText("delete")+"</a>");
                }
                string lnk = "/regedit/?key="+HtmlPage.UriEncode(key)+"&value="+valEnc+"&datatype="+type;
                SendData("<a href=\""+lnk+"\"><img src=\"/img/registry"+type+".png\" alt=\""+type+"\" title=\""+type+"\" style=\"width:32px;height:32px;\"/>"
                    +HtmlPage.HtmlEncode(val)+"</a> = "+HtmlPage.HtmlEncode(data)+"<br/>");
            }

            /// <summary>
            /// Emits an image at w by h pixels. For desktop IE6 it uses a span drawn by the
            /// AlphaImageLoader filter, which lets that browser render PNG transparency. All other
            /// browsers get a plain img tag.
            /// </summary>
            private void htmlImage(string img, int w, int h)
            {
                if (isDesktopIE6)
                {
                    SendData("<span style=\"line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='"+img+"', sizingMethod='scale');width:"+w+"px;height:"+h+"px;\"></span>");
                }else
                {
                    SendData("<img src=\""+img+"\" style=\"width:"+w+"px;height:"+h+"px;\">");
                }
            }
        }
    }
