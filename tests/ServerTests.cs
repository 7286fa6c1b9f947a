using System;
using System.IO;

using NorvaVio.Server;
using NorvaVio.Server.Sources;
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
            }
        }

        [Fact]
        public void KeepAliveConnectionAnswersTwoRequestsInARow()
        {
            int port;
            using (WelvoNix server = TestServer.Start(out port))
            {
                server.fileSystem.AddSource("a.txt", new GetSourceCallback(FileSource.GetSource), TestServer.root + "/users.xml");
                string request = "GET /a.txt HTTP/1.1\r\nHost: x\r\n\r\n";

                string[] responses = TestServer.Send(port, request + request, 2);

                Assert.All(responses, r => Assert.StartsWith("HTTP/1.1 200 OK", r));
                Assert.All(responses, r => Assert.Contains("Connection:keep-alive", r));
                Assert.All(responses, r => Assert.EndsWith("</login>\n", r));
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
                server.fileSystem.GetNode("err").SetErrorSource(404, TestServer.root + "/pages/sec/test.html");

                Assert.Contains("secured test page", TestServer.Get(port, "/err/x"));
                Assert.Contains("could not be found", TestServer.Get(port, "/other/x"));
            }
        }
    }
}
