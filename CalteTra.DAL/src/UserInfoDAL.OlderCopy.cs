/*
 * Handles the UserInfo table: login and logout by token, lookups by name, token, id or admin
 * permission, and updates to a user's permission, background, password and the account with id 1.
 * Login writes the token supplied by the caller onto the matched row, and GetModel then resolves a
 * request's token back to that user. LoginOut and ResetPwd clear the token, so GetModel stops
 * finding the user. GetList joins each user with the permission list loaded through a
 * PermissionListDAL that shares this class's data helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    public class UserInfoDAL
    {
        private DataHelper20251029 dataHelper;
        private PermissionListDAL mPermissionListDAL;
        public UserInfoDAL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
            // The permission DAL is built on the same helper instance, so both classes issue their
            // queries through one helper.
            mPermissionListDAL = new PermissionListDAL(dataHelper);
        }
        /// <summary>
        /// ui_permission_id is written only when it is zero or more. A negative value leaves the
        /// column out of the insert, so the database supplies its value.
        /// </summary>
        public int Add(UserInfoModel mUserInfoModel)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            mDictionary.Add("ui_name", mUserInfoModel.ui_name);
            mDictionary.Add("ui_token", mUserInfoModel.ui_token);
            mDictionary.Add("ui_pwd", mUserInfoModel.ui_pwd);
            if (mUserInfoModel.ui_permission_id >= 0)
            {
                mDictionary.Add("ui_permission_id", mUserInfoModel.ui_permission_id);
            }
            return dataHelper.InsertRecord("UserInfo", mDictionary);
        }
        /// <summary>
        /// 获取第一行数据
        /// </summary>
        public UserInfoModel GetTop1Model(string ui_name = "")
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            string where = "";

            if (ui_name != "")
            {
                mDictionary.Add("ui_name", ui_name);
                where = "ui_name=@ui_name";
            }
            else
            {
                mDictionary = null;
            }

            DataTable m_dt = dataHelper.QueryTop1Record("UserInfo", where, mDictionary);
            UserInfoModel m = null;
            if (m_dt.Rows.Count > 0)
            {
                m = new UserInfoModel();
                m.ui_id = m_dt.Rows[0]["ui_id"].ToString();
                m.ui_name = m_dt.Rows[0]["ui_name"].ToString();
            }
            return m;
        }

        /// <summary>
        /// Returns the first user whose ui_permission_id is 1, with id, token and name filled, or
        /// null. The literal clause needs no parameters, so the dictionary is replaced with null
        /// before the query.
        /// </summary>
        public UserInfoModel GetAdminModel()
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            string where = "ui_permission_id=1";
            mDictionary = null;

            DataTable m_dt = dataHelper.QueryTop1Record("UserInfo", where, mDictionary);
            UserInfoModel m = null;
            if (m_dt.Rows.Count > 0)
            {
                m = new UserInfoModel();
                m.ui_id = m_dt.Rows[0]["ui_id"].ToString();
                m.ui_token = m_dt.Rows[0]["ui_token"].ToString();
                m.ui_name = m_dt.Rows[0]["ui_name"].ToString();
            }
            return m;
        }

        /// <summary>
        /// Moves every user holding old_pl_id to new_pl_id in one statement and returns the
        /// helper's result; users holding other permission ids are not touched.
        /// </summary>
        public int UpdatePermissionId(int old_pl_id, int new_pl_id)
        {
            var mDictionary = new Dictionary<string, object>
            {
                {"old_pl_id", old_pl_id},
                {"new_pl_id", new_pl_id},
            };
            string updateCmdText = "update UserInfo set ui_permission_id=@new_pl_id where ui_permission_id=@old_pl_id";
            return dataHelper.UpdateRecords(mDictionary, updateCmdText);
        }

        public int Delete(int ui_id)
        {
            Dictionary<string, object> Q_mDictionary = new Dictionary<string, object> { };
            Q_mDictionary.Add("ui_id", ui_id);
            return dataHelper.DeleteRecords("UserInfo", "ui_id=@ui_id", Q_mDictionary);
        }

        /// <summary>
        /// Unlike Add, this writes the permission id even when it is negative.
        /// </summary>
        public int SetPermission(int ui_id, int ui_permission_id)
        {
            var mDictionary = new Dictionary<string, object>
            {
                {"ui_id", ui_id},
                {"ui_permission_id", ui_permission_id }
            };
            string updateCmdText = "update UserInfo set ui_permission_id=@ui_permission_id where ui_id=@ui_id";
            return dataHelper.UpdateRecords(mDictionary, updateCmdText);
        }

        public int SetBg(int ui_id, string ui_website_bg)
        {
            var mDictionary = new Dictionary<string, object>
            {
                {"ui_id", ui_id},
                {"ui_website_bg", ui_website_bg }
            };
            string updateCmdText = "update UserInfo set ui_website_bg=@ui_website_bg where ui_id=@ui_id";
            return dataHelper.UpdateRecords(mDictionary, updateCmdText);
        }

        /// <summary>
        /// Always targets the row with ui_id 1, overwriting its name, password and token and
        /// forcing ui_permission_id to 1. If no row has id 1, nothing changes.
        /// </summary>
        public int ResetManagerCount(string name, string pwd, string token)
        {
            var mDictionary = new Dictionary<string, object>
            {
                {"ui_name", name},
                {"ui_pwd", pwd},
                {"ui_token", token},
            };
            string updateCmdText = "update UserInfo set ui_name=@ui_name,ui_pwd=@ui_pwd,ui_token=@ui_token,ui_permission_id=1 where ui_id=1";
            return dataHelper.UpdateRecords(mDictionary, updateCmdText);
        }

        /// <summary>
        /// Blanks the token on every row that holds it, so the matching user is no longer returned
        /// by GetModel(token).
        /// </summary>
        public int LoginOut(string ui_token)
        {
            var mDictionary = new Dictionary<string, object>
            {
                {"ui_token", ui_token},
            };
            string updateCmdText = "update UserInfo set ui_token='' where ui_token=@ui_token";
            return dataHelper.UpdateRecords(mDictionary, updateCmdText);
        }

        /// <summary>
        /// Matches on name and password exactly as passed; null is returned when they match no row.
        /// When a non-empty token is given it is stored on the matched row, replacing any earlier
        /// token, so an older token no longer resolves through GetModel. The result of that update
        /// is not checked.
        /// </summary>
        public UserInfoModel Login(string ui_name, string ui_pwd, string ui_token)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            string where = "";

            mDictionary.Add("ui_name", ui_name);
            mDictionary.Add("ui_pwd", ui_pwd);
            where = "ui_name=@ui_name and ui_pwd=@ui_pwd";


            DataTable m_dt = dataHelper.QueryTop1Record("UserInfo", where, mDictionary);
            UserInfoModel m = null;
            if (m_dt.Rows.Count > 0)
            {
                m = new UserInfoModel();
                m.ui_id = m_dt.Rows[0]["ui_id"].ToString();
                m.ui_name = m_dt.Rows[0]["ui_name"].ToString();
                if (!string.IsNullOrEmpty(ui_token))
                {
                    m.ui_token = ui_token;

                    var mDictionary2 = new Dictionary<string, object>
                    {
                        {"ui_token", ui_token},
                    };

                    var Q_mDictionary2 = new Dictionary<string, object>
                    {
                        {"ui_id", m.ui_id},
                    };
                    dataHelper.UpdateRecords("UserInfo", mDictionary2, Q_mDictionary2, "ui_id=@ui_id");
                }
            }

            return m;
        }

        public List<UserInfoModel> GetList()
        {
            // The ORDER BY clause rides inside the where text, so rows come back sorted by
            // ascending permission id.
            DataTable dt = dataHelper.QueryRecords("UserInfo", "ui_id>0 order by ui_permission_id asc", null);
            List<UserInfoModel> mUserInfoModelList = new List<UserInfoModel>();

            // The permission list is read once before the loop and reused for every row, instead
            // of being queried once per user.
            List<PermissionListModel> mPermissionListModelList = mPermissionListDAL.GetList();

            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Converting through ToString means a NULL permission id becomes an empty
                    // string, and Convert.ToInt32 then throws a FormatException.
                    int PermissionId = Convert.ToInt32(dt.Rows[i]["ui_permission_id"].ToString());

                    UserInfoModel mUserInfoModel = new UserInfoModel();
                    mUserInfoModel.ui_id = dt.Rows[i]["ui_id"].ToString();
                    mUserInfoModel.ui_name = dt.Rows[i]["ui_name"].ToString();
                    mUserInfoModel.ui_permission_id = PermissionId;
                    mUserInfoModel.ui_login_time = dt.Rows[i]["ui_login_time"].ToString();
                    string Permission = PermissionUtil.GetPermission(PermissionId, mPermissionListModelList);
                    mUserInfoModel.ui_permission = Permission;
                    mUserInfoModelList.Add(mUserInfoModel);
                }
            }

            return mUserInfoModelList;
        }

        public UserInfoModel GetModel(string Token)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            mDictionary.Add("ui_token", Token);
            // The ui_token<>'' condition means an empty token never matches a user, even though
            // logged-out rows hold an empty token.
            DataTable dt = dataHelper.QueryRecords("UserInfo", "ui_token=@ui_token and ui_token<>''", mDictionary);
            UserInfoModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new UserInfoModel();
                m.ui_id = dt.Rows[0]["ui_id"].ToString();
                m.ui_name = dt.Rows[0]["ui_name"].ToString();
                m.ui_token = dt.Rows[0]["ui_token"].ToString();
                m.ui_website_bg = dt.Rows[0]["ui_website_bg"].ToString();
                m.ui_permission_id = Convert.ToInt32(dt.Rows[0]["ui_permission_id"].ToString());
            }
            return m;
        }

        /// <summary>
        /// Same fields as GetModel(token) apart from ui_website_bg, but looked up by id; null when
        /// no row has that id.
        /// </summary>
        public UserInfoModel GetModelWithId(int ui_id)
        {
            Dictionary<string, object> mDictionary = new Dictionary<string, object> { };
            mDictionary.Add("ui_id", ui_id);
            DataTable dt = dataHelper.QueryRecords("UserInfo", "ui_id=@ui_id", mDictionary);
            UserInfoModel m = null;
            if (dt.Rows.Count > 0)
            {
                m = new UserInfoModel();
                m.ui_id = dt.Rows[0]["ui_id"].ToString();
                m.ui_name = dt.Rows[0]["ui_name"].ToString();
                m.ui_token = dt.Rows[0]["ui_token"].ToString();
                m.ui_permission_id = Convert.ToInt32(dt.Rows[0]["ui_permission_id"].ToString());
            }
            return m;
        }

        public int ResetPwd(int ui_id, string pwd)
        {
            var mDictionary = new Dictionary<string, object>
            {
                {"ui_id", ui_id},
                {"ui_pwd", pwd},
            };
            // Clearing the token along with the new password ends the user's current login, since
            // GetModel can no longer find them by the old token.
            string updateCmdText = "update UserInfo set ui_pwd=@ui_pwd,ui_token='' where ui_id=@ui_id";
            return dataHelper.UpdateRecords(mDictionary, updateCmdText);
        }
    }
}
