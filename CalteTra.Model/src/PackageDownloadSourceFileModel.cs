/*
 * Holds one file picked for packaging: its id, route, relative name and byte size.
 */
namespace CalteTra.Model
{
    public class PackageDownloadSourceFileModel
    {
        public int FileId { get; set; }

        public string Route { get; set; } = "";

        public string RelativeName { get; set; } = "";

        public long FileSize { get; set; }
    }
}
