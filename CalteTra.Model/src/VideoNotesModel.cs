/*
 * A note tied to a video position in milliseconds, with text and a snapshot flag.
 */
namespace CalteTra.Model
{
    public sealed class VideoNotesModel
    {
        public int Id { get; set; }
        public string Text { get; set; } = "";
        public long PositionMs { get; set; }
        public bool HasSnapshot { get; set; }
    }
}
