/*
 * Reads every RequiredMatters row with a positive rm_id into models, going through GetSafeString
 * so a NULL or absent column becomes an empty string instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using CalteTra.Model;
namespace CalteTra.DAL
{
    public class RequiredMattersOldDAL
    {
        private DataHelper dataHelper;
        public RequiredMattersOldDAL(DataHelper mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public List<CalteTra.Model.RequiredMattersModel> GetList()
        {

            List<CalteTra.Model.RequiredMattersModel> modelList = new List<CalteTra.Model.RequiredMattersModel>();

            // No ORDER BY is given, so rows come back in whatever order the query yields.
            string sql = "SELECT * FROM RequiredMatters WHERE rm_id>0";
            DataTable dt = dataHelper.QueryRecords(sql, null);

            foreach (DataRow row in dt.Rows)
            {
                RequiredMattersModel model = new RequiredMattersModel();

                model.rm_id = GetSafeString(row, "rm_id");// int 主键id
                model.rm_tt = GetSafeString(row, "rm_tt");// 标题
                model.rm_ct = GetSafeString(row, "rm_ct");// 内容
                model.rm_type = GetSafeString(row, "rm_type");// 类型

                // #普通字段，允许有空值，默认值为空字符串
                model.rm_notice_date = GetSafeString(row, "rm_notice_date"); //2025-08-22 提醒日期 
                model.rm_notice_day = GetSafeString(row, "rm_notice_day");   // 提后X天提醒
                model.rm_notice_week = GetSafeString(row, "rm_notice_week");  //每周几提醒
                model.rm_notice_time = GetSafeString(row, "rm_notice_time");   // 提醒时间
                model.rm_notice_next_date = GetSafeString(row, "rm_notice_next_date"); // 下次提醒日期
                model.rm_voice = GetSafeString(row, "rm_voice");           // 提醒声音   
                model.rm_addtime = GetSafeString(row, "rm_addtime");      // 添加时间 

                modelList.Add(model);
            }


            return modelList;

        }


        // 辅助方法：安全获取字段（避免Null或不存在）
        private string GetSafeString(DataRow row, string columnName, string defaultVal = "")
        {
            // A column absent from the result and a database NULL both give defaultVal, so the
            // indexer is never reached for a missing column, which would throw.
            if (!row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return defaultVal;
            // Trimming turns " 09:30 " into "09:30", so stored padding never reaches the model.
            return row[columnName].ToString().Trim();
        }

    }
}
