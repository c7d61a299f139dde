/*
 * Reads and writes TrackingRecord rows through DataHelper20251029. Each method builds column/value
 * dictionaries, hands them with the table name to the helper, and returns the helper's result.
 * Reads copy each column into string fields on TrackingRecordModel. Methods filter either by tr_id
 * or, when listing, by tr_status.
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
        private string TableName = "TrackingRecord";
        public TrackingRecordDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        /// <summary>
        /// Only the six data columns are sent, so tr_id is left for the database to assign.
        /// </summary>
        public int Insert(TrackingRecordModel m)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            mDictionary.Add("tr_kw", m.tr_kw);
            mDictionary.Add("tr_type", m.tr_type);
            mDictionary.Add("tr_count", m.tr_count);
            mDictionary.Add("tr_status", m.tr_status);
            mDictionary.Add("tr_checktime", m.tr_checktime);
            mDictionary.Add("tr_addtime", m.tr_addtime);
            return dataHelper.InsertRecord(TableName, mDictionary);
        }

        /// <summary>
        /// Only m.tr_id is read from the model, and tr_checktime is set to the current local time.
        /// The text comes from DateTime.Now.ToString(), so its format follows the current culture,
        /// not any value on the model.
        /// </summary>
        public int UpdateTime(TrackingRecordModel m)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            mDictionary.Add("tr_checktime", DateTime.Now.ToString());

            Dictionary<string, object> Q_mDictionary = new Dictionary<string, object> { };
            Q_mDictionary.Add("tr_id", m.tr_id);
            return dataHelper.UpdateRecords(TableName, mDictionary, Q_mDictionary, "tr_id=@tr_id");
        }

        /// <summary>
        /// Changes only tr_status on the row with the given id; the result is whatever count the
        /// helper reports.
        /// </summary>
        public int UpdateStatus(int status, int tr_id)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            mDictionary.Add("tr_status", status);

            Dictionary<string, object> Q_mDictionary = new Dictionary<string, object> { };
            Q_mDictionary.Add("tr_id", tr_id);
            return dataHelper.UpdateRecords(TableName, mDictionary, Q_mDictionary, "tr_id=@tr_id");
        }

        public int Del(int tr_id)
        {
            // The id is formatted straight into the clause rather than passed as a parameter; for
            // example, 7 gives "tr_id=7".
            string whereStr = "tr_id=" + tr_id;
            return dataHelper.DeleteRecords(TableName, whereStr);
        }

        /// <summary>
        /// The row is found through the tr_id parameter, and null is returned when no row matches.
        /// </summary>
        public TrackingRecordModel GetModel(int tr_id)
        {
            Dictionary<string, object> Q_mDictionary = new Dictionary<string, object> { };
            Q_mDictionary.Add("tr_id", tr_id);
            DataTable dt = dataHelper.QueryTop1Record(TableName, "tr_id=@tr_id", Q_mDictionary);
            TrackingRecordModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new TrackingRecordModel();
                m.tr_id = dt.Rows[0]["tr_id"].ToString();
                m.tr_id = dt.Rows[0]["tr_id"].ToString();
                m.tr_kw = dt.Rows[0]["tr_kw"].ToString();
                m.tr_type = dt.Rows[0]["tr_type"].ToString();
                m.tr_count = dt.Rows[0]["tr_count"].ToString();
                m.tr_status = dt.Rows[0]["tr_status"].ToString();
                m.tr_checktime = dt.Rows[0]["tr_checktime"].ToString();
                m.tr_addtime = dt.Rows[0]["tr_addtime"].ToString();
            }
            return m;
        }


        /// <summary>
        /// Returns one page of records ordered by tr_id. Only PageIndex and PageSize come from the
        /// caller, and no filter is applied. tr_checktime is not copied into the list items, so it
        /// stays at the model's default value.
        /// </summary>
        public List<TrackingRecordModel> GetList(PageInfo pi)
        {
            List<TrackingRecordModel> mList = new List<TrackingRecordModel>();
            int pageNumber = pi.PageIndex;
            int pageSize = pi.PageSize;
            string tableName = TableName;
            string filter = "";
            int sortOrder = 1;
            // This overwrites the caller's OrderByFld, so after the call the PageInfo object holds
            // "tr_id" whatever it held before.
            pi.OrderByFld = "tr_id";
            string orderBy = pi.OrderByFld;
            DataTable dt = dataHelper.QueryRecordsWithPagination(tableName, orderBy, false, pageNumber, pageSize, filter, sortOrder, null);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                TrackingRecordModel m = new TrackingRecordModel();
                m.tr_id = dt.Rows[i]["tr_id"].ToString();
                m.tr_kw = dt.Rows[i]["tr_kw"].ToString();
                m.tr_type = dt.Rows[i]["tr_type"].ToString();
                m.tr_count = dt.Rows[i]["tr_count"].ToString();
                m.tr_status = dt.Rows[i]["tr_status"].ToString();
                m.tr_addtime = dt.Rows[i]["tr_addtime"].ToString();
                mList.Add(m);
            }
            return mList;
        }

        public List<TrackingRecordModel> GetList(int tr_status)
        {
            // tr_id>0 drops rows with non-positive ids. The status is appended as digits, so for
            // example 1 gives "tr_id>0 and tr_status=1". When nothing matches, an empty list is
            // returned, never null.
            string where = "tr_id>0 and tr_status=" + tr_status;
            DataTable dt = dataHelper.QueryRecords(TableName, where, null);
            List<TrackingRecordModel> mList = new List<TrackingRecordModel>();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    TrackingRecordModel m = new TrackingRecordModel();
                    m.tr_id = dt.Rows[i]["tr_id"].ToString();
                    m.tr_kw = dt.Rows[i]["tr_kw"].ToString();
                    m.tr_type = dt.Rows[i]["tr_type"].ToString();
                    m.tr_count = dt.Rows[i]["tr_count"].ToString();
                    m.tr_status = dt.Rows[i]["tr_status"].ToString();
                    m.tr_checktime = dt.Rows[i]["tr_checktime"].ToString();
                    m.tr_addtime = dt.Rows[i]["tr_addtime"].ToString();
                    mList.Add(m);
                }
            }
            return mList;
        }
    }
}
