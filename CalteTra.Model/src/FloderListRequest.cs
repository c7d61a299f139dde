using System.Text.Json.Serialization;

namespace CalteTra.Model
{
    /// <summary>
    /// Folder query filter. Recycle-bin mode and the permission id list each fall back to their
    /// "ignore" behaviour when left null.
    /// </summary>
    public class FloderListRequest : BaseRequest
    {
        /// <summary>
        /// 路径
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否展示，0为不展示/1为展示
        /// </summary>
        public string Show { get; set; }

        /// <summary>
        /// 排序类型
        /// </summary>
        public string OrderByType { get; set; }

        /// <summary>
        /// 排序索引
        /// </summary>
        public string OrderByTypeIndex { get; set; }

        /// <summary>
        /// 查询回收站数据
        /// null - 不查询
        /// 1 - 只查询删除的数据
        /// 2 - 查询所有的数据
        /// </summary>
        public int? RecyclebinData { get; set; }
        /// <summary>
        /// 权限列表
        /// 本人有查看权限的
        /// null - 忽略
        /// </summary>
        public int[] PermissionIds { get; set; }
    }
}
