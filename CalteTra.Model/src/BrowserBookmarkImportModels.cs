/*
 * Result shapes for importing browser bookmarks. A scan yields profiles, each with its bookmark
 * entries or an error text, plus a list of warnings, and an import yields counters. Every list and
 * string starts non-null, so callers can add to or read them without null checks.
 */
using System.Collections.Generic;

namespace CalteTra.Model
{
    public sealed class BrowserBookmarkEntry
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
    }

    public sealed class BrowserBookmarkProfile
    {
        public string DirectoryName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Error { get; set; } = "";
        public List<BrowserBookmarkEntry> Bookmarks { get; set; } = new List<BrowserBookmarkEntry>();
    }

    public sealed class BrowserBookmarkScanResult
    {
        public List<BrowserBookmarkProfile> Profiles { get; set; } = new List<BrowserBookmarkProfile>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class BrowserBookmarkImportResult
    {
        public int Imported { get; set; }
        public int Updated { get; set; }
        public int Duplicates { get; set; }
        /// <summary>
        /// Any relation between Duplicates, ExistingDuplicates and BatchDuplicates is set by
        /// whatever fills this object, not by this class.
        /// </summary>
        public int ExistingDuplicates { get; set; }
        public int BatchDuplicates { get; set; }
        public int Restored { get; set; }
        public int Skipped { get; set; }
        public int CreatedCategories { get; set; }
    }
}
