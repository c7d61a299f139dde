/*
 * Holds script and voice-binding lists, both starting as empty lists rather than null.
 */
namespace CalteTra.Model
{
    public class FullExportModel
    {
        public List<ScriptsModel> Scripts { get; set; } = new();

        public List<VoiceScriptsModel> VoiceBindings { get; set; } = new();
    }
}
