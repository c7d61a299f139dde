/*
 * Business-layer facade for business attachments. Every method passes its arguments unchanged to a
 * BusinessAttachmentDAL created over the given data helper and returns that call's result, adding
 * no checks of its own.
 */
using CalteTra.DAL;
using CalteTra.Model;
using System.Collections.Generic;
namespace CalteTra.BLL
{
    public class BusinessAttachmentBLL
    {
        /// <summary>
        /// Created once in the constructor, so all calls on one instance share the same data
        /// helper.
        /// </summary>
        private BusinessAttachmentDAL mBusinessAttachmentDAL;
        public BusinessAttachmentBLL(DataHelper20251029 mdataHelper){ mBusinessAttachmentDAL=new BusinessAttachmentDAL(mdataHelper); }
        public int Insert(BusinessAttachmentModel m) { return mBusinessAttachmentDAL.Insert(m); }
        public int Bind(int ba_id,int ba_user_id,string ba_module,int ba_business_id) { return mBusinessAttachmentDAL.Bind(ba_id,ba_user_id,ba_module,ba_business_id); }
        public int SetStatus(int ba_id,int ba_status) { return mBusinessAttachmentDAL.SetStatus(ba_id,ba_status); }
        public BusinessAttachmentModel GetModel(int ba_user_id,string ba_module,string ba_original_path) { return mBusinessAttachmentDAL.GetModel(ba_user_id,ba_module,ba_original_path); }
        public List<BusinessAttachmentModel> GetList(int ba_user_id,string ba_module,int ba_business_id) { return mBusinessAttachmentDAL.GetList(ba_user_id,ba_module,ba_business_id); }
        public List<BusinessAttachmentModel> GetPendingList(int ba_user_id) { return mBusinessAttachmentDAL.GetPendingList(ba_user_id); }
        /// <summary>
        /// beforeTime is passed on as a string; nothing here parses or checks it, so its format is
        /// whatever the data layer expects.
        /// </summary>
        public List<BusinessAttachmentModel> GetTemporaryList(int ba_user_id,string beforeTime) { return mBusinessAttachmentDAL.GetTemporaryList(ba_user_id,beforeTime); }
        /// <summary>
        /// The three arguments go through as given, so which rows count as other references is
        /// decided entirely in the data layer.
        /// </summary>
        public int GetOtherReferenceCount(int ba_id,int ba_user_id,string ba_original_path) { return mBusinessAttachmentDAL.GetOtherReferenceCount(ba_id,ba_user_id,ba_original_path); }
        public int Delete(int ba_id) { return mBusinessAttachmentDAL.Delete(ba_id); }
    }
}
