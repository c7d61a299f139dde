/*
 * Manages journal types through JournalTypeDAL and, when a type is deleted, also removes the
 * journals of that type through JournalDAL.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class JournalTypeBLL
    {
        DataHelper20251029 dataHelper;
        JournalTypeDAL mJournalTypeDAL;
        JournalDAL mJournalDAL;


        public JournalTypeBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;

            mJournalTypeDAL = new JournalTypeDAL(dataHelper);
            mJournalDAL = new JournalDAL(dataHelper);
        }

        public int Insert(JournalTypeModel m)
        {
            return mJournalTypeDAL.Insert(m);
        }

        public int Change(JournalTypeModel m)
        {
            return mJournalTypeDAL.Change(m);
        }

        public JournalTypeModel GetModel(int jt_id, int jt_user_id)
        {
            return mJournalTypeDAL.GetModel(jt_id, jt_user_id);
        }

        public List<JournalTypeModel> GetList(int jt_user_id)
        {
            return mJournalTypeDAL.GetList(jt_user_id);
        }

        public int Del(int jt_id)
        {
            // Journals of the type are deleted only when the type delete affected at least one
            // row. The two deletes are separate calls, and the caller receives the type delete's
            // count.
            int itemp_id = mJournalTypeDAL.Del(jt_id);
            if (itemp_id > 0)
            {
                mJournalDAL.DelForType(jt_id);
            }
            return itemp_id;
        }
    }
}
