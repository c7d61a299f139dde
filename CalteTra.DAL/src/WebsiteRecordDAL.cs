/*
 * Stores JSON snapshots as rows of the WebsiteRecord table through the injected helper. Insert
 * adds a row holding only wr_json. GetData reads back the row with the highest wr_id. Update hands
 * the helper new JSON together with the current local time as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;
namespace CalteTra.DAL
{
    public class WebsiteRecordDAL
    {
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// 构造函数
        /// </summary>
        public WebsiteRecordDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }
        /// <summary>
        /// 插入
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public int Insert(WebsiteRecordModel m)
        {
            var parameters = new Dictionary<string, object>
            {
                {"wr_json",m.wr_json}
            };

            return this.dataHelper.InsertRecord("WebsiteRecord", parameters);
        }
        /// <summary>
        /// 获取更新记录
        /// </summary>
        /// <returns></returns>
        public WebsiteRecordModel GetData()
        {
            // The always-true wr_id>0 condition gives the ORDER BY a WHERE clause to follow. The
            // result is null when the table is empty.
            string whereSql = "wr_id>0 order by wr_id desc";
            DataTable table = this.dataHelper.QueryTop1Record("WebsiteRecord", whereSql, null);
            if (table.Rows.Count > 0)
            {
                return new WebsiteRecordModel
                {
                    wr_id = table.Rows[0]["wr_id"].ToString(),
                    wr_json = table.Rows[0]["wr_json"].ToString(),
                    wr_updatetime = table.Rows[0]["wr_updatetime"].ToString()
                };
            }
            return null;
        }
        /// <summary>
        /// 更新8863版本记录 json，更新字段值“wr_updatetime”为当前时间
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public int Update(WebsiteRecordModel m)
        {
            // DateTime.Now.ToString() follows the current culture, so the stored text format
            // depends on the machine's regional settings.
            var parameters = new Dictionary<string, object>
            {
                {"wr_json",m.wr_json},
                {"wr_updatetime",DateTime.Now.ToString()}
            };

            return this.dataHelper.UpdateRecords("WebsiteRecord", parameters, null, "");
        }
    }
}
