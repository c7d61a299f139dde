namespace CalteTra.Model
{
    /// <summary>
    /// 统一账本大类保存请求。ParentId 为 0 时创建，有值时更新当前父大类名称。
    /// </summary>
    public class LedgerCategoryRequest : BaseRequest
    {
        /// <summary>
        /// 大类名称。
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// 父大类 ID，0 表示新增大类。
        /// </summary>
        public int ParentId { get; set; }

        /// <summary>
        /// 是否确认恢复原有已删除大类。
        /// </summary>
        public bool ConfirmRestore { get; set; }
    }
}
