/*
 * One recycle bin entry for JSON exchange, covering either a file or a folder as rb_type says. It
 * also records the owner, the user who deleted it, its name, its location and the deletion time.
 * Newtonsoft.Json renames each rb_ property to its snake_case key and leaves out any that is null.
 * Every field, including the ids and the type flag, is a string, so checks against 1 or 2 must
 * compare the text or parse it first.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// The file and folder ids are filled in after a lookup, so either one may be null on a new
    /// instance and is then missing from the JSON.
    /// </summary>
    public class RecycleBinModel
    {
        /// <summary>
        /// ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_id { get; set; }


        /// <summary>
        /// 文件ID 查询后赋值
        /// </summary>
        [JsonProperty("file_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_file_id { get; set; }


        /// <summary>
        /// 文件夹ID  查询后赋值
        /// </summary>
        [JsonProperty("folder_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_folder_id { get; set; }


        /// <summary>
        /// 归属用户
        /// </summary>
        [JsonProperty("user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_user_id { get; set; }


        /// <summary>
        /// 文件名称或文件夹名称
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_name { get; set; }


        /// <summary>
        /// 文件位置
        /// </summary>
        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_path { get; set; }


        /// <summary>
        /// 存储时间
        /// </summary>
        [JsonProperty("delete_time", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_delete_time { get; set; }


        /// <summary>
        /// 1 文件 2 文件夹
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_type { get; set; }


        /// <summary>
        /// 删除用户ID
        /// </summary>
        [JsonProperty("delete_user_id", NullValueHandling = NullValueHandling.Ignore)]
        public string rb_delete_user_id { get; set; }
    }
}
