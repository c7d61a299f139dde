/*
 * Thin layer over JournalDAL for journal entries: inserts, edits, view counts, per-user totals,
 * lookups, listings and deletion pass straight through, with an owner filter added on one lookup.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class JournalBLL
    {
        DataHelper20251029 dataHelper;
        JournalDAL mJournalDAL;


        public JournalBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;

            mJournalDAL = new JournalDAL(dataHelper);

        }

        public int Insert(JournalModel m)
        {
            return mJournalDAL.Insert(m);
        }

        public int Change(JournalModel m)
        {
            return mJournalDAL.Change(m);
        }

        public int UpdateViewTimes(int j_id)
        {
            return mJournalDAL.UpdateViewTimes(j_id);
        }

        public JournalSumModel GetSumInfo(int j_user_id)
        {
            return mJournalDAL.GetSumInfo(j_user_id);
        }

        public JournalModel GetModel(int j_id)
        {
            return mJournalDAL.GetModel(j_id);
        }

        /// <summary>
        /// 只返回该用户自己的日志，其他用户的日志返回null
        /// </summary>
        public JournalModel GetModel(int j_id, int j_user_id)
        {
            // A missing entry also gives null, so callers cannot tell it apart from an entry owned
            // by another user.
            JournalModel m = mJournalDAL.GetModel(j_id);
            return m != null && m.j_user_id == j_user_id ? m : null;
        }

        public List<JournalModel> GetList(PageInfo pi)
        {
            return mJournalDAL.GetList(pi);
        }
        /// <summary>
        /// This overload lists by journal type id, not by user.
        /// </summary>
        public List<JournalModel> GetList(int j_jt_id)
        {
            return mJournalDAL.GetList(j_jt_id);
        }

        public int Del(int j_id)
        {
            return mJournalDAL.Del(j_id);
        }
    }
}
