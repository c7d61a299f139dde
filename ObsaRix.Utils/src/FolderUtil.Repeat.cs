/*
 * Static helper class exposing one parameterless method that returns a string.
 */
namespace ObsaRix.Utils
{
    public static class FolderUtil
    {
        public static string GetFolderNameWithPat()
        {
            return "";
        }
    }
}
