using System;

namespace CalteTra.Model
{
    /// <summary>
    /// Stream details for one media file. Duration is TimeSpan.Zero until it is set.
    /// </summary>
    public class MediaInfo
    {
        public string VideoCodec { get; set; } // 视频编码（如 H.264/HEVC）
        public string AudioCodec { get; set; } // 音频编码（如 AAC/MP3）
        public string PixelFormat { get; set; } // 像素格式（如 ARGB/XRGB）
        public TimeSpan Duration { get; set; } // 视频总时长
    }
}
