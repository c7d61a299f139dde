/*
 * Carries system settings and status as JSON, with Newtonsoft attributes mapping si_-prefixed
 * properties to unprefixed keys. Most strings start as empty text, so with
 * NullValueHandling.Ignore a missing or null JSON value leaves them empty instead of null. The
 * fields without an initializer stay null and are left out when serialized. The last three
 * properties have no attribute and serialize under their own names.
 */
using System;
using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 系统信息
    /// </summary>
    public class SystemInfoModel
    {

        /// <summary>
        /// Even the key is a string defaulting to empty, so an object never read from JSON has an
        /// empty id rather than null.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 主键ID
        /// </summary>
        public string si_id { get; set; } = "";

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 系统版本
        /// </summary>
        public string si_version { get; set; } = "";

        [JsonProperty("windows_version", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// Windows版本
        /// </summary>
        public string si_windows_version { get; set; } = "";

        /// <summary>
        /// This property has no initializer, so it stays null until set and is omitted from output
        /// entirely. The defaulted fields, by contrast, always appear.
        /// </summary>
        [JsonProperty("shutdown", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 是否关机
        /// </summary>
        public string si_shutdown { get; set; }

        [JsonProperty("forbidden_reg", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 禁止注册
        /// </summary>
        public string si_forbidden_reg { get; set; } = "";

        /// <summary>
        /// This flag and si_wait_convert_video have no default, so readers must handle null as well
        /// as text.
        /// </summary>
        [JsonProperty("wait_get_thumbnail", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 等待获取视频缩略图
        /// </summary>
        public string si_wait_get_thumbnail { get; set; }

        [JsonProperty("wait_convert_video", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 等待转换视频
        /// </summary>
        public string si_wait_convert_video { get; set; }

        [JsonProperty("windows_memory", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// Windows系统内存
        /// </summary>
        public string si_windows_memory { get; set; } = "";

        [JsonProperty("windows_cpu_info", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// CPU信息
        /// </summary>
        public string si_windows_cpu_info { get; set; } = "";

        [JsonProperty("mac_address", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// Mac地址
        /// </summary>
        public string si_mac_address { get; set; } = "";

        /// <summary>
        /// si_cert, si_stime, si_etime, si_ui_token, si_paths and si_phone all lack initializers,
        /// so each one is null until it is assigned or read from JSON.
        /// </summary>
        [JsonProperty("cert", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 证书
        /// </summary>
        public string si_cert { get; set; }

        [JsonProperty("stime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 监控开始时间
        /// </summary>
        public string si_stime { get; set; }

        [JsonProperty("etime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 监控结束时间
        /// </summary>
        public string si_etime { get; set; }

        [JsonProperty("ui_token", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// UI 令牌
        /// </summary>
        public string si_ui_token { get; set; }

        [JsonProperty("paths", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 工作路径
        /// </summary>
        public string si_paths { get; set; }

        /// <summary>
        /// Holds the stored background value. The matching homepage_bg_img_url property further
        /// down is a separate, unattributed field that is not derived from this one here.
        /// </summary>
        [JsonProperty("homepage_bg_img", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 首页背景
        /// </summary>
        public string si_homepage_bg_img { get; set; } = "";

        [JsonProperty("homepage_bg_music", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 首页背景音乐
        /// </summary>
        public string si_homepage_bg_music { get; set; } = "";

        [JsonProperty("phone", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 联系电话
        /// </summary>
        public string si_phone { get; set; }

        /// <summary>
        /// The start time and server time are text with no enforced format.
        /// </summary>
        [JsonProperty("start_time", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 系统启动时间
        /// </summary>
        public string si_start_time { get; set; } = "";

        /// <summary>
        /// The Version property below defaults to "3.15" and serializes as "Version". A
        /// deserialized object therefore keeps "3.15" whenever the JSON has no "Version" key.
        /// </summary>
        [JsonProperty("server_time", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 服务器时间
        /// </summary>
        public string si_server_time { get; set; } = "";

        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; } = "3.15";

        /// <summary>
        /// 首页背景 URL
        /// </summary>
        public string homepage_bg_img_url { get; set; } = "";

        /// <summary>
        /// 首页背景音乐 URL
        /// </summary>
        public string homepage_bg_music_url { get; set; } = "";
    }
}
