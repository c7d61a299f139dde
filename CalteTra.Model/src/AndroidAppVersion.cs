/*
 * Holds a numeric app version together with its Url and release notes.
 */
namespace CalteTra.Model
{
    public class AndroidAppVersion
    {
        public double Version { get; set; }

        public string? Url { get; set; }

        public string? ReleaseNotes { get; set; }
    }
}
