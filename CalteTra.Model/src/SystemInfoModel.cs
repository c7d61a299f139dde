/*
 * Holds system status sent and received as JSON through Newtonsoft. Each si_ property maps to a
 * key without the si_ prefix. The backup, Version and URL properties carry no attribute and keep
 * their C# names. NullValueHandling.Ignore also skips JSON nulls when reading, so a null coming in
 * leaves the starting value ("" or a fixed text) in place instead of null. Properties with no
 * initializer stay null until they are set, and are left out of the output while they are null.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class SystemInfoModel
    {
        //防止请求出现错误而不响应报空指针
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string si_id { get; set; } = "";

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public string si_version { get; set; } = "";

        [JsonProperty("windows_version", NullValueHandling = NullValueHandling.Ignore)]
        public string si_windows_version { get; set; } = "";

        [JsonProperty("forbidden_reg", NullValueHandling = NullValueHandling.Ignore)]
        public string si_forbidden_reg { get; set; } = "";

        /// <summary>
        /// This property has no NullValueHandling setting. A JSON null therefore replaces the "-1"
        /// default, and a null value is written out under the serializer's default rules.
        /// </summary>
        [JsonProperty("image_recognition_enabled")]
        public string si_image_recognition_enabled { get; set; } = "-1";

        [JsonProperty("windows_memory", NullValueHandling = NullValueHandling.Ignore)]
        public string si_windows_memory { get; set; } = "";

        [JsonProperty("windows_cpu_info", NullValueHandling = NullValueHandling.Ignore)]
        public string si_windows_cpu_info { get; set; } = "";

        /// <summary>
        /// This is the single address. The list form lives separately in si_mac_address_list.
        /// </summary>
        [JsonProperty("mac_address", NullValueHandling = NullValueHandling.Ignore)]
        public string si_mac_address { get; set; } = "";

        /// <summary>
        /// Both Newtonsoft and System.Text.Json ignore this property, so it never appears in JSON
        /// from either library. It defaults to the text of an empty JSON array.
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string si_mac_address_list { get; set; } = "[]";

        [JsonProperty("homepage_bg_img", NullValueHandling = NullValueHandling.Ignore)]
        public string si_homepage_bg_img { get; set; } = "";

        /// <summary>
        /// 背景音乐地址
        /// </summary>
        [JsonProperty("homepage_bg_music", NullValueHandling = NullValueHandling.Ignore)]
        public string si_homepage_bg_music { get; set; } = "";

        /// <summary>
        /// 开机时间
        /// </summary>
        [JsonProperty("start_time", NullValueHandling = NullValueHandling.Ignore)]
        public string si_start_time { get; set; } = "";

        /// <summary>
        /// From here through phone there is no initializer. These properties start as null and are
        /// dropped from the output until they are given a value.
        /// </summary>
        [JsonProperty("shutdown", NullValueHandling = NullValueHandling.Ignore)]
        public string si_shutdown { get; set; }

        /// <summary>
        /// 等待获取缩略图数量
        /// </summary>
        [JsonProperty("wait_get_thumbnail", NullValueHandling = NullValueHandling.Ignore)]
        public string si_wait_get_thumbnail { get; set; }

        /// <summary>
        /// 等待转换视频数量
        /// </summary>
        [JsonProperty("wait_convert_video", NullValueHandling = NullValueHandling.Ignore)]
        public string si_wait_convert_video { get; set; }

        [JsonProperty("cert", NullValueHandling = NullValueHandling.Ignore)]
        public string si_cert { get; set; }

        [JsonProperty("stime", NullValueHandling = NullValueHandling.Ignore)]
        public string si_stime { get; set; }

        [JsonProperty("etime", NullValueHandling = NullValueHandling.Ignore)]
        public string si_etime { get; set; }

        [JsonProperty("ui_token", NullValueHandling = NullValueHandling.Ignore)]
        public string si_ui_token { get; set; }

        /// <summary>
        /// Holds plain text; nothing in this class splits or parses it.
        /// </summary>
        [JsonProperty("paths", NullValueHandling = NullValueHandling.Ignore)]
        public string si_paths { get; set; }

        [JsonProperty("phone", NullValueHandling = NullValueHandling.Ignore)]
        public string si_phone { get; set; }

        /// <summary>
        /// 网站运行环境错误：非空表示网站未运行在可用的内网地址上（桌面端开启远程访问前检查）
        /// </summary>
        [JsonProperty("profile_error", NullValueHandling = NullValueHandling.Ignore)]
        public string si_profile_error { get; set; }

        /// <summary>
        /// 服务器时间
        /// </summary>
        [JsonProperty("server_time", NullValueHandling = NullValueHandling.Ignore)]
        public string si_server_time { get; set; } = "";

        /// <summary>
        /// 等待获取封面数量
        /// </summary>
        [JsonProperty("wait_get_poster", NullValueHandling = NullValueHandling.Ignore)]
        public string si_wait_get_poster { get; set; } = "";

        /// <summary>
        /// 存储空间剩余字节数
        /// </summary>
        [JsonProperty("storage_free_bytes", NullValueHandling = NullValueHandling.Ignore)]
        public string si_storage_free_bytes { get; set; } = "0";

        /// <summary>
        /// 存储空间已用字节数
        /// </summary>
        [JsonProperty("storage_used_bytes", NullValueHandling = NullValueHandling.Ignore)]
        public string si_storage_used_bytes { get; set; } = "0";

        /// <summary>
        /// 存储空间刷新时间
        /// </summary>
        [JsonProperty("storage_updated_at", NullValueHandling = NullValueHandling.Ignore)]
        public string si_storage_updated_at { get; set; } = "";

        /// <summary>
        /// Database backup scheduling state.
        /// </summary>
        public string si_db_backup_enabled { get; set; } = "1";

        /// <summary>
        /// The backup properties have no JsonProperty attribute, so Newtonsoft writes them under
        /// their own names, for example si_db_backup_interval_hours. Hours, counts and the enabled
        /// flag are all strings, like the "24" here.
        /// </summary>
        public string si_db_backup_interval_hours { get; set; } = "24";

        public string si_db_backup_last_success_at { get; set; } = "";

        public string si_db_backup_next_run_at { get; set; } = "";

        public string si_db_backup_last_attempt_at { get; set; } = "";

        public string si_db_backup_last_result { get; set; } = "";

        /// <summary>
        /// The retry count starts at the text "0", not at a number.
        /// </summary>
        public string si_db_backup_retry_count { get; set; } = "0";

        /// <summary>
        /// This property differs only in case from the JSON key "version" that si_version maps to.
        /// Both keys can therefore appear in one object.
        /// </summary>
        public string Version { get; set; } = "3.33"; //约定的版本号

        /// <summary>
        /// Because there is no attribute, this serializes as homepage_bg_img_url, next to the
        /// homepage_bg_img key used by si_homepage_bg_img.
        /// </summary>
        public string homepage_bg_img_url { get; set; } = "";//含系统环境前缀的首页背景图地址

        public string homepage_bg_music_url { get; set; } = "";//含系统环境前缀的首页背景音乐地址
    }
}
