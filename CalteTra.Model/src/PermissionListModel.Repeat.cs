/*
 * One permission for JSON exchange as "name" and "id". The name is dropped when null, while the
 * int id is always written.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class PermissionListModel
    {
        /// <summary>
        /// 权限名称
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string pl_name { get; set; }

        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int pl_id { get; set; }
    }
}
