/*
 * Carries the Version, Url and ReleaseNotes strings that AutoUpdater deserializes.
 */
namespace ObsaRix.Utils
{
    public class AppVersionInfo
    {
        public String? Version { get; set; }
        public String? Url { get; set; }
        public String? ReleaseNotes { get; set; }
    }
}
