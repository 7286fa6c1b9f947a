/*
 * Serves an HTML view of the local drives and folders, returns files by path, and renders shell
 * icons as JPEG images for the listing. GetDiskExplorer builds the page. A left column holds drive
 * links, and a right column lists the directory named by the path parameter. Each entry links back
 * to the same page or to getfile, and shows an image from geticon. PrepareIcon picks the ext value
 * in each image URL: either a prefix:::path key that GetIcon renders on demand, or an extension or
 * drive root whose JPEG is cached in the shared preparedIcons list. GetDiskExplorer and GetFile
 * both first require a session whose stored user has the disk explorer flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using NorvaVio.Server;
using NorvaVio.Server.Sources;
using NorvaVio.Server.Tools;

namespace SystemBrowser
{
    internal class DiskExplorer
    {
        /// <summary>
        /// Icon cache shared by PrepareIcon, which fills it, and GetIcon, which reads it, with both
        /// locking on the list itself. Entries are only ever appended, so each distinct extension
        /// or drive root is rendered at most once per process.
        /// </summary>
        private static LinkedList<PreparedIcon> preparedIcons = new LinkedList<PreparedIcon>();

        #region "Diskexplorer"

        /// <summary>
        /// Handler for the disk explorer page: source receives either the access-denied page or the
        /// generated HTML, and the return value is ObjectType.File in both cases.
        /// </summary>
        public static ObjectType GetDiskExplorer(string subPath, HttpRequest request, object userData, out Source source)
        {
            source = null;

            // Session ID
            Session userSession = null;

            // Any exception while looking up the session leaves userSession null, which the check
            // below treats as not logged in.
            try
            {
                userSession = request.server.sessionManager.GetSession(request.GetParameter("sid").ToString());
            }
            catch
            {
            }

            // Check login and user flags
            if (userSession == null || !((Login.User)userSession.GetValue("user")).diskExplorerAllowed)
            {
                source = FileSource.Get("../pages/accessnotpermitted.html");
                return ObjectType.File;
            }

            string path = "";

            // A missing or unreadable path parameter leaves path empty, so only the drive column
            // and an empty listing cell are rendered.
            try
            {
                path = request.GetParameterAsString("path").ToString();
            }
            catch
            {
            }

            HtmlSource page = new HtmlSource("Disk explorer");
            page.body.AddSubNode("table");

            // navbar
            HtmlNode node = page.curNode.AddSubNode("tr");
            // node keeps this navbar row so that the listing cell can be appended to it after the
            // drive loop, once curNode has moved into the drive column.
            page.curNode.SetAttribute("valign", "top");

            page.curNode.AddSubNode("td");
            page.curNode.SetAttribute("width", "120");

            page.curNode.AddSubNode("font").SetAttribute("size", "-1");
            page.curNode.AddSubNode(HtmlObjects.LineBreak());
            page.curNode.AddSubNode(HtmlObjects.LineBreak());

            DriveInfo[] drives = DriveInfo.GetDrives();

            for (int i = 0; i < drives.Length; i++)
            {
                // Each drive is wrapped in its own try, so a drive that fails while being rendered
                // is left out and the loop continues with the next one.
                try
                {
                    // For a drive named C:\ this yields requestedURL?sid=<id>&path= followed by
                    // the UTF-8 URL-encoded C:\, which reopens this page on that drive.
                    string link = request.requestedURL + "?sid=" + userSession.id + "&path=" + HttpTools.EncodeHttpString(drives[i].Name, Encoding.UTF8);
                    // PrepareIcon treats a drive name as a root, so it returns the name itself as
                    // the cache key, or null when no icon could be rendered.
                    string icon = PrepareIcon(drives[i].Name);

                    page.curNode.AddSubNode("table").SetAttribute("border", "0");
                    page.curNode.AddSubNode("tr");

                    // Without an icon the image cell is skipped, and the drive gets only its label
                    // cell.
                    if (icon != null)
                    {
                        page.curNode.AddSubNode("td");
                        page.curNode.AddSubNode(HtmlObjects.Link(link));
                        page.curNode.AddSubNode(HtmlObjects.Image("/sec/geticon?sid=" + userSession.id + "&ext=" + icon, 0));

                        page.MoveCurNodeLevelUp();
                        page.MoveCurNodeLevelUp();
                    }

                    page.curNode.AddSubNode("td");

                    page.curNode.AddSubNode(HtmlObjects.Link(link));
                    page.curNode.AddSubNode("font").SetAttribute("size", "-1");

                    string driveVolumeLabel = null;

                    // VolumeLabel can throw, for example for a drive that is not ready. The label
                    // then stays null and only the drive letter is shown.
                    try
                    {
                        driveVolumeLabel = drives[i].VolumeLabel;
                    }
                    catch
                    {
                    }

                    // Substring(0, 2) keeps the letter and colon, so drive C:\ labelled System
                    // shows as System (C:), and shows as C: when the label could not be read.
                    page.curNode.AddSubNode(HtmlObjects.BoldText(driveVolumeLabel != null ? driveVolumeLabel + " (" + drives[i].Name.Substring(0, 2) + ")" : drives[i].Name.Substring(0, 2)));

                    // These level-up calls unwind the nodes opened for this drive, so the next
                    // drive's table starts at the same level as this one.
                    page.MoveCurNodeLevelUp();
                    page.MoveCurNodeLevelUp();
                    page.MoveCurNodeLevelUp();
                    page.MoveCurNodeLevelUp();
                    page.MoveCurNodeLevelUp();
                    page.MoveCurNodeLevelUp();
                }
                catch
                {
                }
            }

            // The second cell of the navbar row shows the current path in bold, followed by the
            // listing.
            node.AddSubNode("td");
            page.curNode.AddSubNode(HtmlObjects.BoldText(path));
            page.MoveCurNodeLevelUp();
            page.curNode.AddSubNode(HtmlObjects.LineBreak());
            page.curNode.AddSubNode(HtmlObjects.LineBreak());

            if (path.Length > 0)
            {
                // Check if the directory exists
                if (Directory.Exists(path))
                {
                    // Add a .. entry
                    DirectoryInfo upDirInfo = Directory.GetParent(path);

                    // Directory.GetParent returns null for a root such as C:\, so no .. entry is
                    // offered there.
                    if (upDirInfo != null)
                    {
                        page.curNode.AddSubNode(HtmlObjects.Link(request.requestedURL + "?sid=" + userSession.id + "&path=" + HttpTools.EncodeHttpString(upDirInfo.FullName, Encoding.UTF8)));
                        // GetIcon answers the up::: key with a fixed image file instead of a
                        // rendered icon.
                        page.curNode.AddSubNode(HtmlObjects.Image("/sec/geticon?sid=" + userSession.id + "&ext=up:::", 0));
                        page.curNode.AddSubNode(HtmlObjects.SimpleText(".."));
                        page.MoveCurNodeLevelUp();

                        page.curNode.AddSubNode(HtmlObjects.LineBreak());
                    }

                    // A listing failure, such as denied access, appends an error note. Entries
                    // added before the failure stay on the page.
                    try
                    {
                        // Add directories
                        string[] dirs = Directory.GetDirectories(path);

                        for (int i = 0; i < dirs.Length; i++)
                        {
                            // For a subdirectory PrepareIcon returns an encoded folder::: key, so
                            // its icon is rendered by GetIcon on each request rather than cached.
                            string icon = PrepareIcon(dirs[i]);

                            page.curNode.AddSubNode(HtmlObjects.Link(request.requestedURL + "?sid=" + userSession.id + "&path=" + HttpTools.EncodeHttpString(dirs[i], Encoding.UTF8)));
                            page.curNode.AddSubNode(HtmlObjects.Image("/sec/geticon?sid=" + userSession.id + "&ext=" + icon, 0));
                            // The display name is the text after the last backslash. For
                            // C:\Temp\Logs that is Logs.
                            page.curNode.AddSubNode(HtmlObjects.SimpleText(dirs[i].Substring(dirs[i].LastIndexOf('\\') + 1)));
                            page.MoveCurNodeLevelUp();

                            page.curNode.AddSubNode(HtmlObjects.LineBreak());
                        }

                        // Add files
                        string[] files = Directory.GetFiles(path);

                        for (int i = 0; i < files.Length; i++)
                        {
                            string icon = PrepareIcon(files[i]);

                            // Files link to getfile relative to the current URL and carry the full
                            // path, which GetFile opens as given.
                            page.curNode.AddSubNode(HtmlObjects.Link("getfile?sid=" + userSession.id + "&file=" + HttpTools.EncodeHttpString(files[i], Encoding.UTF8)));
                            page.curNode.AddSubNode(HtmlObjects.Image("/sec/geticon?sid=" + userSession.id + "&ext=" + icon, 0));
                            page.curNode.AddSubNode(HtmlObjects.SimpleText(files[i].Substring(files[i].LastIndexOf('\\') + 1)));
                            page.MoveCurNodeLevelUp();

                            page.curNode.AddSubNode(HtmlObjects.LineBreak());
                        }
                    }
                    catch
                    {
                        page.curNode.AddSubNode(HtmlObjects.ItalicText("Error accessing the directory"));
                    }
                }
                else
                {
                    page.curNode.AddSubNode(HtmlObjects.ItalicText("Directory does not exist"));
                }
            }

            source = page;
            return ObjectType.File;
        }

        /// <summary>
        /// Returns the file named by the file parameter, after the same session and flag check as
        /// the explorer page. A missing parameter leaves filePath empty, File.Exists then returns
        /// false, and the result is NotFound.
        /// </summary>
        public static ObjectType GetFile(string subPath, HttpRequest request, object userData, out Source source)
        {
            source = null;

            // Session ID
            Session session = null;

            try
            {
                session = request.server.sessionManager.GetSession(request.GetParameter("sid").ToString());
            }
            catch
            {
            }

            // Check login and user flags
            if (session == null || !((Login.User)session.GetValue("user")).diskExplorerAllowed)
            {
                source = FileSource.Get("../pages/accessnotpermitted.html");
                return ObjectType.File;
            }

            string filePath = "";

            try
            {
                filePath = request.GetParameterAsString("file").ToString();
            }
            catch
            {
            }

            if (File.Exists(filePath))
            {
                source = FileSource.Get(filePath);
                return ObjectType.File;
            }

            return ObjectType.NotFound;
        }
        #endregion

        /// <summary>
        /// Answers the image URLs built by the listing. ext selects the fixed up image, an icon
        /// rendered now from a path, or a cached JPEG looked up by extension or drive root. A
        /// missing ext or an unknown key gives NotFound.
        /// </summary>
        public static ObjectType GetIcon(string subPath, HttpRequest request, object userData, out Source source)
        {
            StringParameter extension = request.GetParameterAsString("ext");

            if (extension == null)
            {
                source = null;
                return ObjectType.NotFound;
            }

            string extensionString = extension.ToString();

            if (extensionString == "up:::")
            {
                source = FileSource.Get("../pages/sec/up.jpg");
                return ObjectType.File;
            }

            // For these three prefixes, the text after the first ::: is the path handed to
            // GetIconDataStream. For folder:::C:\Temp that path is C:\Temp, rendered with flags
            // 256 + 1.
            if (extensionString.StartsWith("exe:::") || extensionString.StartsWith("folder:::") || extensionString.StartsWith("none:::"))
            {
                // Windows 32: 256 = Bit 8, 1 = Bit 0
                source = new StreamSource(GetIconDataStream(extensionString.Substring(extensionString.IndexOf(":::") + 3), 256 + 1), ContentType.FromType(ContentType.Type.Jpeg), true);
                return ObjectType.File;
            }

            // Search in prepared icons
            lock (preparedIcons)
            {
                // The lookup takes the same lock as PrepareIcon, so it never walks the list while
                // an entry is being appended.
                foreach (PreparedIcon icon in preparedIcons)
                {
                    if (icon.extension == extensionString)
                    {
                        source = new StreamSource(icon.jpgDataStream, ContentType.FromType(ContentType.Type.Jpeg), false);
                        return ObjectType.File;
                    }
                }
            }

            source = null;
            return ObjectType.NotFound;
        }

        /// <summary>
        /// Returns the ext value for an entry's image URL. Drive roots and file extensions become
        /// plain cache keys (C:\ or .txt) whose icon is rendered once into preparedIcons. Folders,
        /// names without a dot and .exe files return an encoded prefix:::path key that GetIcon
        /// renders per request. Null means a new key's icon could not be rendered.
        /// </summary>
        private static string PrepareIcon(string filePath)
        {
            string ext;
            uint iconFlags;

            // GetDirectoryRoot of C:\ is C:\ itself, so only a root takes this branch. Its full
            // name becomes the key, and it is rendered with flags 256.
            if (Directory.GetDirectoryRoot(filePath) == filePath)
            {
                ext = filePath;
                iconFlags = 256;
            }
            else
            {
                if (Directory.Exists(filePath))
                {
                    return HttpTools.EncodeHttpString("folder:::" + filePath, Encoding.UTF8);
                }

                int extIdx = filePath.LastIndexOf('.');

                if (extIdx < 0)
                {
                    return HttpTools.EncodeHttpString("none:::" + filePath, Encoding.UTF8);
                }

                ext = filePath.Substring(extIdx).ToLower();

                if (ext.Length == 0)
                {
                    return HttpTools.EncodeHttpString("none:::" + filePath, Encoding.UTF8);
                }

                iconFlags = 257;

                // Icons are taken from exe files
                if (ext == ".exe")
                {
                    // Executables are keyed by their full path and rendered per request, instead
                    // of sharing a single cached .exe entry.
                    return HttpTools.EncodeHttpString("exe:::" + filePath, Encoding.UTF8);
                }
            }

            // Search prepared icons
            lock (preparedIcons)
            {
                // The search and the append below run under one lock, so two concurrent listings
                // cannot both add the same key.
                foreach (PreparedIcon icon in preparedIcons)
                {
                    if (icon.extension == ext)
                    {
                        return ext;
                    }
                }

                PreparedIcon newIcon;
                newIcon.extension = ext;
                newIcon.jpgDataStream = GetIconDataStream(filePath, iconFlags);

                // A failed render is not cached, so the same key is tried again on the next
                // listing.
                if (newIcon.jpgDataStream == null)
                {
                    // no icon for this file type.
                    return null;
                }

                preparedIcons.AddLast(newIcon);
                return ext;
            }
        }

        /// <summary>
        /// Asks the shell for the icon of filePath, draws it onto a white bitmap of the icon's
        /// size, and returns the JPEG bytes in a new MemoryStream. Any exception along the way
        /// yields null.
        /// </summary>
        private static MemoryStream GetIconDataStream(string filePath, uint iconFlags)
        {
            try
            {
                MemoryStream jpgData = new MemoryStream();

                SHFILEINFO fileInfo = new SHFILEINFO();

                SHGetFileInfo(filePath, 0, ref fileInfo, 352, iconFlags);

                System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(fileInfo.iconHandle);
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(icon.Width, icon.Height);

                System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bitmap);

                System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
                // The white fill gives transparent icon areas a solid background, because JPEG
                // cannot store transparency.
                gfx.FillRectangle(backgroundBrush, 0, 0, icon.Width, icon.Height);
                backgroundBrush.Dispose();

                gfx.DrawIcon(icon, 0, 0);

                gfx.Dispose();

                bitmap.Save(jpgData, System.Drawing.Imaging.ImageFormat.Jpeg);

                bitmap.Dispose();
                icon.Dispose();
                // Icon.FromHandle does not take ownership of the handle, so the handle from
                // SHGetFileInfo is released here with DestroyIcon.
                DestroyIcon(fileInfo.iconHandle);

                return jpgData;
            }
            catch
            {
            }

            return null;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHGetFileInfo(string path, uint fileAttributes, ref SHFILEINFO fileInfo, uint fileInfoSize, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr iconHandle);

        /// <summary>
        /// Cache entry that pairs a key (a lowercase extension or a drive root) with the JPEG
        /// stream rendered for it.
        /// </summary>
        private struct PreparedIcon
        {
            public string extension;
            public MemoryStream jpgDataStream;
        }

        /// <summary>
        /// Sequential layout with fixed-size inline strings, so the struct can be passed by ref to
        /// SHGetFileInfo, which fills in iconHandle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHFILEINFO
        {
            public IntPtr iconHandle;
            public IntPtr iconId;
            public uint attributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string displayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string typeName;
        }
    }
}
