using System;
using System.IO;

namespace NorvaVio.Server.Sources
{
    /// <summary>
    /// Base for response bodies that are read by position. Subclasses supply the length, seek and
    /// read. The defaults are a text/html content type and an empty SourceInfo.
    /// </summary>
    public abstract class Source : IDisposable
    {
        //Construction and destruction
        protected Source()
        {
        }

        /// <summary>
        /// Reads one byte
        /// </summary>
        /// <returns>One byte or -1 if there is nothing left to read</returns>
        public int ReadByte()
        {
            byte[] buffer = new byte[1];
            int bytesRead = Read(ref buffer, 0, 1);
            // Any count other than 1 is reported as -1, including 0 at the end of the source.
            if (bytesRead == 1)
            {
                return buffer[0];
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// The length of the source in bytes
        /// </summary>
        /// <returns>Length in bytes</returns>
        public abstract int GetLength();
        /// <summary>
        /// Seeks in the source
        /// </summary>
        /// <param name="offset">Number of bytes to seek</param>
        /// <param name="origin">The point since when the seek will be performed</param>
        /// <returns>The new absolute position in the source</returns>
        public abstract int Seek(int offset, SeekOrigin origin);
        /// <summary>
        /// Reads from the file
        /// </summary>
        /// <param name="buffer">A byte buffer that the result will be written to</param>
        /// <param name="offset">Where in buffer to start the writing operation</param>
        /// <param name="count">Number of bytes to read (can be different than the return value)</param>
        /// <returns></returns>
        public abstract int Read(ref byte[] buffer, int offset, int count);
        /// <summary>
        /// Disposes of the source
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Returns the content type of the source
        /// Default content type is "text/html"
        /// </summary>
        /// <returns></returns>
        public virtual ContentType GetContentType()
        {
            return ContentType.FromMIME("text/html");
        }

        /// <summary>
        /// Returns optional source info
        /// Default content type is an empty SourceInfo
        /// </summary>
        /// <returns></returns>
        public virtual SourceInfo GetInformation()
        {
            return new SourceInfo();
        }
    }

    /// <summary>
    /// Wraps a stream that must be readable and seekable. The stream is closed on dispose only when
    /// closeAfterRequest is set; otherwise the caller keeps ownership of it.
    /// </summary>
    public class StreamSource : Source
    {
        //Construction and destruction
        public StreamSource(System.IO.Stream stream, ContentType contentType, bool closeAfterRequest)
        {
            if (stream == null)
            {
                throw new Exception("Passed stream must not be null");
            }
            if (!stream.CanRead)
            {
                throw new Exception("Passed stream must be readable");
            }
            // GetLength and Seek forward to the stream's Length and Seek, which a non-seekable
            // stream does not support.
            if (!stream.CanSeek)
            {
                throw new Exception("Passed stream must be seekable");
            }

            this.stream = stream;
            type = contentType;
            this.closeAfterRequest = closeAfterRequest;
        }
        public StreamSource(System.IO.Stream stream, ContentType contentType, SourceInfo info, bool closeAfterRequest)
            : this(stream, contentType, closeAfterRequest)
        {
            sourceInfo = info;
        }

        /// <summary>
        /// The finalizer runs the same Dispose. Because stream is nulled there, a second call does
        /// nothing.
        /// </summary>
        ~StreamSource()
        {
            Dispose();
        }
        public override void Dispose()
        {
            // Errors from closing are swallowed so Dispose never throws, including when it runs
            // from the finalizer.
            try
            {
                if (closeAfterRequest && stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
            }
            catch
            {
            }
        }

        //Source overrides
        public override int GetLength()
        {
            // Length and positions are cast to int, so they only hold for streams up to
            // int.MaxValue bytes.
            return (int)stream.Length;
        }
        public override int Seek(int offset, System.IO.SeekOrigin origin)
        {
            return (int)stream.Seek(offset, origin);
        }
        public override int Read(ref byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }
        public override ContentType GetContentType()
        {
            return type;
        }
        public override SourceInfo GetInformation()
        {
            // Falls back to an empty info when the source was constructed without one.
            if (sourceInfo != null)
            {
                return sourceInfo;
            }
            return new SourceInfo();
        }

        private System.IO.Stream stream;
        private ContentType type;
        private SourceInfo sourceInfo;
        private bool closeAfterRequest;
    }
}
