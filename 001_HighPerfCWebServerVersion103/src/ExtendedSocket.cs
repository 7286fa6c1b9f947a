using System;
using System.Net;
using System.Net.Sockets;

namespace NorvaVio.Server
{
    /// <summary>
    /// Client connection socket which keeps track of the state of its pending operations.
    /// </summary>
    internal sealed class ExtendedSocket
    {
        /// <summary>
        /// Wraps a socket that was just accepted.
        /// </summary>
        /// <param name="socket">Accepted client socket</param>
        /// <returns>The wrapped socket, in handshake state</returns>
        public static ExtendedSocket FromSocket(Socket socket)
        {
            return new ExtendedSocket(socket);
        }

        /// <summary>
        /// Creates a new instance wrapping the passed socket.
        /// </summary>
        /// <param name="socket">Client socket</param>
        private ExtendedSocket(Socket socket)
        {
            // The wrapper always holds a socket, so its members never check for null.
            if (socket == null)
                throw new Exception("No socket passed to the constructor");

            _socket = socket;
        }

        /// <summary>
        /// Gets the state of the socket: handshake until the first receive starts, then receiving or sending
        /// while such an operation is pending and idle when it has ended.
        /// </summary>
        public SocketState socketState
        {
            get { return _socketState; }
        }

        /// <summary>
        /// Gets / sets whether the Nagle algorithm is disabled.
        /// </summary>
        public Boolean NoDelay
        {
            get { return _socket.NoDelay; }
            set { _socket.NoDelay = value; }
        }

        /// <summary>
        /// Gets the number of bytes available to read.
        /// </summary>
        public Int32 Available
        {
            get { return _socket.Available; }
        }

        /// <summary>
        /// Gets the local end point.
        /// </summary>
        public EndPoint LocalEndPoint
        {
            get { return _socket.LocalEndPoint; }
        }

        /// <summary>
        /// Gets the remote end point.
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get { return _socket.RemoteEndPoint; }
        }

        /// <summary>
        /// Begins to receive data asynchronously.
        /// </summary>
        public IAsyncResult BeginReceive(Byte[] buffer, Int32 offset, Int32 size, SocketFlags socketFlags, AsyncCallback callback, Object state)
        {
            // The state is set before the receive is started, so a watcher never sees Idle while
            // the operation is pending.
            _socketState = SocketState.Receiving;
            return _socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        /// <summary>
        /// Ends a pending asynchronous receive.
        /// </summary>
        /// <returns>Number of bytes received</returns>
        public Int32 EndReceive(IAsyncResult asyncResult)
        {
            try
            {
                return _socket.EndReceive(asyncResult);
            }
            finally
            {
                // Resetting in finally returns the state to Idle even when the receive fails.
                _socketState = SocketState.Idle;
            }
        }

        /// <summary>
        /// Receives data synchronously.
        /// </summary>
        /// <returns>Number of bytes received</returns>
        public Int32 Receive(Byte[] buffer, Int32 size, SocketFlags socketFlags)
        {
            // A synchronous receive is reported as Receiving only while the call blocks.
            _socketState = SocketState.Receiving;
            try
            {
                return _socket.Receive(buffer, size, socketFlags);
            }
            finally
            {
                _socketState = SocketState.Idle;
            }
        }

        /// <summary>
        /// Begins to send data asynchronously.
        /// </summary>
        public IAsyncResult BeginSend(Byte[] buffer, Int32 offset, Int32 size, SocketFlags socketFlags, AsyncCallback callback, Object state)
        {
            // The state is set before the send is started, for the same reason as in BeginReceive.
            _socketState = SocketState.Sending;
            return _socket.BeginSend(buffer, offset, size, socketFlags, callback, state);
        }

        /// <summary>
        /// Ends a pending asynchronous send.
        /// </summary>
        /// <returns>Number of bytes sent</returns>
        public Int32 EndSend(IAsyncResult asyncResult)
        {
            try
            {
                return _socket.EndSend(asyncResult);
            }
            finally
            {
                // Resetting in finally returns the state to Idle even when the send fails.
                _socketState = SocketState.Idle;
            }
        }

        /// <summary>
        /// Sends data synchronously.
        /// </summary>
        /// <returns>Number of bytes sent</returns>
        public Int32 Send(Byte[] buffer)
        {
            _socketState = SocketState.Sending;
            try
            {
                return _socket.Send(buffer);
            }
            finally
            {
                _socketState = SocketState.Idle;
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="reuseSocket">Whether the socket can be reused</param>
        public void Disconnect(Boolean reuseSocket)
        {
            // This shuts the connection down without releasing the socket; Close does the release.
            _socket.Disconnect(reuseSocket);
        }

        /// <summary>
        /// Releases the socket's resources.
        /// </summary>
        public void Close()
        {
            _socket.Close();
        }

        #region Variables

        Socket _socket;
        /// <summary>
        /// The state stays Handshake until the first receive or send begins. It is volatile because
        /// other threads read it through socketState while operations change it.
        /// </summary>
        volatile SocketState _socketState = SocketState.Handshake;

        #endregion
    }
}
