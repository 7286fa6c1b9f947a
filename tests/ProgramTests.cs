/*
 * Integration tests of the program's pages, driven as raw HTTP over loopback. The first test
 * starts the built program as a separate process. Every other test takes a server and port from
 * TestServer.StartProgram and disposes it with using. A test logs in, then passes the returned sid
 * as a query parameter on later requests, and checks status lines, headers and HTML fragments. The
 * guard is probed with a missing session, an unknown id, another client address and a user without
 * the right. File tests create a random folder under the temp path and delete it after the server
 * is disposed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    /// The program's pages, served through Program.AddSources with the users of users.xml.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void ProgramStartedAsReadmeSaysAnswersOnPort4000()
        {
            // setsid gives the program its own process group, so the kill in the finally block can
            // signal the whole group by negating the id.
            ProcessStartInfo start = new ProcessStartInfo("setsid", "xvfb-run -a mono SystemBrowser.exe");
            // The program runs from the bin folder under TestServer.root, so relative paths it
            // opens resolve there.
            start.WorkingDirectory = Path.Combine(TestServer.root, "bin");
            start.UseShellExecute = false;
            Process program = Process.Start(start);
            try
            {
                string page = null;
                // Polls up to 60 times, 500 ms apart, which is about 30 s. While the listener is
                // not up yet, the connection fails with a SocketException or IOException and the
                // loop just waits. If every try fails, page stays null and the assertion below
                // fails.
                for (int i = 0; i < 60 && page == null; i++)
                    try
                    {
                        page = TestServer.Get(4000, "/index.html");
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(500);
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(500);
                    }
                Assert.Contains("action=\"/dologin.html\"", page);
            }
            finally
            {
                // A negative id after -- makes kill signal the process group. WaitForExit only
                // waits for kill itself; the check below then gives the program 10 s to end on
                // TERM.
                Process.Start("kill", "-TERM -- -" + program.Id).WaitForExit();
            }
            Assert.True(program.WaitForExit(10000));
        }

        [Fact]
        public void LoginRedirectsToWelcomePageOrAnswersLoginFailed()
        {
            int port;
            using (WelvoNix server = TestServer.StartProgram(out port))
            {
                string sid = TestServer.LogIn(port, "admin", "admin");
                Assert.NotNull(sid);
                string welcome = TestServer.Get(port, "/sec/index.html?sid=" + sid);
                Assert.Contains("Welcome, admin!", welcome);
                Assert.Contains("/sec/diskexplorer.html?sid=" + sid, welcome);

                // Content-Length 29 is exactly the body "username=admin&password=wrong": 14 + 1 +
                // 14 bytes.
                string posted = TestServer.Send(port, "POST /dologin.html HTTP/1.1\r\nHost: x\r\nContent-Type: application/x-www-form-urlencoded\r\n"
                    + "Content-Length: 29\r\nConnection: close\r\n\r\nusername=admin&password=wrong")[0];
                Assert.Contains("Login failed", posted);
                // An unknown user gets no session, so LogIn is expected to return null.
                Assert.Null(TestServer.LogIn(port, "nobody", "admin"));
            }
        }

        [Fact]
        public void GuardAnswersLoginPageWithoutLiveSessionFromSameAddress()
        {
            int port;
            using (WelvoNix server = TestServer.StartProgram(out port))
            {
                string sid = TestServer.LogIn(port, "admin", "admin");

                // Without a sid, and below with an unknown sid, the guard answers the login form
                // instead of the page.
                Assert.Contains("action=\"/dologin.html\"", TestServer.Get(port, "/sec/index.html"));
                Assert.Contains("action=\"/dologin.html\"", TestServer.Get(port, "/sec/index.html?sid=unknown"));
                string fromOther = TestServer.Send(port, "GET /sec/test.html?sid=" + sid + " HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n", 1, true, "127.0.0.2")[0];
                Assert.Contains("action=\"/dologin.html\"", fromOther);
                Assert.Contains("secured test page", TestServer.Get(port, "/sec/test.html?sid=" + sid));
            }
        }

        [Fact]
        public void UserWithoutRightGetsAccessNotPermitted()
        {
            int port;
            using (WelvoNix server = TestServer.StartProgram(out port))
            {
                // guest logs in but lacks the right for the disk explorer, which then answers its
                // own refusal page.
                string sid = TestServer.LogIn(port, "guest", "guest");

                Assert.Contains("Access not permitted", TestServer.Get(port, "/sec/diskexplorer.html?sid=" + sid));

                // Served without the guard, a request without a session gets the same page
                server.fileSystem.AddSource("diskexplorer.html", new GetSourceCallback(DiskExplorer.GetDiskExplorer), null);
                server.fileSystem.AddSource("getfile", new GetSourceCallback(DiskExplorer.GetFile), null);
                server.fileSystem.AddSource("sysinformation.html", new GetSourceCallback(SystemInformation.GetSystemInformation), null);
                // Each page checks the right by itself, so the refusal holds even without the node
                // guard.
                foreach (string page in new string[] { "/diskexplorer.html", "/getfile", "/sysinformation.html" })
                    Assert.Contains("Access not permitted", TestServer.Get(port, page));
            }
        }

        [Fact]
        public void IconsAreJpegsOfShellIconsOrUpJpgAndUnknownIs404()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "file.icontest"), "x");
            int port;
            using (WelvoNix server = TestServer.StartProgram(out port))
            {
                string sid = TestServer.LogIn(port, "admin", "admin");
                // ext takes a file extension, or a prefixed value: folder::: followed by a full
                // path, or up::: for the parent-folder entry.
                string icon = "/sec/geticon?sid=" + sid + "&ext=";
                TestServer.Get(port, "/sec/diskexplorer.html?sid=" + sid + "&path=" + HttpTools.EncodeHttpString(dir, Encoding.UTF8));

                string folder = TestServer.Get(port, icon + HttpTools.EncodeHttpString("folder:::" + Path.Combine(dir, "sub"), Encoding.UTF8));
                Assert.StartsWith("HTTP/1.1 200 OK", folder);
                Assert.Contains("Content-Type:image/jpeg", folder);
                Assert.Contains("Content-Type:image/jpeg", TestServer.Get(port, icon + ".icontest"));
                // The up::: icon is sent unchanged, so its Content-Length equals the size of
                // pages/sec/up.jpg.
                Assert.Contains("Content-Length:" + new FileInfo(TestServer.root + "/pages/sec/up.jpg").Length, TestServer.Get(port, icon + "up:::"));
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, icon + ".unknown"));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SystemInformationListsQueriedObjectsOrQueryException()
        {
            int port;
            using (WelvoNix server = TestServer.StartProgram(out port))
            {
                string page = "/sec/sysinformation.html?sid=" + TestServer.LogIn(port, "admin", "admin");
                // Counts the processor lines of /proc/cpuinfo. ManagementObjectSearcher keeps only
                // the blocks whose first key is processor and builds each path from that first
                // property, so there is one match per processor.
                int processors = File.ReadAllLines("/proc/cpuinfo").Count(l => Regex.IsMatch(l, @"^processor\s*:"));

                string result = TestServer.Get(port, page + "&query=SELECT+*+FROM+Win32_Processor");
                Assert.Equal(processors, Regex.Matches(result, @"root\\cimv2:Win32_Processor\.processor=""\d+""</b><br><div class=""spacer""><i>processor: </i>").Count);
                // The searcher throws "Invalid class" for a class it does not know, and the page
                // prints the message after "Query exception: ".
                Assert.Contains("Query exception: Invalid class", TestServer.Get(port, page + "&query=SELECT+*+FROM+Win32_Nothing"));
                string empty = TestServer.Get(port, page);
                // Without a query the page lists one link per predefined query. Six match here,
                // one per class the searcher handles. The space, * and _ are encoded with
                // lowercase hex, as EncodeHttpString produces.
                Assert.Equal(6, Regex.Matches(empty, "&query=SELECT%20%2a%20FROM%20Win32%5f").Count);
                Assert.Contains("<input name=\"query\"", empty);
            }
        }

        [Fact]
        public void DiskExplorerListsFolderAndSendsItsFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "file.txt"), "file content");
            int port;
            using (WelvoNix server = TestServer.StartProgram(out port))
            {
                string sid = TestServer.LogIn(port, "admin", "admin");
                string explorer = "/sec/diskexplorer.html?sid=" + sid + "&path=";
                string getfile = "/sec/getfile?sid=" + sid + "&file=";
                System.Func<string, string> encode = path => HttpTools.EncodeHttpString(path, Encoding.UTF8);

                string listing = TestServer.Get(port, explorer + encode(dir));
                // The ".." entry links to the parent folder and uses the up::: icon.
                Assert.Contains("&path=" + encode(Path.GetDirectoryName(dir)) + "\"><img src=\"/sec/geticon?sid=" + sid + "&ext=up:::\" border=\"0\">..", listing);
                Assert.Contains("&path=" + encode(Path.Combine(dir, "sub")) + "\">", listing);
                Assert.Contains("getfile?sid=" + sid + "&file=" + encode(Path.Combine(dir, "file.txt")) + "\">", listing);
                Assert.Contains("Directory does not exist", TestServer.Get(port, explorer + encode(dir + "/missing")));

                // getfile sends the file's bytes as the whole body, right after the blank line
                // that ends the headers.
                Assert.EndsWith("\r\n\r\nfile content", TestServer.Get(port, getfile + encode(Path.Combine(dir, "file.txt"))));
                Assert.StartsWith("HTTP/1.1 404", TestServer.Get(port, getfile + encode(Path.Combine(dir, "missing.txt"))));
                string guest = "/sec/getfile?sid=" + TestServer.LogIn(port, "guest", "guest") + "&file=";
                // The guest session is live, but getfile refuses it for lack of the right.
                Assert.Contains("Access not permitted", TestServer.Get(port, guest + encode(Path.Combine(dir, "file.txt"))));
            }
            Directory.Delete(dir, true);
        }
    }
}
