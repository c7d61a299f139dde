/*
 * Defines a settlement account row with id, owner, name, creation time and a deleted flag. Beside
 * it sits a one-field request that carries a service token under the key "ServiceToken".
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

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; } = "";

        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
    }

    public sealed class CompareServiceTokenRequest
    {
        [JsonProperty("ServiceToken")]
        public string ServiceToken { get; set; }
    }
}
