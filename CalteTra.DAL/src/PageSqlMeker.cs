/*
 * Builds one SQL statement as plain text that returns a single page of rows; nothing is run here.
 * An inner select numbers the rows with ROW_NUMBER in the chosen order, and an outer select keeps
 * only the row range for PageIndex and PageSize. Callers set the properties and fields first, then
 * call GetPageSql. With HadTmpTable, the page is copied into a #-prefixed temporary table and read
 * back from it in the same batch.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalteTra.Model;

namespace CalteTra.DAL
{
	/// <summary>
	/// 数据分页
	/// </summary>
	public class PageSqlMeker
	{
		public string MainTable { get; set; }//主要的表名称
		public string KeyFld { get; set; } //主键名称
		public String GetFields { get; set; } //查询的字段
		public string SqlCondition { get; set; }// 查询条件
		public Dictionary<string, object> para { get; set; }//参数
        public int PageIndex { get; set; }//页索引
        public int PageSize { get; set; }//分页大小

        public int AscOrDesc = 0;//0,1不同方向的分页查询
        public string SumFld = "";//求和字段
        public string JoinTableStr = "";//其它表联接条件
        public string OrderByFld = "";//排序
        public string TmpTblName = "TmpTbl";

        #region 提供尾页数据查询支持
        /// <summary>
        /// HadTmpTable为true临时表里是有数据的
        /// HadTmpTable为false临时里是没有数据的
        /// </summary>
        public string GetPageSql(bool HadTmpTable)
        {
            StringBuilder sb = new StringBuilder();
            if (HadTmpTable)
            {
                sb.Append("select * into #" + TmpTblName + " from (");
            }
            else
            {
                sb.Append("select * from (");
            }
            sb.Append("select");
            sb.Append(" " + GetFields);
            if (SumFld != "")
            {
                sb.Append("," + SumFld);
            }
            string OrderByStr = "Asc";
            // AscOrDesc 0 sorts descending; any other value sorts ascending.
            if (AscOrDesc == 0)
            {
                OrderByStr = "Desc";
            }
            if (OrderByFld == "")
            {
                // With no OrderByFld, the key field is used, and that value stays on the instance
                // for later calls.
                OrderByFld = KeyFld;
            }
            sb.Append(",ROW_NUMBER() over (order by " + OrderByFld + " " + OrderByStr + ") as rowNum");
            sb.Append(" from ");
            sb.Append(MainTable);//联接其它表的查询 
            sb.Append(" " + JoinTableStr);
            if (SqlCondition != "")
            {
                sb.Append(" where ");
                sb.Append(SqlCondition + " ");
            }
            if (SumFld != "")
            {
                // When SumFld is set, the plain fields become the grouping so the sum column can
                // be aggregated.
                sb.Append("group by " + GetFields);
            }
            sb.Append(")  as MainTable");
            sb.Append(" where ");
            // Row numbers start at 1, so PageIndex is 1-based: PageIndex 3 with PageSize 10 keeps
            // rows 21 through 30.
            sb.Append(" rowNum between " + ((PageIndex - 1) * PageSize + 1).ToString() + " and " + (PageIndex * PageSize).ToString());

            if (HadTmpTable)
            {
                sb.Append(" select * from #" + TmpTblName + " ");
            }
            return sb.ToString();
        }
        #endregion
    }
}
