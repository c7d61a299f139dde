namespace CalteTra.Model
{
    /// <summary>
    /// Filter for income and expense records. Here tt also allows "0" for all types, and addtime is
    /// a period selector rather than a timestamp.
    /// </summary>
    public partial class IncomeAndExpenditureDetailsRequest : BaseRequest
    {
        /// <summary>
        /// 类型
        /// </summary>
        /// 0 为全部 1支出 2 收入
        /// <returns></returns>
        public string tt { get; set; }

        /// <summary>
        /// 做了什么
        /// </summary>
        public string dowhat { get; set; }

        /// <summary>
        /// 目的
        /// </summary>
        public string pur { get; set; }

        /// <summary>
        /// 花费
        /// </summary>
        public string money { get; set; }

        /// <summary>
        /// 记录时间
        /// </summary>
         ///0-本月 1-本年 2-全部
        /// <returns></returns>
        public string addtime { get; set; }
        
    }
}
