namespace CalteTra.Utils
{
    /// <summary>
    /// Flag values stored and sent as strings ("0"/"1": IsAdmin, wc_is_top_menu).
    /// </summary>
    public static class ConstDefine
    {
        public const string const_Integer_0 = "0";
        public const string const_Integer_1 = "1";
    }
}
