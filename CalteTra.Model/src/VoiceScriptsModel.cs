/*
 * A row linking a keyword to a script id, with its add time as a string.
 */
namespace CalteTra.Model
{
    public class VoiceScriptsModel
    {
        public int vs_id { get; set; }
        public string vs_kw { get; set; }
        public int vs_script_id { get; set; }
        public string vs_addtime { get; set; }
    }
}
