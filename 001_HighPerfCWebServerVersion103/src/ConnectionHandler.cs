using System;
using System.Threading;
using System.Collections.Generic;

namespace NorvaVio.Server
{
    /// <summary>
    /// Watches the http connections and handles pending requests or closes idle connections.
    /// </summary>
    internal sealed class ConnectionHandler : IDisposable
    {
        /// <summary>
        /// Constructs server connection idle list and starts the manager thread
        /// </summary>
        public ConnectionHandler()
        {
            // The manager thread starts here, so connections added right after construction are
            // already being watched.
            httpThreadManager = new Thread(HttpThreadManager);
            httpThreadManager.Start();
        }

        /// <summary>
        /// Destructs the server connection idle list.
        /// </summary>
        ~ConnectionHandler()
        {
            Dispose();
        }

        /// <summary>
        /// Releases all resources and aborts the manager thread. 
        /// </summary>
        public void Dispose()
        {
            // running is written under this lock, but the loop reads it without the lock at the
            // top of each pass.
            lock (this)
                running = false;

            // Waits at most 100 ms for the loop to see running is false. A thread still running
            // after that is aborted.
            httpThreadManager.Join(100);
            if(httpThreadManager.ThreadState == ThreadState.Running)
                httpThreadManager.Abort();
        }

        /// <summary>
        /// Adds a http connection to the idle list.
        /// </summary>
        /// <param name="connection">Connection instance</param>
        public void AddConnection(HttpConnection connection)
        {
            lock (connections)
                connections.AddLast(connection);
        }

        /// <summary>
        /// Removes a connection from the idle list.
        /// </summary>
        /// <param name="connection">Connection instance to remove.</param>
        public void RemoveConnection(HttpConnection connection)
        {
            lock (connections)
                connections.Remove(connection);
        }

        #region Manager Thread

        /// <summary>
        /// Polls all connections roughly every 50 ms. A connection with data and no request in
        /// progress is handled on this thread. Any other connection is closed once it has been
        /// untouched longer than its state allows.
        /// </summary>
        private void HttpThreadManager()
        {
            while(running)
            {
                try
                {
                    List<HttpConnection> currentConnections;
                    // Works on a copy, so Handle and Close run without holding the list lock. This
                    // also lets adds and removals during a pass leave the enumeration intact.
                    lock (connections)
                        currentConnections = new List<HttpConnection>(connections);
                    foreach (HttpConnection con in currentConnections)
                        try
                        {
                            // The timeout depends on the socket state: the connection's own
                            // timeout when idle, receiveTimeout during handshake, sendTimeout
                            // otherwise. Elapsed time is truncated to whole seconds. So a
                            // handshake socket untouched for 10.9 s is kept, and one untouched for
                            // 11 s is closed.
                            if (!con.handlingRequests && con.dataAvailable)
                                    con.Handle();
                            else
                            {
                                // Connection was idle to long
                                if ((Int32)(DateTime.Now - con.lastSocketAccessTime).TotalSeconds > (con.state == SocketState.Idle ? con.timeout : con.state == SocketState.Handshake ? receiveTimeout : sendTimeout))
                                {
                                    // The connection is removed before its close is queued, so the
                                    // next pass cannot queue it twice. Closing on the thread pool
                                    // keeps a slow close from stalling the loop.
                                    lock (connections)
                                        connections.Remove(con);
                                    ThreadPool.QueueUserWorkItem(new WaitCallback(EndHttpConnectionThread), con);
                                }
                            }
                        }
                        catch
                        {
                            // Any exception while checking or handling a connection drops it in
                            // the same way as a timeout.
                            lock (connections)
                                connections.Remove(con);
                            ThreadPool.QueueUserWorkItem(new WaitCallback(EndHttpConnectionThread), con);
                        }
                    Thread.Sleep(50);
                }
                catch
                {
                    // ignore
                }
            }
        }

        private void CreateHttpConnectionThread(Object connection)
        {
            try
            {
                ((HttpConnection)connection).Handle();
            }
            catch
            {
                //ignore
            }
        }

        private void EndHttpConnectionThread(Object connection)
        {
            try
            {
                ((HttpConnection)connection).Close();
            }
            catch
            {
                //ignore
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Both values are in seconds. They apply to connections in handshake state and to those in
        /// receiving or sending state.
        /// </summary>
        const Int32 receiveTimeout = 10, sendTimeout = 10;
        Thread httpThreadManager;
        LinkedList<HttpConnection> connections = new LinkedList<HttpConnection>();
        Boolean running = true;

        #endregion
    }
}
