/*
 * Reads and writes key/value rows in the SysGuard table through the shared data helper. Insert
 * adds a key and its value, Change rewrites the value of rows with a given key, and GetModel
 * returns the first row found for a key.
 */
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class SysGuardDAL
    {
        private DataHelper20251029 dataHelper;
        private string TableName = "SysGuard";

        public SysGuardDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public int Insert(SysGuardModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("sg_key", m.sg_key);
            values.Add("sg_value", m.sg_value);
            return dataHelper.InsertRecord(TableName, values);
        }

        public int Change(SysGuardModel m)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("sg_value", m.sg_value);
            Dictionary<string, object> sqlParameters = new Dictionary<string, object>();
            sqlParameters.Add("sg_key", m.sg_key);
            // Updates every row matching this key and returns the helper's result; sg_key itself
            // is never changed.
            return dataHelper.UpdateRecords(TableName, values, sqlParameters, "sg_key=@sg_key");
        }

        public SysGuardModel GetModel(string sg_key)
        {
            Dictionary<string, object> sqlParameters = new Dictionary<string, object>();
            sqlParameters.Add("sg_key", sg_key);
            // GetModel returns null when no row has the key. Values are read as text, and a NULL
            // becomes an empty string.
            DataTable dt = dataHelper.QueryTop1Record(TableName, "sg_key=@sg_key", sqlParameters);
            SysGuardModel? model = null;
            if (dt.Rows.Count > 0)
            {
                model = new SysGuardModel();
                model.sg_key = dt.Rows[0]["sg_key"].ToString();
                model.sg_value = dt.Rows[0]["sg_value"].ToString();
            }

            return model;
        }
    }
}
