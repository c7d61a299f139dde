/*
 * Common request base with paging, an Act name, search, id and convert fields, and two token
 * properties marked to stay out of JSON bodies.
 */
using System.Text.Json.Serialization;

namespace CalteTra.Model
{
    public class BaseRequest
    {
        /// <summary>
        /// This JsonIgnore comes from System.Text.Json through the using directive, so only that
        /// serializer skips Token. BearerToken below is marked for both serializers.
        /// </summary>
        [JsonIgnore]
        public string? Token { get; set; }

        //分页无限加载
        /// <summary>
        /// 每页数量
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// 页数
        /// </summary>
        public int PageIndex { get; set; }
        /// <summary>
        /// 具体行为
        /// </summary>
        public string? Act { get; set; }

        //自定义参数区域

        /// <summary>
        /// 0为分类第一页
        /// 1为分类第二页
        /// 2为文章第一页
        /// </summary>
        public int TypeId { get; set; }

        public string? Kw { get; set; }

        public int Id { get; set; }

        public int Convert { get; set; }

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string? BearerToken { get; set; }
    }
}
