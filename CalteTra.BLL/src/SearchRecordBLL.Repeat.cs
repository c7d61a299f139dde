/*
 * Stores search keywords, skipping any that duplicate an existing keyword and type.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class SearchRecordBLL
    {
        DataHelper20251029 dataHelper;

        private SearchRecordDAL mSearchRecordDAL;

        public SearchRecordBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mSearchRecordDAL = new SearchRecordDAL(this.dataHelper);
        }
        /// <summary>
        /// Returns -1 when GetModel finds a record with the same sr_kw and sr_type; otherwise
        /// returns the DAL insert result.
        /// </summary>
        public int Insert(SearchRecordModel m)
        {
            int rst = -1;
            if (this.mSearchRecordDAL.GetModel(m.sr_kw, m.sr_type) == null)
            {
                rst = this.mSearchRecordDAL.Insert(m);
            }

            return rst;
        }
    }
}
