namespace CalteTra.Model
{
    /// <summary>
    /// 搜索资源信息
    /// </summary>
    public class SearchResourceInfoModel
    {
        /// <summary>
        /// ID
        /// </summary>
        public string sri_id { get; set; }

        /// <summary>
        /// 搜索记录ID
        /// </summary>
        public string sri_sr_id { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string sri_tt { get; set; }

        /// <summary>
        /// 图片
        /// </summary>
        public string sri_pic { get; set; }

        /// <summary>
        /// URL
        /// </summary>
        public string sri_url { get; set; }

        /// <summary>
        /// 添加时间
        /// </summary>
        public string sri_addtime { get; set; }
    }
}
