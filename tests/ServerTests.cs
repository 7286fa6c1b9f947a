/*
 * Tests of the WelvoNix server library over loopback TCP. Each test gets a running server and its
 * port from TestServer.Start, or builds one on a free port. It registers sources on
 * server.fileSystem, sends raw HTTP/1.1 text and checks the answers as plain strings. A source is
 * a GetSourceCallback: it receives the sub-path, the parsed HttpRequest and the user data given to
 * AddSource, sets a Source and returns an ObjectType. Several callbacks store the request in a
 * captured local, so the test can inspect what the server parsed. The expected headers have no
 * space after the colon, and the Contains checks depend on that.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using NorvaVio.Server;
using NorvaVio.Server.Sources;
using NorvaVio.Server.Tools;
using Xunit;

namespace SystemBrowser.Tests
{
    /// <summary>
    /// The WelvoNix server library, driven over loopback sockets.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void UnservedPathAnswersDefault404Page()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                string response = TestServer.Get(port, "/nothing");

                Assert.StartsWith("HTTP/1.1 404 Not found", response);
                Assert.Contains("\"/nothing\" could not be found", response);
                // %3Cb%3E decodes to <b>, and the 404 page HTML-escapes the path before echoing
                // it.
                Assert.Contains("\"/&lt;b&gt;x\" could not be found", TestServer.Get(port, "/%3Cb%3Ex"));
            }
        }

        [Fact]
        public void KeepAliveConnectionAnswersTwoRequestsInARow()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                // FileSource.GetSource takes the path of the file to send as its user data, here
                // users.xml.
                server.fileSystem.AddSource("a.txt", new GetSourceCallback(FileSource.GetSource), TestServer.root + "/users.xml");
                string request = "GET /a.txt HTTP/1.1\r\nHost: x\r\n\r\n";
                string padded = "GET /a.txt HTTP/1.1\r\nHost: x\r\nX-Pad: ";
                // Pads the first request to exactly 1022 characters plus the closing CRLF CRLF,
                // 1026 bytes in all. The second request therefore starts just past the first 1024
                // bytes, and both must still be split correctly.
                padded += new string('p', 1022 - padded.Length) + "\r\n\r\n";

                // Both requests go out in one write on one connection, and two responses are
                // expected in order.
                string[] responses = TestServer.Send(port, padded + request, 2);

                Assert.All(responses, r => Assert.StartsWith("HTTP/1.1 200 OK", r));
                Assert.All(responses, r => Assert.Contains("Connection:keep-alive", r));
                // Each body ends with the last line of users.xml, so neither response is cut short
                // or mixed with the other.
                Assert.All(responses, r => Assert.EndsWith("</login>\n", r));

                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    // The timeout turns a server that never answers into a failure instead of a
                    // hang.
                    client.ReceiveTimeout = 5000;
                    byte[] partial = Encoding.ASCII.GetBytes("GET /a.txt HTTP/1.1\r\nHo");
                    client.GetStream().Write(partial, 0, partial.Length);
                    // After a request cut off in a header, the sending side is shut down. The
                    // server is then expected to close the connection without a response, so Read
                    // returns 0, the end of the stream.
                    client.Client.Shutdown(SocketShutdown.Send);
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
            }
        }

        [Fact]
        public void MultiFileSourceOfParentNodeGetsSubPathBelowIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "sec"));
            File.WriteAllText(Path.Combine(dir, "other.txt"), "root file");
            File.WriteAllText(Path.Combine(dir, "sec", "other.txt"), "sec file");
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                server.fileSystem.AddSource("*", new GetSourceCallback(DirectorySource.GetSource), new DirectorySource(dir));
                // Adding sec/x creates a sec node that has no source for other.txt. The request
                // falls back to the root's "*" source with the sub-path sec/other.txt, so the sec
                // file is sent, not the root one.
                server.fileSystem.AddSource("sec/x", new GetSourceCallback(NoSource.GetSource), null);

                Assert.EndsWith("\r\n\r\nsec file", TestServer.Get(port, "/sec/other.txt"));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NodesOwnErrorPageAnswersBelowIt()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                server.fileSystem.AddSource("err/x", new GetSourceCallback(NoSource.GetSource), null);
                // The 404 page is replaced only at the err node and below it. /other/x still gets
                // the default page.
                server.fileSystem.GetNode("err").SetErrorSource(404, TestServer.root + "/pages/sec/test.html");

                Assert.Contains("secured test page", TestServer.Get(port, "/err/x"));
                Assert.Contains("could not be found", TestServer.Get(port, "/other/x"));
            }
        }

        [Fact]
        public void EndPointsCanBeAddedAndRemovedWhileRunning()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                IPEndPoint second = new IPEndPoint(IPAddress.Loopback, TestServer.FreePort());
                server.AddEndPoint(second);
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(second.Port, "/x"));

                server.RemoveEndPoint(second);
                // Once the endpoint is removed its listener is gone, so a connect attempt is
                // refused with a SocketException.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", second.Port).Close());
                server.AddEndPoint(second);
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(second.Port, "/x"));

                server.Stop();
                // Stop followed by Start serves the original endpoint again.
                server.Start();
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, "/x"));
            }
        }

        [Fact]
        public void HttpMethodsHeadOptionsTraceAndLengthRequired()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                server.fileSystem.AddSource("users.xml", new GetSourceCallback(FileSource.GetSource), TestServer.root + "/users.xml");

                // For HEAD the response carries the Content-Length of the file, but nothing
                // follows the blank line.
                string head = TestServer.Send(port, "HEAD /users.xml HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n", 1, false)[0];
                Assert.StartsWith("HTTP/1.1 200 OK", head);
                Assert.Contains("Content-Length:" + new FileInfo(TestServer.root + "/users.xml").Length, head);
                Assert.EndsWith("\r\n\r\n", head);
                Assert.Contains("Allow:GET, POST, HEAD, OPTIONS, TRACE", TestServer.Send(port, "OPTIONS * HTTP/1.1\r\nHost: x\r\n\r\n")[0]);
                // TRACE is expected to echo the request line and headers back in the body.
                Assert.Contains("TRACE /users.xml HTTP/1.1\r\nHost: x\r\nX-Echo: 1", TestServer.Send(port, "TRACE /users.xml HTTP/1.1\r\nHost: x\r\nX-Echo: 1\r\n\r\n")[0]);
                Assert.StartsWith("HTTP/1.1 411 Length required", TestServer.Send(port, "POST /users.xml HTTP/1.1\r\nHost: x\r\n\r\n")[0]);
                // The PUT is answered 501, and its 5-byte body is skipped by its Content-Length.
                // Otherwise "hello" would corrupt the GET that follows on the same connection, and
                // that GET would not answer 200.
                string[] put = TestServer.Send(port, "PUT /users.xml HTTP/1.1\r\nHost: x\r\nContent-Length: 5\r\n\r\nhello"
                    + "GET /users.xml HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n", 2);
                Assert.StartsWith("HTTP/1.1 501 Not implemented", put[0]);
                Assert.StartsWith("HTTP/1.1 200 OK", put[1]);
            }
        }

        [Fact]
        public void ParametersFromUrlPostMultipartAndCookiesAreTypedAndDecoded()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                HttpRequest seen = null;
                GetSourceCallback keep = (string subPath, HttpRequest request, object userData, out Source source) =>
                {
                    seen = request;
                    source = new BinarySource(new byte[] { 1 }, ContentType.FromType(ContentType.Type.Plain));
                    return ObjectType.File;
                };
                server.fileSystem.AddSource("p", keep, null);
                server.fileSystem.AddSource("latin/p", keep, null);
                // Parameters below the latin node are decoded as ISO-8859-1, so %E9 below becomes
                // é, while under the default it would not be that character.
                server.fileSystem.GetNode("latin").defaultEncoding = Encoding.GetEncoding("iso-8859-1");

                // i and f come out typed as int and float, and s as a string: %C3%A9 is é in UTF-8
                // and + is a space. The Accept-Charset entry carries a q with no value and still
                // parses.
                TestServer.Get(port, "/p?i=42&f=1.5&s=caf%C3%A9+x", "Cookie: c=cookie\r\nAccept-Charset: utf-8;q\r\n");
                Assert.Equal("utf-8", seen.acceptedCharsets[0].entry);
                Assert.Equal(42, ((IntParameter)seen.GetParameter("i")).value);
                Assert.Equal(1.5f, ((FloatParameter)seen.GetParameter("f")).value);
                Assert.Equal("café x", ((StringParameter)seen.GetParameter("s")).value);
                Assert.Equal("42", seen.GetParameterAsString("i").value);
                Assert.Equal(42f, seen.GetParameterAsFloat("i").value);
                // rawValue keeps the bytes as they came in the URL, before decoding.
                Assert.Equal("caf%C3%A9+x", Encoding.ASCII.GetString(seen.GetParameterAsBinary("s").rawValue));
                Assert.Equal(ParameterSource.Cookie, seen.GetParameter("c").source);
                Assert.Equal("cookie", seen.GetParameter("c").ToString());
                // A name that was not sent gives null rather than throwing.
                Assert.Null(seen.GetParameterAsInt("missing"));

                TestServer.Get(port, "/latin/p?s=caf%E9");
                Assert.Equal("café", seen.GetParameter("s").ToString());

                // Content-Length 13 is "a=1&b=x%20y&c": 3 + 1 + 7 + 1 + 1 bytes. Post parameters
                // are marked as coming from the content.
                TestServer.Send(port, "POST /p HTTP/1.1\r\nHost: x\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 13\r\n\r\na=1&b=x%20y&c");
                Assert.Equal(ParameterSource.Content, seen.GetParameter("b").source);
                Assert.Equal("x y", seen.GetParameter("b").ToString());

                string big = "big=" + new string('x', 1100000);
                // A body of 1,100,004 bytes is expected to be held in a temp FileStream, and the
                // cast below relies on that. The file must be gone within 5 s of the request.
                TestServer.Send(port, "POST /p HTTP/1.1\r\nHost: x\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: "
                    + big.Length + "\r\n\r\n" + big);
                string temp = ((FileStream)seen.contentStream).Name;
                Assert.True(SpinWait.SpinUntil(() => !File.Exists(temp), 5000));

                string multipart = "--XYZ\r\nContent-Disposition: form-data; name=\"m\"\r\n\r\nmulti value\r\n"
                    + "--XYZ\r\nContent-Disposition: form-data; name=\"n\"\r\n\r\n7\r\n--XYZ--\r\n";
                // Each multipart part becomes a parameter, and the value 7 is typed as an int.
                TestServer.Send(port, "POST /p HTTP/1.1\r\nHost: x\r\nContent-Type: multipart/form-data; boundary=XYZ\r\nContent-Length: "
                    + multipart.Length + "\r\n\r\n" + multipart);
                Assert.Equal("multi value", seen.GetParameter("m").ToString());
                Assert.Equal(7, ((IntParameter)seen.GetParameter("n")).value);
            }
        }

        [Fact]
        public void IfModifiedSinceAnswers304AndRangeAnswers206()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "0123456789");
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                server.fileSystem.AddSource("f.txt", new GetSourceCallback(FileSource.GetSource), file);
                GetSourceCallback tagged = (string subPath, HttpRequest request, object withDate, out Source source) =>
                {
                    SourceInfo info = new SourceInfo();
                    info.eTag = "v1";
                    info.lastModified = File.GetLastWriteTime(file);
                    // The user data picks the check: a date and an ETag, or the ETag alone.
                    HttpRequest.ResponseBodyNeed need = (bool)withDate ? request.IsResponseBodyNeeded(info.lastModified, "v1") : request.IsResponseBodyNeeded("v1");
                    // When the helper does not set a source for the need, the full 4-byte body
                    // "data" is built. The 4 passed here matches that length.
                    if (!HttpRequest.IsResponseBodyNeededTryGetSource(need, ContentType.FromType(ContentType.Type.Plain), 4, info, out source))
                        source = new BinarySource(Encoding.ASCII.GetBytes("data"), ContentType.FromType(ContentType.Type.Plain), info);
                    return ObjectType.File;
                };
                server.fileSystem.AddSource("tag", tagged, false);
                server.fileSystem.AddSource("both", tagged, true);

                // A date equal to the file's last write gives 304 Not modified, and an older date
                // gives 200.
                Assert.StartsWith("HTTP/1.1 304", TestServer.Get(port, "/f.txt", "If-Modified-Since: " + HttpTools.EncodeHttpTime(File.GetLastWriteTime(file)) + "\r\n"));
                Assert.StartsWith("HTTP/1.1 200", TestServer.Get(port, "/f.txt", "If-Modified-Since: " + HttpTools.EncodeHttpTime(new DateTime(2001, 1, 1)) + "\r\n"));
                string range = TestServer.Get(port, "/f.txt", "Range: bytes=2-5\r\n");
                Assert.StartsWith("HTTP/1.1 206", range);
                // The file is 10 bytes, so bytes=2-5 gives the inclusive range 2-5/10 and the body
                // 2345. The suffix form -3 gives the last three bytes, 7-9.
                Assert.Contains("Content-Range:bytes 2-5/10", range);
                Assert.EndsWith("\r\n\r\n2345", range);
                string suffix = TestServer.Get(port, "/f.txt", "Range: bytes=-3\r\n");
                Assert.Contains("Content-Range:bytes 7-9/10", suffix);
                Assert.EndsWith("\r\n\r\n789", suffix);

                // Two ranges answer multipart/byteranges without a Content-Length. Each part has
                // its own Content-Range, and the last boundary is closed with a trailing --.
                string multi = TestServer.Send(port, "GET /f.txt HTTP/1.1\r\nHost: x\r\nRange: bytes=0-1,4-5\r\n\r\n", 1, false)[0];
                string header = multi.Substring(0, multi.IndexOf("\r\n\r\n"));
                Assert.DoesNotContain("Content-Length", header);
                string boundary = Regex.Match(header, @"Content-Type:multipart/byteranges; boundary=(\S+)").Groups[1].Value;
                Assert.Contains("Content-Range:bytes 0-1/10\r\n\r\n01\r\n--" + boundary + "\r\n", multi);
                Assert.EndsWith("Content-Range:bytes 4-5/10\r\n\r\n45\r\n--" + boundary + "--\r\n\r\n", multi);

                // If-None-Match with the current tag "v1" gives 304, and with a stale tag gives
                // 200.
                Assert.StartsWith("HTTP/1.1 304", TestServer.Get(port, "/tag", "If-None-Match: \"v1\"\r\n"));
                Assert.StartsWith("HTTP/1.1 200", TestServer.Get(port, "/tag", "If-None-Match: \"v0\"\r\n"));
                Assert.StartsWith("HTTP/1.1 304", TestServer.Get(port, "/both", "If-Modified-Since: " + HttpTools.EncodeHttpTime(File.GetLastWriteTime(file)) + "\r\n"));
            }
            File.Delete(file);
        }

        [Fact]
        public void FileSystemRemovesSourcesRedirectsToFoldersAndGuardsNodes()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                GetSourceCallback file = new GetSourceCallback(FileSource.GetSource);
                server.fileSystem.AddSource("a.txt", file, TestServer.root + "/users.xml");
                server.fileSystem.AddSource("dir/index.html", file, TestServer.root + "/pages/sec/test.html");
                server.fileSystem.AddSource("safe/index.html", file, TestServer.root + "/pages/sec/test.html");
                // The validator passes only when an ok parameter is present. Otherwise the guard's
                // own source, pages/index.html, is answered instead of the protected page.
                server.fileSystem.GetNode("safe").SetSecurityValidator((validatorUserData, subPath, request, sourceUserData) => request.GetParameter("ok") != null,
                    null, new GetSourceCallback(FileSource.GetSource), TestServer.root + "/pages/index.html");

                Assert.StartsWith("HTTP/1.1 200", TestServer.Get(port, "/a.txt"));
                server.fileSystem.RemoveSource("a.txt");
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, "/a.txt"));

                string moved = TestServer.Get(port, "/dir");
                Assert.StartsWith("HTTP/1.1 301", moved);
                // A folder asked for without its trailing slash is answered with a 301 to the same
                // path with a slash, and /dir/ then serves index.html.
                Assert.Contains("Location:http://127.0.0.1:" + port + "/dir/", moved);
                Assert.Contains("secured test page", TestServer.Get(port, "/dir/"));

                Assert.Contains("action=\"/dologin.html\"", TestServer.Get(port, "/safe/index.html"));
                Assert.Contains("secured test page", TestServer.Get(port, "/safe/index.html?ok=1"));
            }
        }

        [Fact]
        public void DirectorySourceServesFilterMatchesButNoHiddenFilesOrWayOut()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "files", "sub"));
            File.WriteAllText(Path.Combine(dir, "secret.txt"), "secret");
            File.WriteAllText(Path.Combine(dir, "files", "a.txt"), "file a");
            File.WriteAllText(Path.Combine(dir, "files", "my file.txt"), "spaced");
            File.WriteAllText(Path.Combine(dir, "files", "a.dat"), "data");
            File.WriteAllText(Path.Combine(dir, "files", ".hidden.txt"), "hidden");
            File.WriteAllText(Path.Combine(dir, "files", "sub", "b.txt"), "file b");
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                server.fileSystem.CreateNode("files").AddSource("*", new GetSourceCallback(DirectorySource.GetSource),
                    new DirectorySource(Path.Combine(dir, "files"), true, new Regex(@"\.txt$")));

                Assert.EndsWith("\r\n\r\nfile a", TestServer.Get(port, "/files/a.txt"));
                Assert.EndsWith("\r\n\r\nfile b", TestServer.Get(port, "/files/sub/b.txt"));
                Assert.EndsWith("\r\n\r\nspaced", TestServer.Get(port, "/files/my%20file.txt"));
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, "/files/a.dat"));
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, "/files/.hidden.txt"));
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, "/files/../secret.txt"));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SourceInfoAddsHeadersAndCookies()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                SourceInfo info = new SourceInfo();
                info.additionalHeaders = new NameValueCollection();
                info.additionalHeaders.Add("X-Test", "yes");
                info.cookies = new LinkedList<CookieDescriptor>();
                info.cookies.AddLast(new CookieDescriptor("k", "v"));
                server.fileSystem.AddSource("i", new GetSourceCallback(GetSourceWithInfo), info);

                string response = TestServer.Get(port, "/i");
                Assert.Contains("\r\nX-Test:yes\r\n", response);
                // The cookie value is written in quotes in Set-Cookie.
                Assert.Contains("\r\nSet-Cookie:k=\"v\"\r\n", response);
            }
        }

        [Fact]
        public void HtmlSourceWritesNodesWithEscapedAttributes()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                GetSourceCallback form = (string subPath, HttpRequest request, object userData, out Source source) =>
                {
                    HtmlSource page = new HtmlSource("Form");
                    HtmlNode input = page.body.AddSubNode(HtmlObjects.Form("get", "/form")).AddSubNode(HtmlObjects.TextInput("q", request.GetParameter("q").ToString()));
                    input.SetAttribute("Size", "10");
                    // Setting an attribute again replaces its value: "10" + "0" gives 100. The
                    // name comes out lower-cased as size.
                    input.SetAttribute("Size", input.GetAttribute("Size") + "0");
                    source = page;
                    return ObjectType.File;
                };
                server.fileSystem.AddSource("form", form, null);

                // The text input's value is escaped: quotes become &quot;, and < and > become &lt;
                // and &gt;.
                Assert.EndsWith("<body><form method=\"get\" action=\"/form\"><input name=\"q\" value=\"say &quot;hi&quot; &lt;b&gt;\" type=\"text\" size=\"100\"></form></body></html>",
                    TestServer.Get(port, "/form?q=say+%22hi%22+%3Cb%3E"));
            }
        }

        private static ObjectType GetSourceWithInfo(string subPath, HttpRequest request, object info, out Source source)
        {
            // The SourceInfo given to AddSource as user data is passed on to the BinarySource,
            // which adds its headers and cookies to the response.
            source = new BinarySource(Encoding.ASCII.GetBytes("data"), ContentType.FromType(ContentType.Type.Plain), (SourceInfo)info);
            return ObjectType.File;
        }

        [Fact]
        public void SessionsAreRegisteredFoundUnregisteredAndExpire()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                Session session = server.sessionManager.RegisterSession();
                session.SetValue("v", 5);
                Assert.Same(session, server.sessionManager.GetSession(session.id));
                Assert.Equal(5, server.sessionManager.GetSession(session.id).GetValue("v"));
                server.sessionManager.UnregisterSession(session.id);
                Assert.Null(server.sessionManager.GetSession(session.id));

                Exception failure = null;
                Thread[] threads = new Thread[4];
                // Four threads each register and unregister 5000 sessions at once. Any exception
                // is kept in failure, and afterwards the manager must be empty.
                for (int t = 0; t < threads.Length; t++)
                {
                    threads[t] = new Thread(() =>
                    {
                        try
                        {
                            for (int i = 0; i < 5000; i++)
                                server.sessionManager.UnregisterSession(server.sessionManager.RegisterSession().id);
                        }
                        catch (Exception e)
                        {
                            failure = e;
                        }
                    });
                    threads[t].Start();
                }
                foreach (Thread thread in threads)
                    thread.Join();
                Assert.Null(failure);
                Assert.Empty(server.sessionManager);

                ManualResetEvent expired = new ManualResetEvent(false);
                // Registers under a given id. With the lifetime set to 0 the session must expire
                // and fire OnDispose within 15 s, after which it can no longer be found.
                server.sessionManager.RegisterSession("short").OnDispose += s => expired.Set();
                server.sessionManager.sessionLifetime = 0;
                Assert.True(expired.WaitOne(15000));
                Assert.Null(server.sessionManager.GetSession("short"));
            }
        }

        [Fact]
        public void LogWritesSourcesServerStartStopAndRequestsToStreamAndEvent()
        {
            int port = TestServer.FreePort();
            MemoryStream stream = new MemoryStream();
            List<string> lines = new List<string>();
            using (WelvoNix server = new WelvoNix(new IPEndPoint(IPAddress.Loopback, port)))
            {
                // The stream and the event are attached before Start, so "Source added" and
                // "Server started" are captured too.
                server.log.SetLoggingStream(stream);
                // Log entries can arrive on server threads, so lines is locked wherever it is
                // used.
                server.log.OnAddLogEntry += text => { lock (lines) lines.Add(text); };
                server.fileSystem.AddSource("a.txt", new GetSourceCallback(FileSource.GetSource), TestServer.root + "/users.xml");
                server.Start();
                TestServer.Get(port, "/a.txt");
                // Waits for the request's log entry with its 200 status, because the entry can be
                // written after the response reaches the client.
                Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Exists(l => l.Contains("<- \"GET /a.txt HTTP/1.1\"") && l.Contains(" - 200 ")); }, 5000));
                server.Stop();
            }
            string log = Encoding.ASCII.GetString(stream.ToArray());
            Assert.Contains("Source added at \"/a.txt\"", log);
            Assert.Contains("Server started", log);
            Assert.Contains("GET /a.txt", log);
            Assert.Contains("Server stopped", log);
            Assert.Contains(lines, l => l.EndsWith("Server stopped"));
        }

        [Fact]
        public void ContentTypesFromDefaultsFileMimeAndType()
        {
            string file = Path.GetTempFileName();
            // Each line lists extensions separated by commas, then a tab, then the MIME type.
            File.WriteAllText(file, "abc,abd\tapplication/x-abc\n");
            // ContentType keeps these mappings in static state, so they last for the rest of the
            // test run.
            ContentType.LoadFileExtensionsFromFile(file);
            ContentType.AddFileExtension("xyz", "application/x-xyz");
            File.Delete(file);

            // Extensions match without regard to case, so .ABD finds the entry for abd.
            Assert.Equal("application/x-abc", ContentType.FromFileName("f.ABD").GetMime());
            Assert.Equal("application/x-xyz", ContentType.FromExtension(".xyz").GetMime());
            Assert.Equal("text/html", ContentType.FromFileName("index.html").GetMime());
            // A missing extension, a trailing dot or an unknown extension all fall back to
            // text/plain.
            Assert.Equal("text/plain", ContentType.FromFileName("noextension").GetMime());
            Assert.Equal("text/plain", ContentType.FromFileName("noextension.").GetMime());
            Assert.Equal("text/plain", ContentType.FromExtension("unknown").GetMime());
            Assert.True(ContentType.FromMIME("image/jpeg") == ContentType.Type.Jpeg);
            Assert.True(ContentType.FromType(ContentType.Type.Png) != ContentType.FromMIME("image/gif"));
        }

        [Fact]
        public void HttpToolsEncodeAndDecodeUrlHtmlAndTimes()
        {
            // Encoding uses lowercase hex and encodes / too; é becomes its two UTF-8 bytes.
            Assert.Equal("a%20b%2f%c3%a9", HttpTools.EncodeHttpString("a b/é", Encoding.UTF8));
            // Decoding accepts uppercase hex and turns + into a space. A lone % with no hex digits
            // after it stays as it is.
            Assert.Equal("a b/é", HttpTools.DecodeHttpString("a+b%2F%C3%A9", Encoding.UTF8));
            Assert.Equal("tab\there", HttpTools.DecodeHttpString(HttpTools.EncodeHttpString("tab\there", Encoding.UTF8), Encoding.UTF8));
            Assert.Equal("100%", HttpTools.DecodeHttpString("100%", Encoding.UTF8));
            // EncodeHtmlString keeps < and > as they are and writes é and € as the decimal
            // references 233 and 8364.
            Assert.Equal("<b>&#233;&#8364;</b>", HttpTools.EncodeHtmlString("<b>é€</b>"));

            DateTime time = new DateTime(2026, 12, 11, 7, 5, 9, DateTimeKind.Utc);
            Assert.Equal("Fri, 11 Dec 2026 07:05:09 GMT", HttpTools.EncodeHttpTime(time));
            // Compared after ToUniversalTime, so the check holds whether the decoded value is
            // local or UTC.
            Assert.Equal(time, HttpTools.DecodeHttpTime("Fri, 11 Dec 2026 07:05:09 GMT").ToUniversalTime());

            // A0 is 10 × 16 + 0 = 160, and DecToHex writes it back in lowercase.
            Assert.Equal(160, GeneralTools.HexToDec("A0"));
            Assert.Equal("a0", GeneralTools.DecToHex(160));
            // Times 900 ms apart count as equal but 1 s apart do not, in line with HTTP dates,
            // which carry whole seconds.
            Assert.True(GeneralTools.DatesEqual(time, time.AddMilliseconds(900)));
            Assert.False(GeneralTools.DatesEqual(time, time.AddSeconds(1)));
        }
    }
}
