/*
 * One queued write: its id, the owning user, session and message ids, and the content. The strings
 * default to "".
 */
namespace CalteTra.Model
{
    public class VoiceWriteQueueModel
    {
        public long Id { get; set; }
        public int UserId { get; set; }
        public string SessionId { get; set; } = "";
        public string MessageId { get; set; } = "";
        public string Content { get; set; } = "";
    }
}
