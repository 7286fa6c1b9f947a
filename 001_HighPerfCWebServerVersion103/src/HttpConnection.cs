using System;
using System.Net.Sockets;
using System.Threading;

namespace NorvaVio.Server
{
    /// <summary>
    /// Client http connection
    /// </summary>
    public sealed class HttpConnection
    {
        /// <summary>
        /// Default connection timeout
        /// </summary>
        private const Int32 defaultTimeout = 60;
        /// <summary>
        /// Upper bound in seconds for the timeout setter; larger values are cut down to this.
        /// </summary>
        private const Int32 maxTimeOut = 300; 

        /// <summary>
        /// Creates a new instance of a client http connection which uses the servers configuration.
        /// </summary>
        /// <param name="server">Server instance</param>
        /// <param name="socket">Client connection socket</param>
        internal HttpConnection(WelvoNix server, ExtendedSocket socket)
        {
            // Taken before the argument checks, so a constructor that throws still uses up an id.
            // Interlocked keeps ids distinct across concurrent constructions.
            _id = Interlocked.Increment(ref curConnectionId);

            if (server == null)
                throw new Exception("No server handle passed to the constructor");
            else
                _server = server;

            if (socket == null)
                throw new Exception("No socket passed to the constructor");
            else
                _socket = socket;
            // Turns off Nagle buffering so small response writes go out at once.
            _socket.NoDelay = true;

            // Registered only after both checks pass; Close removes the connection again.
            server.idleConnectionHandler.AddConnection(this);
       }

        /// <summary>
        /// Gets the server instance to which this connection is bind to.
        /// </summary>
        public WelvoNix server
        {
            get{ return _server; }
        }

        /// <summary>
        /// Gets the socket of the connection.
        /// </summary>
        internal ExtendedSocket socket
        {
            // Every read of this property counts as activity and moves lastSocketAccessTime
            // forward. Code that must not touch that time reads _socket.
            get
            {
                if (_socket != null)
                    lastSocketAccessTime = DateTime.Now;

                return _socket;
            }
        }

        /// <summary>
        /// Gets the last socket access time
        /// </summary>
        public DateTime lastSocketAccessTime = DateTime.Now;

        /// <summary>
        /// Specifies whether data is available to read or not.
        /// </summary>
        public Boolean dataAvailable
        {
            // Reads _socket directly, so polling for data does not refresh lastSocketAccessTime.
            get { return _socket.Available > 0; }
        }

        #region timeout

        /// <summary>
        /// Gets / sets timeout value of connection in seconds.
        /// </summary>
        public Int32 timeout
        {
            get { return _timeout; }
            set
            {
                // Clamps to 0..maxTimeOut, e.g. -5 becomes 0 and 400 becomes 300.
                if (value < 0)
                    _timeout = 0;
                else if (value > maxTimeOut)
                    _timeout = maxTimeOut;
                else
                    _timeout = value;
            }
        }

        /// <summary>
        /// Actual timeout value of connection. The value may be different from the timeout property
        /// since the client can force an different timeout by itself by
        /// sending a corresponding value in an additional http header.
        /// </summary>
        private Int32 _timeout = defaultTimeout;

        #endregion

        /// <summary>
        /// Gets the socket state of the connection
        /// </summary>
        public SocketState state
        {
            get { return _socket.socketState; }
        }

        /// <summary>
        /// Gets if the socket was shut down
        /// </summary>
        public Boolean socketShutDown
        {
            // True once Close has run, because Close sets _socket to null.
            get { return _socket == null; }
        }

        /// <summary>
        /// Gets if connection is handling requests or not.
        /// </summary>
        public Boolean handlingRequests
        {
            get { return _handlingRequests; }
        }

        /// <summary>
        /// Last id of http request
        /// </summary>
        public Int32 lastProcessedRequestId = 0;

        /// <summary>
        /// Last used request id
        /// </summary>
        private Int32 lastUsedRequestId = 0;

        /// <summary>
        /// Handles the data made available to handle eg deal with requests.
        /// </summary>
        internal void Handle()
        {
            // Every exception is swallowed here, so Handle never throws to its caller.
            try
            {
                // Goes through the property, so each call refreshes lastSocketAccessTime even when
                // no data is waiting.
                if (socket == null)
                    return;

                // Only one request is handled per call; the caller has to call again for further
                // pipelined data.
                if (_socket.Available > 0)
                {
                    lock(this)
                        _handlingRequests = true;

                    try
                    {
                        // Request ids on each connection start at 1.
                        HttpRequest request = new HttpRequest(this, Interlocked.Increment(ref lastUsedRequestId));

                        // prevent integer overflow
                        if (lastUsedRequestId == Int32.MaxValue - 50)
                            lastUsedRequestId = 0;

                        request.Handle();
                    }
                    catch
                    {
                        // Any failure while handling the request closes the whole connection.
                        Close();
                    }
                }
                else
                    lock(this)
                        _handlingRequests = false;

            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes all connections and resources which were allocated by this connection.
        /// </summary>
        public void Close()
        {
            try
            {
                // Cleared before the lock, so handlingRequests reads false even if closing fails
                // later.
                _handlingRequests = false;

                // On a second Close _socket is null, lock throws, and the outer catch turns the
                // call into a no-op.
                lock (_socket)
                {
                    if (_socket != null)
                    {
                        try
                        {
                            // false means the socket cannot be reused after disconnecting.
                            _socket.Disconnect(false);
                        }
                        catch (SocketException)
                        {
                            // The peer has already reset the connection
                        }
                        _socket.Close();
                    }
                    // From here on socketShutDown is true.
                    _socket = null;
                }
                
                // Runs only after the socket is closed.
                server.idleConnectionHandler.RemoveConnection(this);
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Gets ID
        /// </summary>
        public Int32 id
        {
            get { return _id; }
        }

        /// <summary>
        /// Connection IDs counter
        /// </summary>
        static int curConnectionId;

        #region Variables

        WelvoNix _server;
        ExtendedSocket _socket;
        Boolean _handlingRequests;
        Int32 _id;
        #endregion
    }
}
