namespace CalteTra.Model
{
    /// <summary>
    /// Used for renaming a job title, where old_name finds the existing one and name is the new
    /// value, and for reordering titles through SortArr.
    /// </summary>
    public class JobsRequest : BaseRequest
    {
        /// <summary>
        /// 旧的职位名称
        /// </summary>
        public string old_name { get; set; }
        /// <summary>
        /// 职位名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 职位排续
        /// </summary>
        public List<SortModel> SortArr { get; set; }

    }
}
