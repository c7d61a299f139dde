/*
 * One search-site entry: a URL template, a display name, the type label it belongs to, and the
 * is_en_website flag.
 */
namespace CalteTra.Model
{
    public class TrackerWebsite
    {
        #region 字段

        public string website_url { get; set; }
        public string website_name { get; set; }
        public string website_type { get; set; }
        public bool is_en_website { get; set; }

        #endregion 字段
    }
}
