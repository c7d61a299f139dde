/*
 * Request for file-manager actions that adds paths, names, sort options, ID arrays for files,
 * folders and permissions, lyrics edits, a rating and a packaged-download task id to BaseRequest.
 */
using System;

namespace CalteTra.Model
{
    public class FilesManageReqeust : BaseRequest
    {
        public string Type { get; set; }
        public string MaterialType { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// A string here, matching FileModel.f_show.
        /// </summary>
        public string Show { get; set; }
        public string FloderName { get; set; }
        /// <summary>
        /// Both sort fields are strings, and their accepted values are not checked here.
        /// </summary>
        public string OrderByType { get; set; }
        public string OrderByTypeIndex { get; set; }
        public string MovePath { get; set; }
        public string SourcePath { get; set; }
        public string SourceFile { get; set; }
        /// <summary>
        /// These are int arrays, while FileModel ids are strings, so callers convert the ids before
        /// filling them.
        /// </summary>
        public int[] FileIdArr { get; set; }
        public int[] FloderIdArr { get; set; }
        public int[] PermissionIds { get; set; }
        public string QQName { get; set; }
        /// <summary>
        /// 歌词文件名（.lrc）、内容，LyricsClear 为 true 时清除歌词
        /// </summary>
        public string LyricsName { get; set; }
        public string LyricsText { get; set; }
        public bool LyricsClear { get; set; }
        /// <summary>
        /// 用户评分，0.5 到 5，0.5 的倍数
        /// </summary>
        public double Rating { get; set; }
        /// <summary>
        /// 打包下载任务号
        /// </summary>
        public string TaskId { get; set; }
    }
}
