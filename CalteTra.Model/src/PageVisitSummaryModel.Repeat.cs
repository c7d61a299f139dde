/*
 * Sealed summary of visits to one page by one user or IP address. Strings default to empty,
 * user_id may be null, the visit times are strings, and visit_count is a long.
 */
namespace CalteTra.Model
{
    public sealed class PageVisitSummaryModel
    {
        public int? user_id { get; set; }

        public string user_name { get; set; } = "";

        public string ip { get; set; } = "";

        public int access_type { get; set; }

        public int client_type { get; set; }

        public string page_path { get; set; } = "";

        public string page_name { get; set; } = "";

        public string first_visit_utc { get; set; } = "";

        public string last_visit_utc { get; set; } = "";

        public long visit_count { get; set; }
    }
}
