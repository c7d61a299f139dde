/*
 * Version string with a download address and optional release notes.
 */
namespace CalteTra.Model
{
    public class VersionModel
    {
        public string Version { get; set; }     // 比如 "2.12"
        public string Url { get; set; }         // 安装包或下载页地址
        public string ReleaseNotes { get; set; }// 更新说明（可选）
    }
}
