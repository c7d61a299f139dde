namespace CalteTra.Model
{
    /// <summary>
    /// Diary entry counts for all time, the current month and today, kept as strings.
    /// </summary>
    public class JournalSumModel
    {
        /// <summary>
        /// 日志总数
        /// </summary>
        public string all_num { get; set; }
        /// <summary>
        /// 本月
        /// </summary>
        public string month_num { get; set; }
        /// <summary>
        /// 今天
        /// </summary>
        public string day_num { get; set; }
    }
}
