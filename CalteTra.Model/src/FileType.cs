/*
 * Sorts a file extension into one of a few fixed category names and supplies an inline SVG icon
 * for each category. GetTypeName normalizes the extension and scans ExtensionMap for the first
 * array that contains it, falling back to 其它. GetFileTypeList turns ImagePathMap into
 * FileTypeModel entries, which serialize with the JSON names declared on that model. Both maps are
 * static and are never modified by the code here, so every call sees the same data and no call
 * order is required.
 */
using Newtonsoft.Json;
namespace CalteTra.Model
{
    public static class FileType
    {
        /// <summary>
        /// Maps each category name to its extensions, all lowercase with a leading dot, which is
        /// the form GetTypeName builds before it searches. Matching is exact. .ts is listed under
        /// both 文档 and 视频, so its category depends on which of those keys the dictionary enumerates
        /// first.
        /// </summary>
        private static readonly Dictionary<string, string[]> ExtensionMap = new()
        {
            ["文档"] = [
                ".pdf", ".doc", ".docx", 
                ".docm", ".dot", ".dotx", ".dotm", 
                ".odt", ".ott", ".fodt", 
                ".xls", ".xlsx", ".xlsm", ".xlsb", ".xlt", ".xltx", ".xltm", 
                ".ods", ".ots", ".fods", 
                ".ppt", ".pptx", ".pptm", ".pps", ".ppsx", ".ppsm", ".pot", ".potx", ".potm", 
                ".odp", ".otp", ".fodp", 
                ".odg", ".otg", ".fodg", 
                ".csv", ".txt", ".md", ".markdown", ".rtf", ".wps", ".et", ".dps", ".pages", ".numbers", ".key", ".tex", 
                ".json", ".xml", ".yaml", ".yml", ".toml", ".ini", ".conf", ".config", ".env", ".properties", ".log",  ".nfo", 
                ".cs", ".xaml", ".razor", ".cshtml", ".vb", ".fs", ".java", ".kt", ".kts", ".py", ".js", ".mjs", ".cjs", 
                ".ts", ".jsx", ".tsx", ".vue", ".svelte", ".html", ".htm", ".css", ".scss", ".less", 
                ".php", ".cpp", ".cc", ".c", ".h", ".hpp", ".sh", ".bat", ".cmd", ".ps1", ".go", ".rb", ".swift", ".dart", ".rs", 
                ".db", ".sqlite", ".sqlite3", ".mdb", ".accdb", ".sql", 
                ".epub", ".mobi", ".azw", ".azw3", ".djvu", ".chm"],
            ["图片"] = [
                ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg", 
                ".heic", ".heif", ".avif", ".ico", ".tiff", ".tif", 
                ".raw", ".dng"],
            ["视频"] = [
                ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm", 
                ".mpeg", ".mpg", ".ts", ".rmvb", ".m4v", ".3gp", ".vob", ".m2ts", ".mts"],
            ["音频"] = [
                ".mp3", ".wav", ".flac", ".alac", ".ape", ".aac", ".ogg", ".wma", ".opus", ".m4a", 
                ".aiff", ".aif", ".amr", ".mid", ".midi"],
            ["种子"] = [".torrent"]
        };

        /// <summary>
        /// Holds one SVG markup string per category. The keys are the five ExtensionMap names plus
        /// 其它, the fallback GetTypeName returns, so every name GetTypeName can produce has an icon
        /// here. The strings go out unchanged in FileTypeModel.ft_img and are not parsed or escaped
        /// in this class.
        /// </summary>
        private static readonly Dictionary<string, string> ImagePathMap = new()
        {
            ["文档"] = "<svg class=\"file_type_doc\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 442 442\">\r\n  <path d=\"M121.35,297.27h199.31M121.35,221h199.3M121.35,144.73h110.72\" style=\"stroke-linecap: round; stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n  <rect x=\"8\" y=\"8\" width=\"426\" height=\"426\" rx=\"76.21\" ry=\"76.21\" style=\"stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n</svg>",
            ["图片"] = "<svg class=\"file_type_pic\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 454.29 442\">\r\n  <g>\r\n    <path d=\"M446.29,174.36,0,274.16,23.86,274.06h.31c31.55,0,62.5,9.27,89.68,26.54,11.92,7.57,28.07,3.34,34.2-9.22,16.48-33.71,39.75-62.65,68.39-84.8,37.24-28.81,80.89-44.03,126.24-44.03,37.43,0,74.88,9.84,103.6,27.11\" style=\" stroke-miterlimit: 10; stroke-width: 16px;\"/>\r\n    <path d=\"M113.3,93.48c-21.24,0-38.52,16.49-38.52,36.77s17.28,36.77,38.52,36.77,38.52-16.49,38.52-36.77-17.28-36.77-38.52-36.77Z\" style=\" stroke-miterlimit: 10; stroke-width: 16px;\"/>\r\n  </g>\r\n  <rect x=\"20.29\" y=\"8\" width=\"426\" height=\"426\" rx=\"76.21\" ry=\"76.21\" style=\" stroke-miterlimit: 10; stroke-width: 16px;\"/>\r\n</svg>",
            ["视频"] = "<svg class=\"file_type_video\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 442 442\">\r\n  <path d=\"M84.21,434c-42.02,0-76.21-34.19-76.21-76.21V84.21C8,42.19,42.19,8,84.21,8h273.58c42.02,0,76.21,34.19,76.21,76.21v273.58c0,42.02-34.19,76.21-76.21,76.21H84.21Z\" style=\" stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n  <path d=\"M171.32,311.74c-5.78,0-11.54-1.56-16.66-4.51-10.43-6.02-16.66-16.81-16.66-28.86v-114.74c0-12.05,6.23-22.83,16.66-28.86,5.11-2.95,10.87-4.51,16.66-4.51s11.55,1.56,16.66,4.52l99.37,57.37c10.43,6.02,16.66,16.81,16.66,28.85s-6.23,22.83-16.66,28.85l-99.37,57.37c-5.11,2.95-10.87,4.51-16.66,4.51Z\" style=\" stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n</svg>",
            ["音频"] = "<svg class=\"file_type_audio\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 442 442\">\r\n  <g>\r\n    <path d=\"M292.22,316.01c-5.19,0-10.32-1.53-14.81-4.42-9.08-5.85-14.73-16.74-14.73-28.41v-23.87c0-18.1,13.25-32.83,29.54-32.83s29.54,14.73,29.54,32.83v23.87c0,11.67-5.64,22.56-14.73,28.41-4.49,2.89-9.62,4.42-14.81,4.42ZM149.54,316.01c-5.19,0-10.32-1.53-14.81-4.42-9.08-5.85-14.73-16.74-14.73-28.41v-23.87c0-18.1,13.25-32.83,29.54-32.83s29.54,14.73,29.54,32.83v23.87c0,11.67-5.64,22.56-14.73,28.41-4.49,2.89-9.62,4.42-14.81,4.42Z\" style=\"stroke-linecap: round; stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n    <path d=\"M139.62,226.45v-21.38c0-49.92,36.45-90.52,81.26-90.52s81.26,40.61,81.26,90.52v20.42\" style=\"stroke-linecap: round; stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n  </g>\r\n  <rect x=\"8\" y=\"8\" width=\"426\" height=\"426\" rx=\"76.21\" ry=\"76.21\" style=\"stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n</svg>",
            ["种子"] = "<svg class=\"file_type_bt\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 442 442\">\r\n  <g>\r\n    <path d=\"M236.33,264.17c0,18.03-4.91,32.02-14.74,41.94-9.82,9.93-23.99,14.89-42.5,14.89h-52.06c-3.33,0-6.04-3.46-6.04-7.72v-184.55c0-4.27,2.7-7.72,6.04-7.72h45.65c16.66,0,29.97,4.88,39.94,14.62,9.97,9.75,14.95,23.09,14.95,40.03,0,14.06-3.64,25.21-10.92,33.44-3.12,3.52-2.4,9.93,1.24,12.49,12.29,8.66,18.43,22.86,18.43,42.59ZM143.64,154.41v44.39c0,4.27,2.7,7.72,6.04,7.72h19.81c10.68,0,19.01-2.73,24.99-8.2,5.98-5.46,8.97-12.84,8.97-22.13s-2.99-16.53-8.97-21.72c-5.98-5.19-14.31-7.79-24.99-7.79h-19.81c-3.33,0-6.04,3.46-6.04,7.72ZM175.89,295.32c12.1,0,21.18-2.77,27.23-8.33,6.05-5.55,9.08-13.430,9.08-23.63s-3.03-18.17-9.08-23.91c-6.05-5.74-15.13-8.61-27.23-8.61h-26.21c-3.33,0-6.04,3.46-6.04,7.72v49.04c0,4.27,2.7,7.72,6.04,7.72h26.21Z\" />\r\n    <path d=\"M245.87,183.46h68.15c3.85,0,6.98,4,6.98,8.93h0c0,4.93-3.12,8.93-6.98,8.93h-19.24c-3.85,0-6.98,4-6.98,8.93v101.84c0,4.93-3.12,8.93-6.98,8.93h-1.91c-3.85,0-6.98-4-6.98-8.93v-101.84c0-4.93-3.12-8.93-6.98-8.93h-19.1c-3.85,0-6.98-4-6.98-8.93h0c0-4.93,3.12-8.93,6.98-8.93Z\" />\r\n  </g>\r\n  <rect x=\"8\" y=\"8\" width=\"426\" height=\"426\" rx=\"76.21\" ry=\"76.21\" style=\" stroke-miterlimit: 10; stroke-width: 30px;\"/>\r\n</svg>",
            ["其它"] = "<svg class=\"file_type_another\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 442 442\">\r\n  <g id=\"_图层_4\" data-name=\"图层 4\">\r\n    <rect x=\"8\" y=\"8\" width=\"426\" height=\"426\" rx=\"76.21\" ry=\"76.21\" style=\" stroke-miterlimit: 10; stroke-width: 16px;\"/>\r\n    <g>\r\n      <path d=\"M225.34,331.42c-10.35,0-18.78-8.42-18.78-18.78s8.42-18.78,18.78-18.78,18.78,8.42,18.78,18.78-8.42,18.78-18.78,18.78Z\" style=\"stroke-linecap: round; stroke-miterlimit: 10; stroke-width: 14px;\"/>\r\n      <path d=\"M149.38,171.5c0-33.59,27.58-60.93,61.47-60.93s61.48,27.7,61.48,61.75c0,18.45-13.9,32.35-27.34,45.79-10.56,10.54-21.46,21.4-21.46,31.08v20.63\" style=\"stroke-linecap: round; stroke-miterlimit: 10; stroke-width: 14px;\"/>\r\n      <path d=\"M149.85,171.5c0-33.33,27.36-60.45,61-60.45s61,27.49,61,61.28c0,18.26-13.85,32.1-27.23,45.48-10.61,10.59-21.57,21.55-21.57,31.39v20.63\" style=\"stroke-linecap: round; stroke-miterlimit: 10; stroke-width: 14px;\"/>\r\n    </g>\r\n  </g>\r\n</svg>"
        };

        // 扩展名到类型的映射
        public static string GetTypeName(string extension)
        {
            // Null or empty input goes straight to the fallback. Whitespace-only input passes this
            // check, trims to empty, becomes "." below and also ends as 其它.
            if (string.IsNullOrEmpty(extension))
                return "其它";
            // Lowercasing is needed because Contains below compares strings exactly and the map
            // stores only lowercase forms, so " .PNG " becomes ".png".
            extension = extension.Trim().ToLowerInvariant();
            // Extensions are accepted with or without the dot: "mp3" becomes ".mp3" and then
            // matches the 音频 list.
            if (!extension.StartsWith('.'))
                extension = "." + extension;
            // This is a linear scan over all arrays. The first key whose array contains the
            // extension wins, so an extension listed twice resolves by enumeration order.
            foreach (var kvp in ExtensionMap)
            {
                if (kvp.Value.Contains(extension))
                {
                    return kvp.Key;
                }
            }
            // Reached for any extension that no list holds, such as ".exe".
            return "其它";
        }

        /// <summary>
        /// Builds a new list on each call with one entry per ImagePathMap key, including 其它, which
        /// makes six entries. ft_count stays at its default 0, so filling in counts is left to the
        /// caller.
        /// </summary>
        public static List<FileTypeModel> GetFileTypeList()
        {
            List<FileTypeModel> FileTypeList = new List<FileTypeModel>();

            // The loop variable holds any category name, not only images. Each key is looked up
            // again to fetch its SVG.
            foreach (string photoType in ImagePathMap.Keys)
            {
                FileTypeList.Add(new FileTypeModel()
                {
                    ft_name = photoType,
                    ft_img = ImagePathMap[photoType]
                });
            }

            return FileTypeList;
        }
    }

    /// <summary>
    /// Carries a category name, its icon markup and a count to the client under the JSON names
    /// name, img and count.
    /// </summary>
    public class FileTypeModel
    {
        /// <summary>
        /// Name and img are left out of the JSON when they are null.
        /// </summary>
        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string? ft_name { get; set; }

        [JsonProperty(PropertyName = "img", NullValueHandling = NullValueHandling.Ignore)]
        public string? ft_img { get; set; }

        /// <summary>
        /// There is no NullValueHandling here, and an int can never be null, so count is always
        /// written; it is 0 unless set.
        /// </summary>
        [JsonProperty(PropertyName = "count")]
        public int ft_count { get; set; }
    }
}
