/*
 * Passes business-attachment work to BusinessAttachmentDAL, one call per method, with no checks of
 * its own. This covers inserting, binding an attachment to a business record by module and id,
 * changing status, lookups by original path or by business record, pending and temporary listings,
 * counting references and deleting. The reference count leaves out the given record id, so a
 * caller can see whether other attachment rows still use the same path before removing the
 * physical file.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class BusinessAttachmentBLL
    {
        /// <summary>
        /// Created in the constructor from the shared data helper and used by every method.
        /// </summary>
        private BusinessAttachmentDAL mBusinessAttachmentDAL;

        public BusinessAttachmentBLL(DataHelper20251029 mdataHelper)
        {
            mBusinessAttachmentDAL = new BusinessAttachmentDAL(mdataHelper);
        }

        public int Insert(BusinessAttachmentModel m) { return mBusinessAttachmentDAL.Insert(m); }
        /// <summary>
        /// Binding is keyed by attachment id and user id, so the DAL receives the owner together
        /// with the target module and business id.
        /// </summary>
        public int Bind(int ba_id, int ba_user_id, string ba_module, int ba_business_id) { return mBusinessAttachmentDAL.Bind(ba_id, ba_user_id, ba_module, ba_business_id); }
        public int SetStatus(int ba_id, int ba_status) { return mBusinessAttachmentDAL.SetStatus(ba_id, ba_status); }
        public BusinessAttachmentModel GetModel(int ba_user_id, string ba_module, string ba_original_path) { return mBusinessAttachmentDAL.GetModel(ba_user_id, ba_module, ba_original_path); }
        public List<BusinessAttachmentModel> GetList(int ba_user_id, string ba_module, int ba_business_id) { return mBusinessAttachmentDAL.GetList(ba_user_id, ba_module, ba_business_id); }

        /// <summary>列出用户已上传但尚未绑定业务自动清理过的附件（用于页面加载时清理未保存项）</summary>
        public List<BusinessAttachmentModel> GetPendingList(int ba_user_id) { return mBusinessAttachmentDAL.GetPendingList(ba_user_id); }

        /// <summary>列出早于指定时间的临时附件（启动定时清理过期临时附件）</summary>
        public List<BusinessAttachmentModel> GetTemporaryList(int ba_user_id, string beforeTime) { return mBusinessAttachmentDAL.GetTemporaryList(ba_user_id, beforeTime); }

        /// <summary>统计除指定记录外仍引用该路径的业务组件附件数（用于判断是否可同步删除物理文件）</summary>
        public int GetOtherReferenceCount(int ba_id, int ba_user_id, string ba_original_path) { return mBusinessAttachmentDAL.GetOtherReferenceCount(ba_id, ba_user_id, ba_original_path); }

        /// <summary>
        /// Deletes by attachment id only; no user id is passed, unlike most other calls here.
        /// </summary>
        public int Delete(int ba_id) { return mBusinessAttachmentDAL.Delete(ba_id); }
    }
}
