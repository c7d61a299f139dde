/*
 * Loads every RequiredMatters row with rm_id above zero through an injected DataHelper and maps
 * each row to a RequiredMattersModel. Unlike RequiredMattersDAL, it reads only a subset of
 * columns, each through GetSafeString, so a missing column or DBNull yields an empty string
 * instead of an error, and all values are trimmed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 待办事项数据访问类（旧版）
    /// </summary>
    public class RequiredMattersOldDAL
    {
        /// <summary>
        /// Runs the single query below; assigned only in the constructor.
        /// </summary>
        private DataHelper dataHelper;

        /// <summary>
        /// 构造函数，通过依赖注入传入DataHelper
        /// </summary>
        /// <param name="mdataHelper">数据库助手实例</param>
        public RequiredMattersOldDAL(DataHelper mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// 获取所有待办事项列表
        /// </summary>
        /// <returns>待办事项列表</returns>
        public List<RequiredMattersModel> GetList()
        {
            List<RequiredMattersModel> recordList = new List<RequiredMattersModel>();

            // 构建查询SQL
            string sqlText = @"SELECT * FROM RequiredMatters WHERE rm_id>0";

            // 执行查询
            Dictionary<string, object> parameters = null;
            // No parameters are passed because the SQL contains no placeholders.
            DataTable queryResult = dataHelper.QueryRecords(sqlText, parameters);

            // 遍历结果，转换为模型列表
            foreach (DataRow row in queryResult.Rows)
            {
                // rm_repeat_time, rm_play_count, rm_man, rm_emotion, rm_script_id and
                // rm_script_last_run_key are not read here, so they are left unset on each model.
                RequiredMattersModel item = new RequiredMattersModel();
                item.rm_id = GetSafeString(row, "rm_id");
                item.rm_tt = GetSafeString(row, "rm_tt");
                item.rm_ct = GetSafeString(row, "rm_ct");
                item.rm_type = GetSafeString(row, "rm_type");
                item.rm_notice_date = GetSafeString(row, "rm_notice_date");
                item.rm_notice_day = GetSafeString(row, "rm_notice_day");
                item.rm_notice_week = GetSafeString(row, "rm_notice_week");
                item.rm_notice_time = GetSafeString(row, "rm_notice_time");
                item.rm_notice_next_date = GetSafeString(row, "rm_notice_next_date");
                item.rm_voice = GetSafeString(row, "rm_voice");
                item.rm_addtime = GetSafeString(row, "rm_addtime");
                recordList.Add(item);
            }

            return recordList;
        }

        /// <summary>
        /// 安全获取字符串值
        /// </summary>
        /// <param name="row">数据行</param>
        /// <param name="columnName">列名</param>
        /// <param name="defaultVal">默认值</param>
        /// <returns>列值，为DBNull时返回默认值</returns>
        private string GetSafeString(DataRow row, string columnName, string defaultVal = "")
        {
            // A column missing from the result, or one holding DBNull, returns defaultVal, which
            // is "" unless the caller passes another value.
            if (!row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
            {
                return defaultVal;
            }
            // Any other value is converted to text and trimmed; for example, " 08:00 " becomes
            // "08:00".
            return row[columnName].ToString().Trim();
        }
    }
}
