using System;

namespace CalteTra.Model
{
    /// <summary>
    /// 排序
    /// </summary>
    public class SortModel  
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 顺序
        /// </summary>
        public int Index  { get; set; }
    }

}
