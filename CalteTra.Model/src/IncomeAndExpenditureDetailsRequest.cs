namespace CalteTra.Model
{
    /// <summary>
    /// 记账请求模型（继承 BaseRequest 以获取公共字段）。
    /// </summary>
    public partial class IncomeAndExpenditureDetailsRequest : BaseRequest
    {
        /// <summary>类型筛选/记账类型。0=支出、1=收入。</summary>
        public int Type { get; set; }

        /// <summary>金额。</summary>
        public decimal Amount { get; set; }

        /// <summary>按叶子分类筛选。</summary>
        public int CategoryId { get; set; } = 0;

        /// <summary>按父分类筛选。</summary>
        public int ParentCategoryId { get; set; } = 0;

        /// <summary>时间范围快捷值。</summary>
        public int StatisticsRange { get; set; }

        /// <summary>是否按列表页筛选规则计算页面顶部统计。</summary>
        public bool UseListFilters { get; set; }

        /// <summary>开始日期。</summary>
        public string? StartDate { get; set; }

        /// <summary>结束日期。</summary>
        public string? EndDate { get; set; }

        /// <summary>账户 ID。</summary>
        public int AccountId { get; set; }

        /// <summary>往来对象 ID。</summary>
        public int ObjectId { get; set; }

        /// <summary>往来对象名称。</summary>
        public string? ObjectName { get; set; }

        /// <summary>币种编码。</summary>
        public string? CurrencyCode { get; set; }

        /// <summary>备注。</summary>
        public string? Note { get; set; }

        /// <summary>图片路径 JSON。</summary>
        public string? PhotoPaths { get; set; }

        /// <summary>记录日期时间。</summary>
        public string? RecordTime { get; set; }

        /// <summary>
        /// 批量操作的 ID 列表。
        /// </summary>
        public int[]? IdArr { get; set; }
    }
}
