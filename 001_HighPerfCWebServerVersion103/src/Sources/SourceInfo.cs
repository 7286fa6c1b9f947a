using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace NorvaVio.Server.Sources {
    /// <summary>
    /// Struct containing cookie descriptors
     /// </summary>
    public struct CookieDescriptor{
        /// <summary>
        /// Name of cookie
        /// </summary>
        public string name;
        /// <summary>
        /// Value of cookie
        /// </summary>
        public string value;

        /// <summary>
        /// Constructor of cookie descriptor
        /// </summary>
        /// <param name="name">Name of cookie</param>
        /// <param name="value">Value of cookie</param>
        public CookieDescriptor(string name, string value)
        {
            // As a struct this is copied on assignment, so each copy's name and value change
            // independently. default(CookieDescriptor) has both null.
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// Information for a source
    /// </summary>
    public class SourceInfo
    {
        /// <summary>
        /// Additional http headers to be send with the http response
        /// </summary>
        public NameValueCollection additionalHeaders;
        /// <summary>
        /// Additional http cookies to be send with the http response
        /// </summary>
        public LinkedList<CookieDescriptor> cookies;
        /// <summary>
        /// Specifies whether the source is resumable
        /// </summary>
        public Boolean allowResume;
        /// <summary>
        /// Http E-Tag
        /// </summary>
        public string eTag;

        /// <summary>
        /// Http response status
        /// </summary>
        public HttpStatus status = HttpStatus.OK;

        /// <summary>
        /// Should the connection be keeped alive or should it be closed
        /// </summary>
        public Boolean keepConnectionAlive = true;

        /// <summary>
        /// Specifies the last modify date of the source.
        /// </summary>
        public DateTime lastModified = DateTime.Now;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SourceInfo()
        {
        }

        /// <summary>
        /// Constructor with specified http response status put out
        /// </summary>
        /// <param name="status">Http response status</param>
        public SourceInfo(HttpStatus status)
        {
            // All other fields keep their defaults: keepConnectionAlive true, lastModified the
            // construction time, and additionalHeaders and cookies null.
            this.status = status;
        }
    }
}
