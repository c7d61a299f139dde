using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 文件访问会话响应模型
    /// 用于向客户端返回分集视频播放所需的访问令牌和过期信息
    /// </summary>
    public sealed class FileAccessSessionResponseModel
    {
        /// <summary>
        /// 文件访问会话令牌
        /// 客户端应保存该值，并在视频播放URL中通过 session 参数传回
        /// </summary>
        [JsonProperty("SessionToken")]
        public string SessionToken { get; set; } = "";

        /// <summary>
        /// 会话过期时间
        /// 使用 yyyy-MM-dd HH:mm:ss 格式返回
        /// </summary>
        [JsonProperty("ExpiresAt")]
        public string ExpiresAt { get; set; } = "";

        /// <summary>
        /// 会话剩余有效秒数
        /// 客户端可用于判断是否需要提前重新获取会话
        /// </summary>
        [JsonProperty("ExpiresInSeconds")]
        public string ExpiresInSeconds { get; set; } = "";
    }
}
