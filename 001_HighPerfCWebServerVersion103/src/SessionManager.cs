/*
 * Keeps the server's sessions in one linked list guarded by locking on the list. A
 * below-normal-priority thread, started in the constructor, sweeps every 10 seconds and disposes
 * any session whose lastAccess is more than sessionLifetime seconds old. Sessions are registered
 * with a caller's id or a random eight-character id and found by linear id search. GetSession
 * refreshes lastAccess, and so do a session's own value accessors. Disposing a session raises its
 * OnDispose event, and each Session holds its named values in its own list, where setting a value
 * to null removes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace NorvaVio.Server
{
    /// <summary>
    /// Manages all the server's sessions. It is initialized on the server's initialization. It will be disposed when the server stops.
    /// </summary>
    public class SessionManager : System.Collections.IEnumerable
    {
        /// <summary>
        /// Compared with whole elapsed seconds on each sweep; since sweeps are 10 seconds apart, a
        /// session can outlive this value by up to about 10 seconds. A change takes effect at the
        /// next sweep.
        /// </summary>
        public int sessionLifetime = 300; //Session lifetime in secods (5 minutes)

        //IEnumerable
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Walks the live list without taking the lock; a LinkedList enumerator throws if the
            // list changes during enumeration, which a registration or a sweep can cause.
            return sessionList.GetEnumerator();
        }

        //Construction and destruction
        //*****************************
        internal SessionManager()
        {
            // The sweep starts as soon as the manager is constructed.
            updateSessionsThread = new Thread(UpdateSessionsThread);
            updateSessionsThread.Priority = ThreadPriority.BelowNormal;
            updateSessionsThread.Start();
        }
        /// <summary>
        /// Disposes and removes every session under the lock, then clears running inside the same
        /// lock so the sweep loop sees it on its next pass.
        /// </summary>
        internal void Dispose()
        {
            //Dispose all registered sessions
            lock (sessionList)
            {
                LinkedListNode<Session> node, nodeNext;
                for (node = sessionList.First; node != null; node = nodeNext)
                {
                    // Next is saved before Remove, because Remove detaches the node and its Next
                    // becomes null.
                    nodeNext = node.Next;
                    node.Value.DisposeSession();
                    sessionList.Remove(node);
                }
                running = false; //Stop the while loop of the updateSessionsThread
            }

            //Abort the updateSessionsThread
            if (updateSessionsThread != null)
            {
                updateSessionsThread.Abort();
                updateSessionsThread.Abort(); //Twice if unexpected behaviour
                updateSessionsThread.Abort(); //Third if the thread still lives
                updateSessionsThread = null;
            }
        }
        /// <summary>
        /// The finalizer runs the same teardown if Dispose was not called.
        /// </summary>
        ~SessionManager()
        {
            Dispose();
        }

        //The thread (that removed dead sessions every 10 secods)
        private void UpdateSessionsThread()
        {
            while (running)
            {
                try
                {
                    //Dispose all expired sessions
                    lock (sessionList)
                    {
                        LinkedListNode<Session> node, nodeNext;
                        for (node = sessionList.First; node != null; node = nodeNext)
                        {
                            nodeNext = node.Next;
                            // For example, with sessionLifetime 300, a session last touched 301
                            // seconds ago is disposed and removed, while one touched 300 seconds
                            // ago stays.
                            if ((DateTime.Now - node.Value.lastAccess).TotalSeconds > sessionLifetime)
                            {
                                node.Value.DisposeSession();
                                sessionList.Remove(node);
                            }
                        }
                    }

                    // The sleep happens outside the lock, so registrations and lookups are not
                    // held up between sweeps.
                    Thread.Sleep(10000);
                }
                catch
                {
                }
            }
        }


        //Session management
        //*****************************
        public void RegisterSession(Session session)
        {
            // No check is made for duplicate ids; if two sessions share an id, GetSession returns
            // the one registered first.
            lock (sessionList)
                sessionList.AddLast(session);
        }
        public Session RegisterSession(string id)
        {
            // Session's constructor throws on a null id.
            Session session = new Session(id);
            RegisterSession(session);
            return session;
        }
        /// <summary>
        /// The first character comes from NextRandom('a','z'), which excludes its maximum, so it is
        /// 'a' to 'y'.
        /// </summary>
        public Session RegisterSession()
        {
            //create a random id
            string id = System.Text.Encoding.ASCII.GetString(new byte[] { (byte)NextRandom('a', 'z') });
            // Each of the 7 draws is 48 to 82; values 48 to 57 are the digits '0' to '9', and
            // values 58 to 82 shift by 40 to 98 to 122, which is 'b' to 'z'. The id is always 8
            // characters long.
            for (int i = 0; i < 7; i++)
            {
                byte nb = (byte)NextRandom(48, 83);
                if (nb > 57)
                {
                    nb += 40;
                }
                id += System.Text.Encoding.ASCII.GetString(new byte[] { nb });
            }

            //Register the session
            return RegisterSession(id);
        }
        /// <summary>
        /// The session is disposed even if it is not in the list; Remove then drops only the first
        /// occurrence.
        /// </summary>
        public void UnregisterSession(Session session)
        {
            session.DisposeSession();
            lock (sessionList)
                sessionList.Remove(session);
        }
        /// <summary>
        /// Returning right after removing keeps the loop from stepping through a node that has just
        /// been detached; only the first session with this id is removed.
        /// </summary>
        public void UnregisterSession(string id)
        {
            lock (sessionList)
                for (LinkedListNode<Session> node = sessionList.First; node != null; node = node.Next)
                {
                    if (node.Value.id == id)
                    {
                        node.Value.DisposeSession();
                        sessionList.Remove(node);
                        return;
                    }
                }
        }
        /// <summary>
        /// The search and the optional creation both happen under one lock; RegisterSession takes
        /// the same lock again, which works because Monitor locks are re-entrant.
        /// </summary>
        public Session GetSession(string id, bool createIfNotExisting)
        {
            lock (sessionList)
            {
                for (LinkedListNode<Session> node = sessionList.First; node != null; node = node.Next)
                {
                    if (node.Value.id == id)
                    {
                        // A successful lookup counts as activity and postpones expiry.
                        node.Value.lastAccess = DateTime.Now;
                        return node.Value;
                    }
                }

                if (createIfNotExisting)
                {
                    return RegisterSession(id);
                }
                return null;
            }
        }
        /// <summary>
        /// Never creates a session; returns null when the id is unknown.
        /// </summary>
        public Session GetSession(string id)
        {
            return GetSession(id, false);
        }

        //Returns a cryptographically random number in [minValue, maxValue)
        private int NextRandom(int minValue, int maxValue)
        {
            // The shared generator is locked because several threads can ask for ids at once.
            byte[] buffer = new byte[4];
            lock (rng)
            {
                rng.GetBytes(buffer);
            }
            // Maps the 32-bit random value into [minValue, maxValue); for (48, 83) the span is 35,
            // so the result is 48 + value % 35.
            return minValue + (int)(BitConverter.ToUInt32(buffer, 0) % (uint)(maxValue - minValue));
        }

        //Variables
        //*****************************
        private Thread updateSessionsThread;

        private LinkedList<Session> sessionList = new LinkedList<Session>();
        /// <summary>
        /// Cleared by Dispose; the sweep loop exits once it sees false.
        /// </summary>
        private bool running = true;

        private System.Security.Cryptography.RandomNumberGenerator rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
    }

    /// <summary>
    /// Represents a user session (registered on the server with a key and a few variables)
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Read-only and never null, because the constructor rejects null.
        /// </summary>
        public string id
        {
            get { return _id; }
        }
        /// <summary>
        /// Raised once each time DisposeSession runs; exceptions thrown by handlers are swallowed.
        /// </summary>
        public event DisposeSessionDelegate OnDispose;

        /// <summary>
        /// Public and refreshed by GetSession, GetValue and most SetValue calls; the manager's
        /// sweep reads it to decide expiry.
        /// </summary>
        public DateTime lastAccess = DateTime.Now;

        //Construction and destruction
        public Session(string id)
        {
            if (id == null)
            {
                throw new Exception("Id must not be null");
            }
            this._id = id;
            lastAccess = DateTime.Now;
        }
        /// <summary>
        /// Runs the handlers synchronously on the caller's thread, which can be the sweep thread
        /// while the manager's lock is held.
        /// </summary>
        internal void DisposeSession()
        {
            try
            {
                if (this.OnDispose != null && this.OnDispose.GetInvocationList().Length > 0)
                {
                    OnDispose(this);
                }
            }
            catch
            {
            }
        }

        //Variables manipulation
        public void SetValue(string varName, object value)
        {
            // A null name is ignored and does not refresh lastAccess.
            if (varName == null) return;

            try
            {
                LinkedListNode<Var> node = GetValueNode(varName);
                // There are four cases. An absent name with a null value does nothing. An absent
                // name with a value appends it. A present name with a value replaces it. A present
                // name with null removes it.
                if (node == null)
                {
                    if (value == null)
                    {
                        // This early return also skips the lastAccess refresh.
                        return;
                    }
                    variables.AddLast(new Var(varName, value));
                }
                else
                {
                    if (value != null)
                    {
                        node.Value.value = value;
                    }
                    else
                    {
                        variables.Remove(node);
                    }
                }
                lastAccess = DateTime.Now;
            }
            catch
            {
            }
        }
        public void SetStringValue(string varName, string value)
        {
            SetValue(varName, value);
        }
        /// <summary>
        /// Refreshes lastAccess even when the name is not found.
        /// </summary>
        public object GetValue(string varName)
        {
            lastAccess = DateTime.Now;
            LinkedListNode<Var> node = GetValueNode(varName);
            if (node != null)
            {
                return node.Value.value;
            }
            return null;
        }
        public string GetStringValue(string varName)
        {
            try
            {
                // A missing name returns null, since null casts to string; a value of another type
                // becomes an Exception with a fixed message.
                return (string)GetValue(varName);
            }
            catch
            {
                throw new Exception("Requested value is not a string");
            }
        }
        private LinkedListNode<Var> GetValueNode(string varName)
        {
            LinkedListNode<Var> node;
            // The empty body is intentional: the loop stops at the first ordinal name match, or at
            // null when the name is absent.
            for (node = variables.First; node != null && node.Value.name != varName; node = node.Next)
            {
            }
            return node;
        }

        //Exposed class declaration
        private class Var //Var that can be exposed
        {
            public string name;
            public object value;
            public Var(string name, object value)
            {
                this.name = name;
                this.value = value;
            }
        }

        //Variables
        //*****************************
        private string _id;
        private LinkedList<Var> variables = new LinkedList<Var>();
    }
}
