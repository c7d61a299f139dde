/*
 * Stores a resource row as six string fields with no JSON attributes, so the JSON keys keep the
 * sri_ prefix.
 */
namespace CalteTra.Model
{
    public class SearchResourceInfoModel
    {
        public string sri_id { get; set; }
        public string sri_sr_id { get; set; }
        public string sri_tt { get; set; }
        public string sri_pic { get; set; }
        public string sri_url { get; set; }
        public string sri_addtime { get; set; }
    }
}
