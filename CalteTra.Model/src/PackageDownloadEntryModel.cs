/*
 * Pairs a source path with its path inside an archive, plus byte size and a directory flag.
 */
namespace CalteTra.Model
{
    public class PackageDownloadEntryModel
    {
        public string SourcePath { get; set; } = "";

        public string ArchivePath { get; set; } = "";

        public long FileSize { get; set; }

        public bool IsDirectory { get; set; }
    }
}
