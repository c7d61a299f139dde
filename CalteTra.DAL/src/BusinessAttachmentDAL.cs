/*
 * Keeps a register of uploaded attachments in the BusinessAttachment table, holding owner, module,
 * business id, original and thumbnail paths, media type and status. A row is usually inserted
 * first with business id 0, then bound to its business record, which sets status 1. Status then
 * selects rows for the other queries: 0 or 1 for path lookup, 1 for lists and reference counts, 0
 * with an older creation time for temporary rows, and 2 or 3 for the pending list. Delete removes
 * a row outright, and GetOtherReferenceCount shows whether other active rows still point at the
 * same original path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class BusinessAttachmentDAL
    {
        // 业务附件表是图片入口的统一登记簿。
        // 登记表保存模块、业务id、原图和缩略图路径，并保证旧业务的附件可以被清理。
        private DataHelper20251029 dataHelper;
        private string TableName = "BusinessAttachment";

        public BusinessAttachmentDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        /// 添加附件记录
        /// 用附件表把返回的原图和缩略图路径登记下来，之后保存业务数据时才可以绑定引用关系
        public int Insert(BusinessAttachmentModel m)
        {
            // Null strings are stored as empty strings, media type defaults to image, and empty
            // timestamps take the current local time. ba_owns_file and ba_status are written as
            // given, and the result is whatever InsertRecordAndGetId returns.
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_user_id", m.ba_user_id);
            values.Add("ba_module", m.ba_module ?? "");
            values.Add("ba_business_id", m.ba_business_id); // 新上传可以先用 0，等业务写入数据层拿到id再绑定
            values.Add("ba_original_path", m.ba_original_path ?? "");
            values.Add("ba_thumbnail_path", m.ba_thumbnail_path ?? "");
            values.Add("ba_media_type", m.ba_media_type ?? "image");
            values.Add("ba_owns_file", m.ba_owns_file);
            values.Add("ba_status", m.ba_status);
            values.Add("ba_create_time", string.IsNullOrEmpty(m.ba_create_time) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : m.ba_create_time);
            values.Add("ba_update_time", string.IsNullOrEmpty(m.ba_update_time) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : m.ba_update_time);
            return dataHelper.InsertRecordAndGetId(TableName, values);
        }

        /// 保存业务表时填写真实id并改为启用
        /// 新图片最开始没有businessId，保存业务表后拿到主键再绑定，其他业务可删除旧登记
        public int Bind(int ba_id, int ba_user_id, string ba_module, int ba_business_id)
        {
            // Matching on user and module as well as ba_id keeps a call from binding a row that
            // belongs to another user or module. Any earlier status is overwritten with 1.
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_business_id", ba_business_id);
            values.Add("ba_status", 1);
            values.Add("ba_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("ba_id", ba_id);
            where.Add("ba_user_id", ba_user_id);
            where.Add("ba_module", ba_module);
            return dataHelper.UpdateRecords(TableName, values, where, "ba_id=@ba_id and ba_user_id=@ba_user_id and ba_module=@ba_module");
        }

        /// <summary>
        /// Finds the row by ba_id only and stamps ba_update_time with the current time.
        /// </summary>
        public int SetStatus(int ba_id, int ba_status)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_status", ba_status);
            values.Add("ba_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("ba_id", ba_id);
            return dataHelper.UpdateRecords(TableName, values, where, "ba_id=@ba_id");
        }

        /// <summary>
        /// Returns the newest row (highest ba_id) for this user, module and original path among
        /// statuses 0 and 1, or null when there is none.
        /// </summary>
        public BusinessAttachmentModel GetModel(int ba_user_id, string ba_module, string ba_original_path)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_user_id", ba_user_id);
            values.Add("ba_module", ba_module);
            values.Add("ba_original_path", ba_original_path);
            DataTable dt = dataHelper.QueryRecords("SELECT * FROM BusinessAttachment WHERE ba_user_id=@ba_user_id and ba_module=@ba_module and ba_original_path=@ba_original_path and ba_status in (0,1) ORDER BY ba_id DESC LIMIT 1", values);
            return dt.Rows.Count == 0 ? null : ToModel(dt.Rows[0]);
        }

        /// <summary>
        /// Only bound rows (status 1) are listed, oldest id first, so attachments come back in
        /// insertion order.
        /// </summary>
        public List<BusinessAttachmentModel> GetList(int ba_user_id, string ba_module, int ba_business_id)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_user_id", ba_user_id);
            values.Add("ba_module", ba_module);
            values.Add("ba_business_id", ba_business_id);
            DataTable dt = dataHelper.QueryRecords("SELECT * FROM BusinessAttachment WHERE ba_user_id=@ba_user_id and ba_module=@ba_module and ba_business_id=@ba_business_id and ba_status=1 ORDER BY ba_id ASC", values);
            return ToList(dt);
        }

        public List<BusinessAttachmentModel> GetPendingList(int ba_user_id)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_user_id", ba_user_id);
            DataTable dt = dataHelper.QueryRecords("SELECT * FROM BusinessAttachment WHERE ba_user_id=@ba_user_id and ba_status in (2,3) ORDER BY ba_id ASC", values);
            return ToList(dt);
        }

        /// <summary>
        /// beforeTime is compared as text. This orders correctly because the timestamps written
        /// here are zero-padded from year down to second, so beforeTime must use the same format.
        /// </summary>
        public List<BusinessAttachmentModel> GetTemporaryList(int ba_user_id, string beforeTime)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_user_id", ba_user_id);
            values.Add("beforeTime", beforeTime);
            DataTable dt = dataHelper.QueryRecords("SELECT * FROM BusinessAttachment WHERE ba_user_id=@ba_user_id and ba_status=0 and ba_create_time<@beforeTime ORDER BY ba_id ASC", values);
            return ToList(dt);
        }

        /// <summary>
        /// Counts the other status-1 rows of the same user that share this original path, leaving
        /// out ba_id itself. 0 means no other bound attachment uses that path, and an empty result
        /// table also yields 0.
        /// </summary>
        public int GetOtherReferenceCount(int ba_id, int ba_user_id, string ba_original_path)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_id", ba_id);
            values.Add("ba_user_id", ba_user_id);
            values.Add("ba_original_path", ba_original_path);
            DataTable dt = dataHelper.QueryRecords("SELECT COUNT(1) AS total FROM BusinessAttachment WHERE ba_id<>@ba_id and ba_user_id=@ba_user_id and ba_original_path=@ba_original_path and ba_status=1", values);
            return dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0]["total"]);
        }

        /// <summary>
        /// Removes the row itself rather than changing its status; nothing in this method touches
        /// files on disk.
        /// </summary>
        public int Delete(int ba_id)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ba_id", ba_id);
            return dataHelper.DeleteRecords(TableName, "ba_id=@ba_id", values);
        }

        private List<BusinessAttachmentModel> ToList(DataTable dt)
        {
            List<BusinessAttachmentModel> list = new List<BusinessAttachmentModel>();
            for (int i = 0; i < dt.Rows.Count; i++)
                list.Add(ToModel(dt.Rows[i]));
            return list;
        }

        /// <summary>
        /// ba_id is read as text, while the integer columns go through Convert.ToInt32, which
        /// throws on a DBNull value.
        /// </summary>
        private BusinessAttachmentModel ToModel(DataRow row)
        {
            return new BusinessAttachmentModel
            {
                ba_id = row["ba_id"].ToString(),
                ba_user_id = Convert.ToInt32(row["ba_user_id"]),
                ba_module = row["ba_module"].ToString(),
                ba_business_id = Convert.ToInt32(row["ba_business_id"]),
                ba_original_path = row["ba_original_path"].ToString(),
                ba_thumbnail_path = row["ba_thumbnail_path"].ToString(),
                ba_media_type = row["ba_media_type"].ToString(),
                ba_owns_file = Convert.ToInt32(row["ba_owns_file"]),
                ba_status = Convert.ToInt32(row["ba_status"]),
                ba_create_time = row["ba_create_time"].ToString(),
                ba_update_time = row["ba_update_time"].ToString()
            };
        }
    }
}
