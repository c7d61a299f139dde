/*
 * Request naming a file and an Act string, plus a note's id, position and text.
 */
namespace CalteTra.Model
{
    public sealed class VideoNotesRequest
    {
        public int FileId { get; set; }
        public string Act { get; set; } = "";
        public int NoteId { get; set; }
        public long PositionMs { get; set; }
        public string Text { get; set; }
    }
}
