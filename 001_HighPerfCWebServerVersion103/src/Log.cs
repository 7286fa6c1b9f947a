using System;
using System.IO;
using System.Text;

namespace NorvaVio.Server
{
    /// <summary>
    /// Provides mechanism to write server-side text logs.
    /// </summary>
    public class Log : IDisposable
    {
        /// <summary>
        /// Delegate for the <c>OnAddLogEntry</c> event.
        /// </summary>
        /// <param name="text">Log text</param>
        public delegate void LogEntryAdded(String text);

        /// <summary>
        /// Raised when a new log entry is created. Raised even when there is no log stream set.
        /// </summary>
        public event LogEntryAdded OnAddLogEntry;

        /// <summary>
        /// Creates a new instance of the log class.
        /// </summary>
        /// <param name="server">Server instance where the class shall be attached to.</param>
        /// <exception cref="System.Exception">Is raised when no server handle was passed.</exception>
        internal Log(WelvoNix server)
        {
            if (server == null)
                throw new Exception("No server handle passed");
            this.server = server;
        }

        /// <summary>
        /// Destructor releases all resources.
        /// </summary>
        ~Log()
        {
            // Writing the footer here can fail because the stream may already be finalized, so any
            // exception is swallowed.
            try
            {
                Dispose();
            }
            catch
            {
                // The log stream may have been finalized before
            }
        }

        /// <summary>
        /// Closes log / log stream (if one is set)
        /// </summary>
        public void Dispose()
        {
            // Writes the closing footer and detaches the stream; calling it again does nothing
            // because no stream is set.
            SetLoggingStream(null);
        }

        /// <summary>
        /// Sets logging text stream where server logs will be written to.
        /// </summary>
        /// <param name="stream">
        ///     Stream where logging shall be written to.
        ///     Pass null to remove the old stream and stop logging.
        /// </param>
        /// <exception cref="System.Exception"></exception>
        public void SetLoggingStream(Stream stream)
        {
            // Stop old log
            if (logStream != null)
            {
                // ASCII encoding turns any non-ASCII character into '?'.
                Byte[] writeStr =
                    Encoding.ASCII.GetBytes(Environment.NewLine + "Log closed " + DateTime.Now.ToLongTimeString() +
                                            " - " + DateTime.Now.ToLongDateString() + Environment.NewLine +
                                            "###################################################################" +
                                            Environment.NewLine + Environment.NewLine);

                logStream.Write(writeStr, 0, writeStr.Length);
                logStream.Flush();
                // The old stream is only detached after the footer is flushed; it is not closed,
                // so the caller keeps ownership of it.
                logStream = null;
            }

            // Start new log
            if (stream != null)
            {
                // The old stream is already detached at this point, so a non-writable stream
                // leaves logging switched off when this throws.
                if (!stream.CanWrite)
                    throw new Exception("The passed stream must be writable");

                logStream = stream;

                Byte[] writeStr =
                    Encoding.ASCII.GetBytes(Environment.NewLine +
                                            "###################################################################" +
                                            Environment.NewLine +
                                            "Log opened " + DateTime.Now.ToLongTimeString() + " - " +
                                            DateTime.Now.ToLongDateString() + Environment.NewLine + " "
                                            + server.serverName + Environment.NewLine + Environment.NewLine);

                logStream.Write(writeStr, 0, writeStr.Length);
                logStream.Flush();
            }
        }

        /// <summary>
        /// Writes string to the logging stream with given line offset and with or without timestamp.
        /// </summary>
        /// <param name="text">New line of text to log</param>
        /// <param name="startPos">Start position, eg new texts will start at position start</param>
        /// <param name="timeStamp">Should a time stamp be respected?</param>
        /// <returns>New start position eg the length of the string written</returns>
        public Int32 WriteLine(String text, Int32 startPos, Boolean timeStamp)
        {
            // && binds tighter than ||, so a line is built when a stream is set or at least one
            // handler is subscribed; otherwise nothing is formatted and 0 is returned.
            if (logStream != null || OnAddLogEntry != null && OnAddLogEntry.GetInvocationList().Length > 0)
            {
                String start = "";

                // A startPos of zero or less gives no indent.
                for (int cnt = 0; cnt < startPos; cnt++)
                    start += " ";

                String stamp = timeStamp
                                   ? "[" + DateTime.Now.ToLongTimeString() + "-" + DateTime.Now.ToShortDateString() +
                                     "] "
                                   : "";

                if (logStream != null)
                {
                    Byte[] writeStr =
                        Encoding.ASCII.GetBytes(start + stamp + text + Environment.NewLine);

                    logStream.Write(writeStr, 0, writeStr.Length);
                    logStream.Flush();
                }

                // Handlers get the same text as the stream, but without the trailing newline.
                if (OnAddLogEntry != null)
                    OnAddLogEntry(start + stamp + text);

                // The return value is startPos plus the stamp length, not the length written, so a
                // caller can indent follow-up lines under the text; without a stamp it returns
                // startPos unchanged.
                return startPos + stamp.Length;
            }

            return 0;
        }

        /// <summary>
        /// Creates a new text line and writes it to the logging stream.
        /// </summary>
        /// <param name="text">Line of text to log.</param>
        public Int32 WriteLine(String text)
        {
            return WriteLine(text, 0, false);
        }

        /// <summary>
        /// Creates a new text line and writes it to the logging stream.
        /// </summary>
        /// <param name="text">Line of text to log.</param>
        /// <param name="startPos">Start position, eg new texts will start at position start</param>
        public Int32 WriteLine(String text, Int32 startPos)
        {
            return WriteLine(text, startPos, false);
        }

        /// <summary>
        /// Creates a new text line and writes it to the logging stream.
        /// </summary>
        /// <param name="text">Line of text to log.</param>
        /// <param name="timeStamp"></param>
        public Int32 WriteLine(String text, Boolean timeStamp)
        {
            return WriteLine(text, 0, timeStamp);
        }

        #region private

        private WelvoNix server;
        private Stream logStream;

        #endregion
    }
}
