using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Specialized;
using NorvaVio.Server.Tools;
using NorvaVio.Server.Sources;

namespace NorvaVio.Server
{
    /// <summary>
    /// Used to keep track of requests.
    /// </summary>
    public sealed class HttpRequest
    {
        /// <summary>
        /// Passed as the async state of each body receive. Being a struct, the updated count
        /// reaches the next callback only through the copy passed to the next BeginReceive.
        /// </summary>
        private struct ReceiveHttpBodyData
        {
            public int bytesYetToReceive;
            public byte[] receiveBuffer;
        }
        /// <summary>
        /// Passed as the async state of each send. Because it is a struct, changes made in
        /// ProceedSending reach the next callback only through the copy handed to the next
        /// BeginSend. A change made after that call is lost.
        /// </summary>
        private struct SendResponseData
        {
            public byte[] headerBuffer;
            public int curRangeId;
            public Source source;
            public long contentLength;
            public byte[] sendBuffer;
        }
        /// <summary>
        /// Negative values mean no body is needed; callers only test the sign.
        /// </summary>
        public enum ResponseBodyNeed
        {
            Necessary = +1,
            Unnecessary_NotModified = -1,
            Unnecessary_Head = -2,
            Unnecessary_TagsEqual = -3,
            Unnecessary_NotModified_TagsEqual = -4
        }
        /// <summary>
        /// Looked up linearly by GetStatusCodePhrase.
        /// </summary>
        private static HttpStatusCodePhrase[] statusCodePhrases =
        {
            new HttpStatusCodePhrase(200,"OK"),
            new HttpStatusCodePhrase(204,"No content"),
            new HttpStatusCodePhrase(206,"Partial content"),
            new HttpStatusCodePhrase(301,"Moved permanently"),
            new HttpStatusCodePhrase(304,"Not modified"),
            new HttpStatusCodePhrase(401,"Unauthorized"),
            new HttpStatusCodePhrase(403,"Forbidden"),
            new HttpStatusCodePhrase(404,"Not found"),
            new HttpStatusCodePhrase(411,"Length required"),
            new HttpStatusCodePhrase(500,"Internal server error"),
            new HttpStatusCodePhrase(501,"Not implemented")
        };
        private const int headerReceiveBufferSize = 1024;
        private const int contentReceiveBufferSize = 4096;
        /// <summary>
        /// 1 MiB. Larger bodies are buffered in a temporary file.
        /// </summary>
        private const int maxContentInRamSize = 1048576;
        /// <summary>
        /// Bounds for the send buffer, which is sized from the source length.
        /// </summary>
        private const int minReadBufferSize = 4096;
        private const int maxReadBufferSize = 262144;

        private HttpConnection _connection;
        private int _id;
        private string _httpHeader = "";
        private HttpMethod _method;
        private Stream _contentStream = null;
        private ContentType _contentType;
        private Encoding _contentCharset = null;
        private string _requestedURL = "";
        private string _rawQueryString = "";
        private LinkedList<HttpParameter> _parameters = new LinkedList<HttpParameter>();
        private FSNode _sourceNode = null;
        private HttpVersion _protocolVersion;
        private string _host = null;
        private string _userAgent = null;
        private ConnectionType _connectionType;
        private WeightedHeaderEntry<Encoding>[] _acceptedCharsets = null;
        private string _acceptedCharsetsHeader = null;
        private Range[] _requestedByteRanges = null;

        private ExtendedSocket socket;
        private byte[] headerReceiveBuffer = new byte[headerReceiveBufferSize];
        /// <summary>
        /// -1 means no Content-Length header was received.
        /// </summary>
        private int contentLength = -1;
        private string contentBoundary = null;
        private int statusCode = 200;
        private int totalBytesSent = 0;
        private bool _ifModified = true;
        /// <summary>
        /// With MaxValue and _ifModified true, any real modification time counts as changed.
        /// </summary>
        private DateTime _lastModified = DateTime.MaxValue;
        private bool _matching = true;
        /// <summary>
        /// "" means no If-Match or If-None-Match header was seen.
        /// </summary>
        private string _matchTag = "";
        private long timeReceived;

        /// <summary>
        /// Initialize request processing.
        /// </summary>
        /// <param name="connection">TCP/IP connection to use to send reply on.</param>
        /// <param name="requestId">Id of request.</param>
        internal HttpRequest(HttpConnection connection, int requestId)
        {
            //Remember time of request
            InteropTools.QueryPerformanceCounter(out timeReceived);
            //Ensure parameters are valid
            if (connection == null)
                throw new Exception("No connection passed");
            // A request is never started on a connection that is already shut down.
            if (connection.socketShutDown)
                throw new Exception("Socket already shut down");
            _connection = connection;
            _id = requestId;
        }
        /// <summary>
        /// Releases the body stream if the request ended without logging a result.
        /// </summary>
        ~HttpRequest()
        {
            //Finish request
            if (_contentStream != null)
            {
                _contentStream.Close();
                _contentStream.Dispose();
            }
        }

        /// <summary>
        /// Parent server.
        /// </summary>
        public WelvoNix server
        {
            get
            {
                return connection.server;
            }
        }
        /// <summary>
        /// Connection through wich request was sent.
        /// </summary>
        public HttpConnection connection
        {
            get
            {
                return _connection;
            }
        }
        /// <summary>
        /// Request id.
        /// </summary>
        public int id
        {
            get
            {
                return _id;
            }
        }
        /// <summary>
        /// Local endpoint of TCP/IP socket.
        /// </summary>
        public IPEndPoint localEndPoint
        {
            get
            {
                return (IPEndPoint)socket.LocalEndPoint;
            }
        }
        /// <summary>
        /// Remote endpoint of TCP/IP socket.
        /// </summary>
        public IPEndPoint remoteEndPoint
        {
            get
            {
                return (IPEndPoint)socket.RemoteEndPoint;
            }
        }
        /// <summary>
        /// Raw HTTP header sent.
        /// </summary>
        public string httpHeader
        {
            get
            {
                return _httpHeader;
            }
        }
        /// <summary>
        /// HTTP method used.
        /// </summary>
        public HttpMethod method
        {
            get
            {
                return _method;
            }
        }
        /// <summary>
        /// Stream containing UNPARSED raw content sent by client, e.g. if ContentType is FORM it will be in form URL Encoded format etc.
        /// Use it if you want to custom-parse bytes. Do not close or otherwise alter this stream.
        /// </summary>
        public Stream contentStream
        {
            get
            {
                return _contentStream;
            }
        }
        /// <summary>
        /// MIME Type of content sent by client.
        /// </summary>
        public ContentType contentType
        {
            get
            {
                return _contentType;
            }
        }
        /// <summary>
        /// Character set used Content-Encoding when submitting content.
        /// </summary>
        public Encoding contentCharset
        {
            get
            {
                return _contentCharset;
            }
        }
        /// <summary>
        /// Requested URL relative to root of WebSite (decoded, without a "?" character and a query string). It will look similar to this: /folder/file.html
        /// </summary>
        public string requestedURL
        {
            get
            {
                return _requestedURL;
            }
        }
        /// <summary>
        /// Raw (undecoded) part of requested URL that contains query string, e.g. part after "?" character. It will look similar to this: q=Jüth&t=en
        /// </summary>
        public string rawQueryString
        {
            get
            {
                return _rawQueryString;
            }
        }
        /// <summary>
        /// Parsed parameters sent in GET and POST URLs, cookies and POST content (if ContentType was Form).
        /// </summary>
        public LinkedList<HttpParameter> parameters
        {
            get
            {
                return _parameters;
            }
        }
        /// <summary>
        /// File system node to send in reply, returned by FileSystem.GetSource().
        /// </summary>
        public FSNode sourceNode
        {
            get
            {
                return _sourceNode;
            }
        }
        /// <summary>
        /// Version of HTTP protocol used.
        /// </summary>
        public HttpVersion protocolVersion
        {
            get
            {
                return _protocolVersion;
            }
        }
        /// <summary>
        /// Host of requested resource.
        /// </summary>
        public string host
        {
            get
            {
                return _host;
            }
        }
        /// <summary>
        /// HTTP user-agent used by client.
        /// </summary>
        public string userAgent
        {
            get
            {
                return _userAgent;
            }
        }
        /// <summary>
        /// Type of connection, eitner Keep-Alive or Close.
        /// </summary>
        public ConnectionType connectionType
        {
            get
            {
                return _connectionType;
            }
        }
        /// <summary>
        /// Character encodings supported by client.
        /// </summary>
        public WeightedHeaderEntry<Encoding>[] acceptedCharsets
        {
            get
            {
                // Parsed only on first use, and the raw header is then cleared. Names that
                // Encoding does not know keep no userData. Without the header, the array is empty.
                if (_acceptedCharsets == null)
                {
                    //Retrieve character encoding the web page best supports
                    if (_acceptedCharsetsHeader != null)
                    {
                        string[] encodings = _acceptedCharsetsHeader.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        _acceptedCharsets = new WeightedHeaderEntry<Encoding>[encodings.Length];
                        for (int j = 0; j < encodings.Length; j++)
                        {
                            _acceptedCharsets[j] = new WeightedHeaderEntry<Encoding>(encodings[j]);
                            try
                            {
                                _acceptedCharsets[j].userData = Encoding.GetEncoding(acceptedCharsets[j].entry);
                            }
                            catch { }
                        }
                        _acceptedCharsetsHeader = null;
                    }
                    else
                        _acceptedCharsets = new WeightedHeaderEntry<Encoding>[0];
                }
                return _acceptedCharsets;
            }
        }
        /// <summary>
        /// Byte ranges requested by client.
        /// </summary>
        public Range[] requestedByteRanges
        {
            get
            {
                return _requestedByteRanges;
            }
        }
        /// <summary>
        /// When requesting If-Modified-Since or If-Unmodified-Since, Welvonix can only send if those requirements are satisfied.
        /// This returns date in which resource last changed (if If-Modified-Since was requested) or time limit when it should be sent (if If-Unmodified-Since was requested).
        /// </summary>
        public DateTime ifModifiedSince
        {
            get
            {
                // Gives the date only when the header was If-Modified-Since; otherwise MaxValue.
                if (_ifModified)
                    return _lastModified;
                else
                    return DateTime.MaxValue;
            }
        }
        /// <summary>
        /// When requesting If-Modified-Since or If-Unmodified-Since, Welvonix can only send if those requirements are satisfied.
        /// This returns date in which resource last changed (if If-Unmodified-Since was requested) or time limit when it still may have been sent (if If-Modified-Since was requested).
        /// </summary>
        public DateTime ifUnmodifiedSince
        {
            get
            {
                // Gives the date only when the header was If-Unmodified-Since; otherwise MinValue.
                if (!_ifModified)
                    return _lastModified;
                else
                    return DateTime.MinValue;
            }
        }
        /// <summary>
        /// When requesting If-Match Welvonix can only send if etag unique identifiers match.
        /// This returns the value of that etag header, or null if it wasn't sent.
        /// </summary>
        public string ifMatchTag
        {
            get
            {
                if (_matching)
                    return _matchTag;
                else
                    return null;
            }
        }
        /// <summary>
        /// When requesting If-None-Match Welvonix can only send if etag unique identifiers don't match.
        /// This returns the value of that etag header, or null if it wasn't sent.
        /// </summary>
        public string ifNoneMatchTag
        {
            get
            {
                if (!_matching)
                    return _matchTag;
                else
                    return null;
            }
        }

        /// <summary>
        /// Receiving HTTP Header.
        /// </summary>
        internal void Handle()
        {
            try
            {
                socket = _connection.socket;
                if (socket == null)
                    return;

                //Receive HTTP header
                socket.BeginReceive(headerReceiveBuffer, 0, headerReceiveBufferSize, SocketFlags.Peek, ReceiveHeaderCallback, null);
            }
            catch (Exception e)
            {
                HandleSocketException(e);
            }
        }
        /// <summary>
        /// Parsing HTTP Header.
        /// </summary>
        private void ReceiveHeaderCallback(IAsyncResult result)
        {
            try
            {
                int rcvLength = 0;
                try
                {
                    rcvLength = socket.EndReceive(result);
                }
                catch (Exception e)
                {
                    if (HandleSocketException(e))
                        return;
                }
                if (rcvLength > 0)
                {
                    // Read again from the connection on each callback; null means the connection
                    // was closed meanwhile.
                    socket = _connection.socket;
                    if (socket == null)
                        return;
                    string receivedHeader = _httpHeader + Encoding.ASCII.GetString(headerReceiveBuffer, 0, rcvLength);
                    int endPos = receivedHeader.IndexOf("\r\n\r\n");
                    try
                    {
                        // The peek above left every byte in the socket, so this call removes only
                        // what belongs to the header and leaves any body bytes queued for the
                        // content receive. Example: 1000 header characters kept from earlier peeks
                        // and the blank line found at 1010 gives 1010 + 4 - 1000 = 14 bytes
                        // removed. With no blank line yet, the whole peeked chunk is removed and
                        // added to the header text.
                        socket.Receive(headerReceiveBuffer, endPos >= 0 ? (endPos + 4 - _httpHeader.Length) : rcvLength, SocketFlags.None);
                    }
                    catch (Exception e)
                    {
                        if (HandleSocketException(e))
                            return;
                    }
                    if (endPos >= 0)
                    {
                        // The stored header excludes the terminating blank line.
                        _httpHeader = receivedHeader.Substring(0, endPos);
                        //We have received an entire HTTP header, proceed with parsing it
                        ParseHTTPHeader();
                        //Then begin receiving content, if desired
                        if (_method == HttpMethod.Post || _method == HttpMethod.Put)
                        {
                            // A body without Content-Length is still answered, with 411 and no
                            // body read.
                            if (contentLength < 0)
                                statusCode = 411;//Length required
                            else
                            {
                                // Bodies over 1 MiB (1048576 bytes) go to a temporary file that is
                                // deleted when the stream closes. Smaller ones are kept in memory.
                                if (contentLength > maxContentInRamSize)
                                    _contentStream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, contentReceiveBufferSize, FileOptions.DeleteOnClose);
                                else
                                    _contentStream = new MemoryStream(contentLength);
                                // A zero-length body needs no receive; the empty stream is used as
                                // it is.
                                if (contentLength > 0)
                                {
                                    ReceiveHttpBodyData rdata = new ReceiveHttpBodyData();
                                    rdata.bytesYetToReceive = contentLength;
                                    rdata.receiveBuffer = new byte[contentReceiveBufferSize];
                                    try
                                    {
                                        socket.BeginReceive(rdata.receiveBuffer, 0, Math.Min(contentReceiveBufferSize, rdata.bytesYetToReceive), SocketFlags.None, ReceiveContentCallback, rdata);
                                    }
                                    catch (Exception e)
                                    {
                                        if (!HandleSocketException(e))
                                            return;
                                    }
                                    return;
                                }
                            }
                        }
                        //... or respond to it.
                        ThreadPool.QueueUserWorkItem(Respond);
                        return;
                    }
                    // A header without its end yet is kept and put in front of the next peek.
                    _httpHeader = receivedHeader;
                }
                else
                {
                    //The client closed the connection
                    _connection.Close();
                    return;
                }
                try
                {
                    socket.BeginReceive(headerReceiveBuffer, 0, headerReceiveBufferSize, SocketFlags.Peek, ReceiveHeaderCallback, null);
                }
                catch (Exception e)
                {
                    if (HandleSocketException(e))
                        return;
                }
            }
            catch
            {
                // Any unexpected failure, including a malformed request line or a rejected path,
                // is handled as a connection reset.
                HandleSocketException(new SocketException(10054));
            }
        }
        /// <summary>
        /// Receiving HTTP Content.
        /// </summary>
        private void ReceiveContentCallback(IAsyncResult result)
        {
            try
            {
                int rcvLength = 0;
                try
                {
                    rcvLength = socket.EndReceive(result);
                }
                catch (Exception e)
                {
                    if (HandleSocketException(e))
                        return;
                }
                ReceiveHttpBodyData rdata = (ReceiveHttpBodyData)result.AsyncState;
                if (rcvLength > 0)
                {
                    socket = _connection.socket;
                    if (socket == null)
                        return;
                    _contentStream.Write(rdata.receiveBuffer, 0, rcvLength);
                    rdata.bytesYetToReceive -= rcvLength;
                }
                else
                {
                    //The client closed the connection
                    _connection.Close();
                    return;
                }
                // Continues in chunks of at most 4096 bytes. Example: 10000 bytes arrive as 4096,
                // 4096 and 1808.
                if (rdata.bytesYetToReceive > 0)
                {
                    try
                    {
                        socket.BeginReceive(rdata.receiveBuffer, 0, Math.Min(contentReceiveBufferSize, rdata.bytesYetToReceive), SocketFlags.None, ReceiveContentCallback, rdata);
                        return;
                    }
                    catch (Exception e)
                    {
                        if (HandleSocketException(e))
                            return;
                        else
                        {
                            // A receive that cannot be restarted yields 411, and the connection
                            // closes after the reply.
                            _connectionType = ConnectionType.Close;
                            statusCode = 411;
                        }
                    }
                }
                // Rewound so parameter extraction reads the body from the start.
                _contentStream.Seek(0, SeekOrigin.Begin);
                ThreadPool.QueueUserWorkItem(Respond);
            }
            catch
            {
                // Any unexpected failure while receiving the body is handled as a connection
                // reset.
                HandleSocketException(new SocketException(10054));
            }
        }

        /// <summary>
        /// Parse HTTP header.
        /// </summary>
        private void ParseHTTPHeader()
        {
            //Remove any extra \r, \n or \0 symbols from the beginning of a header so parsing works fine
            _httpHeader = _httpHeader.TrimStart(new char[] { '\r', '\n', '\0' });

            //Parse header into lines
            string[] headerLines = _httpHeader.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            //Split first line to get method, URL and version
            string[] requestLine = headerLines[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            //Parse method name
            switch (requestLine[0].ToUpper())
            {
                case "GET":
                    _method = HttpMethod.Get;
                    break;
                case "HEAD":
                    _method = HttpMethod.Head;
                    break;
                case "POST":
                    _method = HttpMethod.Post;
                    break;
                case "PUT":
                    // PUT is answered with 501, but its body is still read above like a POST body.
                    statusCode = 501;
                    _method = HttpMethod.Put;
                    break;
                case "TRACE":
                    _method = HttpMethod.Trace;
                    break;
                case "OPTIONS":
                    _method = HttpMethod.Options;
                    break;
                case "DELETE":
                    statusCode = 501;
                    _method = HttpMethod.Delete;
                    break;
            }
            //Parse URL
            _requestedURL = requestLine[1];
            //Extract query string if present
            int qs = _requestedURL.IndexOf('?');
            // A '?' in the very first position is not split off and stays part of the path.
            if (qs > 0)
            {
                try
                {
                    _rawQueryString = _requestedURL.Substring(qs + 1);
                    _requestedURL = _requestedURL.Substring(0, qs);
                }
                catch { }
            }
            // Decoding runs first so the path checks below see the decoded path.
            _requestedURL = HttpTools.DecodeHttpString(_requestedURL, Encoding.ASCII);
            _requestedURL = _requestedURL.Replace('\\', '/');
            //Initially, restrict all backwards and backslash navigation
            if (_requestedURL.Contains("..") || _requestedURL.Contains("//"))
            {
                string[] parts = _requestedURL.Split('/');
                string[] newParts = new string[parts.Length];
                int newPartsCount = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length > 0)
                    {
                        // Trim makes a ".." with surrounding spaces count as well.
                        if (parts[i].Trim() != "..")
                        {
                            newParts[newPartsCount] = parts[i];
                            newPartsCount++;
                        }
                        else if (newPartsCount > 0)
                        {
                            newPartsCount--;
                            newParts[newPartsCount] = null;
                        }
                        else
                            throw new Exception();
                    }
                }
                if (newPartsCount == 0)
                    throw new Exception();
                _requestedURL = "";
                for (int i = 0; i < newPartsCount; i++)
                {
                    _requestedURL += "/";
                    _requestedURL += newParts[i];
                }
            }
            else if (_requestedURL[0] != '/')
                _requestedURL = '/' + _requestedURL;
            //Parse version
            if (requestLine.Length >= 3 && requestLine[2].ToUpper().StartsWith("HTTP/"))
            {
                // Example: "HTTP/1.1" leaves "1.1", which gives major 1 and minor 1. A request
                // line with no version is treated as 0.9.
                string version = requestLine[2].Substring(5);
                int mvdot = version.IndexOf('.');
                int.TryParse(version.Substring(0, mvdot), out _protocolVersion.majorVer);
                int.TryParse(version.Substring(mvdot + 1), out _protocolVersion.minorVer);
            }
            else
            {
                _protocolVersion.majorVer = 0;
                _protocolVersion.minorVer = 9;
            }
            //Default connection type depends on protocol version unless overriden in parsing headers.
            if (_protocolVersion.majorVer >= 1 && _protocolVersion.minorVer >= 1)
                _connectionType = ConnectionType.KeepAlive;
            else
                _connectionType = ConnectionType.Close;

            // Headers, including Range, are read only for these methods.
            if (_method == HttpMethod.Get || _method == HttpMethod.Post || _method == HttpMethod.Head || _method == HttpMethod.Put)
            {
                for (int i = 1; i < headerLines.Length; i++)
                {
                    //Wrap whole lot of code into one big try statement, to make sure if something goes wrong, request can still be processed
                    try
                    {
                        //Parse all the headers
                        int valDiv = headerLines[i].IndexOf(":");
                        if (valDiv >= 0)
                        {
                            string val = headerLines[i].Substring(valDiv + 1).Trim();
                            switch (headerLines[i].Substring(0, valDiv).ToLower())
                            {
                                case "host":
                                    _host = val;
                                    break;
                                case "user-agent":
                                    _userAgent = val;
                                    break;
                                case "connection":
                                    string[] conns = val.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int j = 0; j < conns.Length; j++)
                                    {
                                        //Override default connection flag
                                        switch (conns[j].Trim())
                                        {
                                            // Tokens are compared case-sensitively after trimming.
                                            case "keep-alive":
                                                _connectionType = ConnectionType.KeepAlive;
                                                break;
                                            case "close":
                                                _connectionType = ConnectionType.Close;
                                                break;
                                        }
                                    }
                                    break;
                                case "content-length":
                                    contentLength = int.Parse(val);
                                    break;
                                case "content-type":
                                    ParseContentType(val, out _contentType, ContentType.FromType(ContentType.Type.Plain), out _contentCharset, Encoding.Default, out contentBoundary);
                                    break;
                                case "accept-charset":
                                    _acceptedCharsetsHeader = val;//Postponed until _acceptedCharsets is actually used
                                    break;
                                case "keep-alive":
                                    // The Keep-Alive header value sets the connection timeout
                                    // directly.
                                    connection.timeout = int.Parse(val);
                                    break;
                                case "cookie":
                                    string[] cookies = val.Split(new char[] { ';' });
                                    for (int j = 0; j < cookies.Length; j++)
                                    {
                                        cookies[j] = cookies[j].Trim();
                                        // Names starting with '$' are skipped. An empty segment,
                                        // as after a trailing ';', throws here, and the catch
                                        // drops the remaining cookies of this header.
                                        if (cookies[j][0] != '$')
                                        {
                                            int ec = cookies[j].IndexOf('=');
                                            if (ec > 0)
                                                _parameters.AddLast(HttpParameter.FromRaw(cookies[j].Substring(0, ec), System.Text.Encoding.ASCII.GetBytes(cookies[j].Substring(ec + 1)), ParameterSource.Cookie, null));
                                        }
                                    }
                                    break;
                                case "range":
                                    if (!val.StartsWith("bytes"))
                                        break;
                                    int rangeEqIndex = val.IndexOf('=');
                                    if (rangeEqIndex <= 0)
                                        break;
                                    // Examples: "0-499" gives 0..499, "500-" gives 500..-1, and
                                    // "-200" gives -1..200, where 200 is a suffix length. "-" and
                                    // non-numeric parts are skipped.
                                    string[] ranges = val.Substring(rangeEqIndex + 1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int j = 0; j < ranges.Length; j++)
                                    {
                                        try
                                        {
                                            int dash = ranges[j].IndexOf('-');
                                            Range newRange = new Range();
                                            string strFirst = ranges[j].Substring(0, dash).Trim();
                                            string strSecond = ranges[j].Substring(dash + 1).Trim();
                                            bool lastParsed = int.TryParse(strSecond, out newRange.last);
                                            if (!lastParsed && strSecond.Length > 0)
                                                continue;
                                            if (int.TryParse(strFirst, out newRange.first))
                                            {
                                                if (!lastParsed)
                                                    newRange.last = -1;
                                            }
                                            else
                                            {
                                                if (strFirst.Length > 0)
                                                    continue;
                                                if (lastParsed)
                                                    newRange.first = -1;
                                                else
                                                    continue;
                                            }
                                            // The array grows by one for each accepted range.
                                            Range[] newArray = new Range[_requestedByteRanges == null ? 1 : _requestedByteRanges.Length + 1];
                                            if (_requestedByteRanges != null)
                                                _requestedByteRanges.CopyTo(newArray, 0);
                                            _requestedByteRanges = newArray;
                                            _requestedByteRanges[_requestedByteRanges.Length - 1] = newRange;
                                        }
                                        catch { }
                                    }
                                    break;
                                case "if-modified-since":
                                    _lastModified = HttpTools.DecodeHttpTime(val);
                                    _ifModified = true;
                                    break;
                                case "if-unmodified-since":
                                    _lastModified = HttpTools.DecodeHttpTime(val);
                                    _ifModified = false;
                                    break;
                                case "if-match":
                                    _matchTag = val;
                                    _matching = true;
                                    break;
                                case "if-none-match":
                                    // Quotes are removed from If-None-Match but not from If-Match.
                                    _matchTag = HttpTools.RemoveQuotes(val);
                                    _matching = false;
                                    break;
                            }
                        }
                    }
                    catch { }
                }
                // No Range header means one range 0..-1, the whole resource. Any accepted range
                // makes the reply a 206.
                if (_requestedByteRanges == null)
                    _requestedByteRanges = new Range[] { new Range(0, -1) };
                else
                    statusCode = 206; //partial content
            }
        }
        /// <summary>
        /// Parse MIME type from Content-Type header.
        /// </summary>
        /// <param name="contentTypeHeader">Header contents to parse.</param>
        /// <param name="contentTypeOut">ContentType to return MIME type in.</param>
        /// <param name="defaultContentType">Content type to use if none is specified in header.</param>
        /// <param name="contentEncodingOut">Content encoding to return character set in.</param>
        /// <param name="defaultContentEncoding">Content encoding to use if none is specified in header.</param>
        /// <param name="contentBoundaryOut">Boundary string used to delimit body parts of multipart/mixed and multipart/form-data content types.</param>
        private void ParseContentType(string contentTypeHeader, out ContentType contentTypeOut, ContentType defaultContentType, out Encoding contentEncodingOut, Encoding defaultContentEncoding, out string contentBoundaryOut)
        {
            // Defaults are set first, so a header with no MIME type, charset or boundary keeps
            // them.
            contentTypeOut = defaultContentType;
            contentBoundaryOut = null;
            contentEncodingOut = defaultContentEncoding;
            string[] otherParts = contentTypeHeader.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int j = 0; j < otherParts.Length; j++)
            {
                try
                {
                    int equals = otherParts[j].IndexOf('=');
                    // The segment without '=' is the MIME type.
                    if (equals < 0)//MIME Type
                        contentTypeOut = ContentType.FromMIME(otherParts[j].Trim());
                    else
                    {
                        switch (otherParts[j].Substring(0, equals).Trim().ToLower())
                        {
                            case "charset"://Character encoding
                                contentEncodingOut = Encoding.GetEncoding(otherParts[j].Substring(equals + 1).Trim());
                                break;
                            case "boundary"://Boundary string used for multipart content types
                                contentBoundaryOut = otherParts[j].Substring(equals + 1).Trim();
                                break;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Extract parameters from document body and from query string.
        /// </summary>
        private void ExtractParameters()
        {
            //Extract parameters from query string first
            ExtractParametersFromRaw(_rawQueryString, ParameterSource.Url, null);
            //Then from content (if present)
            ExtractParametersFromStream(_contentStream, _contentType, contentBoundary, _contentCharset);
        }
        private void ExtractParametersFromRaw(string paramStr, ParameterSource source, Encoding encoding)
        {
            try
            {
                string[] queryStringParts = paramStr.Split(new char[] { '&' });
                for (int i = 0; i < queryStringParts.Length; i++)
                {
                    int equals = queryStringParts[i].IndexOf('=');
                    if (equals > 0)
                        _parameters.AddLast(HttpParameter.FromString(queryStringParts[i].Substring(0, equals), queryStringParts[i].Substring(equals + 1), source, encoding));
                }
            }
            catch { }
        }
        private void ExtractParametersFromStream(Stream parameterStream, ContentType type, string boundary, Encoding encoding)
        {
            if (type != null && parameterStream != null)
            {
                try
                {
                    // Only multipart and form-urlencoded bodies yield parameters; any other type
                    // is left in contentStream.
                    if (type.GetMime() == "multipart/form-data" || type.GetMime() == "multipart/mixed")
                    {
                        //Parsing rules:
                        //Lines always end with \r\n sequence and lines are NEVER joined
                        int n = 0;//Total bytes yet to be read from the stream
                        // Starts with "\r\n" so that a boundary on the very first line still
                        // matches the "\r\n--boundary" search used below.
                        string content = "\r\n";//Content read from the stream yet to be parsed
                        parameterStream.Seek(0, SeekOrigin.Begin);
                        bool partBegin = true;//Whether we are parsing a body part or it's headers
                        // Starts at -2 to cancel the two characters added to content above, so
                        // contentPointer is always the stream offset of content[0].
                        int contentPointer = -2;//Pointer to the first byte of the content to be parsed later (update every time anything is cut off so contentPointer == original parameterStream position)
                        bool needRead = true;//Flag to skip read thus inverting condition of having to read from the stream -> not having to do so and instead parsing accumulated content string
                        //Variables to be set while parsing body part headers but processed when body part's content is found
                        ArrayBuilder<byte> curContentBuilder = new ArrayBuilder<byte>();
                        string contentName = null;
                        int contentPtrStart = 0;
                        ContentType curContentType = ContentType.FromType(ContentType.Type.Plain);
                        Encoding curEncoding = encoding;
                        string curContentBoundary = null;
                        // Each call needs its own buffer because nested parts are parsed by
                        // recursion and share nothing with the outer call.
                        byte[] buffer = new byte[headerReceiveBufferSize];//Own read buffer, as nested parts are parsed by recursion

                        while (true)
                        {
                            if (needRead)//Load next buffer if needed
                            {
                                n = parameterStream.Read(buffer, 0, headerReceiveBufferSize);
                                content += Encoding.ASCII.GetString(buffer, 0, n);
                            }
                            else//Otherwise read more data from received buffers
                                needRead = true;

                            // When partBegin is false, part headers are being read; when it is
                            // true, part content is scanned for the next boundary. It starts true,
                            // so the preamble before the first boundary is treated as a part with
                            // no name and dropped.
                            if (!partBegin)//Locating boundary end sequence
                            {
                                int headersEnd = 1;
                                int lineEnd = -1;
                                do
                                {
                                    headersEnd = content.IndexOf("\r\n\r\n");//Look for end of part headers
                                    if (headersEnd < 0)
                                        break;
                                    lineEnd = content.IndexOf("\r\n");
                                    if (lineEnd < 0)
                                        break;
                                    string strHeader = content.Substring(0, lineEnd);
                                    int colon = strHeader.IndexOf(":");
                                    if (colon >= 0)
                                    {
                                        string strValue = strHeader.Substring(colon + 1).Trim();
                                        switch (strHeader.Substring(0, colon).ToLower())
                                        {
                                            case "content-disposition":
                                                string[] sections = strValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                                for (int j = 0; j < sections.Length; j++)
                                                {
                                                    try
                                                    {
                                                        int equals = sections[j].IndexOf('=');
                                                        if (equals >= 0)
                                                        {
                                                            switch (sections[j].Substring(0, equals).Trim().ToLower())
                                                            {
                                                                case "name":
                                                                    contentName = sections[j].Substring(equals + 1).Trim();
                                                                    contentName = HttpTools.RemoveQuotes(contentName);
                                                                    break;
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                                break;
                                            case "content-type":
                                                ParseContentType(strValue, out curContentType, curContentType, out curEncoding, encoding, out curContentBoundary);
                                                break;
                                        }
                                    }
                                    content = content.Substring(lineEnd + 2);
                                    contentPointer += lineEnd + 2;
                                }
                                while (lineEnd != headersEnd);
                                if (headersEnd < 0)
                                {
                                    //Load next buffer if we haven't reached the end of the file
                                    if (n > 0)
                                        continue;
                                    else
                                        break;
                                }
                                else
                                {
                                    //Begin content
                                    if (content[0] == '\r' && content[1] == '\n')
                                    {
                                        content = content.Substring(2);
                                        contentPointer += 2;
                                        partBegin = true;
                                        needRead = false;
                                        continue;
                                    }
                                }
                            }
                            else//Locating part end sequence
                            {
                                if (curContentBuilder.entryCount == 0)
                                    contentPtrStart = contentPointer;//Remember position where current part's content starts
                                int ctEndIndex = content.IndexOf("\r\n--" + (boundary != null ? boundary : ""));//Locate end boundary
                                // Offset of content[0] inside the buffer just read. Example:
                                // stream position 2048 after a read of n = 1024 means the buffer
                                // starts at 1024, so contentPointer 1100 gives offset 76.
                                int bufferOffset = contentPointer - (int)(parameterStream.Position - n);
                                if (curContentBuilder.entryCount == 0 && bufferOffset > 0)
                                {
                                    if (ctEndIndex >= 0)
                                        curContentBuilder.Append(buffer, bufferOffset, Math.Min(ctEndIndex, buffer.Length));
                                    else
                                        curContentBuilder.Append(buffer, bufferOffset);
                                }
                                else if (ctEndIndex >= 0)
                                    curContentBuilder.Append(buffer, 0, Math.Max(Math.Min(bufferOffset + ctEndIndex, buffer.Length), 0));
                                else
                                    curContentBuilder.Append(buffer);
                                if (ctEndIndex >= 0)
                                {
                                    bool nestedMixture = (curContentType == ContentType.Type.Mixed);
                                    // The length runs from where this part's content began to the
                                    // start of the boundary, counted in stream bytes.
                                    if (contentName != null && !nestedMixture)
                                        _parameters.AddLast(HttpParameter.FromRaw(contentName, curContentBuilder.ToArray(0, contentPointer - contentPtrStart + ctEndIndex), ParameterSource.Content, curEncoding));
                                    else if (nestedMixture)
                                    {
                                        // A nested multipart/mixed part is parsed recursively,
                                        // using its own boundary and encoding.
                                        MemoryStream ms = new MemoryStream(curContentBuilder.ToArray(0, contentPointer - contentPtrStart + ctEndIndex));
                                        ExtractParametersFromStream(ms, curContentType, curContentBoundary, curEncoding);
                                        ms = null;
                                    }
                                    //Go to new body part
                                    curContentBuilder.Clear();
                                    contentName = null;
                                    contentPtrStart = 0;
                                    curContentType = ContentType.FromType(ContentType.Type.Plain);
                                    curEncoding = encoding;
                                    curContentBoundary = null;
                                    // Length of "\r\n--" + boundary + "\r\n". Example: a boundary
                                    // "xyz" gives 4 + 3 + 2 = 9.
                                    int boundaryLineLength = 4 + (boundary != null ? boundary.Length : 0) + 2;
                                    try
                                    {
                                        // A boundary followed by "--" is the closing one, so
                                        // parsing stops here.
                                        if (content.Substring(ctEndIndex + boundaryLineLength - 2, 2) == "--")//Check for "--" at end of boundary
                                            break;//End of content, so we're done
                                    }
                                    catch { }
                                    int skipLength = ctEndIndex + boundaryLineLength;
                                    try
                                    {
                                        content = content.Substring(skipLength);
                                    }
                                    catch
                                    {
                                        // If the buffer ends before the full boundary line, a
                                        // shorter skip is tried. If that also fails, nothing is
                                        // skipped.
                                        skipLength -= 3;
                                        try
                                        {
                                            content = content.Substring(skipLength);
                                        }
                                        catch
                                        {
                                            skipLength = 0;
                                        }
                                    }
                                    contentPointer += skipLength;
                                    partBegin = false;
                                    needRead = false;
                                    continue;
                                }
                                else//Cut off data that's sure to be free of end boundary
                                {
                                    // Keeps a tail long enough to hold a boundary split across two
                                    // reads and drops the rest. Example: 1000 characters with a
                                    // 10-character boundary keeps 2 * 12 = 24 characters and
                                    // advances the pointer by 976.
                                    int minBufferSize = Math.Max(content.Length - 2 * (boundary != null ? boundary.Length + 2 : 0), 0);
                                    if (minBufferSize > 0)
                                    {
                                        content = content.Substring(minBufferSize);
                                        contentPointer += minBufferSize;
                                    }
                                }
                            }
                            // A read of 0 marks the end of the stream.
                            if (n == 0)
                                break;
                        }
                        // Rewound so contentStream can still be read from the start later.
                        parameterStream.Seek(0, SeekOrigin.Begin);
                    }
                    else if (type.GetMime() == "application/x-www-form-urlencoded")
                    {
                        //Extract parameters from raw request body
                        byte[] baContent = new byte[_contentStream.Length];
                        parameterStream.Read(baContent, 0, (int)_contentStream.Length);
                        string strContent = Encoding.ASCII.GetString(baContent);
                        baContent = null;
                        ExtractParametersFromRaw(strContent, ParameterSource.Content, null);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Locate a parameter by its name and return it.
        /// </summary>
        /// <param name="parameterName">Name of parameter to find.</param>
        /// <returns>Parameter found, or null if nothing found.</returns>
        public HttpParameter GetParameter(string parameterName)
        {
            // The first match wins, in the order cookies, query string, then body.
            foreach (HttpParameter p in _parameters)
            {
                if (p.name == parameterName)
                    return p;
            }
            return null;
        }
        /// <summary>
        /// Locate a parameter by its name and return it, interpreting it as a string.
        /// </summary>
        /// <param name="parameterName">Name of parameter to find.</param>
        /// <returns>Parameter found, or null if nothing found.</returns>
        public StringParameter GetParameterAsString(string parameterName)
        {
            HttpParameter p = GetParameter(parameterName);
            if (p == null)
                return null;
            // Uses the parameter's own default encoding.
            return new StringParameter(parameterName, p.rawValue, p.source, p.defaultEncoding);
        }
        /// <summary>
        /// Locate a parameter by its name and return it, interpreting it as a string with the specified encoding.
        /// </summary>
        /// <param name="parameterName">Name of parameter to find.</param>
        /// <param name="encoding">Encoding to use to interpret parameter.</param>
        /// <returns>Parameter found, or null if nothing found.</returns>
        public StringParameter GetParameterAsString(string parameterName, Encoding encoding)
        {
            HttpParameter p = GetParameter(parameterName);
            if (p == null)
                return null;
            return new StringParameter(parameterName, p.rawValue, p.source, encoding);
        }
        /// <summary>
        /// Locate a parameter by its name and return it, interpreting it as an integer.
        /// </summary>
        /// <param name="parameterName">Name of parameter to find.</param>
        /// <returns>Parameter found, or null if nothing found.</returns>
        public IntParameter GetParameterAsInt(string parameterName)
        {
            HttpParameter p = GetParameter(parameterName);
            if (p == null)
                return null;
            return new IntParameter(parameterName, p.rawValue, p.source, p.defaultEncoding);
        }
        /// <summary>
        /// Locate a parameter by its name and return it, interpreting it as float.
        /// </summary>
        /// <param name="parameterName">Name of parameter to find.</param>
        /// <returns>Parameter found, or null if nothing found.</returns>
        public FloatParameter GetParameterAsFloat(string parameterName)
        {
            HttpParameter p = GetParameter(parameterName);
            if (p == null)
                return null;
            return new FloatParameter(parameterName, p.rawValue, p.source, p.defaultEncoding);
        }
        /// <summary>
        /// Locate a parameter by its name and return it, interpreting it as a byte array.
        /// </summary>
        /// <param name="parameterName">Name of parameter to find.</param>
        /// <returns>Parameter found, or null if nothing found.</returns>
        public BinaryParameter GetParameterAsBinary(string parameterName)
        {
            HttpParameter p = GetParameter(parameterName);
            if (p == null)
                return null;
            return new BinaryParameter(parameterName, p.rawValue, p.source, p.defaultEncoding);
        }

        /// <summary>
        /// For cache efficiency, you can use the following method to determine whether reply body is necessary, thus avoiding expensive loading of the complete reply.
        /// For example, if request method is HEAD, body is unnecessary.
        /// </summary>
        public ResponseBodyNeed IsResponseBodyNeeded()
        {
            if (_method == HttpMethod.Head)
                return ResponseBodyNeed.Unnecessary_Head;
            return ResponseBodyNeed.Necessary;
        }
        /// <summary>
        /// For cache efficiency, you can use the following method to determine whether reply body is necessary, thus avoiding expensive loading of the complete reply.
        /// For example, if request headers stipulate that file is to be sent only if it's been modified since some time, body is necessary only if resouce has been modified since that time.
        /// This method accepts last modification time as a parameter. Use it to avoid processing of reply whenever possible.
        /// </summary>
        /// <param name="lastModificationTime">Last modification time of resource to send.</param>
        public ResponseBodyNeed IsResponseBodyNeeded(DateTime lastModificationTime)
        {
            ResponseBodyNeed bodyNeed;
            // Every "unnecessary" value is negative, so a sign test is enough to pass the HEAD
            // result through unchanged.
            if ((int)(bodyNeed = IsResponseBodyNeeded()) < 0)
                return bodyNeed;
            else
                return ((_ifModified && !GeneralTools.DatesEqual(lastModificationTime, _lastModified)) ||
                    (!_ifModified && GeneralTools.DatesEqual(lastModificationTime, _lastModified))) ? ResponseBodyNeed.Necessary : ResponseBodyNeed.Unnecessary_NotModified;
        }
        /// <summary>
        /// For cache efficiency, you can use the following method to determine whether reply body is necessary, thus avoiding expensive loading of the complete reply.
        /// For example, if request headers stipulate that file is to be sent only if it's different than file in browser cache (matched using eTags),
        /// body is necessary only if resource's eTag doesn't match one sent in request headers.
        /// This method accepts resource's eTag identifier as a parameter. Use it to avoid processing of reply whenever possible.
        /// </summary>
        /// <param name="eTag">Resource's eTag identifier to use.</param>
        public ResponseBodyNeed IsResponseBodyNeeded(string eTag)
        {
            ResponseBodyNeed bodyNeed;
            if ((int)(bodyNeed = IsResponseBodyNeeded()) < 0)
                return bodyNeed;
            else
                return eTag != _matchTag ? ResponseBodyNeed.Necessary : ResponseBodyNeed.Unnecessary_TagsEqual;
        }
        /// <summary>
        /// For cache efficiency, you can use the following method to determine whether reply body is necessary, thus avoiding expensive loading of the complete reply.
        /// For example, if request headers stipulate that file is to be sent only if it's been modified since some time, and only if it's different than file in browser cache (matched using eTags),
        /// body is necessary only if resource's eTag doesn't match one sent in request headers, or if resouce has been modified since certain time.
        /// This method accepts last modification time and resource's eTag identifier as a parameter. Use it to avoid processing of reply whenever possible.
        /// </summary>
        /// <param name="lastModificationTime">Last modification time of resource to send.</param>
        /// <param name="eTag">Resource's eTag identifier to use.</param>
        public ResponseBodyNeed IsResponseBodyNeeded(DateTime lastModificationTime, string eTag)
        {
            ResponseBodyNeed bodyNeed;
            if ((int)(bodyNeed = IsResponseBodyNeeded()) < 0)
                return bodyNeed;
            else
                return ((_ifModified && !GeneralTools.DatesEqual(lastModificationTime, _lastModified)) ||
                    (!_ifModified && GeneralTools.DatesEqual(lastModificationTime, _lastModified)) ||
                    (_matching && _matchTag.Length > 0 && (eTag != _matchTag)) ||
                    (!_matching && (eTag != _matchTag))) ? ResponseBodyNeed.Necessary : ResponseBodyNeed.Unnecessary_NotModified_TagsEqual;
        }
        /// <summary>
        /// Test body need and complete required source to send back if body is NOT needed.
        /// </summary>
        /// <param name="responseBodyNeed">ResponseBodyNeed retrieved from preceding call to IsResponseBodyNeeded().</param>
        /// <param name="contentType">ContentType of reply and nonexistent source's resource.</param>
        /// <param name="contentLength">Content length of reply and nonexistent source's resource.</param>
        /// <param name="status">Reply status code.</param>
        /// <param name="source">Output source complete with all required data.</param>
        /// <returns>True if complete and need methods were called successfully and you need not proceed with GetSource(), false otherwise.</returns>
        public static bool IsResponseBodyNeededTryGetSource(ResponseBodyNeed responseBodyNeed, ContentType contentType, int contentLength, HttpStatus status, out Source source)
        {
            // Wraps the status in a new SourceInfo.
            return IsResponseBodyNeededTryGetSource(responseBodyNeed, contentType, contentLength, new SourceInfo(status), out source);
        }
        /// <summary>
        /// Test body need and complete required source to send back if body is NOT needed.
        /// </summary>
        /// <param name="responseBodyNeed">ResponseBodyNeed retrieved from preceding call to IsResponseBodyNeeded().</param>
        /// <param name="contentType">ContentType of reply and nonexistent source's resource.</param>
        /// <param name="contentLength">Content length of reply and nonexistent source's resource.</param>
        /// <param name="sourceInfo">Original SourceInfo object to complete with modification or destroy when true is retured.</param>
        /// <param name="source">Output source complete with all required data.</param>
        /// <returns>True if complete and need methods were called successfully and you need not proceed with GetSource(), false otherwise.</returns>
        public static bool IsResponseBodyNeededTryGetSource(ResponseBodyNeed responseBodyNeed, ContentType contentType, int contentLength, SourceInfo sourceInfo, out Source source)
        {
            // Every negative value except Unnecessary_Head ends in the default branch and becomes
            // a 304 with no content. HEAD keeps the given length so the headers still describe the
            // resource.
            switch (responseBodyNeed)
            {
                case HttpRequest.ResponseBodyNeed.Unnecessary_Head:
                    source = new NoContentSource(contentType, contentLength, sourceInfo);
                    return true;
                default:
                    if (sourceInfo == null)
                        sourceInfo = new SourceInfo();
                    sourceInfo.status = HttpStatus.NotModified;
                    source = new NoContentSource(contentType, sourceInfo);
                    return true;
                case HttpRequest.ResponseBodyNeed.Necessary:
                    source = null;
                    return false;
            }
        }
        /// <summary>
        /// Send reply to request.
        /// </summary>
        /// <param name="param">Unused.</param>
        private void Respond(Object param)
        {
            Source source = null;
            // Responses on one connection go out in request id order. This request polls every 50
            // ms until the one before it is marked processed, and gives up if the socket shuts
            // down meanwhile.
            while (_connection.lastProcessedRequestId < (this.id - 1))
            {
                if (_connection.socketShutDown)
                    return;
                Thread.Sleep(50);
            }
            try
            {
                //Respond to request
                try
                {
                    // A 411 or 501 set during parsing skips straight to the error reply.
                    if (statusCode <= 299)
                    {
                        if (_method != HttpMethod.Options)
                        {
                            if (_method != HttpMethod.Trace)
                            {
                                //Extract parameter list
                                ExtractParameters();
                                //Retrieve source for node
                                source = connection.server.fileSystem.root.GetSource(this, ref _sourceNode);
                                if (source != null)
                                {
                                    if (SendSourceContent(source))
                                        return;
                                }
                                else
                                    statusCode = 404;
                            }
                            else
                            {
                                // TRACE echoes the received header back as plain text.
                                source = new BinarySource(Encoding.ASCII.GetBytes(_httpHeader), ContentType.FromMIME("text/plain"));
                                if (SendSourceContent(source))
                                    return;
                            }
                        }
                        else
                        {
                            SourceInfo info = new SourceInfo();
                            info.additionalHeaders = new NameValueCollection();
                            // OPTIONS answers with no content and only the Allow header.
                            info.additionalHeaders.Add("Allow", "GET, POST, HEAD, OPTIONS, TRACE");
                            source = new NoContentSource(ContentType.FromMIME(null), info);
                            if (SendSourceContent(source))
                                return;
                        }
                    }
                }
                catch { statusCode = 500; }
                //Error has occurred, - by this point, statusCode is non-zero
                if (source != null)
                {
                    source.Dispose();
                    source = null;
                }
                // Only HTTP error statuses get an error reply; the negative codes set by
                // HandleSocketException skip it.
                if (statusCode > 299 && statusCode <= 1000)
                {
                    //Get source code for status code
                    try
                    {
                        // The node's own error page is preferred. If there is none, a header with
                        // no content is sent.
                        if (_sourceNode != null)
                        {
                            source = _sourceNode.GetErrorSource(this, statusCode);
                            if (source != null)
                            {
                                if (SendSourceContent(source))
                                    return;
                            }
                        }
                    }
                    catch { }
                    if (source != null)
                    {
                        source.Dispose();
                        source = null;
                    }
                    //Construct header
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusCode + " " + GetStatusCodePhrase(statusCode) + "\r\nServer:"
                        + connection.server.serverName + "\r\nContent-Length:0\r\nContent-Type:text/plain\r\n\r\n");
                    //Send header without contents
                    try
                    {
                        socket.Send(header);
                        // Marking this id as processed releases the next pipelined request waiting
                        // in Respond.
                        _connection.lastProcessedRequestId = id;
                        totalBytesSent += header.Length;
                        WriteResultToLog(true);
                    }
                    catch
                    {
                        _connection.Close();
                        WriteResultToLog(false);
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns after a send has started,
                // so a keep-alive connection always begins reading its next request.
                if (!this._connection.socketShutDown && _connectionType == ConnectionType.KeepAlive) { _connection.Handle(); }
            }
        }
        private bool SendSourceContent(Source source)
        {
            try
            {
                if (source == null)
                {
                    statusCode = 404;
                    return false;
                }
                SourceInfo info = source.GetInformation();
                if (info == null)
                    info = new SourceInfo();
                // A source can force the connection to close after this reply.
                if (!info.keepConnectionAlive)
                    _connectionType = ConnectionType.Close;
                // A 206 set during parsing survives unless the source reports an error status
                // (above 299). Any other status is replaced by the source's own.
                if (statusCode != 206)//Not partial content: Accept new status every time
                    statusCode = (int)info.status;
                else
                    statusCode = (int)(info.status) > 299 ? (int)(info.status) : 206;
                //Compile HTTP reply headers
                if (statusCode >= 200 && statusCode <= 299 || (statusCode - 1000) > 0)
                {
                    int length = source.GetLength();
                    if (!info.allowResume)
                    {
                        if (statusCode == 206)
                            statusCode = 200;
                        // Without resume support the whole resource is sent, and the request's
                        // ranges are replaced by 0..length-1.
                        _requestedByteRanges = new Range[] { new Range(0, length - 1) };
                    }
                    string additionalRangeHeader = "";
                    bool multipart = (statusCode == 206 && _requestedByteRanges.Length > 1);
                    if (length > 0)
                    {
                        if (multipart)
                        {
                            // Closing after the reply goes together with the missing
                            // Content-Length described below.
                            _connectionType = ConnectionType.Close;
                            // Boundary suffix of 8 random lowercase letters. The upper bound of
                            // Random.Next is exclusive, so 'z' never appears.
                            Random rndr = new Random();
                            byte[] randomBoundaryValue = new byte[8];
                            for (int i = 0; i < 8; i++)
                                randomBoundaryValue[i] = (byte)rndr.Next('a', 'z');
                            contentBoundary = "----BOUNDARY------" + Encoding.ASCII.GetString(randomBoundaryValue, 0, 8);
                        }
                        else if (statusCode == 206)
                        {
                            if (_requestedByteRanges[0].first < 0 || _requestedByteRanges[0].last < 0)
                            {
                                // An open end is filled in before Content-Range is built. Example:
                                // "500-" on 1000 bytes becomes 500-999.
                                if (_requestedByteRanges[0].first >= 0)
                                    _requestedByteRanges[0].last = length - 1;
                                else if (_requestedByteRanges[0].last >= 0)
                                {
                                    // A suffix range counts bytes from the end. Example:
                                    // bytes=-200 on 1000 bytes gives first 800 and last 999.
                                    _requestedByteRanges[0].first = length - _requestedByteRanges[0].last;
                                    _requestedByteRanges[0].last = length - 1;
                                }
                            }
                            additionalRangeHeader = "\r\nContent-Range:bytes " + _requestedByteRanges[0].first + "-" + _requestedByteRanges[0].last + "/" + length;
                        }
                    }
                    else if (statusCode >= 200 && statusCode <= 299)
                        statusCode = 204; 
                    //A multipart reply has no Content-Length: it ends when the connection closes
                    int replyContentLength = multipart ? 0 : statusCode != 206 ? length : _requestedByteRanges[0].last - _requestedByteRanges[0].first + 1;
                    string strHeader = "HTTP/1.1 " +
                        (statusCode <= 1000 ? statusCode.ToString() : (statusCode - 1000).ToString()) +
                        " " + GetStatusCodePhrase(statusCode) +
                        "\r\nServer:" + connection.server.serverName +
                        (replyContentLength != 0 ? ("\r\nContent-Length:" + replyContentLength) : "")
                        + "\r\nContent-Type:" + (multipart ? ("multipart/byteranges; boundary=" + contentBoundary) : source.GetContentType().GetMime())
                        + additionalRangeHeader
                        + "\r\nDate:" + HttpTools.EncodeHttpTime(DateTime.Now)
                        + "\r\nLast-Modified:" + HttpTools.EncodeHttpTime(info.lastModified)
                        + (info.eTag != null ? ("\r\nETag:\"" + info.eTag + "\"") : "")
                        + (connectionType == ConnectionType.KeepAlive ? "\r\nConnection:keep-alive" : "\r\nConnection:close")
                        + (info.allowResume ? "\r\nAccept-Ranges:bytes" : "");
                    if (info.additionalHeaders != null)
                    {
                        for (int i = 0; i < info.additionalHeaders.Count; i++)
                        {
                            try
                            {
                                strHeader += "\r\n" + info.additionalHeaders.GetKey(i) + ":" + info.additionalHeaders.Get(i);
                            }
                            catch { }
                        }
                    }
                    if (info.cookies != null)
                    {
                        foreach (CookieDescriptor e in info.cookies)
                        {
                            try
                            {
                                strHeader += "\r\nSet-Cookie:" + e.name + "=\"" + e.value + "\"";
                            }
                            catch { }
                        }
                    }
                    strHeader += "\r\n\r\n";
                    //Send header with contents
                    SendResponseData sdata = new SendResponseData();
                    sdata.headerBuffer = Encoding.ASCII.GetBytes(strHeader);
                    sdata.source = source;
                    sdata.curRangeId = -1;
                    return ProceedSending(sdata);
                }
                else
                    return false;
            }
            catch
            {
                HandleSocketException(new SocketException(10054), source);
                return false;
            }
        }
        private bool ProceedSending(SendResponseData sendResponseData)
        {
            // A negative range id means the response header has not gone out yet.
            // SendHeaderCallback calls back in here once it has been sent, now with range 0.
            if (sendResponseData.curRangeId < 0)
                try
                {
                    sendResponseData.curRangeId = 0;
                    // -1 makes the next pass seek to the start of the current range before
                    // reading.
                    sendResponseData.contentLength = -1;
                    socket.BeginSend(sendResponseData.headerBuffer, 0, sendResponseData.headerBuffer.Length, SocketFlags.None, SendHeaderCallback, sendResponseData);
                    return true;
                }
                catch (Exception e)
                {
                    return !HandleSocketException(e, sendResponseData.source);
                }
            else
            {
                // HEAD and empty sources finish right after the header, with no body.
                if (method == HttpMethod.Head || sendResponseData.source.GetLength() == 0)
                {
                    ProceedSendingFinalize(sendResponseData.source);
                    return true;
                }
                if (sendResponseData.sendBuffer == null)
                {
                    // The read buffer is one twentieth of the source, kept within 4096..262144.
                    // Examples: 1,000,000 bytes gives 50,000; 10,000 bytes gives 4096; 10,000,000
                    // bytes gives 262144.
                    int buffSize = sendResponseData.source.GetLength() / 20;
                    if (buffSize < HttpRequest.minReadBufferSize)
                        buffSize = HttpRequest.minReadBufferSize;
                    if (buffSize > HttpRequest.maxReadBufferSize)
                        buffSize = HttpRequest.maxReadBufferSize;
                    sendResponseData.sendBuffer = new byte[buffSize];
                }
                // 0 means the current range is fully sent, so the next range is taken.
                if (sendResponseData.contentLength == 0)
                {
                    sendResponseData.curRangeId++;
                    if (_requestedByteRanges.Length > 1)
                    {
                        // After the last range the closing boundary is sent. The callback then
                        // returns here with the id past the end, which finalizes the response.
                        if (sendResponseData.curRangeId == _requestedByteRanges.Length)
                        {
                            try
                            {
                                sendResponseData.headerBuffer = Encoding.ASCII.GetBytes("\r\n--" + contentBoundary + "--\r\n\r\n");
                                socket.BeginSend(sendResponseData.headerBuffer, 0, sendResponseData.headerBuffer.Length, SocketFlags.None, SendHeaderCallback, sendResponseData);
                                return true;
                            }
                            catch (Exception e)
                            {
                                return !HandleSocketException(e, sendResponseData.source);
                            }
                        }
                        else if (sendResponseData.curRangeId > _requestedByteRanges.Length)
                        {
                            ProceedSendingFinalize(sendResponseData.source);
                            return true;
                        }
                        else
                            sendResponseData.contentLength = -1;
                    }
                    else
                    {
                        ProceedSendingFinalize(sendResponseData.source);
                        return true;
                    }
                }
                if (sendResponseData.contentLength < 0)
                {
                    if (_requestedByteRanges[sendResponseData.curRangeId].first >= 0 && _requestedByteRanges[sendResponseData.curRangeId].last >= 0)
                    {
                        sendResponseData.source.Seek(_requestedByteRanges[sendResponseData.curRangeId].first, SeekOrigin.Begin);
                        sendResponseData.contentLength = _requestedByteRanges[sendResponseData.curRangeId].last - _requestedByteRanges[sendResponseData.curRangeId].first + 1;
                    }
                    else if (_requestedByteRanges[sendResponseData.curRangeId].first >= 0)
                    {
                        sendResponseData.source.Seek(_requestedByteRanges[sendResponseData.curRangeId].first, SeekOrigin.Begin);
                        sendResponseData.contentLength = sendResponseData.source.GetLength() - _requestedByteRanges[sendResponseData.curRangeId].first;
                        // last is filled in so the multipart part header can show a concrete
                        // range.
                        _requestedByteRanges[sendResponseData.curRangeId].last = _requestedByteRanges[sendResponseData.curRangeId].first + (int)sendResponseData.contentLength - 1;
                    }
                    else if (_requestedByteRanges[sendResponseData.curRangeId].last >= 0)
                    {
                        int pos = sendResponseData.source.GetLength() - _requestedByteRanges[sendResponseData.curRangeId].last;
                        sendResponseData.source.Seek(pos, SeekOrigin.Begin);
                        // For a suffix range, last holds the byte count. Example: 200 on 1000
                        // bytes seeks to 800, sends 200 bytes, and records the range as 800-999.
                        sendResponseData.contentLength = _requestedByteRanges[sendResponseData.curRangeId].last;
                        _requestedByteRanges[sendResponseData.curRangeId].first = pos;
                        _requestedByteRanges[sendResponseData.curRangeId].last = sendResponseData.source.GetLength() - 1;
                    }
                    else
                        return false;
                    // In a multipart reply, each range is preceded by its own part header. The
                    // header callback returns here with contentLength already set, which leads
                    // straight to reading data.
                    if (_requestedByteRanges.Length > 1)
                    {
                        socket = connection.socket;
                        if (socket == null)
                        {
                            HandleSocketException(new SocketException(10054), sendResponseData.source);
                            return false;
                        }
                        //If not ready to send any content yet, send out a header if we are to send multipart content only
                        try
                        {
                            string strHeader = "\r\n--" + contentBoundary + "\r\nContent-Type:" + sendResponseData.source.GetContentType().GetMime() +
                                "\r\nContent-Range:bytes " + _requestedByteRanges[sendResponseData.curRangeId].first + "-" +
                                _requestedByteRanges[sendResponseData.curRangeId].last + "/" + sendResponseData.source.GetLength() + "\r\n\r\n";
                            sendResponseData.headerBuffer = Encoding.ASCII.GetBytes(strHeader);
                            socket.BeginSend(sendResponseData.headerBuffer, 0, sendResponseData.headerBuffer.Length, SocketFlags.None, SendHeaderCallback, sendResponseData);
                            return true;
                        }
                        catch (Exception e)
                        {
                            return !HandleSocketException(e, sendResponseData.source);
                        }
                    }
                }
                // Reads no more than what remains of the current range.
                int read = sendResponseData.source.Read(ref sendResponseData.sendBuffer, 0, (int)(sendResponseData.sendBuffer.Length > sendResponseData.contentLength ? sendResponseData.contentLength : sendResponseData.sendBuffer.Length));
                if (read > 0)
                {
                    socket = connection.socket;
                    if (socket == null)
                    {
                        HandleSocketException(new SocketException(10054), sendResponseData.source);
                        return false;
                    }
                    try
                    {
                        socket.BeginSend(sendResponseData.sendBuffer, 0, read, SocketFlags.None, SendContentCallback, sendResponseData);
                        return true;
                    }
                    catch (Exception e)
                    {
                        return !HandleSocketException(e, sendResponseData.source);
                    }
                }
                else
                {
                    HandleSocketException(new SocketException(10054), sendResponseData.source);
                    return false;
                }
            }
        }
        private void ProceedSendingFinalize(Source source)
        {
            // Marking this id as processed releases the next pipelined request waiting in Respond.
            _connection.lastProcessedRequestId = id;
            WriteResultToLog(true);
            source.Dispose();
        }
        private void SendHeaderCallback(IAsyncResult result)
        {
            try
            {
                socket = connection.socket;
                if (socket == null)
                {
                    HandleSocketException(new SocketException(10054), ((SendResponseData)result.AsyncState).source);
                    return;
                }
                SendResponseData sdata = (SendResponseData)result.AsyncState;
                int length = 0;
                try
                {
                    length = socket.EndSend(result);
                }
                catch (Exception e)
                {
                    if (HandleSocketException(e, sdata.source))
                        return;
                }
                totalBytesSent += length;
                // A header sent only in part is handled like a connection reset rather than
                // retried.
                if (length == sdata.headerBuffer.Length)
                    ProceedSending(sdata);
                else
                    HandleSocketException(new SocketException(10054), sdata.source);
            }
            catch
            {
                HandleSocketException(new SocketException(10054), ((SendResponseData)result.AsyncState).source);
            }
        }
        private void SendContentCallback(IAsyncResult result)
        {
            try
            {
                socket = connection.socket;
                if (socket == null)
                {
                    HandleSocketException(new SocketException(10054), ((SendResponseData)result.AsyncState).source);
                    return;
                }
                SendResponseData sdata = (SendResponseData)result.AsyncState;
                int length = 0;
                try
                {
                    length = socket.EndSend(result);
                }
                catch (Exception e)
                {
                    if (HandleSocketException(e, sdata.source))
                        return;
                }
                totalBytesSent += length;
                // The remaining count drops by the bytes EndSend reports; 0 moves on to the next
                // range.
                sdata.contentLength -= length;
                ProceedSending(sdata);
            }
            catch
            {
                HandleSocketException(new SocketException(10054), ((SendResponseData)result.AsyncState).source);
            }
        }
        /// <summary>
        /// Write information about request into log
        /// </summary>
        private void WriteResultToLog(bool success)
        {
            long timeProcessed;
            InteropTools.QueryPerformanceCounter(out timeProcessed);
            // Counter ticks divided by their frequency give seconds. Example: 3,000,000 ticks at
            // 10,000,000 per second is 0.3 s.
            double timeSpan = (double)(timeProcessed - timeReceived) / InteropTools.performanceCounterFrequency;
            try
            {
                int ln = _httpHeader.IndexOf("\r\n");
                connection.server.log.WriteLine(socket.RemoteEndPoint.ToString()
                    + " <- \"" + (ln >= 0 ? _httpHeader.Substring(0, ln) : "") + "\"@\"" + socket.LocalEndPoint.ToString()
                    + "\" - " + (statusCode >= 1000 ? statusCode - 1000 : statusCode)
                    + " " + totalBytesSent + "b (" + timeSpan + "sec) -> \"" + _userAgent + "\"", true);
            }
            catch { }
            //Release the received content (a temporary file is deleted on closing)
            if (_contentStream != null)
                _contentStream.Close();
            //Close connection if necessary
            if (!_connection.socketShutDown && _connectionType == ConnectionType.Close)
                _connection.Close();
        }
        /// <summary>
        /// Attempt to recognize an exception thrown by socket functions and determine whether exception can be recovered from or not.
        /// </summary>
        /// <param name="e">Exception to handle.</param>
        /// <returns>True if recoverable, false otherwise.</returns>
        private bool HandleSocketException(Exception e)
        {
            return HandleSocketException(e, null);
        }
        /// <summary>
        /// Returns true when the caller should stop, and false for socket errors other than the
        /// four listed. In every case the failure is logged, which also closes the content stream
        /// and, for a Close connection, the connection itself.
        /// </summary>
        private bool HandleSocketException(Exception e, Source source)
        {
            try
            {
                if (e is SocketException)
                {
                    switch (((SocketException)e).ErrorCode)
                    {
                        case 10053://WSAECONNABORTED
                        case 10054://WSAECONNRESET
                        case 10057://WSAENOTCONN
                        case 10058://WSAESHUTDOWN
                            _connection.Close();
                            if (source != null)
                                source.Dispose();
                            // -1 and -2 fall outside 300..1000, so Respond sends no error reply
                            // for them.
                            statusCode = -1;
                            return true;
                        default:
                            return false;
                    }
                }
                //Other exception was received that might be recoverable
                else
                {
                    if (source != null)
                        source.Dispose();
                    statusCode = -2;
                    return true;
                }
            }
            finally
            {
                WriteResultToLog(false);
            }
        }
        /// <summary>
        /// Get phrase associated with standardized reply status code.
        /// </summary>
        /// <param name="statusCode">Status code.</param>
        /// <returns>Associated phrase.</returns>
        public static string GetStatusCodePhrase(int statusCode)
        {
            // Statuses above 1000 share the phrase of the code 1000 below them. Unknown codes get
            // "".
            if (statusCode > 1000)
                statusCode -= 1000;
            for (int i = 0; i < statusCodePhrases.Length; i++)
            {
                if (statusCodePhrases[i].code == statusCode)
                    return statusCodePhrases[i].phrase;
            }
            return "";
        }
        /// <summary>
        /// Set default encoding to use when parsing parameters' values as text (e.g. with HttpParameter.toString()).
        /// </summary>
        /// <param name="encoding">Character encoding to use.</param>
        internal void SetDefaultParameterEncoding(Encoding encoding)
        {
            foreach (HttpParameter p in _parameters)
                p.defaultEncoding = encoding;
        }
    }
}
