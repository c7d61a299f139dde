/*
 * Supplies a fixed list with one voice entry, built in code rather than read from the database.
 * The entry holds a display name, a voice_type code and two emotion lists. Each list is made by
 * splitting a comma-separated string, so every element is one entry between commas, in the order
 * written.
 */
using CalteTra.Model;

namespace CalteTra.DAL
{
    public static class DoubaoVoiceData
    {

        public static List<CalteTra.Model.VoiceNameModel> GetVoiceList()
        {
            List<CalteTra.Model.VoiceNameModel> list = new List<CalteTra.Model.VoiceNameModel>();
            CalteTra.Model.VoiceNameModel VoiceNameModel = new CalteTra.Model.VoiceNameModel();
            VoiceNameModel.name = "灿灿 2.0";
            VoiceNameModel.voice_type = "BV700_V2_streaming";
            string em_ch = "通用,愉悦,抱歉,嗔怪,开心,愤怒,惊讶,厌恶,悲伤,害怕,哭腔,客服,专业,严肃,傲娇,安慰鼓励,绿茶,娇媚,情感电台,撒娇,瑜伽,讲故事";
            List<string> list2 = new List<string>();
            // Split(',') keeps the written order and would keep empty entries if two commas were
            // adjacent.
            list2 = em_ch.Split(',').ToList();
            VoiceNameModel.emotion_ch = list2;
            string em_en = "pleased,sorry,annoyed,customer_service,professional,serious,happy,sad,angry,scare,hate,surprise,tear,conniving,comfort,radio,lovey-dovey,tsundere,charming,yoga,storytelling";
            List<string> list3 = new List<string>();
            list3 = em_en.Split(',').ToList();
            VoiceNameModel.emotion_en = list3;
            list.Add(VoiceNameModel);            
            return list;
        }      
    }
}
