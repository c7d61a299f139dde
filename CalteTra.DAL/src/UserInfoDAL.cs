/*
 * Reads and writes rows of the UserInfo table, which holds each account's name, password, token,
 * permission id and background plus its voice-write state. Most methods build a parameter
 * dictionary and pass SQL or a condition to the shared DataHelper20251029. The voice-write methods
 * instead run commands on a caller's SqliteTransaction, so several steps can share one
 * transaction. Login, GetModel, LoginOut and ResetPwd are linked through ui_token: Login stores or
 * reuses a token, GetModel looks a user up by it, and the other two clear it to '' so later
 * lookups by that token find nothing. Permission id 1 marks the admin level in GetAdminModel,
 * ResetManagerCount and the voice-write validity checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    public class UserInfoDAL
    {

        /// <summary>
        /// Shared helper used by every method that does not take a transaction; HasActiveVoiceWrite
        /// also reads its connection string.
        /// </summary>
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// Built from the same helper in the constructor; only GetList uses it, to fetch the
        /// permission list that fills ui_permission.
        /// </summary>
        private PermissionListDAL mPermissionListDAL;
        public UserInfoDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            mPermissionListDAL = new PermissionListDAL(dataHelper);
        }
        /// <summary>
        /// Runs on the caller's transaction and throws InvalidOperationException if that
        /// transaction no longer has a connection. SQLite's EXISTS yields 1 or 0, so the result is
        /// true only when a row with this id exists.
        /// </summary>
        public bool Exists(int userId, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束。")).CreateCommand();
            c.Transaction = transaction; c.CommandText = "SELECT EXISTS(SELECT 1 FROM UserInfo WHERE ui_id=@userId)"; c.Parameters.AddWithValue("@userId", userId);
            return Convert.ToInt32(c.ExecuteScalar()) != 0;
        }
        /// <summary>
        /// Inserts a new account through the helper's InsertRecord and returns whatever that call
        /// returns.
        /// </summary>
        public int Add(UserInfoModel mUserInfoModel)
        {
            Dictionary<string, object> dic1 = new Dictionary<string, object>();
            dic1.Add("ui_name", mUserInfoModel.ui_name);
            dic1.Add("ui_token", mUserInfoModel.ui_token);
            dic1.Add("ui_pwd", mUserInfoModel.ui_pwd);
            // A negative permission id leaves the column out of the insert, so the row gets
            // whatever the table assigns to an omitted column; 0 and above are written as given.
            if (mUserInfoModel.ui_permission_id >= 0)
            {
                dic1.Add("ui_permission_id", mUserInfoModel.ui_permission_id);
            }
            int result = dataHelper.InsertRecord("UserInfo", dic1);
            return result;
        }

        /// <summary>
        /// With a name, returns the first row with that name. With the default empty name, no
        /// condition and no parameters are passed, so the first row the helper returns is used.
        /// Only ui_id and ui_name are filled, and the result is null when nothing matches.
        /// </summary>
        public UserInfoModel? GetTop1Model(string ui_name = "")
        {
            Dictionary<string, object>? dicParameters = new Dictionary<string, object>();
            string condition = "";
            if (ui_name != "")
            {
                dicParameters.Add("ui_name", ui_name);
                condition = "ui_name=@ui_name";
            }
            else
            {
                dicParameters = null;

            }
            DataTable dt = dataHelper.QueryTop1Record("UserInfo", condition, dicParameters);
            UserInfoModel mUserInfoModel = null;
            if (dt.Rows.Count > 0)
            {
                mUserInfoModel = new UserInfoModel();
                mUserInfoModel.ui_id = dt.Rows[0]["ui_id"].ToString();
                mUserInfoModel.ui_name = dt.Rows[0]["ui_name"].ToString();
            }
            return mUserInfoModel;
        }
        /// <summary>
        /// Returns the first row with ui_permission_id 1, filled with id, token and name, or null
        /// if there is none. The condition has no parameters, hence the null dictionary.
        /// </summary>
        public UserInfoModel? GetAdminModel()
        {
            Dictionary<string, object>? dicParameters = new Dictionary<string, object>();
            string condition = "ui_permission_id=1";
            dicParameters = null;


            DataTable dt = dataHelper.QueryTop1Record("UserInfo", condition, dicParameters);
            UserInfoModel mUserInfoModel = null;
            if (dt.Rows.Count > 0)
            {
                mUserInfoModel = new UserInfoModel();

                mUserInfoModel.ui_id = dt.Rows[0]["ui_id"].ToString();
                mUserInfoModel.ui_token = dt.Rows[0]["ui_token"].ToString();
                mUserInfoModel.ui_name = dt.Rows[0]["ui_name"].ToString();

            }
            return mUserInfoModel;
        }

        /// <summary>
        /// 将使用旧权限ID的用户改为新的权限ID
        /// </summary>
        /// <param name="old_pl_id">需要修改的权限ID</param>
        /// <param name="new_pl_id">用来替换的权限ID</param>
        /// <returns></returns>
        public int UpdatePermissionId(int old_pl_id, int new_pl_id)
        {
            Dictionary<string, object> dicParameters_forUpdate = new Dictionary<string, object>();
            dicParameters_forUpdate.Add("old_pl_id", old_pl_id);
            dicParameters_forUpdate.Add("new_pl_id", new_pl_id);

            string sql = @"update UserInfo set ui_permission_id=@new_pl_id where ui_permission_id=@old_pl_id";

            int rt = dataHelper.UpdateRecords(dicParameters_forUpdate, sql);
            return rt;
        }
        /// <summary>
        /// Removes the row with this id.
        /// </summary>
        public int Delete(int ui_id)
        {

            Dictionary<string, object>? dicParameters = new Dictionary<string, object>();
            dicParameters.Add("ui_id", ui_id);
            int rt = dataHelper.DeleteRecords("UserInfo", "ui_id=@ui_id", dicParameters);
            return rt;
        }
        /// <summary>
        /// 修改权限ID
        /// </summary>
        /// <param name="ui_id"></param>
        /// <param name="ui_permission_id"></param>
        /// <returns></returns>
        public int SetPermission(int ui_id, int ui_permission_id)
        {
            Dictionary<string, object> dicParameters_forUpdate = new Dictionary<string, object>();
            dicParameters_forUpdate.Add("ui_id", ui_id);
            dicParameters_forUpdate.Add("ui_permission_id", ui_permission_id);

            string sql = @"update UserInfo set ui_permission_id=@ui_permission_id where ui_id=@ui_id";

            int rt = dataHelper.UpdateRecords(dicParameters_forUpdate, sql);
            return rt;
        }
        /// <summary>
        /// 修改背景图
        /// </summary>
        /// <param name="ui_id"></param>
        /// <param name="ui_website_bg"></param>
        /// <returns></returns>
        public int SetBg(int ui_id, string ui_website_bg)
        {
            Dictionary<string, object> dicParameters_forUpdate = new Dictionary<string, object>();
            dicParameters_forUpdate.Add("ui_id", ui_id);
            dicParameters_forUpdate.Add("ui_website_bg", ui_website_bg);

            string sql = @"update UserInfo set ui_website_bg=@ui_website_bg where ui_id=@ui_id";

            int rt = dataHelper.UpdateRecords(dicParameters_forUpdate, sql);
            return rt;
        }
        /// <summary>
        /// 重置管理员账号
        /// </summary>
        /// <param name="name"></param>
        /// <param name="pwd"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public int ResetManagerCount(string name, string pwd, string token)
        {
            Dictionary<string, object> dicParameters_forUpdate = new Dictionary<string, object>();
            dicParameters_forUpdate.Add("ui_name", name);
            dicParameters_forUpdate.Add("ui_pwd", pwd);
            dicParameters_forUpdate.Add("ui_token", token);

            string sql = @"update UserInfo set ui_name=@ui_name,ui_pwd=@ui_pwd,ui_token=@ui_token,ui_permission_id=1 where ui_id=1";

            int rt = dataHelper.UpdateRecords(dicParameters_forUpdate, sql);
            return rt;
        }
        /// <summary>
        /// 登出账号
        /// </summary>
        /// <param name="ui_token"></param>
        /// <returns></returns>
        public int LoginOut(string ui_token)
        {
            Dictionary<string, object> dicParameters_forUpdate = new Dictionary<string, object>();
            dicParameters_forUpdate.Add("ui_token", ui_token);

            string sql = @"update UserInfo set ui_token='' where ui_token=@ui_token";

            int rt = dataHelper.UpdateRecords(dicParameters_forUpdate, sql);
            return rt;
        }
        /// <summary>
        /// 根据网站的用户名密码登录
        /// </summary>
        /// <param name="ui_name"></param>
        /// <param name="ui_pwd"></param>
        /// <param name="ui_token"></param>
        /// <returns></returns>
        public UserInfoModel? Login(string ui_name, string ui_pwd, string ui_token)
        {
            Dictionary<string, object>? dicParameters = new Dictionary<string, object>();
            string condition = "";

            dicParameters.Add("ui_name", ui_name);
            dicParameters.Add("ui_pwd", ui_pwd);
            condition = "ui_name=@ui_name and ui_pwd=@ui_pwd";


            DataTable dt = dataHelper.QueryTop1Record("UserInfo", condition, dicParameters);
            UserInfoModel mUserInfoModel = null;
            if (dt.Rows.Count > 0)
            {
                mUserInfoModel = new UserInfoModel();

                mUserInfoModel.ui_id = dt.Rows[0]["ui_id"].ToString();
                mUserInfoModel.ui_name = dt.Rows[0]["ui_name"].ToString();
                // An empty token leaves the stored token unchanged, and the returned model then
                // has no token. A token already stored is kept, so the account's other signed-in
                // devices stay signed in; the new one is stored only when none is (after a logout).
                if (!string.IsNullOrEmpty(ui_token))
                {
                    string storedToken = dt.Rows[0]["ui_token"].ToString();
                    if (!string.IsNullOrEmpty(storedToken)) ui_token = storedToken;
                    mUserInfoModel.ui_token = ui_token;
                    //修改token
                    string condition_update = @"ui_id=@ui_id";
                    Dictionary<string, object>? dicParameters_forUpdate = new Dictionary<string, object>();
                    dicParameters_forUpdate.Add("ui_token", ui_token);
                    Dictionary<string, object>? dicParameters_forCondition = new Dictionary<string, object>();
                    dicParameters_forCondition.Add("ui_id", mUserInfoModel.ui_id);
                    // Uses the helper overload that takes separate set and condition dictionaries;
                    // the id is passed as the string read from the row.
                    dataHelper.UpdateRecords("UserInfo", dicParameters_forUpdate, dicParameters_forCondition, condition_update);
                }
            }
            return mUserInfoModel;
        }
        /// <summary>
        /// Lists every user with ui_id above 0, lowest permission id first. Each entry carries id,
        /// name, permission id, last login time and the permission text from PermissionUtil. The
        /// permission list is fetched once before the loop and reused for every row.
        /// </summary>
        public List<UserInfoModel> GetList()
        {

            DataTable dt = dataHelper.QueryRecords("UserInfo", "ui_id>0 order by ui_permission_id asc", null);
            List<UserInfoModel> lst = new List<UserInfoModel>();
            List<PermissionListModel> lstPermissions = mPermissionListDAL.GetList();
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The value goes through ToString, so a NULL permission column becomes an
                    // empty string and Convert.ToInt32 throws FormatException.
                    int ui_permission_id = Convert.ToInt32(dt.Rows[i]["ui_permission_id"].ToString());
                    UserInfoModel mUserInfoModel = new UserInfoModel();
                    mUserInfoModel.ui_id = dt.Rows[i]["ui_id"].ToString();
                    mUserInfoModel.ui_name = dt.Rows[i]["ui_name"].ToString();
                    mUserInfoModel.ui_permission_id = ui_permission_id;
                    mUserInfoModel.ui_login_time = dt.Rows[i]["ui_login_time"].ToString();
                    string perm = PermissionUtil.GetPermission(ui_permission_id, lstPermissions);
                    mUserInfoModel.ui_permission = perm;

                    lst.Add(mUserInfoModel);
                }

            }

            return lst;

        }
        /// <summary>
        /// Finds the user for a token and returns id, name, token, background and permission id, or
        /// null. The ui_token&lt;&gt;'' guard stops an empty token from matching signed-out rows,
        /// whose token LoginOut and ResetPwd set to ''.
        /// </summary>
        public UserInfoModel? GetModel(string Token)
        {

            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("ui_token", Token);
            DataTable dt = dataHelper.QueryRecords("UserInfo", "ui_token=@ui_token and ui_token<>''", p);
            UserInfoModel mUserInfoModel = null;
            if (dt.Rows.Count > 0)
            {
                mUserInfoModel = new UserInfoModel();
                mUserInfoModel.ui_id = dt.Rows[0]["ui_id"].ToString();
                mUserInfoModel.ui_name = dt.Rows[0]["ui_name"].ToString();
                mUserInfoModel.ui_token = dt.Rows[0]["ui_token"].ToString();
                mUserInfoModel.ui_website_bg = dt.Rows[0]["ui_website_bg"].ToString();
                mUserInfoModel.ui_permission_id = Convert.ToInt32(dt.Rows[0]["ui_permission_id"].ToString());

            }
            return mUserInfoModel;
        }
        /// <summary>
        /// Looks a user up by id and fills id, name, token and permission id; the background is not
        /// read here.
        /// </summary>
        public UserInfoModel? GetModelWithId(int ui_id)
        {

            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add("ui_id", ui_id);

            DataTable dt = dataHelper.QueryRecords("UserInfo", "ui_id=@ui_id", p);

            UserInfoModel mUserInfoModel = null;
            if (dt.Rows.Count > 0)
            {
                mUserInfoModel = new UserInfoModel();
                mUserInfoModel.ui_id = dt.Rows[0]["ui_id"].ToString();
                mUserInfoModel.ui_name = dt.Rows[0]["ui_name"].ToString();
                mUserInfoModel.ui_token = dt.Rows[0]["ui_token"].ToString();
                mUserInfoModel.ui_permission_id = Convert.ToInt32(dt.Rows[0]["ui_permission_id"].ToString());

            }
            return mUserInfoModel;
        }
        /// <summary>
        /// Sets the password and clears the token in one statement, so a session using the old
        /// token no longer resolves through GetModel.
        /// </summary>
        public int ResetPwd(int ui_id, string pwd)
        {

            //修改信息
            Dictionary<string, object> dicParameters_forUpdate = new Dictionary<string, object>();
            dicParameters_forUpdate.Add("ui_id", ui_id);
            dicParameters_forUpdate.Add("ui_pwd", pwd);

            string sql = @"update UserInfo set ui_pwd=@ui_pwd,ui_token='' where ui_id=@ui_id";

            int rt = dataHelper.UpdateRecords(dicParameters_forUpdate, sql);
            return rt;


        }

        /// <summary>
        /// Passes only when exactly one row has this id, this token and permission 1; otherwise it
        /// throws UnauthorizedAccessException. It runs on the caller's transaction, so it can come
        /// before writes in that same transaction.
        /// </summary>
        public void ValidateVoiceWriteUser(int userId, string token, Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束"))
                .CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "SELECT COUNT(*) FROM UserInfo WHERE ui_id=@id AND ui_token=@token AND ui_permission_id=1";
            c.Parameters.AddWithValue("@id", userId);
            c.Parameters.AddWithValue("@token", token);
            if (Convert.ToInt32(c.ExecuteScalar()) != 1) throw new UnauthorizedAccessException("NAS登录或语音控制权限已失效");
        }

        /// <summary>
        /// Finds the voice-write owner: a row with the mode on, an expiry later than now in Unix
        /// milliseconds, permission 1 and a non-empty token. If several rows qualify, the lowest
        /// ui_id wins; if none do, the result is null. Enabled is set to true because the query
        /// matches only enabled rows.
        /// </summary>
        public VoiceWriteStateModel? GetActiveVoiceWrite(Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束"))
                .CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "SELECT ui_id,ui_talk_session,ui_talk_expires_utc FROM UserInfo "
                + "WHERE ui_talk_to_computer=1 AND ui_talk_expires_utc>@now AND ui_permission_id=1 AND ui_token<>'' ORDER BY ui_id LIMIT 1";
            c.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            using var r = c.ExecuteReader();
            if (!r.Read()) return null;
            return new VoiceWriteStateModel
            {
                Enabled = true,
                UserId = Convert.ToInt32(r["ui_id"]),
                SessionId = (string)r["ui_talk_session"],
                ExpiresUtc = Convert.ToInt64(r["ui_talk_expires_utc"])
            };
        }

        /// <summary>
        /// Writes the mode flag (1 or 0), session and expiry for one user, and clears any stored
        /// content in the same statement. GetActiveVoiceWrite compares expiresUtc with Unix
        /// milliseconds, so now plus 60000 keeps the mode active for one minute. Throws
        /// InvalidOperationException unless exactly one row changed.
        /// </summary>
        public void SetVoiceWriteMode(int userId, string sessionId, bool enabled, long expiresUtc,
            Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束"))
                .CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "UPDATE UserInfo SET ui_talk_to_computer=@enabled,ui_talk_session=@session,"
                + "ui_talk_expires_utc=@expires,ui_talk_content='' WHERE ui_id=@id";
            c.Parameters.AddWithValue("@enabled", enabled ? 1 : 0);
            c.Parameters.AddWithValue("@session", sessionId);
            c.Parameters.AddWithValue("@expires", expiresUtc);
            c.Parameters.AddWithValue("@id", userId);
            if (c.ExecuteNonQuery() != 1) throw new InvalidOperationException("NAS用户不存在");
        }

        /// <summary>
        /// Stores content for one user. The changed-row count is not checked, so an unknown id
        /// changes nothing and raises no error.
        /// </summary>
        public void SetVoiceWriteContent(int userId, string content,
            Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束"))
                .CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "UPDATE UserInfo SET ui_talk_content=@content WHERE ui_id=@id";
            c.Parameters.AddWithValue("@content", content);
            c.Parameters.AddWithValue("@id", userId);
            c.ExecuteNonQuery();
        }

        /// <summary>
        /// Turns off voice write on enabled rows that GetActiveVoiceWrite would reject: expiry at
        /// or before now, a permission other than 1, or an empty token. Each such row is reset to
        /// mode 0, empty content and session, and expiry 0.
        /// </summary>
        public void ExpireVoiceWrite(Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束"))
                .CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "UPDATE UserInfo SET ui_talk_to_computer=0,ui_talk_content='',"
                + "ui_talk_session='',ui_talk_expires_utc=0 "
                + "WHERE ui_talk_to_computer=1 AND (ui_talk_expires_utc<=@now "
                + "OR ui_permission_id<>1 OR ui_token='')";
            c.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            c.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears voice-write state on every row, whatever its expiry or permission. The WHERE
        /// skips only rows whose flag, content and session are already clear, so a leftover
        /// non-zero expiry alone does not select a row.
        /// </summary>
        public void ResetVoiceWrite(Microsoft.Data.Sqlite.SqliteTransaction transaction)
        {
            using var c = (transaction.Connection ?? throw new InvalidOperationException("事务已结束"))
                .CreateCommand();
            c.Transaction = transaction;
            c.CommandText = "UPDATE UserInfo SET ui_talk_to_computer=0,ui_talk_content='',"
                + "ui_talk_session='',ui_talk_expires_utc=0 "
                + "WHERE ui_talk_to_computer<>0 OR ui_talk_content<>'' OR ui_talk_session<>''";
            c.ExecuteNonQuery();
        }

        /// <summary>
        /// Checks for an active voice-write owner without a caller's transaction. It opens its own
        /// connection from the helper's connection string with a default command timeout of 2
        /// seconds. It also starts a transaction because GetActiveVoiceWrite requires one. The
        /// transaction is disposed without a commit, which simply ends it because nothing was
        /// written.
        /// </summary>
        public bool HasActiveVoiceWrite()
        {
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(dataHelper._connectionString)
            {
                DefaultTimeout = 2
            };
            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
            connection.Open();
            using var transaction = connection.BeginTransaction();
            return GetActiveVoiceWrite(transaction) is not null;
        }

    }
}
