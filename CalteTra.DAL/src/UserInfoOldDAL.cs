/*
 * Reads the account with ui_id 1 through the older DataHelper and returns its name, token and
 * password, or null when that row is absent.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Web;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    public class UserInfoOldDAL
    {
        private DataHelper dataHelper;

        public UserInfoOldDAL(DataHelper mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        public UserInfoModel? GetAdminModel()
        {
            Dictionary<string, object> dicParameters = new Dictionary<string, object>();
            string condition = "";
            // The id is fixed at 1, unlike UserInfoDAL.GetAdminModel, which selects by permission
            // id; ui_id itself is not copied into the model.
            dicParameters.Add("ui_id", 1);
            condition = "ui_id=@ui_id";

            DataTable dt = dataHelper.QueryTop1Record("UserInfo", condition, dicParameters);
            UserInfoModel mUserInfoModel = null;
            if (dt.Rows.Count > 0)
            {
                mUserInfoModel = new UserInfoModel();

                mUserInfoModel.ui_name = dt.Rows[0]["ui_name"].ToString();
                mUserInfoModel.ui_token = dt.Rows[0]["ui_token"].ToString();
                mUserInfoModel.ui_pwd = dt.Rows[0]["ui_pwd"].ToString();

            }
            return mUserInfoModel;
        }
    }
}
