/*
 * Holds three shapes: an account record with plain snake_case JSON names and a bool Deleted, a
 * BaseRequest carrying a Name, and a standalone request holding only a ServiceToken string.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class SettlementAccountModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("user_id")]
        public int UserId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("deleted")]
        public bool Deleted { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";
    }

    public class SettlementAccountRequest : BaseRequest
    {
        /// <summary>
        /// Has no default, so Name is null until assigned.
        /// </summary>
        public string Name { get; set; }
    }

    public sealed class CompareServiceTokenRequest
    {
        [JsonProperty("ServiceToken")]
        public string ServiceToken { get; set; }
    }
}
