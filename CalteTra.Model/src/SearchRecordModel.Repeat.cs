namespace CalteTra.Model
{
    /// <summary>
    /// 搜索记录
    /// </summary>
    public class SearchRecordModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string sr_id { get; set; }

        /// <summary>
        /// 搜索关键词
        /// </summary>
        public string sr_kw { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string sr_type { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string sr_addtime { get; set; }
    }
}
