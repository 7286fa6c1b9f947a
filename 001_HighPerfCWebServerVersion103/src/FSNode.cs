using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using NorvaVio.Server.Sources;
using NorvaVio.Server.Tools;

namespace NorvaVio.Server
{
    /// <summary>
    /// Type of the URL validator delegate, used to check if the client is authorized to access a specified node
    /// </summary>
    /// <param name="validatorUserData">The user data that the described delegate had when it was created</param>
    /// <param name="subPath">Path to the requested object</param>
    /// <param name="request">The original request object</param>
    /// <param name="sourceUserData">The user data passed to the source that must be fetched</param>
    /// <returns>Authorized?</returns>
    public delegate bool SecurityValidatorDelegate(object validatorUserData, string subPath, HttpRequest request, object sourceUserData);

    /// <summary>
    /// Represents a security validator used to determine if a user can access all or part of a node and subnodes
    /// </summary>
    public class SecurityValidatorDescriptor
    {
        /// <summary>
        /// The validator callback
        /// </summary>
        public SecurityValidatorDelegate validatorCallback;

        /// <summary>
        /// The data to pass to the callback function
        /// </summary>
        public object validatorUserData;

        /// <summary>
        /// Source that will be returned if pathValidator returns false
        /// </summary>
        public GetSourceCallback validationFailedSourceCallback;

        /// <summary>
        /// The data to pass to the callback function
        /// </summary>
        public object validationFailedSourceUserData;
    }

    /// <summary>
    /// Represents a file system node
    /// </summary>
    /// <remarks>
    /// A node can be a directory or a virtual folder. Nodes are used to
    /// organize sources (files and virtual files) and other nodes
    /// </remarks>
    public class FSNode
    {
        /// <summary>
        /// Contains all subnodes
        /// </summary>
        private LinkedList<FSNode> _nodes = new LinkedList<FSNode>();

        /// <summary>
        /// The source entries
        /// </summary>
        private LinkedList<SourceEntry> _sources = new LinkedList<SourceEntry>();

        /// <summary>
        /// The error source entries
        /// </summary>
        private LinkedList<ErrorSourceEntry> errorSources = new LinkedList<ErrorSourceEntry>();

        /// <summary>
        /// Allows to construct a node using a constructor
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="parent">The parent node</param>
        /// <param name="server">The server object</param>
        internal FSNode(string name, FSNode parent, WelvoNix server)
        {
            // The server is required. Nodes log through it, and lookups use its root node.
            if (server == null) throw new Exception("No server handle passed");

            //Apply those changes
            this.name = name;
            // The order matters here. Setting name first computes a provisional path, and setting
            // parent then recomputes it with the name in place. For example, parent path "/a/"
            // plus name "b" gives "/a/b/". A root node keeps the path "/".
            this.parent = parent;
            this.server = server;

            //Apply defaults
            this.defaultPage = "index.html";
        }

        /// <summary>
        /// Gets a FSNode a specified path. If it doesn't exist it creates a new one
        /// </summary>
        /// <param name="path">The path to the node</param>
        public FSNode CreateSubNode(string path)
        {
            // Missing segments are created, so the result is never null for a normal path.
            return CreateSubNode(path, true, false);
        }

        /// <summary>
        /// Common code to createSubNode and GetSubNode
        /// </summary>
        private FSNode CreateSubNode(string path, bool createIfNotFound, bool findSuitingParentNodesToo)
        {
            // Only one leading slash is stripped. "/a/b/" splits into "a", "b" and "".
            if(path.StartsWith("/")) path = path.Substring(1);

            string[] splittedPath = path.Split('/');
            FSNode node = this;

            try
            {
                // The walk stops at the first empty segment: "a//b" resolves only "a". If a
                // segment is missing and creation is off, GetSubNode returns null. GetSomeSubNode
                // instead returns the deepest node found so far, so "/a/x/y" with only "a"
                // existing gives "a".
                for (int i = 0; i < splittedPath.Length; i++)
                {
                    //If the string array item is empty that means we have reached the end of the path
                    if (splittedPath[i].Length == 0) break;

                    //Search for a node with the requested name
                    FSNode nodeFound = null;
                    // Names match case-sensitively, and the first match wins.
                    foreach (FSNode curNode in node.nodes)
                        if (curNode._name == splittedPath[i])
                        {
                            nodeFound = curNode;
                            break;
                        }

                    //If we found a node with the requested name, say, "subNodeName", we move the
                    //pointer to that node, then continue the cycle until we have split the entire
                    //path
                    if (nodeFound != null) node = nodeFound;
                    //If there is no subnode named "subNodeName", we create one and then move the
                    //pointer to that node
                    else if (createIfNotFound)
                    {
                        // The new child's path is derived from this node's path by its
                        // constructor.
                        node._nodes.AddLast(new FSNode(splittedPath[i], node, server));
                        node = node._nodes.Last.Value;
                    }
                    //If the subnode "subNodeName" could not be found, we return this node as subnode
                    else return findSuitingParentNodesToo ? node : null;
                }
            }
            catch { return null; }

            return node;
        }

        /// <summary>
        /// Gets a FSNode a specified path. If it doesn't exist it simply returns null
        /// </summary>
        /// <param name="path">The path to the node</param>
        public FSNode GetSubNode(string path)
        {
            return CreateSubNode(path, false, false);
        }

        /// <summary>
        /// Gets a FSNode a specified path. If the specified path could not be found,
        /// it either returns the first fully-valid parent node to the path or null if
        /// the root node's path is not a valid path to the requested node too
        /// </summary>
        /// <param name="path">The path to the node</param>
        public FSNode GetSomeSubNode(string path)
        {
            return CreateSubNode(path, false, true);
        }

        /// <summary>
        /// Adds a new source to the node
        /// </summary>
        /// <param name="name">
        /// The name of the source. Send "*" when adding a multi-file source. A multi-file
        /// source is a GetSourceCallback function that will be always called when a source
        /// is queried. If used, this is the only source parsed, and its callback will be always
        /// called
        /// </param>
        /// <param name="callback">The function that will be called to get the source</param>
        /// <param name="userData">User data to pass</param>
        public void AddSource(string name, GetSourceCallback callback, object userData)
        {
            //Add the source
            if (name != "*")
            {
                // Named sources are unique per node and appended at the end. "*" sources go to the
                // front, newest first. The multi-file loop in GetSource stops at the first named
                // entry, so all "*" entries must stay ahead of named ones.
                lock (_sources)
                {
                    //Check if another source with the same name already exist. If yes, we can't
                    //add the new one
                    foreach (SourceEntry curSource in _sources)
                        if (curSource.name == name) throw new Exception("A source named \"" + name + "\" does already exist in this node");

                    //Add the new one
                    _sources.AddLast(new SourceEntry(name, callback, userData));
                }
            }
            else
                lock (_sources) _sources.AddFirst(new SourceEntry(name, callback, userData));

            //Display a feedback message
            server.log.WriteLine("Source added at \"" + _path + name + "\"");
        }

        /// <summary>
        /// Removes a source with a certain name
        /// </summary>
        /// <param name="name">
        /// The name of the source to remove. To remove a multi-file source, please use RemoveSource(callback, userData)
        /// </param>
        public void RemoveSource(string name)
        {
            // Several "*" sources can share the same name, so they are removed by callback and
            // user data instead.
            if (name == "*") throw new Exception("To remove a multi-file source please use RemoveSource(callback, userData)");

            lock (_sources)
            {
                // Only the first match is removed, which is enough because named sources are
                // unique.
                for (LinkedListNode<SourceEntry> curSource = _sources.First; curSource != null; curSource = curSource.Next)
                    if (curSource.Value.name == name)
                    {
                        _sources.Remove(curSource);
                        server.log.WriteLine("Source removed at \"" + _path + name + "\"");
                        break;
                    }
            }
        }

        /// <summary>
        /// Removes source registered under a certain callback function and with a certain user data value
        /// </summary>
        /// <param name="callback">The callback function</param>
        /// <param name="userData">The user data</param>
        /// <remarks>
        /// To remove sources which have a name specified, please use RemoveSource(name)
        /// </remarks>
        public void RemoveSource(GetSourceCallback callback, object userData)
        {
            lock (_sources)
            {
                // The user data comparison is by reference, so the same object must be passed as
                // when the source was added. The first entry matching both callback and user data
                // is removed, named or "*".
                for (LinkedListNode<SourceEntry> curSource = _sources.First; curSource != null; curSource = curSource.Next)
                    if (curSource.Value.callback == callback && curSource.Value.userData == userData)
                    {
                        _sources.Remove(curSource);
                        server.log.WriteLine("Source removed at \"" + _path + _name + "\"");
                        break;
                    }
            }
        }

        /// <summary>
        /// Gets a source for a certain request. It will always initially search in current node
        /// </summary>
        /// <param name="request">The intercepted request</param>
        /// <param name="mostSuitingNode">
        /// A variable that will contain the most suiting node. If this variable is initially
        /// null, or refers to a null object, this node will be given to the variable as the
        /// most suiting node
        /// </param>
        /// <returns>The source, null if the source could not be found</returns>
        public Source GetSource(HttpRequest request, ref FSNode mostSuitingNode)
        {
            // With a null url, the search starts from the server's root node using the request
            // URL.
            return GetSource(request, null, ref mostSuitingNode);
        }

        /// <summary>
        /// Gets a source for a certain request
        /// </summary>
        /// <param name="request">The intercepted request</param>
        /// <returns>The source, null if none is found</returns>
        public Source GetSource(HttpRequest request)
        {
            // Starts with no node, so the most suiting node is looked up from the root.
            FSNode mostSuitingNode = null;
            return GetSource(request, null, ref mostSuitingNode);
        }

        /// <summary>
        /// Gets a source value for a certain URL and for a certain request. It will always
        /// initially search in current node
        /// </summary>
        /// <param name="request">The intercepted request</param>
        /// <param name="url">The URL, null to use the request URL</param>
        /// <param name="mostSuitingNode">
        /// A variable that will contain the most suiting node. If this variable is initially
        /// null, or refers to a null object, this node will be given to the variable as the
        /// most suiting node
        /// </param>
        /// <returns>The source, null if the source could not be found</returns>
        public Source GetSource(HttpRequest request, string url, ref FSNode mostSuitingNode)
        {
            // Single-file sources are tried, and the subpath is derived from the URL.
            return GetSource(request, url, ref mostSuitingNode, true, null);
        }

        /// <summary>
        /// Gets a source value for a certain URL and for a certain request. It will always
        /// initially search in current node
        /// </summary>
        /// <param name="request">The intercepted request</param>
        /// <param name="url">The URL, null to use the request URL</param>
        /// <param name="mostSuitingNode">
        /// A variable that will contain the most suiting node. If this variable is initially
        /// null, or refers to a null object, this node will be given to the variable as the
        /// most suiting node
        /// </param>
        /// <param name="trySingleFileSources">Flag indicating whether to try single file sources or not</param>
        /// <param name="curSourceName">
        /// If not null this is the name to pass to the source callback. If this is not null,
        /// this function does not try multi-file sources as they were already tried by the
        /// previous invocation
        /// </param>
        /// <returns>The source, null if the source could not be found</returns>
        private Source GetSource(HttpRequest request, string url, ref FSNode mostSuitingNode,
            bool trySingleFileSources, string curSourceName)
        {
            //Init the variables
            string requestedUrl = url == null ? request.requestedURL : url;
            // With no url, the search starts at the root using the request URL. An explicit url is
            // resolved from this node.
            FSNode curNode = url == null ? server.fileSystem.root : this;
            Source source = null;

            //Verify the presence of the initial "/" in the requestedURL field, in that case we're
            //sure that fs.root will receive the event, if not we add it artificially
            if (requestedUrl[0] != '/') requestedUrl = "/" + requestedUrl;

            //Search for the most suiting node for the given URL if we were not given one
            //already
            if (mostSuitingNode == null)
            {
                // This finds the deepest existing node along the URL. For "/docs/page.html" that
                // is "docs", if it exists. Null here means no node at all fits.
                mostSuitingNode = curNode.GetSomeSubNode(requestedUrl);
                if (mostSuitingNode == null) return null;
            }

            //Extract the subpath from the requested URL
            string subPath = "";
            // In the recursive default-page calls, the caller passes the subpath directly as
            // curSourceName.
            if (curSourceName == null)
            {
                // A node path such as "/docs/" is longer than the URL "/docs", so Substring throws
                // and subPath stays empty. The empty-subpath branch below then redirects to
                // "/docs/".
                try
                {
                    //First of all, we get the most suiting node name
                    //(which represents a portion from the begininning
                    //of the path). Then we remove that portion from the
                    //complete URL, effectively obtaining the URL part
                    //that relates to the given node
                    subPath = requestedUrl.Substring(mostSuitingNode._path.Length);
                }
                catch { }
            }
            else subPath = curSourceName;

            //Set the node's default encoding as our preferred
            request.SetDefaultParameterEncoding(mostSuitingNode.defaultEncoding);

            //Validate user if the node has a security validator callback
            GetSourceCallback validationFailedSourceCallback = null;
            object validationFailedSourceUserData = null;
            // Access is checked before any source is looked up. On refusal, the custom page is
            // used only if its callback yields a File; otherwise a 401 source is returned.
            if (mostSuitingNode.DoSecurityValidation(subPath, request, ref validationFailedSourceCallback, ref validationFailedSourceUserData) == false)
            {
                if (validationFailedSourceCallback != null &&
                    validationFailedSourceCallback(subPath, request, validationFailedSourceUserData, out source) == ObjectType.File)
                {
                    return source;
                }
                else
                {
                    DefErrorSource.GetSource("401", request, null, out source);
                    return source;
                }
            }

            //Try to see if it's a single file source. That should be the preferred choice
            //as these would never conflict with multi-file sources unless misused
            if (trySingleFileSources)
            {
                // An empty subpath means the node itself was requested. The URL is first
                // redirected to end in "/", then each default page name is tried in order. With
                // "index.html index.htm", "index.html" is tried before "index.htm".
                if (subPath.Length == 0)
                {
                    //If the URL doesn't end in "/" and we have a source description
                    //for that, we redirect the client to a new URL that ends in "/"
                    if (!requestedUrl.EndsWith("/")) return RedirectRequestToFolder(request, requestedUrl);

                    //Try anyway
                    for (int i = 0; i < mostSuitingNode.defaultPageSplitted.Length; i++)
                    {
                        source = GetSource(request, requestedUrl + mostSuitingNode.defaultPageSplitted[i], ref mostSuitingNode, true,
                            subPath + mostSuitingNode.defaultPageSplitted[i]);
                        if (source != null) return source;
                    }
                }
                else if(subPath.IndexOf('/') < 0)
                {
                    // Single-file sources are matched only when the subpath has no "/", which
                    // means a direct child of this node.
                    foreach (SourceEntry curSourceEntry in mostSuitingNode._sources)
                        if (curSourceEntry.name == subPath)
                        {
                            // A callback that does not yield a File lets the search go on to the
                            // multi-file sources.
                            if (curSourceEntry.callback(subPath, request, curSourceEntry.userData, out source) == ObjectType.File)
                                return source;
                        }
                }
            }

            //Search the specified sources
            FSNode searchNode = mostSuitingNode;
            // Walks up toward the root, trying each level's "*" sources. The subpath grows by each
            // node name passed: "x.html" at node "b" under "a" becomes "b/x.html" at "a".
            while (true)
            {
                foreach (SourceEntry curSource in searchNode._sources)
                {
                    // This relies on all "*" entries preceding the named ones in the list.
                    if (curSource.name != "*") break;

                    ObjectType objType = curSource.callback(subPath, request, curSource.userData, out source);
                    switch (objType)
                    {
                        case ObjectType.File:
                            return source;

                        // The default-page calls below skip single-file sources. If none of them
                        // yields a source, the break leaves only the switch, and the next "*"
                        // source is tried.
                        case ObjectType.Folder:
                            //If the URL doesn't end in "/" and we have a source description
                            //for that, we redirect the client to a new URL that ends in "/"
                            if (!requestedUrl.EndsWith("/")) return RedirectRequestToFolder(request, requestedUrl);

                            //...else we look for the source named as the border value
                            for (int i = 0; i < searchNode.defaultPageSplitted.Length; i++)
                            {
                                source = GetSource(request, requestedUrl + searchNode.defaultPageSplitted[i], ref searchNode, false,
                                    subPath + searchNode.defaultPageSplitted[i]);
                                if (source != null) return source;
                            }
                            break;
                    }
                }

                //Break if this is the filesystem's root node
                if (searchNode._parent == null) break;

                //Set the most suiting node to the immediate parent node
                subPath = searchNode._name + "/" + subPath;
                searchNode = searchNode._parent;

                //Set the node's default encoding as our preferred
                //after going to a higher level
                request.SetDefaultParameterEncoding(searchNode.defaultEncoding);
            }

            // Null means no level up to the root produced a File.
            return null;
        }

        /// <summary>
        /// Redirects the request to a folder needing the client to send a new request
        /// </summary>
        /// <param name="request">The original request</param>
        /// <param name="requestedUrl">The originally requested URL</param>
        private Source RedirectRequestToFolder(HttpRequest request, string requestedUrl)
        {
            //Create the URL
            string host = request.host;
            if (requestedUrl.StartsWith("/"))
            {
                if (host.EndsWith("/")) host = host.Substring(0, host.Length - 1);
            }
            else
            {
                if (!host.EndsWith("/")) host += "/";
            }

            //Create and return the special source
            Source source;
            // The URL always uses the http scheme and gets a trailing "/" when non-empty.
            MovedPermanentlySource.GetSource("", null, "http://" + host + requestedUrl + (requestedUrl.Length > 0 ? "/" : ""), out source);
            return source;
        }

        /// <summary>
        /// Sets a specified error source for this node and all the nodes under it, or reset it if existing
        /// </summary>
        /// <param name="statusCode">The HTTP status code relative to the error</param>
        /// <param name="callback">The callback to fetch the source. Null to clear</param>
        /// <param name="userData">The object to pass to the callback</param>
        public void SetErrorSource(int statusCode, GetSourceCallback callback, object userData)
        {
            //Create or update the entry
            lock (errorSources)
            {
                //First of all see if the entry exists to remove it
                for (LinkedListNode<ErrorSourceEntry> curEntry = errorSources.First; curEntry != null; curEntry = curEntry.Next)
                    if (curEntry.Value.code == statusCode)
                    {
                        // Each node keeps at most one entry per status code. A replaced entry
                        // moves to the end of the list.
                        errorSources.Remove(curEntry);
                        break;
                    }

                //Add the entry, unless it's operation was a clear-from operation
                if(callback != null) errorSources.AddLast(new ErrorSourceEntry(statusCode, callback, userData));
            }
        }

        /// <summary>
        /// Sets a specified error source for this node and all the nodes under it, or reset it if existing
        /// </summary>
        /// <param name="statusCode">The HTTP status code relative to the error</param>
        /// <param name="errorPagePath">The path to the error page</param>
        public void SetErrorSource(int statusCode, string errorPagePath)
        {
            // The error page path is passed to the file source as its user data.
            SetErrorSource(statusCode, new GetSourceCallback(FileSource.GetSource), errorPagePath);
        }

        /// <summary>
        /// Gets an error source to relay to the client
        /// </summary>
        /// <param name="request">The request to associate</param>
        /// <param name="statusCode">The HTTP status code</param>
        /// <returns>The source, null if no error source was found</returns>
        public Source GetErrorSource(HttpRequest request, int statusCode)
        {
            //Search for nodes that have error source sets, and return if one is found
            for (FSNode curNode = this; curNode != null; curNode = curNode._parent)
            {
                // The walk goes from this node up to the root. A callback that does not yield a
                // File lets ancestors' entries for the same code be tried. The status code is
                // passed as the source name, for example "404".
                foreach (ErrorSourceEntry curErrorSource in curNode.errorSources)
                    if (curErrorSource.code == statusCode)
                    {
                        Source source;
                        if (curErrorSource.callback(statusCode.ToString(), request, curErrorSource.userData, out source) == ObjectType.File)
                            return source;
                    }
            }
            return null;
        }

        /// <summary>
        /// Sets or changes the security validator for this node and subnodes
        /// </summary>
        /// <param name="validator">The validator callback</param>
        /// <param name="validatorUserData">The user data to pass to the validator callback</param>
        /// <param name="unauthorizedPage">The source callback for the error page. Null to relay a 401 error</param>
        /// <param name="unauthorizedPageUserData">The user data to pass to that callback</param>
        public void SetSecurityValidator(SecurityValidatorDelegate validator, object validatorUserData, GetSourceCallback unauthorizedPage, object unauthorizedPageUserData)
        {
            // To allow everything, use SetEmptySecurityValidator. To take the ancestor's
            // validator, use SetInheritedSecurityValidator.
            if (validator == null) throw new Exception("Validator must not be null");

            securityValidatorDesc = new SecurityValidatorDescriptor();
            securityValidatorDesc.validatorCallback = validator;
            securityValidatorDesc.validatorUserData = validatorUserData;
            securityValidatorDesc.validationFailedSourceCallback = unauthorizedPage;
            securityValidatorDesc.validationFailedSourceUserData = unauthorizedPageUserData;
        }

        /// <summary>
        /// Disables security validation for this node and all the nodes under it that do not have a validator callback
        /// </summary>
        public void SetEmptySecurityValidator()
        {
            // An always-true validator stops inheritance from ancestors, unlike clearing the
            // descriptor.
            SetSecurityValidator(EmptySecurityValidator, null, null, null);
        }

        /// <summary>
        /// Security validator that always returns true
        /// </summary>
        private static bool EmptySecurityValidator(object validatorUserData, string subPath, HttpRequest request, object sourceUserData)
        {
            return true;
        }

        /// <summary>
        /// Makes this node inherit the security validator from the node above it
        /// </summary>
        public void SetInheritedSecurityValidator()
        {
            securityValidatorDesc = null;
        }

        /// <summary>
        /// Gets this node's active security validator descriptor
        /// </summary>
        public SecurityValidatorDescriptor GetSecurityValidator()
        {
            // The nearest node with its own descriptor wins. The result is null only if no node up
            // to the root has one.
            for(FSNode curNode = this; curNode != null; curNode = curNode.parent)
                if (curNode.securityValidatorDesc != null) return curNode.securityValidatorDesc;
            return null;
        }

        /// <summary>
        /// Performs a security validation on this node
        /// </summary>
        /// <param name="subPath">Path to the requested object</param>
        /// <param name="request">The original request object</param>
        /// <param name="getSourceCallback">If the security validation fails, this will contain the callback to request the error page to relay to the client</param>
        /// <param name="getSourceUserData">The user data to pass to the callback</param>
        /// <returns>Security validation result</returns>
        private bool DoSecurityValidation(string subPath, HttpRequest request, ref GetSourceCallback getSourceCallback, ref object getSourceUserData)
        {
            SecurityValidatorDescriptor desc = GetSecurityValidator();
            try
            {
                // A validator that throws is treated the same as one returning false.
                if (desc.validatorCallback(desc.validatorUserData, subPath, request, getSourceUserData) == false) throw new Exception();
                return true;
            }
            catch
            {
                getSourceCallback = desc.validationFailedSourceCallback;
                getSourceUserData = desc.validationFailedSourceUserData;
                return false;
            }
        }

        /// <summary>
        /// Updates the value reported by path
        /// </summary>
        private void UpdatePath()
        {
            // Children are recomputed recursively, so renaming or moving a node updates the whole
            // subtree. Renaming "a" to "c" turns "/a/b/" into "/c/b/".
            if (_parent != null) _path = _parent._path + _name + "/";
            else _path = "/";

            foreach (FSNode node in _nodes) node.UpdatePath();
        }


        /// <summary>
        /// Class for a source entry
        /// </summary>
        public class SourceEntry
        {
            /// <summary>
            /// Initialize the entry
            /// </summary>
            /// <param name="name">The source name</param>
            /// <param name="callback">The source callback</param>
            /// <param name="userData">The user data to pass to the callback</param>
            public SourceEntry(string name, GetSourceCallback callback, object userData)
            {
                this.name = name; this.callback = callback; this.userData = userData;
            }

            /// <summary>
            /// The source's name
            /// </summary>
            public string name;

            /// <summary>
            /// Function to request the source
            /// </summary>
            public GetSourceCallback callback;

            /// <summary>
            /// The user data to be passed to the request function
            /// </summary>
            public object userData;
        }

        /// <summary>
        /// Class for an error source entry
        /// </summary>
        public class ErrorSourceEntry
        {
            /// <summary>
            /// Initialize the entry
            /// </summary>
            /// <param name="code">The name</param>
            /// <param name="callback">The source callback</param>
            /// <param name="userData">The user data to pass to the callback</param>
            public ErrorSourceEntry(int code, GetSourceCallback callback, object userData)
            {
                this.code = code; this.callback = callback; this.userData = userData;
            }

            /// <summary>
            /// The error code
            /// </summary>
            public int code;

            /// <summary>
            /// Function to request the source
            /// </summary>
            public GetSourceCallback callback;

            /// <summary>
            /// The user data to be passed to the request function
            /// </summary>
            public object userData;
        }


        #region Properties

        /// <summary>
        /// This node name
        /// </summary>
        private string _name;
        /// <summary>
        /// This node name
        /// </summary>
        public string name
        {
            // Changing the name recomputes the path of this node and all its descendants.
            set { _name = value; UpdatePath();
            }
            get { return _name; }
        }

        /// <summary>
        /// The parent node
        /// </summary>
        private FSNode _parent;

        /// <summary>
        /// The parent node
        /// </summary>
        public FSNode parent
        {
            set { _parent = value; UpdatePath(); }
            get { return _parent; }
        }

        /// <summary>
        /// The full server-reachable path to this node
        /// </summary>
        private string _path;

        /// <summary>
        /// The full server-reachable path to this node. E.g. "/subpath/"
        /// </summary>
        public string path
        {
            get { return _path; }
        }

        /// <summary>
        /// Subnodes contained in this node
        /// </summary>
        public LinkedList<FSNode> nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// The node's sources
        /// </summary>
        public LinkedList<SourceEntry> sources
        {
            get { return _sources; }
        }

        /// <summary>
        /// The default page file names
        /// </summary>
        private string _defaultPage;

        /// <summary>
        /// The name of the page file that must be used by default when the request doesn't have any path
        /// </summary>
        public string defaultPage
        {
            // Several default page names may be given, separated by spaces, and they are tried in
            // that order. A null value makes Split throw, which leaves an empty list, so no
            // default page is tried.
            set { _defaultPage = value; try { defaultPageSplitted = _defaultPage.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); } catch { defaultPageSplitted = new string[0]; } }
            get { return _defaultPage; }
        }

        /// <summary>
        /// Array of the default page names
        /// </summary>
        private string[] defaultPageSplitted = null;

        /// <summary>
        /// The encoding used as default on from this node to the subnodes that don't declare a new encoding
        /// </summary>
        private Encoding _defaultEncoding;

        /// <summary>
        /// The encoding used as default on from this node to the subnodes that don't declare a new encoding
        /// DefaultEncoding of the root node must always be different from null
        /// </summary>
        public Encoding defaultEncoding
        {
            // Encoding is inherited: a null value here means the nearest ancestor's encoding
            // applies.
            get 
            {
                //Search for an Encoding that's not null
                for (FSNode curNode = this; curNode != null; curNode = curNode._parent)
                    if (curNode._defaultEncoding != null)
                        return curNode._defaultEncoding;

                //Should never happen. Default for this string was changed without applying changes to the filesystem
                return null;
            }
            set
            {
                // Only the root is barred from null, which keeps the inherited lookup from
                // reaching the top empty-handed. A child may be set to null to inherit.
                if (_parent == null && value == null) throw new Exception("Root's encoding must not be null");
                _defaultEncoding = value;
            }
        }

        /// <summary>
        /// The server handle
        /// </summary>
        private WelvoNix server;

        /// <summary>
        /// The security validator of this node, null to inherit the parent's one
        /// </summary>
        private SecurityValidatorDescriptor securityValidatorDesc;

        #endregion
    }
}
