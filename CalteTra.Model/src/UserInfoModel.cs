/*
 * A user record exchanged as JSON under short keys, with nulls omitted. The talk content, session,
 * target and expiry properties are marked JsonIgnore, so they are neither written nor read.
 * si_forbidden_reg has no attribute and is written under its own name, si_forbidden_reg. This
 * differs from SystemInfoModel, which maps its property of that name to forbidden_reg.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class UserInfoModel
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_id { get; set; }

        /// <summary>
        /// 工号
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_name { get; set; }

        /// <summary>
        /// 登录令牌
        /// </summary>
        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_token { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        [JsonProperty("pwd", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_pwd { get; set; }

        /// <summary>
        /// Starts as "" and is never serialized.
        /// </summary>
        [JsonIgnore]
        public string ui_talk_content { get; set; } = "";

        [JsonIgnore]
        public string ui_talk_session { get; set; } = "";

        /// <summary>
        /// An int, so the Ignore setting never drops it on output; 0 is written when it is unset.
        /// </summary>
        [JsonProperty("permission_id", NullValueHandling = NullValueHandling.Ignore)]
        public int ui_permission_id { get; set; }

        [JsonProperty("website_bg", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_website_bg { get; set; }

        [JsonProperty("login_time", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_login_time { get; set; }

        [JsonIgnore]
        public int ui_talk_to_computer { get; set; }

        /// <summary>
        /// Stored as a long; nothing here sets its unit.
        /// </summary>
        [JsonIgnore]
        public long ui_talk_expires_utc { get; set; }

        /// <summary>
        /// 用户的专属背景图，不为空即替代默认的背景图,存储文件的相对路径
        /// </summary>
        [JsonProperty("website_bg_path", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_website_bg_path { get; set; }

        /// <summary>
        /// 用户权限的json存储
        /// </summary>
        [JsonProperty("permission", NullValueHandling = NullValueHandling.Ignore)]
        public string ui_permission { get; set; }

        /// <summary>
        /// 禁止注册的字符串 或 关键词
        /// </summary>
        public string si_forbidden_reg { get; set; }
    }
}
