/*
 * Wraps one IncomeCategoryDAL built from the given helper. Listing, saving and use-checking of
 * category records each forward their arguments to that DAL and return its result unchanged, with
 * no checks added at this layer.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class IncomeCategoryBLL
    {
        private readonly IncomeCategoryDAL _mIncomeCategoryDALCategory;

        public IncomeCategoryBLL(DataHelper20251029 helper)
        {
            _mIncomeCategoryDALCategory = new IncomeCategoryDAL(helper);
        }

        public List<IncomeCategoryModel> GetList(int userId = 0)
        {
            return _mIncomeCategoryDALCategory.GetList(userId);
        }

        public LedgerCategorySaveResponse Save(LedgerCategoryRequest request, int userId)
        {
            return _mIncomeCategoryDALCategory.Save(request, userId);
        }

        public bool CanUse(int id, int userId, int previousId = 0)
        {
            return _mIncomeCategoryDALCategory.CanUse(id, userId, previousId);
        }
    }
}
