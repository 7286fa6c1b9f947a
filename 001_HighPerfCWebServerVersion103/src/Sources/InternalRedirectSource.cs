using System;
using System.IO;

namespace NorvaVio.Server.Sources
{
    /// <summary>
    /// Provides functions that create a source that refers to another virtual file system location
    /// </summary>
    public static class InternalRedirectSource
    {
        public static ObjectType GetSource(string subPath, HttpRequest request, object redirectToLocation, out Source source)
        {
            // Called if we have a internal redirection
            FSNode nodeEntry = null;
            // The target must be a String path. It is resolved again from the root of the server
            // file system, and any other type makes the cast throw.
            Source src = request.server.fileSystem.root.GetSource(request, (String)redirectToLocation, ref nodeEntry);

            if (src != null)
            {
                source = src;
                return ObjectType.File;
            }

            // NotFound only when the target resolves to no source.
            source = null;
            return ObjectType.NotFound;
        }
    }
}
