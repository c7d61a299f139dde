using System;

namespace CalteTra.Model
{
    /// <summary>
    /// One request type serves many file actions; Act from BaseRequest picks which fields matter.
    /// </summary>
    public class FilesManageReqeust : BaseRequest
    {
        public string Type { get; set; }
        public string MaterialType { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }

        public string Show { get; set; }
        /// <summary>
        /// Spelled as it stands; clients must send "FloderName" exactly.
        /// </summary>
        public string FloderName { get; set; }
        public string OrderByType { get; set; }
        public string OrderByTypeIndex { get; set; }
        public string MovePath { get; set; }
        public string SourcePath { get; set; }
        public string SourceFile { get; set; }
        /// <summary>
        /// Ids for batch actions; null or empty arrays mean the request names no items.
        /// </summary>
        public int[] FileIdArr { get; set; }
        public int[] FloderIdArr { get; set; }
        public int[] PermissionIds { get; set; }
        public string QQName { get; set; }
    }
}
