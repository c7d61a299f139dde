/*
 * Provides a fixed, in-code catalogue of speech voices and looks up a requested voice type in it.
 * GetVoiceList rebuilds the whole list on each call and gives every voice the same emotion labels,
 * split from two comma-separated strings. GetVoice searches that fresh list and falls back to the
 * entry flagged as default.
 */
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 豆包音色只是公开固定值，不需要进入数据库，也不能被请求随意注入。
    /// 当前只登记用户已经实际开通并测试通过的音色，避免页面出现不可合成的选项。
    /// </summary>
    public static class DoubaoVoiceData
    {
        /// <summary>
        /// This is the only voice built with isDefault set to true. GetVoice's fallback uses First,
        /// which throws if no entry carries the flag.
        /// </summary>
        public const string DefaultVoiceType = "zh_female_vv_uranus_bigtts";

        public static List<VoiceNameModel> GetVoiceList()
        {
            // The labels and the API values pair up by position, 22 of each, so index 0 pairs 通用
            // with neutral. Adding to one string without the other shifts every later pair.
            const string emotionNames =
                "通用,愉悦,抱歉,嗔怪,开心,愤怒,惊讶,厌恶,悲伤,害怕,哭腔,客服,专业,严肃,傲娇,安慰鼓励,绿茶,娇媚,情感电台,撒娇,瑜伽,讲故事";
            const string emotionValues =
                "neutral,pleased,sorry,annoyed,happy,angry,surprise,hate,sad,scare,tear,customer_service,professional,serious,tsundere,comfort,conniving,charming,radio,lovey-dovey,yoga,storytelling";

            var displayEmotions = emotionNames.Split(',').ToList();
            var emotionValueList = emotionValues.Split(',').ToList();

            return new List<VoiceNameModel>
            {
                CreateVoice("Vivi 2.0", DefaultVoiceType, "/images/voice-avatars/vivi.png",
                    "自然灵动 · 中英双语", true, displayEmotions, emotionValueList),
                CreateVoice("儒雅逸辰", "zh_male_ruyayichen_saturn_bigtts", "/images/voice-avatars/yichen.png",
                    "沉稳儒雅 · 男声播报", false, displayEmotions, emotionValueList),
                CreateVoice("小何", "zh_female_xiaohe_uranus_bigtts", "/images/voice-avatars/xiaohe.png",
                    "甜美灵动 · 小何 2.0", false, displayEmotions, emotionValueList),
                CreateVoice("魅力女友", "zh_female_meilinvyou_saturn_bigtts", "/images/voice-avatars/meilinvyou.png",
                    "温柔亲切 · 情感陪伴", false, displayEmotions, emotionValueList),
                CreateVoice("娇喘女声", "zh_female_jiaochuannv_uranus_bigtts", "/images/voice-avatars/jiaochuan.png",
                    "娇媚软语 · 娇喘女声 2.0", false, displayEmotions, emotionValueList)
            };
        }

        /// <summary>
        /// Matching ignores case. A null or unknown voiceType matches nothing, so the caller gets
        /// the default voice rather than an error.
        /// </summary>
        public static VoiceNameModel GetVoice(string voiceType)
        {
            var voices = GetVoiceList();
            return voices.FirstOrDefault(item => string.Equals(item.voice_type, voiceType, StringComparison.OrdinalIgnoreCase))
                   ?? voices.First(item => item.is_default);
        }

        /// <summary>
        /// Copies the shared emotion lists, so each voice owns separate lists and changing one
        /// voice's emotions leaves the others alone.
        /// </summary>
        private static VoiceNameModel CreateVoice(string name, string voiceType, string avatar,
            string description, bool isDefault, List<string> emotionNames, List<string> emotionValues)
        {
            return new VoiceNameModel
            {
                name = name,
                voice_type = voiceType,
                avatar = avatar,
                description = description,
                is_default = isDefault,
                emotion_ch = new List<string>(emotionNames),
                emotion_en = new List<string>(emotionValues)
            };
        }
    }
}
