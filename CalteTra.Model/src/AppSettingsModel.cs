/*
 * Two string settings: ChangedUrl starts as "0" and CreateDeskIcon as empty.
 */
namespace CalteTra.Model
{
    public class AppSettingsModel
    {
        public string CreateDeskIcon { get; set; } = "";

        public string ChangedUrl { get; set; } = "0";
    }
}
