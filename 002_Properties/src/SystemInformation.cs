/*
 * Serves a page that runs WMI queries and shows every property of each returned object. The query
 * arrives in the query parameter, either from the predefined list of WMI classes or from the form
 * at the bottom. Both routes send the sid along, so the page stays inside the session. Access
 * requires a session whose stored user has the system information flag, and the menu and form are
 * rendered whether or not a query ran.
 */
using System;
using System.Collections.Generic;

using NorvaVio.Server;
using NorvaVio.Server.Sources;
using NorvaVio.Server.Tools;

namespace SystemBrowser
{
    class SystemInformation
    {
        /// <summary>
        /// Each pair is a menu label and the WMI class it selects. The link runs SELECT * FROM that
        /// class, for example SELECT * FROM Win32_BIOS.
        /// </summary>
        private static KeyValuePair<string, string>[] sysInfoClasses = new KeyValuePair<string, string>[] {new KeyValuePair<string, string>("BIOS", "Win32_BIOS"),
                                                                                                            new KeyValuePair<string, string>("Processor", "Win32_Processor"),
                                                                                                            new KeyValuePair<string, string>("Memory", "Win32_PhysicalMemory"),
                                                                                                            new KeyValuePair<string, string>("Logical disks", "Win32_LogicalDisk"),
                                                                                                            new KeyValuePair<string, string>("Video controller", "Win32_VideoController"),
                                                                                                            new KeyValuePair<string, string>("Network adapters", "Win32_NetworkAdapter")};

        /// <summary>
        /// Returns the access-denied page or the query page, reporting ObjectType.File in both
        /// cases.
        /// </summary>
        public static ObjectType GetSystemInformation(string subPath, HttpRequest request, object userData, out Source source)
        {
            source = null;

            // Session ID
            Session session = null;

            // Any exception while looking up the session leaves session null and leads to the
            // access-denied page.
            try
            {
                session = request.server.sessionManager.GetSession(request.GetParameter("sid").ToString());
            }
            catch
            {
            }

            // Check login and user flags
            if (session == null || !((Login.User)session.GetValue("user")).systemInformationAllowed)
            {
                source = FileSource.Get("../pages/accessnotpermitted.html");
                return ObjectType.File;
            }

            // Query string.
            string queryString = "";

            HttpParameter queryParam = request.GetParameter("query");

            // With no query parameter, queryString stays empty, so only the predefined list and
            // the form are shown.
            if (queryParam != null)
            {
                queryString = queryParam.ToString();
            }

            HtmlSource page = new HtmlSource("System information - query window");

            page.body.AddSubNode(HtmlObjects.CSS(".spacer { position: relative; left: 30px; } .border { border: solid 2px gray; }"));

            // Results
            if (queryString.Length > 0)
            {
                page.body.AddSubNode(HtmlObjects.BoldText("Query"));

                // A query that cannot be parsed or run is written to the page as its exception
                // message and stack trace, and the menu and form still follow.
                try
                {
                    System.Management.WqlObjectQuery query = new System.Management.WqlObjectQuery(queryString);
                    System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query);

                    // Each object gets one bordered block headed by its ToString text, with each
                    // property on its own line, indented by the spacer class.
                    foreach (System.Management.ManagementObject mo in searcher.Get())
                    {
                        HtmlNode baseDiv = page.body.AddSubNode("div");
                        baseDiv.SetAttribute("class", "border");

                        // The nested catches let an object or property that fails while being read
                        // be skipped, while the rest still appear.
                        try
                        {
                            baseDiv.AddSubNode(HtmlObjects.BoldText(mo.ToString()));
                            baseDiv.AddSubNode(HtmlObjects.LineBreak());

                            HtmlNode spacerDiv = baseDiv.AddSubNode("div");
                            spacerDiv.SetAttribute("class", "spacer");

                            foreach (System.Management.PropertyData prop in mo.Properties)
                            {
                                try
                                {
                                    spacerDiv.AddSubNode(HtmlObjects.ItalicText(HttpTools.EncodeHtmlString(prop.Name) + ": "));

                                    // Names and values are HTML-encoded before output. A null
                                    // value prints only the name and the colon.
                                    if (prop.Value != null)
                                    {
                                        spacerDiv.AddSubNode(HtmlObjects.SimpleText(HttpTools.EncodeHtmlString(prop.Value.ToString())));
                                    }

                                    spacerDiv.AddSubNode(HtmlObjects.LineBreak());
                                }
                                catch
                                { }
                            }
                        }
                        catch
                        { }
                    }
                }
                catch (Exception e)
                {
                    page.body.AddSubNode(HtmlObjects.SimpleText("Query exception: " + e.Message + " @ " + e.StackTrace));
                }

                page.body.AddSubNode(HtmlObjects.LineBreak());
                page.body.AddSubNode(HtmlObjects.LineBreak());
            }

            page.body.AddSubNode(HtmlObjects.BoldText("<b>Predefined queries:"));

            page.body.AddSubNode("ul");

            foreach (KeyValuePair<string, string> kv in sysInfoClasses)
            {
                page.curNode.AddSubNode("li");

                // session is non-null here, because the access check returned early otherwise.
                page.curNode.AddSubNode(HtmlObjects.Link(request.requestedURL + "?sid=" + session.id + "&query=" + HttpTools.EncodeHttpString("SELECT * FROM " + kv.Value, System.Text.Encoding.UTF8)));
                page.curNode.AddSubNode(HtmlObjects.SimpleText(kv.Key));

                // The two level-up calls undo the li and link entered above, so each li is added
                // beside the previous one.
                page.MoveCurNodeLevelUp();
                page.MoveCurNodeLevelUp();
            }

            page.body.AddSubNode(HtmlObjects.LineBreak());
            page.body.AddSubNode(HtmlObjects.LineBreak());

            // User defined query form.
            {
                // The form submits with GET to the same URL, so its fields come back as the sid
                // and query parameters read at the top of this method.
                HtmlNode formNode = page.body.AddSubNode(HtmlObjects.Form("get", request.requestedURL));

                formNode.AddSubNode(HtmlObjects.BoldText("User-defined WQL query:"));
                formNode.AddSubNode(HtmlObjects.LineBreak());
                formNode.AddSubNode(HtmlObjects.LineBreak());

                formNode.AddSubNode(HtmlObjects.HiddenInput("sid", session.id));
                formNode.AddSubNode(HtmlObjects.TextInput("query")).SetAttribute("size", "80");

                formNode.AddSubNode(HtmlObjects.SubmitButtom("Start query!"));

                source = page;
                return ObjectType.File;
            }
        }
    }
}
