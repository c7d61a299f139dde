/*
 * Income-category business layer that forwards listing, saving and usability checks straight to an
 * IncomeCategoryDAL built from the given helper, with no validation of its own.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;
/// <summary>
/// 收入类型业务逻辑
/// </summary>
public class IncomeCategoryBLL {
    private readonly IncomeCategoryDAL _mIncomeCategoryDALCategory;
    public IncomeCategoryBLL(DataHelper20251029 helper) {
        _mIncomeCategoryDALCategory = new IncomeCategoryDAL(helper);
    }
    /// <summary>
    /// userId defaults to 0 when omitted; what 0 selects is left to the data layer.
    /// </summary>
    public List<IncomeCategoryModel> GetList(int userId = 0) {
        return _mIncomeCategoryDALCategory.GetList(userId);
    }
    public LedgerCategorySaveResponse Save(LedgerCategoryRequest request, int userId) {
        return _mIncomeCategoryDALCategory.Save(request, userId);
    }
    /// <summary>
    /// previousId defaults to 0 and is passed on unchanged.
    /// </summary>
    public bool CanUse(int id, int userId, int previousId = 0) {
        return _mIncomeCategoryDALCategory.CanUse(id, userId, previousId);
    }
}
