using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NorvaVio.Server.Sources
{
    /// <summary>
    /// Represents a dinamically generated HTML source
    /// </summary>
    public class HtmlSource : Source
    {
        /// <summary>
        /// Constructs the HTML source
        /// </summary>
        /// <param name="pageTitle">The page title</param>
        public HtmlSource(string pageTitle)
        {
            // Only the root is built with the source-owning constructor. Nodes added below it
            // receive belongingSource through NewNodeUpdates.
            _root = new HtmlNode("html", this);
            _head = _root.AddSubNode(new HtmlNode("head"));
            // A null pageTitle throws here, from the HtmlNode value setter.
            _head.AddSubNode(new HtmlNode("title", pageTitle));
            // Adding an end-tag node already moves curNode to it, so curNode is on body after this
            // call; the assignment below repeats that.
            _body = _root.AddSubNode(new HtmlNode("body"));

            //Set the current node and other settings
            curNode = _body;
        }

        /// <summary>
        /// Constructs the HTML source
        /// </summary>
        /// <param name="pageTitle">The page title</param>
        /// <param name="sourceInfo">Information to relay to the client</param>
        public HtmlSource(string pageTitle, SourceInfo sourceInfo)
            : this(pageTitle)
        {
            // When this is left null, GetInformation returns a default SourceInfo.
            this.sourceInfo = sourceInfo;
        }

        /// <summary>
        /// Builds the HTML data stream
        /// </summary>
        private void BuildDataStream()
        {
            // The tree is serialized again only when dataChanged is set. Changes made directly to
            // the internal attributes or childNodes lists do not set it.
            if (dataStream == null || dataChanged)
            {
                // The approximate length only sets the initial capacity. MemoryStream grows if the
                // estimate is low, for example when encoding lengthens values.
                dataStream = new MemoryStream(GetSubNodesLength(_root));
                // After this call the stream position is at its end. Read returns 0 bytes until
                // Seek moves the position back.
                BuildDataStreamRecursion(dataStream, _root);
                dataChanged = false;
            }
        }

        /// <summary>
        /// Builds the HTML data stream for the given node and all its subnodes
        /// </summary>
        /// <param name="dataStream">The stream data storage</param>
        /// <param name="node">The node</param>
        private void BuildDataStreamRecursion(MemoryStream dataStream, HtmlNode node)
        {
            //Init the string that will be written
            string writeString = "";

            //If it's a valid node then we always start with the node name
            if (node.name.Length > 0)
            {
                //Create the first half tag
                writeString = "<" + node.name;

                //Write the attributes
                for (LinkedListNode<KeyValuePair<string, string>> curAttribute = node.attributes.First; curAttribute != null; curAttribute = curAttribute.Next)
                    writeString += " " + curAttribute.Value.Key + "=\"" + Tools.HttpTools.EncodeHtmlString(curAttribute.Value.Value.Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;")) + "\"";
                writeString += ">";
            }

            //Add the node's value to this tag. As a node can't have childnodes AND a node value
            //we can safely assume the value to be "", if childnodes are present
            writeString += Tools.HttpTools.EncodeHtmlString(node.value);
            // Encoding.ASCII turns any character above 127 that is still present into '?'.
            byte[] nodeData = Encoding.ASCII.GetBytes(writeString);
            dataStream.Write(nodeData, 0, nodeData.Length);
            nodeData = null;

            //If we have a valid valid with sub nodes, we browse those too
            if (node.name.Length > 0 && node.hasEndTag)
            {
                // Only named end-tag nodes write children and a closing tag. A node named ""
                // writes just its encoded value, and an end-tag-less node writes only its opening
                // tag, such as <br>.
                for (LinkedListNode<HtmlNode> curNode = node.childNodes.First; curNode != null; curNode = curNode.Next)
                    BuildDataStreamRecursion(dataStream, curNode.Value);

                //Close the tag (we would have added the end tag anyway even if non existent to simplify things)
                nodeData = Encoding.ASCII.GetBytes("</" + node.name + ">");
                // The closing tag is written even when the element is empty, for example <b></b>.
                dataStream.Write(nodeData, 0, nodeData.Length);
            }
        }

        /// <summary>
        /// Gets the length of all the subnodes that are or will have an valid index in dataStream
        /// </summary>
        /// <param name="node">The node</param>
        private int GetSubNodesLength(HtmlNode node)
        {
            //Start from this node
            int length = node.approximateLength;

            //Add its children lengths
            for (LinkedListNode<HtmlNode> curNode = node.childNodes.First; curNode != null; curNode = curNode.Next)
                length += GetSubNodesLength(curNode.Value);

            //Return the length
            return length;
        }

        /// <summary>
        /// Moves the current node cursor to the parent node. This is equivalent to calling HtmlNode.parentNode
        /// </summary>
        /// <remarks>
        /// It actually does nothing if us the cursor is to the <html> node which is the root.
        /// </remarks>
        public void MoveCurNodeLevelUp()
        {
            // The root's parentNode is null, so the cursor stays on the root.
            if (curNode.parentNode != null) curNode = curNode.parentNode;
        }

        /// <summary>
        /// Source object interface to Source.GetLength
        /// </summary>
        public override int GetLength()
        {
            // Builds or rebuilds the stream first. This must run before Seek or Read, which use
            // dataStream without building it.
            BuildDataStream();
            return (int)dataStream.Length;
        }

        /// <summary>
        /// Source object interface to Source.Seek
        /// </summary>
        public override int Seek(int offset, SeekOrigin origin)
        {
            // dataStream is null until GetLength has run. Seek to the start before reading,
            // because a fresh build leaves the position at the end.
            return (int)dataStream.Seek(offset, origin);
        }

        /// <summary>
        /// Source object interface to Source.Read
        /// </summary>
        public override int Read(ref byte[] buffer, int offset, int count)
        {
            return dataStream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Source object interface to Source.GetContentType
        /// </summary>
        public override ContentType GetContentType()
        {
            return ContentType.FromType(ContentType.Type.Html);
        }

        /// <summary>
        /// Source object interface to Source.GetInformation
        /// </summary>
        public override SourceInfo GetInformation()
        {
            if (sourceInfo != null) return sourceInfo;
            // A new default SourceInfo is created on each call when none was supplied.
            return new SourceInfo();
        }

        /// <summary>
        /// Flag indicating if the data has been changed
        /// </summary>
        internal bool dataChanged = true;

        /// <summary>
        /// The head node
        /// </summary>
        private HtmlNode _head;

        /// <summary>
        /// The head node
        /// </summary>
        public HtmlNode head
        {
            get { return _head; }
        }

        /// <summary>
        /// The body node
        /// </summary>
        private HtmlNode _body;

        /// <summary>
        /// The body node
        /// </summary>
        public HtmlNode body
        {
            get { return _body; }
        }

        /// <summary>
        /// The current node
        /// </summary>
        public HtmlNode curNode;

        /// <summary>
        /// The HTML document root
        /// </summary>
        private HtmlNode _root;

        /// <summary>
        /// A memory stream where the HTML data will be stored
        /// </summary>
        private MemoryStream dataStream = null;

        /// <summary>
        /// The root node
        /// </summary>
        public HtmlNode root
        {
            get { return _root; }
        }

        /// <summary>
        /// Information to relay to the client
        /// </summary>
        private SourceInfo sourceInfo = null;
    }

    /// <summary>
    /// Used to represent a single HTML element in the source
    /// </summary>
    public class HtmlNode
    {
        /// <summary>
        /// The approximate length of the output
        /// </summary>
        private int _approximateLength = 5;

        /// <summary>
        /// The approximate length of the output
        /// </summary>
        internal int approximateLength 
        {
            // Starts at 5 for the tag punctuation "<", ">", "</", ">". The estimate then adds
            // name, value and attribute lengths.
            get { return _approximateLength; }
        }

        /// <summary>
        /// The element name
        /// </summary>
        private string _nodeName = "";

        /// <summary>
        /// The element name
        /// </summary>
        public string name 
        {
            set 
            {
                lock (this)
                {
                    // The name counts twice when hasEndTag is true at the time of the set.
                    // "<b></b>" would count as 5 + 2×1 = 7.
                    _approximateLength -= _nodeName.Length * (hasEndTag ? 2 : 1);
                    _nodeName = value;
                    _approximateLength += _nodeName.Length * (hasEndTag ? 2 : 1);

                    // Marks the owning source stale, so the next GetLength reserializes the tree.
                    if (belongingSource != null) belongingSource.dataChanged = true;
                }
            }
            get { return _nodeName; }
        }

        /// <summary>
        /// A collection of attributes
        /// </summary>
        internal LinkedList<KeyValuePair<string, string>> attributes = new LinkedList<KeyValuePair<string, string>>();

        /// <summary>
        /// The element value
        /// </summary>
        private string _value = "";

        /// <summary>
        /// The element value
        /// </summary>
        public string value 
        {
            set 
            {
                lock (this)
                {
                    //Check if there is not a specified value
                    if (childNodes.Count > 0) throw new Exception("Nodes with sub nodes can not have a value");
                    // A value is allowed only on childless end-tag nodes. AddSubNodeValidate
                    // enforces the reverse rule.
                    if (!hasEndTag) throw new Exception("Nodes without an end tag must not have a value");

                    // value must not be null, because the length update below reads _value.Length
                    // after the assignment.
                    _approximateLength -= _value.Length;
                    _value = value;
                    _approximateLength += _value.Length;

                    if (belongingSource != null) belongingSource.dataChanged = true;
                }
            }
            get { return _value; }
        }

        /// <summary>
        /// A collection with all the childnodes for this element
        /// </summary>
        internal LinkedList<HtmlNode> childNodes = new LinkedList<HtmlNode>();

        /// <summary>
        /// The source to which this node belongs
        /// </summary>
        private HtmlSource belongingSource;

        /// <summary>
        /// Flag indicating whether the node has and end tag and therefore can embed other nodes or values
        /// </summary>
        internal bool hasEndTag;

        /// <summary>
        /// The parent node
        /// </summary>
        private HtmlNode _parentNode;

        /// <summary>
        /// The parent node
        /// </summary>
        public HtmlNode parentNode 
        {
            get { return _parentNode; }
        }

        /// <summary>
        /// Initializes a node with an end tag that belongs to the given source
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="belongingSource">The source to which this node belongs</param>
        internal HtmlNode(string name, HtmlSource belongingSource) : this(name, true)
        {
            // This is the only constructor that sets belongingSource. Other nodes get it when they
            // are added under a node that has one.
            this.belongingSource = belongingSource;
        }

        /// <summary>
        /// Initializes an node.
        /// </summary>
        /// <remarks>
        /// Nodes left without an end tag are not allowed to contain a value or a subnode
        /// </remarks>
        /// <param name="name">The name</param>
        public HtmlNode(string name) : this(name, true)
        {
        }

        /// <summary>
        /// Initializes an node.
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="hasEndTag">Flag indicating whether the node has and an end tag</param>
        /// <remarks>
        /// Nodes left without an end tag are not allowed to contain a value or subnodes
        /// </remarks>
        public HtmlNode(string name, bool hasEndTag)
        {
            // A null name is rejected. "" is allowed and renders as bare text with no tag.
            if (name == null) throw new Exception("Node's name must not be null");

            //Apply the settings
            this.name = name;
            // hasEndTag is assigned after name, so the name setter counted the name once. Changing
            // hasEndTag later never adjusts approximateLength.
            this.hasEndTag = hasEndTag;
        }

        /// <summary>
        /// Initializes an node
        /// </summary>
        /// <param name="name">The name</param>
        /// <param name="value">The value</param>
        public HtmlNode(string name, string value) : this(name)
        {
            // this(name) gives the node an end tag, so the value setter accepts the value.
            this.value = value;
        }

        /// <summary>
        /// Adds a subnode
        /// </summary>
        /// <param name="newSubNode">Node to add</param>
        public HtmlNode AddSubNode(HtmlNode newSubNode)
        {
            // The checks apply to this node, not to the argument. An empty value "" does not block
            // adding children.
            AddSubNodeValidate();

            if (newSubNode == null) throw new Exception("New sub node must not be null");
            // The new node's current parent is not checked. parentNode ends up pointing to
            // whichever node added it last.
            childNodes.AddLast(newSubNode);
            NewNodeUpdates(newSubNode);

            return newSubNode;
        }

        /// <summary>
        /// Adds a subnode
        /// </summary>
        /// <param name="nodeName">Node name</param>
        public HtmlNode AddSubNode(string nodeName)
        {
            return AddSubNode(new HtmlNode(nodeName));
        }

        /// <summary>
        /// Adds a subnode to this node
        /// </summary>
        /// <param name="nodeName">The node name</param>
        /// <param name="hasEndTag">
        /// Flag indicating whether the node has an end tag and therefore can contain
        /// subnodes
        /// </param>
        public HtmlNode AddSubNode(string nodeName, bool hasEndTag)
        {
            return AddSubNode(new HtmlNode(nodeName, hasEndTag));
        }

        /// <summary>
        /// Adds a subnode
        /// </summary>
        /// <param name="nodeName">Node name</param>
        /// <param name="value">Node value</param>
        public HtmlNode AddSubNode(string nodeName, string value)
        {
            return AddSubNode(new HtmlNode(nodeName, value));
        }

        /// <summary>
        /// Adds a subnode afer an already added subnode in the current node
        /// </summary>
        /// <remarks>
        /// Performs a search against all subnodes to see if the specified subnode had already been added
        /// </remarks>
        /// <param name="newSubNode">New subnode to add</param>
        /// <param name="nodeAfterWhichItWillBeInserted">The node that must already exist</param>
        public HtmlNode AddSubNodeAfter(HtmlNode newSubNode, HtmlNode nodeAfterWhichItWillBeInserted)
        {
            AddSubNodeValidate();

            if (newSubNode == null || nodeAfterWhichItWillBeInserted == null) throw new Exception("Parameters must not be null");

            //Search for the node after which newSubNode will be inserted
            LinkedListNode<HtmlNode> whereToInsertNode = childNodes.First;
            // Match is by reference, not by name.
            for (; whereToInsertNode != null; whereToInsertNode = whereToInsertNode.Next)
                if (whereToInsertNode.Value == nodeAfterWhichItWillBeInserted) break;
            if (whereToInsertNode == null) throw new Exception("Node after which one the new was to be inserted could not be found");

            //Insert the node and update parent/child information
            childNodes.AddAfter(whereToInsertNode, newSubNode);
            NewNodeUpdates(newSubNode);

            return newSubNode;
        }

        /// <summary>
        /// Adds a subnode afer an already added subnode in the current node
        /// </summary>
        /// <remarks>
        /// Performs a search against all subnodes to see if the specified subnode had already been added
        /// </remarks>
        /// <param name="newSubNode">New subnode to add</param>
        /// <param name="nodeBeforeWhichItWillBeInserted">The node that must already exist</param>
        public HtmlNode AddSubNodeBefore(HtmlNode newSubNode, HtmlNode nodeBeforeWhichItWillBeInserted)
        {
            AddSubNodeValidate();

            if (newSubNode == null || nodeBeforeWhichItWillBeInserted == null) throw new Exception("Parameters must not be null");

            //Search for the node after which newSubNode will be inserted
            LinkedListNode<HtmlNode> whereToInsertNode = childNodes.First;
            for (; whereToInsertNode != null; whereToInsertNode = whereToInsertNode.Next)
                if (whereToInsertNode.Value == nodeBeforeWhichItWillBeInserted) break;
            if (whereToInsertNode == null) throw new Exception("Node before which one the new was to be inserted could not be found");

            //Insert the node and update parent/child information
            childNodes.AddBefore(whereToInsertNode, newSubNode);
            NewNodeUpdates(newSubNode);

            return newSubNode;
        }

        /// <summary>
        /// Internal function called when a new subnode is to be added in the subnode. The function validates the new node
        /// </summary>
        private void AddSubNodeValidate()
        {
            // Only a non-empty value blocks children, so a node with value "" can still take
            // subnodes.
            if (_value.Length > 0) throw new Exception("Nodes that have a value must not contain sub nodes");
            if (!hasEndTag) throw new Exception("Nodes without an end tag must not contain child nodes");
        }

        /// <summary>
        /// Common code to AddSubNode and AddSubNodeAfter
        /// </summary>
        /// <param name="newNode">The added node</param>
        private void NewNodeUpdates(HtmlNode newNode)
        {
            // belongingSource is copied only to the node being added, not to its descendants.
            // Nodes below a subtree built separately keep a null source, and their edits do not
            // set dataChanged.
            newNode._parentNode = this;
            newNode.belongingSource = belongingSource;

            // curNode moves to the new node only when it has an end tag. Adding a br or img leaves
            // the cursor where it was.
            if (belongingSource != null)
            {
                belongingSource.dataChanged = true;

                //Set the new added subnode as current node
                if (newNode.hasEndTag) belongingSource.curNode = newNode;
            }
        }

        /// <summary>
        /// Removes a specified subnode
        /// </summary>
        /// <param name="nodeToRemove">The subnode to remove</param>
        public void RemoveSubNode(HtmlNode nodeToRemove)
        {
            // The removed node keeps its parentNode and belongingSource. Later edits to it still
            // mark this source changed, and curNode may still point at it.
            childNodes.Remove(nodeToRemove);
            if (belongingSource != null) belongingSource.dataChanged = true;
        }

        /// <summary>
        /// Removes all subnodes contained in this node
        /// </summary>
        public void RemoveSubNodes()
        {
            // The removed children keep their parentNode and belongingSource.
            childNodes.Clear();
            if (belongingSource != null) belongingSource.dataChanged = true;
        }

        /// <summary>
        /// Gets all the subnodes that have a certain node name
        /// </summary>
        /// <param name="name">The name of the nodes to search</param>
        /// <returns>All the subnodes that have the name "name", or every subnode if name is null</returns>
        public HtmlNode[] GetSubNodes(string name)
        {
            ArrayList matchingSubNodes = new ArrayList();

            // Names match case-sensitively here, unlike attribute names, which are lowercased. A
            // null name matches every child.
            for (LinkedListNode<HtmlNode> curNode = childNodes.First; curNode != null; curNode = curNode.Next)
                if (curNode.Value._nodeName == name || name == null)
                    matchingSubNodes.Add(curNode.Value);

            return (HtmlNode[])matchingSubNodes.ToArray(typeof(HtmlNode));
        }

        /// <summary>
        /// Gets all the subnodes
        /// </summary>
        public HtmlNode[] GetSubNodes()
        {
            return GetSubNodes(null);
        }

        /// <summary>
        /// Sets an attribute for this node
        /// </summary>
        /// <param name="name">Name of the attribute</param>
        /// <param name="value">Value to set. Null to remove</param>
        public void SetAttribute(string name, string value)
        {
            // Attribute names are stored and matched lowercased. A null value removes the
            // attribute, or does nothing if it is absent.
            if (name == null) throw new Exception("Attribute's name must not be null");

            //Browse through all the attributes
            lock (this)
            {
                LinkedListNode<KeyValuePair<string, string>> curAttribute = attributes.First;
                for (; curAttribute != null; curAttribute = curAttribute.Next)
                    if (curAttribute.Value.Key == name.ToLower())
                    {
                        if (value == null)
                        {
                            _approximateLength -= CalculateAttributeLength(curAttribute.Value);
                            attributes.Remove(curAttribute);
                            if (belongingSource != null) belongingSource.dataChanged = true;
                        }
                        else
                        {
                            _approximateLength -= CalculateAttributeLength(curAttribute.Value);
                            curAttribute.Value = new KeyValuePair<string, string>(name.ToLower(), value);
                            _approximateLength += CalculateAttributeLength(curAttribute.Value);
                            if (belongingSource != null) belongingSource.dataChanged = true;
                        }
                        return;
                    }

                //Nothing to remove
                if (value == null) return;

                curAttribute = attributes.AddLast(new KeyValuePair<string, string>(name.ToLower(), value));
                _approximateLength += CalculateAttributeLength(curAttribute.Value);
                if (belongingSource != null) belongingSource.dataChanged = true;
            }
        }

        /// <summary>
        /// Calculates the length of the output string " name=\"value\""
        /// </summary>
        /// <param name="attribute">The attribute to read</param>
        private int CalculateAttributeLength(KeyValuePair<string, string> attribute)
        {
            // The 4 extra characters are the space, '=' and the two quotes. " src=\"a.png\"" is 3
            // + 5 + 4 = 12.
            return attribute.Key.Length + attribute.Value.Length + 4;
        }

        /// <summary>
        /// Gets an attribute's content
        /// </summary>
        /// <param name="name">Name of the attribute</param>
        /// <returns>Attribute's content, null if not found</returns>
        public string GetAttribute(string name)
        {
            for (LinkedListNode<KeyValuePair<string, string>> curAttribute = attributes.First; curAttribute != null; curAttribute = curAttribute.Next)
            {
                // A null name throws here, from ToLower.
                if (curAttribute.Value.Key == name.ToLower()) return curAttribute.Value.Value;
            }
            return null;
        }
    }

    /// <summary>
    /// Static utility class to fast-create nodes for HTML elements
    /// </summary>
    public static class HtmlObjects
    {
        /// <summary>
        /// Adds simple text with no format
        /// </summary>
        public static HtmlNode SimpleText(string text)
        {
            // The empty name makes this render as the encoded text alone, with no surrounding tag.
            return new HtmlNode("", text);
        }

        /// <summary>
        /// Creates an object representing a "break line" element
        /// </summary>
        public static HtmlNode LineBreak()
        {
            // Without an end tag this renders as "<br>" and cannot take a value or children.
            return new HtmlNode("br", false);
        }

        /// <summary>
        /// Adds a link
        /// </summary>
        /// <param name="destination">The link destination</param>
        public static HtmlNode Link(string destination)
        {
            HtmlNode link = new HtmlNode("a");
            // A null destination adds no href attribute, because SetAttribute ignores a null value
            // for an absent attribute.
            link.SetAttribute("href", destination);
            return link;
        }

        /// <summary>
        /// Adds an image
        /// </summary>
        /// <param name="src">The image source</param>
        public static HtmlNode Image(string src)
        {
            HtmlNode image = new HtmlNode("img", false);
            image.SetAttribute("src", src);
            return image;
        }

        /// <summary>
        /// Adds an image
        /// </summary>
        /// <param name="src">The image source</param>
        /// <param name="border">The border</param>
        public static HtmlNode Image(string src, int border)
        {
            HtmlNode image = new HtmlNode("img", false);
            image.SetAttribute("src", src);
            image.SetAttribute("border", border.ToString());
            return image;
        }


        /// <summary>
        /// Add bold text
        /// </summary>
        /// <param name="text">The text</param>
        public static HtmlNode BoldText(string text)
        {
            return new HtmlNode("b", text);
        }

        /// <summary>
        /// Add italic text
        /// </summary>
        /// <param name="text">The text</param>
        public static HtmlNode ItalicText(string text)
        {
            return new HtmlNode("i", text);
        }

        /// <summary>
        /// Add underlined text
        /// </summary>
        /// <param name="text">The text</param>
        public static HtmlNode UnderlinedText(string text)
        {
            return new HtmlNode("u", text);
        }

        /// <summary>
        /// Add style sheet information
        /// </summary>
        /// <param name="sheetContent">The text content</param>
        public static HtmlNode CSS(string sheetContent)
        {
            // The comment markers become part of the node value, and they go through
            // EncodeHtmlString together with the content at render time.
            HtmlNode cssNode = new HtmlNode("style", "<!--" + sheetContent + "-->");
            cssNode.SetAttribute("type", "text/css");
            return cssNode;
        }

        /// <summary>
        /// Add script information
        /// </summary>
        /// <param name="script">The text content</param>
        public static HtmlNode JavaScript(string script)
        {
            HtmlNode jsNode = new HtmlNode("script", "<!--" + script + "-->");
            jsNode.SetAttribute("type", "text/javascript");
            return jsNode;
        }


        /// <summary>
        /// Creates a browser form for form-related controls
        /// </summary>
        /// <param name="method">Forms submission method. Allowed values are "get" and "post"</param>
        /// <param name="destinationURL">The destination URL where the form output will be sent</param>
        /// <returns></returns>
        public static HtmlNode Form(string method, string destinationURL)
        {
            HtmlNode formNode = new HtmlNode("form");
            // The method string is stored as given; it is not checked against "get" or "post".
            formNode.SetAttribute("method", method);
            formNode.SetAttribute("action", destinationURL);
            return formNode;
        }

        /// <summary>
        /// Creates a text edit control to be used in a form
        /// </summary>
        /// <param name="name">The name of the control that will be returned to the client</param>
        /// <param name="value">Default value</param>
        public static HtmlNode TextInput(string name, string value)
        {
            HtmlNode textBoxNode = new HtmlNode("input", false);
            textBoxNode.SetAttribute("name", name);
            // A null value leaves the input without a value attribute.
            textBoxNode.SetAttribute("value", value);
            textBoxNode.SetAttribute("type", "text");
            return textBoxNode;
        }

        /// <summary>
        /// Creates a text edit control to be used in a form
        /// </summary>
        /// <param name="name">The name of the control that will be returned to the client</param>
        public static HtmlNode TextInput(string name)
        {
            return TextInput(name, "");
        }

        /// <summary>
        /// Creates an invisible text edit control to be used in a form
        /// </summary>
        /// <param name="name">The name of the control that will be returned to the client</param>
        /// <param name="value">Default value</param>
        public static HtmlNode HiddenInput(string name, string value)
        {
            HtmlNode hiddenInputNode = new HtmlNode("input", false);
            hiddenInputNode.SetAttribute("name", name);
            hiddenInputNode.SetAttribute("value", value);
            hiddenInputNode.SetAttribute("type", "hidden");
            return hiddenInputNode;
        }

        /// <summary>
        /// Creates a password edit control to be used in a form
        /// </summary>
        /// <param name="name">The name of the control that will be returned to the client</param>
        public static HtmlNode PasswordInput(string name)
        {
            HtmlNode passwordBoxNode = new HtmlNode("input", false);
            passwordBoxNode.SetAttribute("name", name);
            passwordBoxNode.SetAttribute("type", "password");
            return passwordBoxNode;
        }

        /// <summary>
        /// Creates a submission buttom for forms
        /// </summary>
        public static HtmlNode SubmitButtom()
        {
            HtmlNode submitButtomNode = new HtmlNode("input", false);
            submitButtomNode.SetAttribute("type", "submit");
            return submitButtomNode;
        }

        /// <summary>
        /// Creates a submission buttom for forms
        /// </summary>
        public static HtmlNode SubmitButtom(string value)
        {
            HtmlNode submitButtomNode = SubmitButtom();
            submitButtomNode.SetAttribute("value", value);
            return submitButtomNode;
        }

        /// <summary>
        /// Creates a form reset buttom for forms
        /// </summary>
        public static HtmlNode ResetButtom()
        {
            HtmlNode resetButtomNode = new HtmlNode("input", false);
            resetButtomNode.SetAttribute("type", "reset");
            return resetButtomNode;
        }

        /// <summary>
        /// Creates a form reset buttom for forms
        /// </summary>
        public static HtmlNode ResetButtom(string value)
        {
            HtmlNode resetButtomNode = ResetButtom();
            resetButtomNode.SetAttribute("value", value);
            return resetButtomNode;
        }
    }
}
