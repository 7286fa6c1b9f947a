using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using NorvaVio.Server;

namespace SystemBrowser.Tests
{
    /// <summary>
    /// Starts WelvoNix servers on free loopback ports and talks HTTP to them over real sockets.
    /// </summary>
    internal static class TestServer
    {
        /// <summary>
        /// Repository root.
        /// </summary>
        public static readonly string root;

        /// <summary>
        /// Sets the working folder below the repository root, so that the program's "../pages" and "../users.xml"
        /// resolve, and loads the users as Program.Main does.
        /// </summary>
        static TestServer()
        {
            root = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, so it is trimmed before each step up; otherwise
            // GetDirectoryName returns the same folder and the loop never advances. If no ancestor
            // holds users.xml, root becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "users.xml")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // Must come before LoadUsers, whose relative path resolves against this folder.
            Directory.SetCurrentDirectory(Path.Combine(root, "tests"));
            Login.LoadUsers("../users.xml");
        }

        /// <summary>
        /// Returns a TCP port that is free on 127.0.0.1.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopped so that the server can bind this same port.
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Creates a server listening on a free loopback port; sources are added by the caller.
        /// </summary>
        public static WelvoNix Start(out int port)
        {
            port = FreePort();
            WelvoNix server = new WelvoNix(new IPEndPoint(IPAddress.Loopback, port));
            server.Start();
            return server;
        }

        /// <summary>
        /// Creates a server with the program's sources on a free loopback port.
        /// </summary>
        public static WelvoNix StartProgram(out int port)
        {
            WelvoNix server = Start(out port);
            Program.AddSources(server);
            return server;
        }

        /// <summary>
        /// Logs in through /dologin.html and returns the session id of the redirect, or null.
        /// </summary>
        public static string LogIn(int port, string username, string password)
        {
            // Values are not URL-encoded, so callers pass query-safe text.
            string response = Get(port, "/dologin.html?username=" + username + "&password=" + password);
            int sid = response.IndexOf("Location:/sec/index.html?sid=");
            // 29 is the length of "Location:/sec/index.html?sid="; the header always ends in
            // "\r\n\r\n", so the end search succeeds.
            return sid < 0 ? null : response.Substring(sid + 29, response.IndexOf("\r\n", sid) - sid - 29);
        }

        /// <summary>
        /// Sends the raw request text on one connection and reads the given number of responses.
        /// </summary>
        /// <param name="withBody">False for a response to HEAD, which announces a length but sends no body: what
        /// follows the header is read until the server closes the connection.</param>
        /// <param name="from">Local address to connect from, 127.0.0.1 when null.</param>
        public static string[] Send(int port, string request, int responses = 1, bool withBody = true, string from = null)
        {
            // Binding the local end first lets "from" pick the source address; port 0 leaves the
            // source port to the system.
            using (TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from ?? "127.0.0.1"), 0)))
            {
                client.Connect(IPAddress.Loopback, port);
                // 10000 ms, so a stalled server fails the read instead of hanging the test.
                client.ReceiveTimeout = 10000;
                Stream stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(request);
                stream.Write(data, 0, data.Length);

                string[] result = new string[responses];
                for (int i = 0; i < responses; i++)
                    result[i] = ReadResponse(stream, withBody);
                return result;
            }
        }

        /// <summary>
        /// GETs a path on its own connection and returns header and body as text.
        /// </summary>
        public static string Get(int port, string path, string headers = "")
        {
            return Send(port, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n" + headers + "Connection: close\r\n\r\n")[0];
        }

        private static string ReadResponse(Stream stream, bool withBody)
        {
            MemoryStream buffer = new MemoryStream();
            // Reads one byte at a time so nothing past this header is taken from the stream, which
            // pipelined responses need.
            while (!Encoding.ASCII.GetString(buffer.ToArray()).EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed inside the header: " + Encoding.ASCII.GetString(buffer.ToArray()));
                buffer.WriteByte((byte)b);
            }
            string header = Encoding.ASCII.GetString(buffer.ToArray());

            // Without Content-Length the body is taken as empty; a repeated header keeps the last
            // value.
            int length = 0;
            foreach (string line in header.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());

            // Reads to the close, so any later response on this connection ends up in this string.
            if (!withBody)
                return header + new StreamReader(stream).ReadToEnd();

            byte[] body = new byte[length];
            for (int read = 0; read < body.Length; )
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                    throw new IOException("Connection closed inside the body");
                read += n;
            }
            return header + Encoding.UTF8.GetString(body);
        }
    }
}
