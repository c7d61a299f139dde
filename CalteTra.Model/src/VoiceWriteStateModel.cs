/*
 * Write state in which JSON carries only Enabled, QueueId and PendingCount. JsonIgnore keeps the
 * user, session and expiry out of the output.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class VoiceWriteStateModel
    {
        [JsonIgnore]
        public int UserId { get; set; }
        [JsonIgnore]
        public string SessionId { get; set; } = "";
        [JsonIgnore]
        public long ExpiresUtc { get; set; }
        public bool Enabled { get; set; }
        public long QueueId { get; set; }
        public int PendingCount { get; set; }
    }
}
