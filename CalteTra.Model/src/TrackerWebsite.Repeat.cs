namespace CalteTra.Model
{
    /// <summary>
    /// 获取资源的网站
    /// </summary>
    public class TrackerWebsite
    {
        /// <summary>
        /// 网址
        /// </summary>
        public string website_url { get; set; }

        /// <summary>
        /// 网站名称
        /// </summary>
        public string website_name { get; set; }

        /// <summary>
        /// 资源收集类型，如图片/视频/音乐/音效/图标/插件/文档
        /// </summary>
        public string website_type { get; set; }

        /// <summary>
        /// 是否英文网站
        /// </summary>
        public bool is_en_website { get; set; }
    }
}
