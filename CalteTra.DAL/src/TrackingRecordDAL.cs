/*
 * Keeps rows of the TrackingRecord table through an injected data helper. Records are inserted
 * with every field except tr_id. The check time or status of a record is updated by tr_id, and a
 * record is deleted by tr_id. Reads return one record, one page, or all records with a given
 * status, and each column is copied into TrackingRecordModel as a string via ToString().
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class TrackingRecordDAL
    {
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// Every query and update in this class goes through this single table name.
        /// </summary>
        private string TableName = "TrackingRecord";

        public TrackingRecordDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public int Insert(TrackingRecordModel m)
        {
            // 准备插入数据的字典
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            // tr_id is not part of the insert; only the six data columns are supplied.
            dictionary.Add("tr_kw", m.tr_kw);
            dictionary.Add("tr_type", m.tr_type);
            dictionary.Add("tr_count", m.tr_count);
            dictionary.Add("tr_status", m.tr_status);
            dictionary.Add("tr_checktime", m.tr_checktime);
            dictionary.Add("tr_addtime", m.tr_addtime);
     

            // 调用DataHelper进行插入操作
            return dataHelper.InsertRecord(TableName, dictionary);
        }

        public int UpdateTime(TrackingRecordModel m)
        {
            // 准备更新字段的字典
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Only m.tr_id is used from the model. The check time is stamped with the current
            // local time in the culture's default text format, and m.tr_checktime is ignored.
            d.Add("tr_checktime", System.DateTime.Now.ToString());


            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            whereParameters.Add("tr_id", m.tr_id);


            // 调用DataHelper进行更新操作
            return dataHelper.UpdateRecords(TableName, d, whereParameters, "tr_id=@tr_id");
        }

        public int UpdateStatus(int status,int tr_id)
        {
            // 准备更新字段的字典
            Dictionary<string, object> d = new Dictionary<string, object>();
            // The status is stored as given. GetList(int) later filters on this exact value.
            d.Add("tr_status", status);


            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            whereParameters.Add("tr_id", tr_id);


            // 调用DataHelper进行更新操作
            return dataHelper.UpdateRecords(TableName, d, whereParameters, "tr_id=@tr_id");
        }


        public int Del(int tr_id)
        {
            // 调用DataHelper进行删除操作
            return dataHelper.DeleteRecords(TableName, "tr_id=" + tr_id.ToString());
        }


        public TrackingRecordModel GetModel(int tr_id)
        {
            Dictionary<string, object> whereParameters = new Dictionary<string, object>();
            whereParameters.Add("tr_id", tr_id);

            // Returns null when no row has this tr_id.
            DataTable dt = dataHelper.QueryTop1Record(TableName, "tr_id=@tr_id", whereParameters);
            TrackingRecordModel model = null;

            if (dt.Rows.Count > 0)
            {
                model = new TrackingRecordModel();
                model.tr_id = dt.Rows[0]["tr_id"].ToString();
                // Every column is copied, including tr_checktime, which the paged GetList leaves
                // out.
                model.tr_id = dt.Rows[0]["tr_id"].ToString();
                model.tr_kw = dt.Rows[0]["tr_kw"].ToString();
                model.tr_type = dt.Rows[0]["tr_type"].ToString();
                model.tr_count = dt.Rows[0]["tr_count"].ToString();
                model.tr_status = dt.Rows[0]["tr_status"].ToString();
                model.tr_checktime = dt.Rows[0]["tr_checktime"].ToString();
                model.tr_addtime = dt.Rows[0]["tr_addtime"].ToString();
            }
            return model;
        }
        public List<TrackingRecordModel> GetList(PageInfo pi)
        {
            List<TrackingRecordModel> list = new List<TrackingRecordModel>();
            int pageIndex = pi.PageIndex;
            int pageSize = pi.PageSize;
            string tableName = TableName;
            string selectColumns = "";

            int orderByType = 1;
            // Overwrites the caller's OrderByFld with tr_id, so every page is ordered by tr_id
            // whatever the caller set. The PageInfo object passed in is changed as well.
            pi.OrderByFld = "tr_id";
            string orderByFieldd = pi.OrderByFld;


            DataTable dt = dataHelper.QueryRecordsWithPagination(tableName, orderByFieldd, false, pageIndex, pageSize, selectColumns, orderByType);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                TrackingRecordModel model = new TrackingRecordModel();
                // tr_checktime is not copied here, so paged models keep that property's default
                // value.
                model.tr_id = dt.Rows[i]["tr_id"].ToString();
                model.tr_kw = dt.Rows[i]["tr_kw"].ToString();
                model.tr_type = dt.Rows[i]["tr_type"].ToString();
                model.tr_count = dt.Rows[i]["tr_count"].ToString();
                model.tr_status = dt.Rows[i]["tr_status"].ToString();
                model.tr_addtime = dt.Rows[i]["tr_addtime"].ToString();
              
                list.Add(model);
            }
            return list;
        }


        public List<TrackingRecordModel> GetList(int tr_status)
        {
            // The int status is concatenated into the condition. tr_id>0 excludes rows whose id is
            // zero or negative.
            string whereClause = "tr_id>0 and tr_status="+ tr_status.ToString();
            DataTable dt = dataHelper.QueryRecords(TableName, whereClause, null);
            List<TrackingRecordModel> list = new List<TrackingRecordModel>();

            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    TrackingRecordModel model = new TrackingRecordModel();
                    model.tr_id = dt.Rows[i]["tr_id"].ToString();
                    model.tr_kw = dt.Rows[i]["tr_kw"].ToString();
                    model.tr_type = dt.Rows[i]["tr_type"].ToString();
                    model.tr_count = dt.Rows[i]["tr_count"].ToString();
                    model.tr_status = dt.Rows[i]["tr_status"].ToString();
                    model.tr_checktime = dt.Rows[i]["tr_checktime"].ToString();
                    model.tr_addtime = dt.Rows[i]["tr_addtime"].ToString();
                    list.Add(model);
                }
            }
            // Always returns a list, which is empty when no row matches.
            return list;
        }
    }
}
