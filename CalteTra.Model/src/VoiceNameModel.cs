/*
 * A selectable voice: name, purpose, avatar, description and default flag, plus two emotion lists,
 * one with an _ch suffix and one with _en. Both lists stay null until set.
 */
using System.Collections.Generic;

namespace CalteTra.Model
{
    public class VoiceNameModel
    {
        public string name { get; set; } //名称
        public string voice_type { get; set; }  //服务提示用途
        public string avatar { get; set; }  //头像
        public string description { get; set; }  //播音介绍
        public bool is_default { get; set; } //是否默认预置
        public List<string> emotion_ch { get; set; }  //可选情感
        public List<string> emotion_en { get; set; }  //可选情感
    }
}
