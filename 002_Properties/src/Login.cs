/*
 * Holds the user accounts read from an XML file, and implements login, the welcome page and the
 * check that guards secured pages. LoadUsers fills the static users list. GetDoLogin compares the
 * submitted username and password with each entry. On a match it registers a session holding the
 * username, the client IP and the User record, then redirects to the welcome page with the new
 * sid. Other handlers read the stored User to test its permission flags, and SecurityValidator
 * admits a request only when its sid names a session opened from the same IP address.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Xml;

using NorvaVio.Server;
using NorvaVio.Server.Sources;
using NorvaVio.Server.Tools;

namespace SystemBrowser
{
    class Login
    {
        /// <summary>
        /// Account record. Both flags default to false and are set only by an element whose text is
        /// exactly 1.
        /// </summary>
        public struct User
        {
            public string username, pw;
            public bool systemInformationAllowed;
            public bool diskExplorerAllowed;
        }

        /// <summary>
        /// LoadUsers clears and refills this list, and GetDoLogin scans it in order, so the first
        /// entry matching both name and password wins.
        /// </summary>
        private static LinkedList<User> users = new LinkedList<User>();

        public static void LoadUsers(string usersFile)
        {
            users.Clear();

            /* Open xml file */
            XmlTextReader xmlReader = new XmlTextReader(usersFile);
            // With XmlResolver set to null, the reader resolves no external resources, such as a
            // DTD referenced by the file.
            xmlReader.XmlResolver = null;
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                xmlDocument.Load(xmlReader);
            }
            finally
            {
                // The finally block closes the file even when parsing fails, and the exception
                // still reaches the caller.
                xmlReader.Close();
            }
            // Only top-level elements named login, in any case, are scanned, and inside them only
            // user children. All other nodes are ignored.
            for (XmlNode node = xmlDocument.FirstChild; node != null; node = node.NextSibling)
            {
                if (node.Name.ToLower() == "login")
                {

                    for (XmlNode userNode = node.FirstChild; userNode != null; userNode = userNode.NextSibling)
                    {
                        // A fresh record is made for each child but added only for user elements,
                        // so a user lacking name or pw keeps null in that field.
                        User newUser = new User();

                        if (userNode.Name.ToLower() == "user")
                        {
                            foreach (XmlNode subNode in userNode.ChildNodes)
                            {
                                if (subNode.Name.ToLower() == "name")
                                    newUser.username = subNode.InnerText;

                                if (subNode.Name.ToLower() == "pw")
                                    newUser.pw = subNode.InnerText;

                                // Element names match in any case, but the value must be exactly
                                // 1: true, or 1 with surrounding whitespace, leaves the flag
                                // false.
                                if (subNode.Name.ToLower() == "allowsysinf")
                                    newUser.systemInformationAllowed = (subNode.InnerText == "1");

                                if (subNode.Name.ToLower() == "allowdiskexp")
                                    newUser.diskExplorerAllowed = (subNode.InnerText == "1");
                            }
                            users.AddLast(newUser);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the login form. A missing username or password, no matching account, or any
        /// exception during session setup all end at loginfailed.html.
        /// </summary>
        public static ObjectType GetDoLogin(string subPath, HttpRequest request, object userData, out Source source)
        {
            // Username and password from GET
            string username = null;
            string password = null;

            try
            {
                username = request.GetParameter("username").ToString();
                password = request.GetParameter("password").ToString();
            }
            catch
            {
            }

            if ((username != null) && (password != null))
            {
                try
                {
                    // Find the username and password in the user database.
                    foreach (User user in users)
                    {
                        // Both fields are compared with string ==, which is ordinal and
                        // case-sensitive.
                        if ((user.username == username) && (user.pw == password))
                        {
                            // Open session
                            Session session = request.server.sessionManager.RegisterSession();

                            session.SetStringValue("username", username);
                            // SecurityValidator later compares this client address with the
                            // address of each secured request.
                            session.SetValue("ip", request.remoteEndPoint.Address);
                            // User is a struct, so the session holds a boxed copy, and later
                            // changes to the users list do not reach sessions that are already
                            // open.
                            session.SetValue("user", user);

                            // Redirect user
                            source = new MovedPermanentlySource("/sec/index.html?sid=" + session.id);

                            // The sid travels in the redirect's query string, and every secured
                            // link built afterwards carries it forward.
                            return ObjectType.File;
                        }
                    }
                }
                catch
                {
                }
            }

            source = FileSource.Get("../pages/loginfailed.html");
            return ObjectType.File;
        }

        /// <summary>
        /// Reads the welcome template as ASCII on each request. When sid names a live session, it
        /// fills the USER and SID placeholders. Otherwise the page is returned with the
        /// placeholders untouched.
        /// </summary>
        public static ObjectType GetWelcomePage(string subPath, HttpRequest request, object userData, out Source source)
        {
            source = null;

            Session session = null;

            try
            {
                session = request.server.sessionManager.GetSession(request.GetParameter("sid").ToString());
            }
            catch
            {
            }

            StreamReader reader = new StreamReader("../pages/sec/index.html", Encoding.ASCII);
            string page = reader.ReadToEnd();
            reader.Dispose();

            // Check login
            if (session != null)
            {
                // Replace username and session ID in page
                page = page.Replace("<!--#USER#-->", session.GetStringValue("username"));
                page = page.Replace("<!--#SID#-->", session.id);
            }

            source = new BinarySource(Encoding.ASCII.GetBytes(page), ContentType.FromType(ContentType.Type.Html));
            return ObjectType.File;
        }

        // Security validator
        public static bool SecurityValidator(object validatorUserData, string subPath, HttpRequest request, object sourceUserData)
        {
            // Hole die Session.
            try
            {
                // Runs for requests to the sec node. It returns true only when the sid names a
                // session whose stored ip equals the caller's address. Any exception on the way,
                // for example from a missing parameter, session or ip value, lands in the catch
                // and denies access.
                Session session = request.server.sessionManager.GetSession(request.GetParameter("sid").ValueToString());

                // Ueberpruefe die IP-Adresse
                if (!((IPAddress)session.GetValue("ip")).Equals(request.remoteEndPoint.Address))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
