/*
 * Links a keyword to a script id; with no attributes, the JSON keys are the member names.
 */
namespace CalteTra.Model
{
    public class VoiceScriptsModel
    {
        //主键
        public int vs_id { get; set; }

        //口令
        public string vs_kw { get; set; }

        //脚本id
        public int vs_script_id { get; set; }
        //创建时间
        public string vs_addtime { get; set; }
    }
}
