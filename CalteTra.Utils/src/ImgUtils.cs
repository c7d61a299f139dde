/*
 * Maps a file extension to a preview image URL. It normalizes the extension, tests it against
 * category sets in a fixed order, and returns the icon of the first match, or unknown.png if
 * nothing matches. For video, image and audio extensions, a non-blank fileName is returned instead
 * of an icon.
 */
namespace CalteTra.Utils
{
    public static class ImgUtils
    {
        /// <summary>
        /// fileName is returned unchanged, without checks, whenever the extension is a media type
        /// and the name is not blank.
        /// </summary>
        public static string GetImg(string fileExtension, string fileName)
        {
            // Normalizes the extension so that null becomes "", " MP4" becomes ".mp4", and "Jpg"
            // becomes ".jpg". An empty extension matches no set and ends at unknown.png.
            fileExtension = (fileExtension ?? string.Empty).Trim().ToLowerInvariant();
            if (fileExtension.Length > 0 && !fileExtension.StartsWith('.'))
                fileExtension = "." + fileExtension;

            // The sets are rebuilt on every call. Order matters where they overlap: ".ts" is in
            // both videoExts and codeExts, and because video is tested first, ".ts" files get the
            // video handling.
            var archiveExts = new HashSet<string> { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".zst", ".iso", ".tgz", ".cab", ".lzma", ".zipx" };
            var videoExts = new HashSet<string> { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm", ".mpeg", ".mpg", ".ts", ".rmvb", ".m4v", ".3gp", ".vob", ".m2ts", ".mts" };
            var audioExts = new HashSet<string> { ".mp3", ".wav", ".flac", ".alac", ".ape", ".aac", ".ogg", ".wma", ".opus", ".m4a", ".aiff", ".aif", ".amr", ".mid", ".midi" };
            var imageExts = new HashSet<string> { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg", ".heic", ".heif", ".avif", ".ico", ".tiff", ".tif", ".raw", ".dng" };
            var documentExts = new HashSet<string> { ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".odt", ".ott", ".fodt", ".rtf", ".wps", ".pages", ".tex" };
            var spreadsheetExts = new HashSet<string> { ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm", ".ods", ".ots", ".fods", ".csv", ".et", ".numbers" };
            var presentationExts = new HashSet<string> { ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".ppsm", ".pot", ".potx", ".potm", ".odp", ".otp", ".fodp", ".odg", ".otg", ".fodg", ".dps", ".key" };
            var configExts = new HashSet<string> { ".xml", ".yaml", ".yml", ".toml", ".ini", ".conf", ".config", ".env", ".properties" };
            var plainTextExts = new HashSet<string> { ".txt", ".log", ".md", ".markdown", ".nfo" };
            var codeExts = new HashSet<string> { ".cs", ".xaml", ".razor", ".cshtml", ".vb", ".fs", ".java", ".kt", ".kts", ".py", ".js", ".mjs", ".cjs", ".ts", ".jsx", ".tsx", ".vue", ".svelte", ".html", ".htm", ".css", ".scss", ".less", ".php", ".cpp", ".cc", ".c", ".h", ".hpp", ".sh", ".bat", ".cmd", ".ps1", ".go", ".rb", ".swift", ".dart", ".rs" };
            var databaseExts = new HashSet<string> { ".db", ".sqlite", ".sqlite3", ".mdb", ".accdb", ".sql" };
            var executableExts = new HashSet<string> { ".exe", ".msi", ".dmg", ".apk", ".deb", ".rpm", ".app", ".jar", ".bin" };
            var ebookExts = new HashSet<string> { ".epub", ".mobi", ".azw", ".azw3", ".djvu", ".chm" };
            var fontExts = new HashSet<string> { ".ttf", ".otf", ".woff", ".woff2", ".eot" };

            if (archiveExts.Contains(fileExtension))
                return "/images/file_extension_img/yasuobao.png";

            // Video and image share one branch. Without a name, a video gets vedio.png and an
            // image gets img.png.
            if (videoExts.Contains(fileExtension) || imageExts.Contains(fileExtension))
            {
                if (!string.IsNullOrWhiteSpace(fileName)) return fileName;
                return videoExts.Contains(fileExtension)
                    ? "/images/file_extension_img/vedio.png"
                    : "/images/file_extension_img/img.png";
            }

            if (audioExts.Contains(fileExtension))
            {
                if (!string.IsNullOrWhiteSpace(fileName)) return fileName;
                return "/images/file_extension_img/music.png";
            }

            // Single-extension checks like this one sit between the set checks. Moving a check
            // changes the result only for an extension that appears in more than one place.
            if (fileExtension == ".pdf")
                return "/images/file_extension_img/pdf.png";

            if (documentExts.Contains(fileExtension))
                return "/images/file_extension_img/document.png";

            if (spreadsheetExts.Contains(fileExtension))
                return "/images/file_extension_img/spreadsheet.png";

            if (presentationExts.Contains(fileExtension))
                return "/images/file_extension_img/presentation.png";

            if (fileExtension == ".json")
                return "/images/file_extension_img/json.png";

            if (configExts.Contains(fileExtension))
                return "/images/file_extension_img/config.png";

            if (databaseExts.Contains(fileExtension))
                return "/images/file_extension_img/database.png";

            if (executableExts.Contains(fileExtension))
                return "/images/file_extension_img/exe.png";

            if (plainTextExts.Contains(fileExtension))
                return "/images/file_extension_img/txt.png";

            if (codeExts.Contains(fileExtension))
                return "/images/file_extension_img/code.png";

            if (ebookExts.Contains(fileExtension))
                return "/images/file_extension_img/ebook.png";

            if (fontExts.Contains(fileExtension))
                return "/images/file_extension_img/font.png";

            if (fileExtension == ".torrent")
                return "/images/file_extension_img/torrent.png";

            if (fileExtension == ".ai")
                return "/images/file_extension_img/ai.png";

            if (fileExtension == ".psd")
                return "/images/file_extension_img/psd.png";

            if (fileExtension == ".eps")
                return "/images/file_extension_img/eps.png";

            // Reached for empty extensions and for any extension not listed above.
            return "/images/file_extension_img/unknown.png";
        }
    }
}
