/*
 * Opens files on disk as StreamSource objects and answers file lookups. The shorter Get overloads
 * fill in what was left out: they mark the source as resumable, use the file's last write time,
 * and take the content type from the file name. All of them end in the four-argument overload,
 * which checks that the file exists and opens it for reading. GetSource has the GetSourceCallback
 * signature and takes the file path as its user data. It first lets the request's cache check
 * supply a source and only opens the file when that check does not.
 */
namespace NorvaVio.Server.Sources
{
    public static class FileSource
    {
        public static StreamSource Get(string filePath)
        {
            SourceInfo info = new SourceInfo();
            info.allowResume = true;
            info.lastModified = new System.IO.FileInfo(filePath).LastWriteTime;
            return Get(filePath, info);
        }

        public static StreamSource Get(string filePath, SourceInfo info)
        {
            return Get(filePath, ContentType.FromFileName(filePath), info);
        }

        public static StreamSource Get(string filePath, ContentType contentType)
        {
            SourceInfo info = new SourceInfo();
            info.allowResume = true;
            info.lastModified = new System.IO.FileInfo(filePath).LastWriteTime;
            return Get(filePath, contentType, info);
        }

        public static StreamSource Get(string filePath, ContentType contentType, SourceInfo info)
        {
            // A missing file raises an exception here instead of an error from OpenRead; GetSource
            // turns this into NotFound.
            if (!System.IO.File.Exists(filePath))
                throw new System.Exception("File to open does not exist");
            System.IO.FileStream fs = System.IO.File.OpenRead(filePath);
            return new StreamSource(fs, contentType, info, true);
        }

        public static ObjectType GetSource(string subPath, HttpRequest request, object filePath, out Source source)
        {
            // Check if the client's cache content has changed, if not only return the header
            try
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo((string)filePath);
                // The file's last write time is compared with the client's cached copy so that a
                // body-less response can be sent when the copy is current.
                HttpRequest.ResponseBodyNeed status = request.IsResponseBodyNeeded(fileInfo.LastWriteTime);
                // If the helper supplies a source, the file is not opened at all; its extension
                // and length describe the response.
                if (HttpRequest.IsResponseBodyNeededTryGetSource(status, ContentType.FromExtension(fileInfo.Extension), (int)fileInfo.Length, null, out source))
                    return ObjectType.File;
            }
            catch
            {
                // Ignore exception
            }

            // Finally open the file
            try
            {
                // Any failure in the cache check above, including a bad path, falls through to
                // here and simply opens the file.
                source = Get((string)filePath);
                return ObjectType.File;
            }
            catch
            {
                // Every failure to open, including a missing file, is reported as NotFound with a
                // null source.
                source = null;
                return ObjectType.NotFound;
            }
        }
    }
}
