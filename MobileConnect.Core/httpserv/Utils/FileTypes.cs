/*
 * Maps a file extension to a MIME type and an icon file name through a static table filled once,
 * when FileTypes is first used. Both lookups strip leading dots and lower-case the extension
 * before searching, and fall back to a default when the extension is null or missing from the
 * table.
 */
using System;
using System.Collections.Generic;

namespace httpserv.Utils
{
    /// <summary>
    /// Immutable pair of MIME type and icon name for one extension.
    /// </summary>
    public class TypeInfo
    {
        string mimeType;
        public string MimeType
        {
            get { return mimeType; }
        }
        string icon;
        public string Icon
        {
            get { return icon; }
        }

        public TypeInfo(string mimeType, string icon)
        {
            this.mimeType = mimeType;
            this.icon = icon;
        }
    }

    public class FileTypes
    {
        /// <summary>
        /// Keys are lower-case extensions without a dot; SortedList finds them by binary search.
        /// </summary>
        static SortedList<string, TypeInfo> slTypes;

        static FileTypes()
        {
            // Add throws on a duplicate key, so repeating an extension here makes the type
            // initializer fail and every later use of FileTypes throw TypeInitializationException.
            // The capacity of 40 only presizes the list.
            slTypes = new SortedList<string, TypeInfo>(40);

            slTypes.Add("html", new TypeInfo("text/html", "file.png"));
            slTypes.Add("htm", new TypeInfo("text/html", "file.png"));

            slTypes.Add("xml", new TypeInfo("text/xml", "file.png"));
            slTypes.Add("txt", new TypeInfo("text/plain", "file.png"));
            slTypes.Add("css", new TypeInfo("text/css", "file.png"));

            // Pictures
            slTypes.Add("bmp", new TypeInfo("image/bitmap", "picture.png"));
            slTypes.Add("png", new TypeInfo("image/png", "picture.png"));
            slTypes.Add("gif", new TypeInfo("image/gif", "picture.png"));
            // jpg and jpeg, tiff and tif, html and htm are separate keys with the same values,
            // since lookup needs the exact key.
            slTypes.Add("jpg", new TypeInfo("image/jpeg", "picture.png"));
            slTypes.Add("jpeg", new TypeInfo("image/jpeg", "picture.png"));
            slTypes.Add("ico", new TypeInfo("image/x-icon", "picture.png"));
            slTypes.Add("tiff", new TypeInfo("image/tiff", "picture.png"));
            slTypes.Add("tif", new TypeInfo("image/tiff", "picture.png"));

            slTypes.Add("js", new TypeInfo("application/javascript", "file.png"));
            // Several archive and program types share the generic application/octet-stream type;
            // only their icons tell them apart.
            slTypes.Add("exe", new TypeInfo("application/octet-stream", "app.png"));
            slTypes.Add("rar", new TypeInfo("application/octet-stream", "zip.png"));
            slTypes.Add("cab", new TypeInfo("application/octet-stream", "app.png"));
            slTypes.Add("zip", new TypeInfo("application/zip", "zip.png"));
            slTypes.Add("rtf", new TypeInfo("text/rtf", "file.png"));
            slTypes.Add("pdf", new TypeInfo("application/pdf", "file.png"));
            slTypes.Add("ogg", new TypeInfo("application/ogg", "audio.png"));

            // Video
            slTypes.Add("avi", new TypeInfo("video/x-msvideo", "video.png"));
            slTypes.Add("mpg", new TypeInfo("video/mpeg", "video.png"));
            slTypes.Add("mp4", new TypeInfo("video/mp4", "video.png"));
            slTypes.Add("asf", new TypeInfo("video/x-ms-asf", "audio.png"));
            slTypes.Add("asx", new TypeInfo("video/x-ms-asx", "audio.png"));
            slTypes.Add("wmv", new TypeInfo("video/x-ms-wmv", "video.png"));
            
            slTypes.Add("wma", new TypeInfo("audio/x-ms-wma", "audio.png"));
            slTypes.Add("wav", new TypeInfo("audio/x-wav", "audio.png"));
            slTypes.Add("mp3", new TypeInfo("audio/mpeg", "audio.png"));
            slTypes.Add("mov", new TypeInfo("video/quicktime", "video.png"));

            slTypes.Add("flv", new TypeInfo("video/flv", "video.png"));
            slTypes.Add("swf", new TypeInfo("application/x-shockwave-flash", "file.png"));

            slTypes.Add("aac", new TypeInfo("audio/aac", "audio.png"));
            slTypes.Add("mid", new TypeInfo("audio/mid", "audio.png"));

            // The entries from here on all use the generic file icon.
            slTypes.Add("manifest", new TypeInfo("application/manifest", "file.png"));
            slTypes.Add("xaml", new TypeInfo("application/xaml+xml", "file.png"));
            slTypes.Add("application", new TypeInfo("application/x-ms-application", "file.png"));
            slTypes.Add("xbap", new TypeInfo("application/x-ms-xbap", "file.png"));
            slTypes.Add("deploy", new TypeInfo("application/octet-stream", "file.png"));
            slTypes.Add("xps", new TypeInfo("application/vnd.ms-xpsdocument", "file.png"));
        }

        /// <summary>
        /// Renvoie le type MIME en fonction de l'extension
        /// </summary>
        /// <param name="ext">Extension</param>
        /// <returns>Type MIME</returns>
        public static string GetMimeType(String ext)
        {
            // A null extension counts as an HTML page and an unknown one as generic binary data.
            // For "..PNG", TrimStart removes both dots, ToLower gives "png" and the result is
            // image/png.
            if (ext == null)
                return "text/html";

            ext = ext.TrimStart(new char[] { '.' }).ToLower();
            string cType = "application/octet-stream";
            if (slTypes.ContainsKey(ext))
                cType = slTypes[ext].MimeType;

            return cType;
        }

        /// <summary>
        /// Renvoie l'icone du fichier en fonction de l'extension
        /// </summary>
        /// <param name="ext">Extension</param>
        /// <returns>Nom de l'icone</returns>
        public static string GetIcon(String ext)
        {
            // Null and unknown extensions both get file.png; "MP3" gives audio.png and ".zip"
            // gives zip.png.
            if (ext == null)
                return "file.png";

            ext = ext.TrimStart(new char[] { '.' }).ToLower();
            string ret = "file.png";
            if (slTypes.ContainsKey(ext))
                ret = slTypes[ext].Icon;

            return ret;
        }
    }
}
