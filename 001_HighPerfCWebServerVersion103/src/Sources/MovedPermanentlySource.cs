using System;
using System.Collections.Specialized;
using System.IO;

namespace NorvaVio.Server.Sources
{
    /// <summary>
    /// Provides the MovedPermanently source. The source returns http 301 
    /// response if a new uri was requested.
    /// </summary>
    public class MovedPermanentlySource : Source
    {
        /// <summary>
        /// Creates a new instance of a 301 source
        /// </summary>
        /// <param name="subPath">Not used</param>
        /// <param name="request">Not used</param>
        /// <param name="newLocation">New location as string</param>
        /// <param name="source">Constructed source</param>
        /// <returns>Returns the object type File</returns>
        public static ObjectType GetSource(string subPath, HttpRequest request, object newLocation, out Source source)
        {
            // subPath and request are ignored. newLocation must be a string or null, otherwise the
            // cast throws.
            source = new MovedPermanentlySource((string)newLocation);
            //Called if we have a 301 moved permanently response
            return ObjectType.File;
        }

        /// <summary>
        /// Creates a new instance of the MovedPermanentlySource 
        /// </summary>
        /// <param name="newLocation">Gets the new location of the source.</param>
        public MovedPermanentlySource(String newLocation)
        {
            this.newLocation = newLocation;
        }

        /// <summary>
        /// Returns always 0 since there is no streamable content available.
        /// </summary>
        /// <returns>0</returns>
        public override Int32 GetLength()
        {
            // A length of 0 means the 301 response has no body.
            return 0;
        }

        /// <summary>
        /// Returns always 0 since there is no streamable content available.
        /// </summary>
        /// <param name="offset">Not used</param>
        /// <param name="origin">Not used</param>
        /// <returns>0</returns>
        public override Int32 Seek(Int32 offset, SeekOrigin origin)
        {
            return 0;
        }

        /// <summary>
        /// Returns always 0 since there is no streamable content available.
        /// </summary>
        /// <param name="buffer">Ignored</param>
        /// <param name="offset">Ignored</param>
        /// <param name="count">Ignored</param>
        /// <returns>Always 0</returns>
        public override Int32 Read(ref Byte[] buffer, Int32 offset, Int32 count)
        {
            return 0;
        }

        /// <summary>
        /// Gets the additional header fields which can be customized, not predefined by the server
        /// Additiona header for this source:
        /// location=new locations
        /// </summary>
        /// <returns>Additional header fields</returns>
        public override SourceInfo GetInformation()
        {
            SourceInfo info = new SourceInfo();
            info.status = HttpStatus.MovedPermanently;
            // The connection is closed after the redirect instead of being kept alive.
            info.keepConnectionAlive = false;
            info.additionalHeaders = new NameValueCollection();
            // The target goes into the Location header exactly as given, without escaping or
            // making it absolute.
            info.additionalHeaders.Add("Location", newLocation);
            return info;
        }

        #region private

        /// <summary>
        /// The constructor always overwrites this value.
        /// </summary>
        String newLocation = "";

        #endregion
    }
}
