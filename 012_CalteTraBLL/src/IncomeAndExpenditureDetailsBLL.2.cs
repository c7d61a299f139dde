using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class IncomeAndExpenditureDetailsBLL
    {
        DataHelper20251029 dataHelper;
        IncomeAndExpenditureDetailsDAL mIncomeAndExpenditureDetailsDAL;

        public IncomeAndExpenditureDetailsBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;

            mIncomeAndExpenditureDetailsDAL = new IncomeAndExpenditureDetailsDAL(dataHelper);
        }


        public int Insert(IncomeAndExpenditureDetailsModel m)
        {
            return mIncomeAndExpenditureDetailsDAL.Insert(m);
        }

        public int Change(IncomeAndExpenditureDetailsModel m)
        {
            return mIncomeAndExpenditureDetailsDAL.Change(m);
        }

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
