using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace NorvaVio.Server
{
    //End point used to listen to incomming connections from a client
    internal sealed class EndPointListener : IDisposable
    {

        public IPEndPoint endPoint
        {
            get
            {
                //Mono binds the IPv6 socket to an IPv4 end point as IPv4-mapped address: report the IPv4 one
                IPEndPoint localEndPoint = (IPEndPoint)socket.LocalEndPoint;
                // The port is kept; only the address changes form.
                return localEndPoint.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(localEndPoint.Address.MapToIPv4(), localEndPoint.Port) : localEndPoint;
            }
        }

        //Construction
        //*****************************
        public EndPointListener(WelvoNix server, IPEndPoint localEndPoint)
        {
            // Both arguments are required before any socket is created.
            if (server == null)
            {
                throw new Exception("No server handle passed to the constructor");
            }
            if (localEndPoint == null)
            {
                throw new Exception("No local end point passed to the constructor");
            }

            this.server = server;

            //Try listening with both IPv6 and IPv4 protocols (if not possible switch to IPv4)
            try
            {
                // With DualMode set, the single IPv6 socket also accepts IPv4 clients.
                socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                socket.DualMode = true;
                SetDebugOption();
                socket.Bind(localEndPoint);
            }
            catch
            {
                // The half-built IPv6 socket is closed before the fallback, so its handle is not
                // left open.
                if (socket != null)
                    socket.Close();
                // If binding the IPv4 socket also fails, the exception reaches the caller.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                SetDebugOption();
                socket.Bind(localEndPoint);
            }
            
            // Up to 10 connections may wait in the backlog before being accepted.
            socket.Listen(10);
        }

        //Turns on the socket's debug option where the platform allows it (it may need privileges)
        private void SetDebugOption()
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);
            }
            catch (SocketException)
            {
            }
        }

        public void Dispose()
        {
            // The listen thread is stopped first (waiting up to 500 ms), so it is no longer
            // polling when the socket is closed.
            Stop(500);

            if (socket != null)
            {
                if (socket.Connected)
                {
                    socket.Disconnect(false);
                }
                socket.Close();
                socket = null;
            }
        }

        //Listener operation
        //*****************************
        public void Start()
        {
            lock (this)
            {
                // The flag is checked under the lock, so repeated Start calls never create a
                // second listen thread.
                if (!listening)
                {
                    listening = true;
                    listenThread = new Thread(ListenThread);
                    listenThread.Start();
                }
            }
        }
        /// <summary>
        /// Stops the listening operation and waits up to maxWaitTime milliseconds for the all the requests to stop.
        /// If the requests don't stop in time, they will be terminated
        /// </summary>
        /// <param name="maxWaitTime">Time to wait for the requests to terminate gracefully in miliseconds</param>
        public void Stop(int maxWaitTime)
        {
            //Make sure the close doesn't crash the server
            try
            {
                lock (this)
                {
                    listening = false;
                }

                // If Start was never called, listenThread is null and the resulting exception is
                // swallowed by the catch below.
                listenThread.Join(maxWaitTime);
                if (listenThread.ThreadState == System.Threading.ThreadState.Running)
                {
                    listenThread.Abort();
                }
            }
            catch
            {
                //Do nothing
            }
        }

        //Listener thread
        private void ListenThread() //Thread in which the listen operation is processed
        {
            while (listening)
            {
                try
                {
                    // A zero timeout makes Poll return immediately. Readability on a listening
                    // socket means a connection is pending, so Accept does not block. All pending
                    // connections are drained before the thread sleeps.
                    while (socket.Poll(0, SelectMode.SelectRead))
                    {
                        ExtendedSocket clientSocket = ExtendedSocket.FromSocket(socket.Accept());
                        new HttpConnection(server, clientSocket);
                    }
                    Thread.Sleep(20); //So the CPU won't get a heavy load when not needed

                }
                catch
                {
                    //Do not stop the thread if an exception occurs
                }
            }
        }

        private WelvoNix server;
        private bool listening;
        private Thread listenThread;
        private Socket socket;
    }
}
