namespace CalteTra.Model
{
    /// <summary>
    /// 搜索请求
    /// </summary>
    public class SearchRequest : BaseRequest
    {
        /// <summary>
        /// 关键词
        /// </summary>
        public string Kw { get; set; }
    }
}
