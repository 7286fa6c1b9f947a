using System;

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
    }
}
