/*
 * Stores search records, adding a keyword and type pair only when no record with that same pair
 * exists yet.
 */
using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.DAL;
namespace CalteTra.BLL
{
    public class SearchRecordBLL
    {
        DataHelper20251029 dataHelper;
        SearchRecordDAL mSearchRecordDAL;
        public SearchRecordBLL(DataHelper20251029 mdataHelper)
        {

            dataHelper = mdataHelper;
            mSearchRecordDAL = new SearchRecordDAL(dataHelper);
        }

        public int Insert(SearchRecordModel m)
        {
            // Stays -1 when a record with the same sr_kw and sr_type already exists; otherwise it
            // becomes the DAL insert result.
            int iResult = -1;
            SearchRecordModel mSearchRecordModel = mSearchRecordDAL.GetModel(m.sr_kw, m.sr_type);
            if (mSearchRecordModel == null)
            {
                iResult = mSearchRecordDAL.Insert(m);
            }

            return iResult;
        }
    }
}
