/*
 * Passes single-record lookup, paged listing and deletion of income and expenditure detail records
 * straight to the DAL of this partial class, with no checks of its own.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public partial class IncomeAndExpenditureDetailsBLL
    {
        public IncomeAndExpenditureDetailsModel GetModel(int iaed_id)
        {
            return mIncomeAndExpenditureDetailsDAL.GetModel(iaed_id);
        }

        public List<IncomeAndExpenditureDetailsModel> GetList(PageInfo pi)
        {
            return mIncomeAndExpenditureDetailsDAL.GetList(pi);
        }

        public int Del(int iaed_id)
        {
            return mIncomeAndExpenditureDetailsDAL.Del(iaed_id);
        }
    }
}
