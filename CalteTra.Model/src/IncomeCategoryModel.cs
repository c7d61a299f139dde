using Newtonsoft.Json;
namespace CalteTra.Model
{
    /// <summary>
    /// 记账分类模型。
    /// code 用于稳定标识内置分类，name 用于页面展示文案。
    /// </summary>
    public class IncomeCategoryModel
    {
        /// <summary>主键。数据库字段：id。</summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_id { get; set; } = "";

        /// <summary>父分类主键。数据库字段：parent_id。</summary>
        [JsonProperty(PropertyName = "parent_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ic_parent_id { get; set; }

        /// <summary>分类业务标识。数据库字段：code。</summary>
        [JsonProperty(PropertyName = "code", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_code { get; set; } = "";

        /// <summary>分类展示名称。数据库字段：name。</summary>
        [JsonProperty(PropertyName = "name", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_name { get; set; } = "";

        /// <summary>图标标识。数据库字段：icon_key。</summary>
        [JsonProperty(PropertyName = "icon_key", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_icon_key { get; set; } = "";

        /// <summary>用户 ID。数据库字段：user_id。</summary>
        [JsonProperty(PropertyName = "user_id")]
        public int ic_user_id { get; set; }

        /// <summary>是否删除。数据库字段：is_deleted。</summary>
        [JsonProperty(PropertyName = "is_deleted")]
        public int ic_is_deleted { get; set; }

        /// <summary>排序值。数据库字段：sort。</summary>
        [JsonProperty(PropertyName = "sort", NullValueHandling = NullValueHandling.Ignore)]
        public int ic_sort { get; set; }

        /// <summary>创建时间。数据库字段：create_time。</summary>
        [JsonProperty(PropertyName = "create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_create_time { get; set; } = "";

        /// <summary>更新时间。数据库字段：update_time。</summary>
        [JsonProperty(PropertyName = "update_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ic_update_time { get; set; } = "";
    }
}
