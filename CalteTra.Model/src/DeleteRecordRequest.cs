namespace CalteTra.Model
{
    /// <summary>
    /// Request form of DeleteRecordModel without the image and sub path fields; values stay strings
    /// like the stored record.
    /// </summary>
    public class DeleteRecordRequest : BaseRequest
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 路径
        /// </summary>
        public string path { get; set; }
        /// <summary>
        /// 加密名称
        /// </summary>
        public string md5_name { get; set; }
        /// <summary>
        /// 文件类型
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// 删除时间
        /// </summary>
        public string delete_time { get; set; }
        /// <summary>
        /// 原ID
        /// </summary>
        public string pur_id { get; set; }
        /// <summary>
        /// 删除人
        /// </summary>
        public string delete_user_id { get; set; }


    }
}
