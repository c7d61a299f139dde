/*
 * Holds one static method that returns a constant string and reads no state.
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
