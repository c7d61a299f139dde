namespace CalteTra.Model
{
    /// <summary>
    /// Defaults keep both settings non-null when a value is missing; ChangedUrl starts as "0".
    /// </summary>
    public class AppSettingsModel
    {
        /// <summary>
        /// 桌面图标
        /// </summary>
        public string CreateDeskIcon { get; set; } = "";
        /// <summary>
        /// 更新网址
        /// </summary>
        public string ChangedUrl { get; set; } = "0";
    }
}
