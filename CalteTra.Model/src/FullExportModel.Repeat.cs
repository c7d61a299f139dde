namespace CalteTra.Model
{
    /// <summary>
    /// 全量导出响应
    /// </summary>
    public class FullExportModel
    {
        /// <summary>
        /// 话术数据
        /// </summary>
        public List<ScriptsModel> Scripts { get; set; } = new();
        
        /// <summary>
        /// 话术与铃声的关联关系
        /// </summary>
        public List<VoiceScriptsModel> VoiceBindings { get; set; } = new();
    }
}
