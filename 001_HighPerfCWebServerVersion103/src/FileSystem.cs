using System;
using System.Text;
using NorvaVio.Server.Sources;

namespace NorvaVio.Server
{
    /// <summary>
    /// Represents the HttpServer's exposed file system
    /// </summary>
    public class FileSystem
    {
        public FSNode root
        {
            get { return _root; }
        }

        //Construction and destruction
        //------------------------------
        internal FileSystem(WelvoNix server)
        {
            this.server = server;
            // The root has an empty name and no parent. Every path lookup and creation in this
            // class starts from it.
            _root = new FSNode("", null, server);
            _root.SetEmptySecurityValidator();
            _root.defaultEncoding = Encoding.UTF8;
            // The root gets default 403, 404 and 500 error sources and UTF-8 encoding. How
            // sub-nodes use these is decided in FSNode.
            _root.SetErrorSource(403, DefErrorSource.GetSource, null);
            _root.SetErrorSource(404, DefErrorSource.GetSource, null);
            _root.SetErrorSource(500, DefErrorSource.GetSource, null);
        }

        //Nodes manipulation
        //------------------------------
        /// <summary>
        /// Returns the node that is specified by the path
        /// </summary>
        /// <param name="path">File system path</param>
        /// <returns>Found node or null if it wasn't found</returns>
        public FSNode GetNode(string path)
        {
            return _root.GetSubNode(path);
        }
        /// <summary>
        /// Creates a new node in the selected location (and returns it). If the node already exisits, the existing node is returned
        /// </summary>
        /// <param name="path">Path to the node to create (if not already existing)</param>
        /// <returns>The existing node that is specified by the path or a node that was just created</returns>
        public FSNode CreateNode(string path)
        {
            return _root.CreateSubNode(path);
        }
        /// <summary>
        /// Registers a new source to an exposed file system node
        /// </summary>
        /// <param name="path">The path that that the source is going to be associated with </param>
        /// <param name="callback">The sourceCallback function that will be called when the source is requested</param>
        /// <param name="userData">User object that is going to be delevired (back) with the source when requested</param>
        public void AddSource(string path, GetSourceCallback callback, object userData)
        {
            // The path splits at the last '/': "a/b/page.html" finds or creates node "a/b" and
            // registers source "page.html" there. With no '/', i is -1, so the whole path becomes
            // the source name on the root. A trailing '/' gives an empty source name.
            int i = path.LastIndexOf('/');
            FSNode targetNode = i >= 0 ? _root.CreateSubNode(path.Substring(0, i)) : _root;
            if (targetNode == null)
            {
                throw new Exception("An error occured while tracing path's node");
            }

            string sourceName = path.Substring(i + 1);
            targetNode.AddSource(sourceName, callback, userData);
        }
        /// <summary>
        /// Removes a source from an exposed file system node (only the first that is found may be removed)
        /// </summary>
        /// <param name="path">The path that an association is wanted to be removed</param>
        public void RemoveSource(string path)
        {
            int i = path.LastIndexOf('/');
            // This uses the same split as AddSource, but the node is only looked up, never
            // created. A missing node means there is nothing to remove.
            string sourceName = path.Substring(i + 1);
            FSNode targetNode = i >= 0 ? _root.GetSubNode(path.Substring(0, i)) : _root;
            if (targetNode == null)
            {
                return; //No more work to do here
            }

            // "*" names a multi-file source, which this overload refuses. Such sources go through
            // the overload taking a callback and user data.
            if (sourceName == "*") //Shouldn't be used, but if it is...
            {
                throw new Exception("Source=null\nTo remove a multi-file source call RemoveSource(string, Delegate, object");
            }
            targetNode.RemoveSource(sourceName);
        }
        /// <summary>
        /// Removes a source from an exposed file system node (only the first that is found may be removed)
        /// </summary>
        /// <param name="path">The path that an association is wanted to be removed</param>
        public void RemoveSource(string path, GetSourceCallback callback, object userData)
        {
            // Unlike the other overload, the whole path names the node itself, and the source is
            // matched by its callback and user data.
            FSNode targetNode = _root.GetSubNode(path);
            if (targetNode == null)
            {
                return; //No more work to do here
            }

            targetNode.RemoveSource(callback, userData);
        }

        private FSNode _root;
        private WelvoNix server;
    }
}
