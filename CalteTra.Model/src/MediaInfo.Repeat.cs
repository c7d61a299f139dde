/*
 * Holds the codec names, pixel format and duration of a media file, with the duration stored as a
 * TimeSpan.
 */
namespace CalteTra.Model
{
    public class MediaInfo
    {
        public string VideoCodec { get; set; }
        public string AudioCodec { get; set; }
        public string PixelFormat { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
