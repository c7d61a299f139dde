using CalteTra.Model;

namespace ObsaRix.Service
{
    public sealed partial class DownloadTaskService
    {
        /// <summary>
        /// Adds a download from the desktop; the worker starts it on its next pass.
        /// </summary>
        public void AddTask(string url)
        {
            CreateDesktopTask(url);
        }

        /// <summary>
        /// The Aria2 GIDs a record already owns: its stored GID, once it has one. Owned tasks are
        /// kept out of the untracked list, so they are never filed a second time for user 1.
        /// </summary>
        private static IEnumerable<string> GetManagedGids(DownloadTaskModel record)
        {
            if (!string.IsNullOrEmpty(record.Gid))
            {
                yield return record.Gid;
            }
        }
    }
}
