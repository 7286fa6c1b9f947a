using NorvaVio.Server;
using Xunit;

namespace SystemBrowser.Tests
{
    /// <summary>
    /// The program's pages, served through Program.AddSources with the users of users.xml.
    /// </summary>
    public class ProgramTests
    {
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

                string posted = TestServer.Send(port, "POST /dologin.html HTTP/1.1\r\nHost: x\r\nContent-Type: application/x-www-form-urlencoded\r\n"
                    + "Content-Length: 29\r\nConnection: close\r\n\r\nusername=admin&password=wrong")[0];
                Assert.Contains("Login failed", posted);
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
                string sid = TestServer.LogIn(port, "guest", "guest");

                Assert.Contains("Access not permitted", TestServer.Get(port, "/sec/diskexplorer.html?sid=" + sid));
            }
        }
    }
}
