namespace CalteTra.Model
{
    /// <summary>
    /// 统一账本大类保存响应。
    /// </summary>
    public class LedgerCategorySaveResponse : JsonBaseResponse
    {
        /// <summary>
        /// 当前操作对应的大类 ID。
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 是否需要前端弹窗确认恢复已删除大类。
        /// </summary>
        public bool RestoreRequired { get; set; }
    }
}
