using System.Collections.Generic;

namespace CalteTra.Model
{
    /// <summary>
    /// Both emotion lists default to null; check before iterating.
    /// </summary>
    public class VoiceNameModel
    {
        /// <summary>
        /// 音色名称
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// 音色类型
        /// </summary>
        public string voice_type { get; set; }

        /// <summary>
        /// 情感
        /// </summary>
        public List<string> emotion_ch { get; set; }

        /// <summary>
        /// 情感
        /// </summary>
        public List<string> emotion_en { get; set; }
    }
}
