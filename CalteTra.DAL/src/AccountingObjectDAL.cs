/*
 * Stores per-user accounting objects in the AccountingObject table through the shared
 * DataHelper20251029, and every read and write is scoped by ao_user_id. Deletion is soft: Del sets
 * ao_deleted=1, and every query filters on ao_deleted=0, so deleted rows stay in the table but no
 * longer appear in lookups. Each method builds a dictionary of named parameters, and rows come
 * back as AccountingObjectModel through CreateModel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class AccountingObjectDAL
    {
        private DataHelper20251029 dataHelper;
        private string TableName = "AccountingObject";

        public AccountingObjectDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        /// <summary>
        /// A new row starts undeleted. ao_id, ao_create_time and ao_update_time are not set here,
        /// so they are left to the table or to DataHelper20251029.
        /// </summary>
        public int Insert(AccountingObjectModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ao_user_id", m.ao_user_id);
            values.Add("ao_name", m.ao_name);
            values.Add("ao_deleted", 0);
            return dataHelper.InsertRecord(TableName, values);
        }

        /// <summary>
        /// Only ao_name changes. Requiring ao_user_id as well as ao_id keeps a caller from renaming
        /// another user's row, and the ao_deleted=0 condition leaves deleted rows untouched.
        /// </summary>
        public int Change(AccountingObjectModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ao_name", m.ao_name);
            values.Add("ao_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("ao_id", m.ao_id);
            where.Add("ao_user_id", m.ao_user_id);

            return dataHelper.UpdateRecords(TableName, values, where, "ao_id=@ao_id and ao_user_id=@ao_user_id and ao_deleted=0");
        }

        /// <summary>
        /// Soft delete: the condition still requires ao_deleted=0, so a second call on the same row
        /// matches no row and changes nothing.
        /// </summary>
        public int Del(int ao_id, int ao_user_id)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ao_deleted", 1);
            values.Add("ao_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("ao_id", ao_id);
            where.Add("ao_user_id", ao_user_id);

            return dataHelper.UpdateRecords(TableName, values, where, "ao_id=@ao_id and ao_user_id=@ao_user_id and ao_deleted=0");
        }

        public AccountingObjectModel GetModel(int ao_id, int ao_user_id)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("ao_id", ao_id);
            parameters.Add("ao_user_id", ao_user_id);

            DataTable dt = dataHelper.QueryTop1Record(TableName, "ao_id=@ao_id and ao_user_id=@ao_user_id and ao_deleted=0", parameters);
            if (dt.Rows.Count > 0)
                return CreateModel(dt.Rows[0]);
            return null;
        }

        /// <summary>
        /// The name match is exact and per user, so the same name on another user's row or on a
        /// deleted row gives null here.
        /// </summary>
        public AccountingObjectModel GetModel(int ao_user_id, string ao_name)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("ao_user_id", ao_user_id);
            parameters.Add("ao_name", ao_name);

            DataTable dt = dataHelper.QueryTop1Record(TableName, "ao_user_id=@ao_user_id and ao_name=@ao_name and ao_deleted=0", parameters);
            if (dt.Rows.Count > 0)
                return CreateModel(dt.Rows[0]);
            return null;
        }

        public List<AccountingObjectModel> GetList(int ao_user_id)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("ao_user_id", ao_user_id);

            // Rows are listed most recently updated first; ao_id DESC breaks ties between rows
            // with the same timestamp, newest id first.
            DataTable dt = dataHelper.QueryRecords("SELECT * FROM " + TableName + " WHERE ao_user_id=@ao_user_id and ao_deleted=0 ORDER BY ao_update_time DESC, ao_id DESC", parameters);
            List<AccountingObjectModel> list = new List<AccountingObjectModel>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                list.Add(CreateModel(dt.Rows[i]));
            }
            return list;
        }

        /// <summary>
        /// ao_id is kept as text, while ao_user_id and ao_deleted go through Convert.ToInt32, which
        /// throws on a DBNull value, so those columns are expected to be filled.
        /// </summary>
        private AccountingObjectModel CreateModel(DataRow row)
        {
            AccountingObjectModel m = new AccountingObjectModel();
            m.ao_id = row["ao_id"].ToString();
            m.ao_user_id = Convert.ToInt32(row["ao_user_id"]);
            m.ao_name = row["ao_name"].ToString();
            m.ao_deleted = Convert.ToInt32(row["ao_deleted"]);
            m.ao_create_time = row["ao_create_time"].ToString();
            m.ao_update_time = row["ao_update_time"].ToString();
            return m;
        }
    }
}
