/*
 * Describes a remote website catalogue and what is done with it: a snapshot of jobs, categories
 * and links with the server time, a per-job summary of total and new website counts, and the
 * tallies from one import. Categories point to jobs through JobId and links to categories through
 * CategoryId, so the three flat lists form a two-level tree.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class WebsiteDatasourceRequest : BaseRequest
    {
        /// <summary>
        /// An int here, whereas the category request carries job_id as a string.
        /// </summary>
        public int JobId { get; set; }
    }

    public class WebsiteDatasourceRemoteModel
    {
        public DateTime ServerTime { get; set; }
        /// <summary>
        /// Lists start empty, so a response missing a key still yields an empty list; an explicit
        /// JSON null would replace it with null.
        /// </summary>
        public List<WebsiteDatasourceRemoteJobModel> Jobs { get; set; } = new List<WebsiteDatasourceRemoteJobModel>();
        public List<WebsiteDatasourceRemoteCategoryModel> Categories { get; set; } = new List<WebsiteDatasourceRemoteCategoryModel>();
        public List<WebsiteDatasourceRemoteLinkModel> Links { get; set; } = new List<WebsiteDatasourceRemoteLinkModel>();
    }

    public class WebsiteDatasourceRemoteJobModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        [JsonProperty("index")]
        public int Index { get; set; }
    }
    
    public class WebsiteDatasourceRemoteCategoryModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("jobId")]
        public int JobId { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; } = "";
        [JsonProperty("subTitle")]
        public string SubTitle { get; set; } = "";
        /// <summary>
        /// A real bool here, unlike the string is_top_menu of the category row.
        /// </summary>
        [JsonProperty("isTopMenu")]
        public bool IsTopMenu { get; set; }
        [JsonProperty("index")]
        public int Index { get; set; }
    }

    public class WebsiteDatasourceRemoteLinkModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("categoryId")]
        public int CategoryId { get; set; }
        [JsonProperty("index")]
        public int Index { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        [JsonProperty("url")]
        public string Url { get; set; } = "";
        [JsonProperty("icon")]
        public string Icon { get; set; } = "";
        [JsonProperty("description")]
        public string Description { get; set; } = "";
    }

    public class WebsiteDatasourceIndustryAvailabilityModel
    {
        public int JobId { get; set; }
        public string Name { get; set; } = "";
        public int TotalWebsiteCount { get; set; }
        public int NewWebsiteCount { get; set; }
    }

    public class WebsiteDatasourceAvailabilityModel
    {
        public DateTime ServerTime { get; set; }
        public List<WebsiteDatasourceIndustryAvailabilityModel> Industries { get; set; } = new List<WebsiteDatasourceIndustryAvailabilityModel>();
    }

    public class WebsiteDatasourceImportResultModel
    {
        public string JobName { get; set; } = "";
        public bool CreatedJob { get; set; }
        public int CreatedCategoryCount { get; set; }
        public int ImportedWebsiteCount { get; set; }
        public int DuplicateWebsiteCount { get; set; }
    }
}
