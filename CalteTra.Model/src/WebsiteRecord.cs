/*
 * Models a saved website collection as a tree: a record holds categories (WebSiteTypeJson), each
 * listing websites (WebsiteJson), either directly or grouped per job in JobTypeDataJson.
 * WebsiteRecordModel stores a record as a JSON string with an update time, and the request carries
 * a JSON string to the api.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class WebSiteRecordJson
    {
        /// <summary>
        /// IsPartial and LoadedJobId are omitted from output when null, so an unset record
        /// serializes without them.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public bool? IsPartial { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string? LoadedJobId { get; set; }
        public List<WebSiteTypeJson>? TypeDataArr { get; set; }
        public List<JobTypeDataJson>? JobTypeDataArr { get; set; }
    }
    
    public class JobTypeDataJson
    {
        public string? Id { get; set; }
        public string? Job { get; set; }
        public List<WebSiteTypeJson>? TypeDataArr { get; set; }
        public string? Tag { get; set; }
    }
    
    public class WebSiteTypeJson
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? SubTitle { get; set; }
        /// <summary>
        /// TopMenu is a non-nullable bool, so a missing value reads as false.
        /// </summary>
        public bool TopMenu { get; set; }
        public List<WebsiteJson>? UrlArr { get; set; }
        public string? Tag { get; set; }
    }

    /// <summary>
    /// Tag values that mark dynamic (generated) entries of a WebSiteRecordJson; WebsiteManage refuses to import them.
    /// </summary>
    public static class WebsiteTags
    {
        public const string CardBind = "CardBind";
        public const string AmountInputCalculator = "AmountInputCalculator";
    }
    
    public class WebsiteJson
    {
        public string? Name { get; set; }
        public string? Descr { get; set; }
        public string? Url { get; set; }
        public string? Icon { get; set; }
        /// <summary>
        /// Index and CatId are strings here, unlike the int index of the link row.
        /// </summary>
        public string? Index { get; set; }
        public string? CatId { get; set; }
        public string? Account { get; set; }
        public string? PasswordHint { get; set; }
        public string? Id { get; set; }
    }

    public class WebsiteRecordModel
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string? wr_id { get; set; }
        
        /// <summary>
        /// Holds JSON nested as a string, so it is deserialized separately from this row.
        /// </summary>
        [JsonProperty("json", NullValueHandling = NullValueHandling.Ignore)] public string? wr_json { get; set; }
        
        [JsonProperty("updatetime", NullValueHandling = NullValueHandling.Ignore)] public string? wr_updatetime { get; set; }
    }

    public class WebsiteRecordReqeust : BaseRequest
    {
        public string? JsonStr { get; set; }
    }

    /// <summary>
    /// Act values of api/WebsiteManage (compared by member name).
    /// </summary>
    public enum WebsiteRecordAct { Save, GetData, ImportData }
}
