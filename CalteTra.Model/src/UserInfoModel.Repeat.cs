/*
 * Declares the JSON shape of a user record, a request carrying user edits, and a version
 * descriptor. UserInfoModel maps ui_-prefixed members to short keys and drops null strings when
 * writing; the other two classes have no attributes, so Newtonsoft uses their member names as
 * keys.
 */
using Newtonsoft.Json;
using System;

namespace  CalteTra.Model
{
    public class UserInfoModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_id { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_name { get; set; }

        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_token { get; set; }

        [JsonProperty("pwd", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_pwd { get; set; }

        /// <summary>
        /// An int that starts at 0; Ignore cannot drop it on output, but a JSON null on input
        /// leaves it at 0.
        /// </summary>
        [JsonProperty("permission_id", NullValueHandling = NullValueHandling.Ignore)]

        public int ui_permission_id { get; set; } = 0;

        [JsonProperty("website_bg", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_website_bg { get; set; }

        [JsonProperty("login_time", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_login_time { get; set; }

        [JsonProperty("website_bg_path", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_website_bg_path { get; set; }

        [JsonProperty("permission", NullValueHandling = NullValueHandling.Ignore)]

        public string ui_permission { get; set; }
        

        /// <summary>
        /// Has no JsonProperty attribute, so it is written under its own name, si_forbidden_reg,
        /// and a null value is still written.
        /// </summary>
        public string si_forbidden_reg { get; set; }
    }

    public class UserInfoRequest : BaseRequest
    {
        public int UserId { get; set; }

        public int PermissionId { get; set; }

        public string Name { get; set; }

        public string WebsiteBg { get; set; }

        public string Pwd { get; set; }

        public string PhoneCode { get; set; }

        public string OldPwd { get; set; }

        public string NewPwd { get; set; }
    }

    public class VersionModel
    {
        public string Version { get; set; }

        public string Url { get; set; }

        public string ReleaseNotes { get; set; }
    }
}
