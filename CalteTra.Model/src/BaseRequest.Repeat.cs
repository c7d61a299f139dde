using System.Text.Json.Serialization;

namespace CalteTra.Model
{
    /// <summary>
    /// Base for every request; the two token fields are skipped when the object is serialized.
    /// </summary>
    public class BaseRequest
    {
        /// <summary>
        /// 操作方式
        /// </summary>
        public string Act { get; set; }
        /// <summary>
        /// 文件类型
        /// </summary>
        public int TypeId { get; set; }
        /// <summary>
        /// 备用属性
        /// </summary>
        public string Kw { get; set; }
        /// <summary>
        /// Id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 备用属性
        /// </summary>
        public int Convert { get; set; }
        /// <summary>
        /// 不要保存到数据库，不要序列化
        /// </summary>
        [JsonIgnore]
        public string Token { get; set; }
        /// <summary>
        /// 私有MaaPlay使用的Token
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string BearerToken { get; set; }
        /// <summary>
        /// 分页数量
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// 当前页码
        /// </summary>
        public int PageIndex { get; set; }
    }
}
