/*
 * Reads the UserInfo row with ui_id 1 through the older DataHelper type and returns its name,
 * token and password, or null when that row is absent.
 */
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class UserInfoOldDAL
    {
        private DataHelper dataHelper;
        public UserInfoOldDAL(DataHelper mdataHelper)
        {
            dataHelper = mdataHelper;
        }

        public UserInfoModel GetAdminModel()
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            string where = "";
            // The id is fixed at 1 and passed as a query parameter.
            mDictionary.Add("ui_id", 1);
            where = "ui_id=@ui_id";

            DataTable m_dt = dataHelper.QueryTop1Record("UserInfo", where, mDictionary);
            UserInfoModel m = null;
            if (m_dt.Rows.Count > 0)
            {
                m = new UserInfoModel();
                m.ui_name = m_dt.Rows[0]["ui_name"].ToString();
                m.ui_token = m_dt.Rows[0]["ui_token"].ToString();
                m.ui_pwd = m_dt.Rows[0]["ui_pwd"].ToString();
            }
            return m;
        }
    }
}
