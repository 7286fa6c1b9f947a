/*
 * Wraps a single MIME string and builds it from an enum value, a MIME text, a file extension or a
 * file name. Enum values resolve through a fixed static table. Extensions resolve through a shared
 * extension map, which starts empty and is filled by LoadDefaultFileExtensions,
 * LoadFileExtensionsFromFile or AddFileExtension. Any lookup that finds nothing, and any null
 * MIME, falls back to "text/plain". Equality compares MIME strings exactly, and an instance can
 * also be compared with an enum value by resolving that value through the table first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace NorvaVio.Server
{
    /// <summary>
    /// Type of content that will be sent / is being sent by the client
    /// </summary>
    public sealed class ContentType
    {
        //HTTP content-type MIMEs
        private struct HttpContentTypeMIME
        {
            /// <summary>
            /// Enum value that the entry maps from; GetContentTypeMIME matches on this, not on the
            /// entry's position.
            /// </summary>
            public ContentType.Type type;
            /// <summary>
            /// MIME text returned for the matching enum value.
            /// </summary>
            public string name;
            
            public HttpContentTypeMIME(ContentType.Type type, string name)
            {
                this.type = type;
                this.name = name;
            }
        }
        /// <summary>
        /// Each of the 23 enum members has one entry, but in a different order from the enum, so
        /// lookups search by value rather than indexing by the enum's number.
        /// </summary>
        private static HttpContentTypeMIME[] contentTypeMIMEs = new HttpContentTypeMIME[]
            {
                new HttpContentTypeMIME(ContentType.Type.Plain, "text/plain"), //Plain text
                new HttpContentTypeMIME(ContentType.Type.Html, "text/html"), //Html content
                new HttpContentTypeMIME(ContentType.Type.Xml, "text/xml"), //Xml content
                new HttpContentTypeMIME(ContentType.Type.Css, "text/css"), //CSS style sheet
                new HttpContentTypeMIME(ContentType.Type.Pdf, "application/pdf"), //Pdf
                new HttpContentTypeMIME(ContentType.Type.RichText, "text/rtf"), //Rich text
                new HttpContentTypeMIME(ContentType.Type.ShockWave, "application/x-shockwave-flash"), //Flash
                new HttpContentTypeMIME(ContentType.Type.Binary, "application/octet-stream"), //Executables

                new HttpContentTypeMIME(ContentType.Type.Jpeg, "image/jpeg"), //JPEG
                new HttpContentTypeMIME(ContentType.Type.Gif, "image/gif"), //GIF
                new HttpContentTypeMIME(ContentType.Type.Png, "image/png"), //PNG
                new HttpContentTypeMIME(ContentType.Type.Tiff, "image/tiff"), //TIFF
                new HttpContentTypeMIME(ContentType.Type.Bmp, "image/bmp"), //Bitmap

                new HttpContentTypeMIME(ContentType.Type.Midi, "audio/midi"), //MIDI
                new HttpContentTypeMIME(ContentType.Type.Mp3, "audio/mpeg"), //MP3
                new HttpContentTypeMIME(ContentType.Type.RealAudio, "audio/x-realaudio"), //Real audio
                new HttpContentTypeMIME(ContentType.Type.Wav, "audio/x-wav"), //WAV

                new HttpContentTypeMIME(ContentType.Type.Avi, "video/x-msvideo"), //AVI
                new HttpContentTypeMIME(ContentType.Type.Mpeg, "video/mpeg"), //MPEG
                new HttpContentTypeMIME(ContentType.Type.RealMedia, "audio/x-pn-realaudio"), //Real Media
                new HttpContentTypeMIME(ContentType.Type.QuickTime, "video/quicktime"), //Quick Time

                new HttpContentTypeMIME(ContentType.Type.FormData, "multipart/form-data"), //Form data (multipart)
                new HttpContentTypeMIME(ContentType.Type.Mixed, "multipart/mixed") //Mixed (multipart)
            };

        //Registered file extensions
        private static StringDictionary registeredFileExtensions = new StringDictionary();

        /// <summary>
        /// Never null, because the only constructor replaces null with "text/plain".
        /// </summary>
        private string mimeString;

        /// <summary>
        /// Takes the MIME text as given with no validation; null yields "text/plain".
        /// </summary>
        public static ContentType FromMIME(string mime)
        {
            return new ContentType(mime);
        }
        public static ContentType FromType(Type type)
        {
            return new ContentType(ContentType.GetContentTypeMIME(type));
        }
        /// <summary>
        /// If the extension hasn't been registered "text/plain" is returned, if the MIME has more that one extensions, the first one is returned. The extension may have a '.' at the begining
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static ContentType FromExtension(string extension)
        {
            // Strips one leading dot, so ".PNG" and "PNG" look up the same key; the length check
            // lets an empty extension through without indexing it.
            if (extension.Length > 0 && extension[0] == '.')
            {
                extension = extension.Substring(1);
            }

            // Lower-casing both sides makes the match case-insensitive, e.g. "JPG" finds a "jpg"
            // registration.
            string extLC = extension.ToLower();

            // Linear scan over every registered entry; the first key equal to the lower-cased
            // extension wins.
            foreach (System.Collections.DictionaryEntry de in registeredFileExtensions)
            {
                if (((string)de.Key).ToLower() == extLC)
                {
                    return new ContentType((string)de.Value);
                }
            }

            // Reached for an unregistered extension, including an empty one, unless such a key was
            // registered.
            return new ContentType("text/plain");
        }
        /// <summary>
        /// According to the extension of the file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static ContentType FromFileName(string fileName)
        {
            // Only the text after the last dot counts: "archive.tar.gz" gives "gz", and "README"
            // has no dot and becomes plain text.
            int i = fileName.LastIndexOf('.');
            if (i < 0)
            {
                return FromType(ContentType.Type.Plain);
            }
            // A dot in a directory name is also taken: "dir.v2/file" gives "v2/file", which
            // matches no extension and falls back to "text/plain".
            return FromExtension(fileName.Substring(i + 1));
        }

        /// <summary>
        /// Private, so instances come only from the static factories.
        /// </summary>
        private ContentType(string mime)
        {
            if (mime != null)
            {
                mimeString = mime;
            }
            else
            {
                mimeString = "text/plain";
            }
        }

        /// <summary>
        /// Accepts either another ContentType or a bare enum value and routes it to the matching ==
        /// overload; any other object is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ContentType)
            {
                return this == (ContentType)obj;
            }
            else if (obj is ContentType.Type)
            {
                return this == (ContentType.Type)obj;
            }
            return false;
        }
        /// <summary>
        /// Hashes the same MIME string that == compares, so equal instances hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return mimeString.GetHashCode();
        }
        /// <summary>
        /// Ordinal, case-sensitive comparison: "text/HTML" and "text/html" are unequal.
        /// </summary>
        public static bool operator ==(ContentType t1, ContentType t2)
        {
            // The casts to object stop these null checks from calling this operator again
            // recursively.
            if ((object)t1 == null && (object)t2 == null) return true;
            if ((object)t1 == null || (object)t2 == null) return false;

            if (t1.mimeString == t2.mimeString)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The enum value is turned into its MIME text through FromType and compared; a null
        /// instance is never equal to any enum value.
        /// </summary>
        public static bool operator ==(ContentType t1, ContentType.Type t2)
        {
            if ((object)t1 == null) return false;

            if (ContentType.FromType(t2).mimeString == t1.mimeString)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Mirrors == exactly, so two nulls are not unequal.
        /// </summary>
        public static bool operator !=(ContentType t1, ContentType t2)
        {
            if ((object)t1 == null && (object)t2 == null) return false;
            if ((object)t1 == null || (object)t2 == null) return true;

            if (t1.mimeString != t2.mimeString)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// A null instance is unequal to every enum value.
        /// </summary>
        public static bool operator !=(ContentType t1, ContentType.Type t2)
        {
            if ((object)t1 == null) return true;

            if (ContentType.FromType(t2).mimeString != t1.mimeString)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored text, for example "image/png".
        /// </summary>
        public string GetMime()
        {
            return mimeString;
        }

        /// <summary>
        /// Types of content supported
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// The numeric order of these members does not match the table order;
            /// GetContentTypeMIME searches by value.
            /// </summary>
            Plain,
            Html,
            Css,
            RichText,
            Xml,
            Pdf,

            /// <summary>
            /// Maps to "application/octet-stream".
            /// </summary>
            Binary, //Executable

            Jpeg,
            Gif,
            Png,
            Tiff,
            Bmp,

            Midi,
            Mp3,
            RealAudio,
            Wav,

            Mpeg,
            QuickTime,
            Avi,
            RealMedia,

            ShockWave,

            FormData,
            Mixed
        }

        /// <summary>
        /// Linear search for the first entry with this value; a value outside the table, such as
        /// (ContentType.Type)99, yields "text/plain".
        /// </summary>
        private static string GetContentTypeMIME(ContentType.Type type)
        {
            for (int n = 0; n < contentTypeMIMEs.Length; n++)
            {
                if (contentTypeMIMEs[n].type == type)
                {
                    return contentTypeMIMEs[n].name;
                }
            }
            return "text/plain";
        }

        /// <summary>
        /// Reports whether at least one extension is registered; this becomes false again after
        /// ClearFileExtensions.
        /// </summary>
        internal static bool AreExtensionsSet()
        {
            return registeredFileExtensions.Count > 0;
        }


        /// <summary>
        /// Adds default files extensions (will overwrite if added already)
        /// </summary>
        public static void LoadDefaultFileExtensions()
        {
            // Each call goes through AddFileExtension, so existing registrations for these keys
            // are replaced and other keys are kept.
            AddFileExtension("txt", GetContentTypeMIME(ContentType.Type.Plain));
            AddFileExtension("html", GetContentTypeMIME(ContentType.Type.Html));
            AddFileExtension("htm", GetContentTypeMIME(ContentType.Type.Html));
            AddFileExtension("xml", GetContentTypeMIME(ContentType.Type.Xml));
            AddFileExtension("css", GetContentTypeMIME(ContentType.Type.Css));
            AddFileExtension("rtf", GetContentTypeMIME(ContentType.Type.RichText));
            AddFileExtension("exe", GetContentTypeMIME(ContentType.Type.Binary));
            AddFileExtension("bin", GetContentTypeMIME(ContentType.Type.Binary));
            AddFileExtension("swf", GetContentTypeMIME(ContentType.Type.ShockWave));
            AddFileExtension("pdf", GetContentTypeMIME(ContentType.Type.Pdf));

            AddFileExtension("jpg", GetContentTypeMIME(ContentType.Type.Jpeg));
            AddFileExtension("jpeg", GetContentTypeMIME(ContentType.Type.Jpeg));
            AddFileExtension("gif", GetContentTypeMIME(ContentType.Type.Gif));
            AddFileExtension("png", GetContentTypeMIME(ContentType.Type.Png));
            AddFileExtension("tif", GetContentTypeMIME(ContentType.Type.Tiff));
            AddFileExtension("tiff", GetContentTypeMIME(ContentType.Type.Tiff));
            AddFileExtension("bmp", GetContentTypeMIME(ContentType.Type.Bmp));

            AddFileExtension("avi", GetContentTypeMIME(ContentType.Type.Avi));
            AddFileExtension("mpeg", GetContentTypeMIME(ContentType.Type.Mpeg));
            AddFileExtension("mpg", GetContentTypeMIME(ContentType.Type.Mpeg));
            AddFileExtension("mov", GetContentTypeMIME(ContentType.Type.QuickTime));
            AddFileExtension("qt", GetContentTypeMIME(ContentType.Type.QuickTime));

            AddFileExtension("mp3", GetContentTypeMIME(ContentType.Type.Mp3));
            // "mp2" shares the Mp3 MIME "audio/mpeg".
            AddFileExtension("mp2", GetContentTypeMIME(ContentType.Type.Mp3));
            AddFileExtension("mid", GetContentTypeMIME(ContentType.Type.Midi));
            AddFileExtension("midi", GetContentTypeMIME(ContentType.Type.Midi));
            AddFileExtension("wav", GetContentTypeMIME(ContentType.Type.Wav));
            AddFileExtension("ra", GetContentTypeMIME(ContentType.Type.RealAudio));
            // "ram" and "rm" map to RealMedia, whose table entry is "audio/x-pn-realaudio".
            AddFileExtension("ram", GetContentTypeMIME(ContentType.Type.RealMedia));
            AddFileExtension("rm", GetContentTypeMIME(ContentType.Type.RealMedia));
        }

        /// <summary>
        /// LoadFileExtensionsFromFile
        /// </summary>
        /// <param name="filePath"></param>
        public static void LoadFileExtensionsFromFile(string filePath)
        {
            // Line format: comma-separated extensions, whitespace, then the MIME as the last
            // token. For "jpg,jpeg image/jpeg", the last space is at index 8, so the MIME is
            // Substring(9) = "image/jpeg" and the extensions are "jpg,jpeg".
            System.IO.StreamReader reader = new System.IO.StreamReader(filePath);
            // The finally block closes the reader even if reading or registering throws partway,
            // leaving the earlier lines registered.
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();

                    int contentTypeDescStartInd;
                    string contentTypeMIME, contentTypeExts;
                    // LastIndexOfAny returns -1 when there is no space or tab, so the +1 makes it
                    // 0 and the line is skipped; blank lines are skipped the same way.
                    if ((contentTypeDescStartInd = line.LastIndexOfAny(new char[] { '\t', ' ' }) + 1) != 0)
                    {
                        contentTypeMIME = line.Substring(contentTypeDescStartInd);
                        contentTypeExts = line.Substring(0, contentTypeDescStartInd - 1).Trim();

                        // Empty items such as those from "a,,b" are dropped; each remaining item
                        // is registered as it stands.
                        string[] contentTypeExtsArr = contentTypeExts.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string ext in contentTypeExtsArr)
                        {
                            AddFileExtension(ext, contentTypeMIME);
                        }
                    }
                }
            }
            finally
            {
                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Registers a new file extension (if the extension was registered already it will be overwritted)
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="mime"></param>
        public static void AddFileExtension(string extension, string mime)
        {
            // Locking the map makes the Remove and Add pair atomic against other AddFileExtension
            // calls.
            lock (registeredFileExtensions)
            {
                // Removing first is needed because StringDictionary.Add throws when the key
                // already exists; this makes re-registration overwrite the old value.
                registeredFileExtensions.Remove(extension);
                registeredFileExtensions.Add(extension, mime);
            }
        }

        /// <summary>
        /// Clears all the registered extensions
        /// </summary>
        public static void ClearFileExtensions()
        {
            // After this call, FromExtension and FromFileName return "text/plain" for everything
            // until extensions are registered again.
            registeredFileExtensions.Clear();
        }
    }
}
