/*
 * Passes one user's accounting-object reads and writes straight to AccountingObjectDAL. The only
 * logic of its own is GetOrCreate, which looks a record up by user and name and inserts one when
 * the lookup finds nothing.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class AccountingObjectBLL
    {
        /// <summary>
        /// Built once in the constructor from the caller's data helper, and every method below
        /// delegates to it.
        /// </summary>
        private AccountingObjectDAL mAccountingObjectDAL;
        public AccountingObjectBLL(DataHelper20251029 mdataHelper)
        {
            mAccountingObjectDAL = new AccountingObjectDAL(mdataHelper);
        }

        public int Insert(AccountingObjectModel m) { return mAccountingObjectDAL.Insert(m); }

        public int Change(AccountingObjectModel m) { return mAccountingObjectDAL.Change(m); }

        public int Del(int ao_id, int ao_user_id) { return mAccountingObjectDAL.Del(ao_id, ao_user_id); }

        public AccountingObjectModel GetModel(int ao_id, int ao_user_id) { return mAccountingObjectDAL.GetModel(ao_id, ao_user_id); }

        public AccountingObjectModel GetModel(int ao_user_id, string ao_name) { return mAccountingObjectDAL.GetModel(ao_user_id, ao_name); }

        public List<AccountingObjectModel> GetList(int ao_user_id) { return mAccountingObjectDAL.GetList(ao_user_id); }

        /// <summary>获取指定名称的交易对象，不存在则自动创建</summary>
        public AccountingObjectModel GetOrCreate(int ao_user_id, string ao_name)
        {
            // The lookup comes first, so an existing record is returned without any write.
            AccountingObjectModel model = GetModel(ao_user_id, ao_name);
            if (model != null) return model;

            model = new AccountingObjectModel();
            model.ao_user_id = ao_user_id;
            model.ao_name = ao_name;
            // The value Insert returns is not checked. The row is read back by the same user and
            // name so the caller gets the stored record, and the result is null if that read finds
            // nothing.
            Insert(model);
            return GetModel(ao_user_id, ao_name);
        }
    }
}
