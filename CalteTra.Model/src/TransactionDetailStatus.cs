namespace CalteTra.Model
{
    /// <summary>
    /// Get-only statics, so these codes cannot be reassigned: 0 pending, 1 success, -1 fail.
    /// </summary>
    public static class TransactionDetailStatus
    {
        /// <summary>
        /// 交易待执行
        /// </summary>
        public static int Status_Wait_Do { get; } = 0;

        /// <summary>
        /// 交易成功
        /// </summary>
        public static int Status_Success { get; } = 1;

        /// <summary>
        /// 交易失败
        /// </summary>
        public static int Status_Fail { get; } = -1;
    }
}
