/*
 * Passes expense category listing, saving and usage checks straight to ExpenseCategoryDAL. When
 * the caller leaves them out, GetList's userId and CanUse's previousId are 0.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class ExpenseCategoryBLL
    {
        readonly ExpenseCategoryDAL _mExpenseCategoryDALCategory;

        public ExpenseCategoryBLL(DataHelper20251029 helper)
        {
            _mExpenseCategoryDALCategory = new ExpenseCategoryDAL(helper);
        }

        public List<ExpenseCategoryModel> GetList(int userId = 0) => _mExpenseCategoryDALCategory.GetList(userId);
        public LedgerCategorySaveResponse Save(LedgerCategoryRequest request, int userId) => _mExpenseCategoryDALCategory.Save(request, userId);
        public bool CanUse(int id, int userId, int previousId = 0) => _mExpenseCategoryDALCategory.CanUse(id, userId, previousId);
    }
}
