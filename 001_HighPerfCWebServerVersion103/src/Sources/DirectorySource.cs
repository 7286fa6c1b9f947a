/*
 * Exposes a local directory through the static GetSource callback, which receives the path below
 * the mounted node and this DirectorySource as user data, and reports File, Folder or NotFound. A
 * request is refused when it reaches into subdirectories that are not allowed, names anything
 * starting with a dot, or resolves outside the directory. When a filter is set, non-matching paths
 * are still reported as folders if they are directories. For a file, the request first decides
 * whether a body is needed and may get a cached answer; otherwise a FileSource is opened.
 */
using System;
using System.IO;

namespace NorvaVio.Server.Sources
{
    public class DirectorySource
    {
        public DirectorySource(string localDirectoryPath)
        {
            if (localDirectoryPath == null)
            {
                throw new Exception("LocalDirectoryPath must not be null");
            }
            if (!Directory.Exists(localDirectoryPath))
            {
                throw new Exception("The directory \"" + localDirectoryPath + "\" does not exist");
            }
            // Normalises to forward slashes and a trailing slash so that sub-paths can be appended
            // directly, e.g. "C:\www" becomes "C:/www/" and "a.txt" gives "C:/www/a.txt".
            this.localDirectoryPath = localDirectoryPath.Replace('\\', '/');
            if (this.localDirectoryPath[this.localDirectoryPath.Length - 1] != '/')
            {
                this.localDirectoryPath += '/';
            }
        }
        public DirectorySource(string localDirectoryPath, bool includeSubDirectories)
            : this(localDirectoryPath)
        {
            this.includeSubDirectories = includeSubDirectories;
        }
        public DirectorySource(string localDirectoryPath, bool includeSubDirectories, System.Text.RegularExpressions.Regex filter)
            : this(localDirectoryPath, includeSubDirectories)
        {
            this.filterExpression = filter;
        }

        public static ObjectType GetSource(string subPath, HttpRequest request, object directorySource, out Source source)
        {
            source = null;

            try
            {
                // With subdirectories disabled, any slash in the sub-path means NotFound.
                if (!((DirectorySource)directorySource).includeSubDirectories && subPath.IndexOf('/') >= 0)
                {
                    return ObjectType.NotFound;
                }
                // An empty sub-path makes subPath[0] throw, and the outer catch turns that into
                // NotFound.
                if (subPath[0] == '.' || subPath.IndexOf("/.") >= 0 || subPath.IndexOf("\\.") >= 0)
                {
                    return ObjectType.NotFound;
                }

                string target = ((DirectorySource)directorySource).localDirectoryPath + subPath;

                //The resolved target must stay inside the exposed directory
                if (!IsInsideDirectory(((DirectorySource)directorySource).localDirectoryPath, target))
                {
                    // Reached for a path such as one whose ".." parts climb above the base
                    // directory.
                    return ObjectType.NotFound;
                }

                //Check with filter
                if (((DirectorySource)directorySource).filterExpression != null && !((DirectorySource)directorySource).filterExpression.IsMatch(subPath))
                {
                    // The filter is tested against the sub-path, not the full local path.
                    if (Directory.Exists(target))
                    {
                        return ObjectType.Folder;
                    }
                    return ObjectType.NotFound;
                }


                if (File.Exists(target))
                {
                    //Check cache type
                    try
                    {
                        FileInfo fileInfo = new FileInfo(target);
                        // The file's last write time lets the request decide whether a body is
                        // needed; if that check succeeds with a source, the file itself is never
                        // opened.
                        HttpRequest.ResponseBodyNeed bodyNeed = request.IsResponseBodyNeeded(fileInfo.LastWriteTime);
                        //Try returning cached data
                        if (HttpRequest.IsResponseBodyNeededTryGetSource(bodyNeed, ContentType.FromExtension(fileInfo.Extension), (int)fileInfo.Length, null, out source)) //Passing no SourceInfo is intentional
                        {
                            return ObjectType.File;
                        }
                    }
                    catch
                    {
                    }

                    // Reached when there is no cached answer, or when the check threw and its
                    // catch swallowed the error.
                    source = FileSource.Get(target);
                    return ObjectType.File;
                }
                else if (Directory.Exists(target))
                {
                    return ObjectType.Folder;
                }


                return ObjectType.NotFound;
            }
            catch
            {
                // Any failure, including a bad cast of the user data, is reported as NotFound.
                return ObjectType.NotFound;
            }
        }

        /// <summary>
        /// GetFullPath resolves ".." segments, e.g. "/srv/www/../etc/x" becomes "/srv/etc/x", which
        /// fails a "/srv/www/" prefix. The comparison ignores case, and the added separator stops
        /// "/srv/www2" from matching "/srv/www".
        /// </summary>
        private static bool IsInsideDirectory(string directoryPath, string targetPath)
        {
            string baseFull = Path.GetFullPath(directoryPath);
            if (baseFull[baseFull.Length - 1] != Path.DirectorySeparatorChar)
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string targetFull = Path.GetFullPath(targetPath);
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        private string localDirectoryPath;
        private System.Text.RegularExpressions.Regex filterExpression;
        /// <summary>
        /// Subdirectories are included unless the two- or three-argument constructor sets this to
        /// false.
        /// </summary>
        private bool includeSubDirectories = true;
    }
}
