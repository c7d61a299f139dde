/*
 * Holds one folder picked for packaging by id, path and name.
 */
namespace CalteTra.Model
{
    public class PackageDownloadSourceFolderModel
    {
        public int FolderId { get; set; }

        public string Path { get; set; } = "";

        public string Name { get; set; } = "";
    }
}
