/*
 * Computes the parent of a slash-separated folder path as a string that starts and ends with "/";
 * for example, "/a/b/" gives "/a/", while null, "" and "/" give "/".
 */
namespace CalteTra.Utils
{
    public static class FolderUtil
    {
        public static string GetPreFolderPath(string path)
        {
            string prefolder = "/";
            if (!string.IsNullOrEmpty(path) && path != "/")
            {
                string[] folderlist = path.Split('/');
                // Dropping the last two segments expects a trailing slash. "/a/b/" splits into "",
                // "a", "b", "" and keeps "a", but "/a/b" keeps nothing and yields "/".
                for (int i = 0; i < folderlist.Length - 2; i++)
                {
                    if (folderlist[i] != "")
                    {
                        prefolder = prefolder + folderlist[i] + '/';
                    }
                }
            }
            return prefolder;
        }
    }
}
