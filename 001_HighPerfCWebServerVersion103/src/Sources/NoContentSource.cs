/*
 * A Source that carries no body bytes: Seek and Read always return 0. The length it reports, its
 * content type and its SourceInfo can still be set, so a response can describe content without
 * sending any. Constructors chain upward, each adding one setting. By default the content type is
 * text/plain and the length is 0.
 */
namespace NorvaVio.Server.Sources
{
    public class NoContentSource : Source
    {
        public NoContentSource()
        {

        }
        public NoContentSource(ContentType type)
        {
            contentType = type;
        }
        public NoContentSource(ContentType type, SourceInfo info) : this(type)
        {
            sourceInfo = info;
        }
        /// <summary>
        /// The status is wrapped in a new SourceInfo, which GetInformation then returns.
        /// </summary>
        public NoContentSource(ContentType type, HttpStatus status) : this(type, new SourceInfo(status))
        {

        }
        /// <summary>
        /// The stated length is only reported by GetLength; Read still yields no bytes.
        /// </summary>
        public NoContentSource(ContentType type, int contentLength, SourceInfo info) : this(type, info)
        {
            this.contentLength = contentLength;
        }

        #region Overrider / implemenation

        SourceInfo sourceInfo = null;
        int contentLength = 0;
        ContentType contentType = ContentType.FromMIME("text/plain");

        public override int GetLength()
        {
            return contentLength;
        }
        public override int Seek(int offset, System.IO.SeekOrigin origin)
        {
            return 0;
        }

        public override int Read(ref byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public override ContentType GetContentType()
        {
            return contentType;
        }
        public override SourceInfo GetInformation()
        {
            if (sourceInfo != null)
                return sourceInfo;

            return new SourceInfo();
        }
        #endregion
    }
}
