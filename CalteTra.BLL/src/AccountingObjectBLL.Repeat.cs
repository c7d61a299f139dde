/*
 * Wraps the accounting-object data layer for one data helper. Each method forwards to the DAL
 * built in the constructor, and GetOrCreate combines the name lookup with Insert.
 */
using CalteTra.DAL;
using CalteTra.Model;
using System.Collections.Generic;
namespace CalteTra.BLL
{
    public class AccountingObjectBLL
    {
        private AccountingObjectDAL mAccountingObjectDAL;
        public AccountingObjectBLL(DataHelper20251029 mdataHelper){ mAccountingObjectDAL=new AccountingObjectDAL(mdataHelper); }
        public int Insert(AccountingObjectModel m) { return mAccountingObjectDAL.Insert(m); }
        public int Change(AccountingObjectModel m) { return mAccountingObjectDAL.Change(m); }
        public int Del(int ao_id,int ao_user_id) { return mAccountingObjectDAL.Del(ao_id,ao_user_id); }
        public AccountingObjectModel GetModel(int ao_id,int ao_user_id) { return mAccountingObjectDAL.GetModel(ao_id,ao_user_id); }
        public AccountingObjectModel GetModel(int ao_user_id,string ao_name) { return mAccountingObjectDAL.GetModel(ao_user_id,ao_name); }
        public List<AccountingObjectModel> GetList(int ao_user_id) { return mAccountingObjectDAL.GetList(ao_user_id); }
        public AccountingObjectModel GetOrCreate(int ao_user_id,string ao_name)
        {
            // Looks up by user and name first and inserts only on a miss, so repeated calls for
            // the same name reuse one row.
            var m=GetModel(ao_user_id,ao_name);
            if(m!=null) return m;
            m=new AccountingObjectModel();
            m.ao_user_id=ao_user_id;
            m.ao_name=ao_name;
            Insert(m);
            // The row is read back by user and name instead of trusting Insert's return value, so
            // the caller gets the values the database filled in; on a failed insert the result is
            // whatever this second lookup yields.
            return GetModel(ao_user_id,ao_name);
        }
    }
}
