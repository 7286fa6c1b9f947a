using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace NorvaVio.Server
{
    /// <summary>
    /// Main class which wraps the whole server. The class can handle multiple end points.
    /// An end point consists of an IP address and a port.
    /// </summary>
    public class WelvoNix : IDisposable
    {
        #region Properties

        /// <summary>
        /// Container containing idle connections
        /// </summary>
        internal ConnectionHandler idleConnectionHandler
        {
            get { return _idleConnectionHandler; }
        }

        /// <summary>
        /// Gets the file system instance.
        /// </summary>
        public FileSystem fileSystem
        {
            get { return _fileSystem; }
        }

        /// <summary>
        /// Gets / sets server name.
        /// </summary>
        public String serverName
        {
            get { return _serverName; }
            set
            {
                // value must not be null. An empty name gives just the product token.
                if (value.Length > 0)
                    _serverName = value + " @ WelvoNix/0.01a";
                else
                    _serverName = "WelvoNix/0.01a";

                // The constructor assigns serverName before _log exists, so that first assignment
                // is not logged.
                if (_log != null)
                    _log.WriteLine("New server name: " + _serverName, true);
            }
        }

        /// <summary>
        /// Application session manager instance
        /// </summary>
        public SessionManager sessionManager
        {
            get{ return _sessionManager; }
        }

        /// <summary>
        /// Log instance
        /// </summary>
        public Log log
        {
            get { return _log; }
        }
        #endregion

        /// <summary>
        /// Creates a new server instance and adds default http header fields
        /// </summary>
        public WelvoNix()
        {
            serverName = "";

            _log = new Log(this);
            _fileSystem = new FileSystem(this);

            // Set default extensions
            if (!ContentType.AreExtensionsSet())
                ContentType.LoadDefaultFileExtensions();

            _idleConnectionHandler = new ConnectionHandler();
        }

        /// <summary>
        /// Constructor to directly open a server on a given end point.
        /// </summary>
        /// <param name="endPoint">End point to listen on.</param>
        public WelvoNix(IPEndPoint endPoint)
            : this()
        {
            AddEndPoint(endPoint);
        }

        /// <summary>
        /// Destructor releases all resources.
        /// </summary>
        ~WelvoNix()
        {
            // Dispose suppresses finalization, so after an explicit Dispose this finalizer does
            // not run again.
            Dispose();
        }

        /// <summary>
        /// Releases all resources and stops all server side processing and all connections will be closed.
        /// </summary>
        public void Dispose()
        {
            // Stop runs first so connections and listeners are stopped before the listeners are
            // disposed.
            Stop();

            foreach (EndPointListener e in endPoints)
                e.Dispose();

            sessionManager.Dispose();
            _log.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds a new end point listener to the server. The listener will direclty be activated when the server is already running.
        /// </summary>
        /// <param name="endPoint">New End Point where the server shall listen on.</param>
        public void AddEndPoint(IPEndPoint endPoint)
        {
            // An end point that is already registered is ignored.
            foreach (EndPointListener e in endPoints)
                if (e.endPoint.Equals(endPoint))
                    return;

            EndPointListener newEPL = new EndPointListener(this, endPoint);
            endPoints.AddLast(newEPL);

            // A listener added while running starts at once; otherwise Start picks it up.
            if (running)
                newEPL.Start();

            _log.WriteLine("End point added @ " + endPoint.Address.ToString() + ":" + endPoint.Port, true);
        }

        /// <summary>
        /// Removes a end point listener from the server. In case the server is still running the existing connections
        /// get closed.
        /// </summary>
        /// <param name="endPoint">End point to remove.</param>
        public void RemoveEndPoint(IPEndPoint endPoint)
        {
            // Matches on address and port. Only the first match is removed, and an unknown end
            // point is ignored.
            lock (endPoints)
                for (LinkedListNode<EndPointListener> cnt = endPoints.First; cnt != null; cnt = cnt.Next)
                    if (cnt.Value.endPoint.Address.Equals(endPoint.Address) && cnt.Value.endPoint.Port == endPoint.Port)
                    {
                        cnt.Value.Dispose();
                        endPoints.Remove(cnt);
                        break;
                    }
        }

        /// <summary>
        /// Starts the server
        /// </summary>
        public void Start()
        {
            // Locking this serialises Start and Stop, and the running flag makes repeated calls do
            // nothing. Stop nulls the idle handler, so a restart creates a new one.
            lock (this)
                if (!running)
                {
                    // A stopped server gets a new idle connection handler
                    if (_idleConnectionHandler == null)
                        _idleConnectionHandler = new ConnectionHandler();

                    foreach (EndPointListener e in endPoints)
                        e.Start();

                    // running is set only after every listener has been started.
                    running = true;

                    // The value returned here is passed to the per-end-point lines that follow.
                    Int32 start = _log.WriteLine("Server started", true);

                    foreach (EndPointListener e in endPoints)
                        _log.WriteLine("@ " + e.endPoint.Address.ToString() + ":" + e.endPoint.Port, start);
                }
        }

        /// <summary>
        /// Stops the server. All existing connections will be closed.
        /// </summary>
        public void Stop()
        {
            lock (this)
                if (running)
                    try
                    {
                        _idleConnectionHandler.Dispose();

                        foreach (EndPointListener e in endPoints)
                            e.Stop(100);

                        _log.WriteLine("Server stopped", true);
                    }
                    finally
                    {
                        // Runs even if disposing or stopping throws, so running is reset and the
                        // next Start rebuilds the handler.
                        _idleConnectionHandler = null;
                        running = false;
                    }
        }

        #region Variables

        private ConnectionHandler _idleConnectionHandler;
        private FileSystem _fileSystem;
        private String _serverName;
        private Log _log;
        private SessionManager _sessionManager = new SessionManager();
        LinkedList<EndPointListener> endPoints = new LinkedList<EndPointListener>();
        Boolean running;

        #endregion
    }
}
