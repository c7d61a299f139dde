/*
 * Holds one saved search: id, keyword, type and add time, all as strings.
 */
namespace CalteTra.Model
{
    public class SearchRecordModel
    {
        public string sr_id { get; set; }
        public string sr_kw { get; set; }
        public string sr_type { get; set; }
        public string sr_addtime { get; set; }
    }
}
