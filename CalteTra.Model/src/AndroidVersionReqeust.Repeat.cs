/*
 * Pairs a request carrying the client's numeric Android version with a record giving a release's
 * version, download URL and release notes.
 */
namespace CalteTra.Model
{
    /// <summary>
    /// Android版本更新请求实体
    /// </summary>
    public class AndroidVersionReqeust : BaseRequest
    {
        public double Version { get; set; }
    }

    /// <summary>
    /// Android版本信息实体
    /// </summary>
    public class AndroidAppVersion
    {
        public double Version { get; set; }
        public string Url { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
