/*
 * Expense-category business layer that forwards listing, saving and usability checks straight to
 * an ExpenseCategoryDAL built from the given helper; no validation happens here.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;
/// <summary>
/// 支出类型业务逻辑
/// </summary>
public class ExpenseCategoryBLL
{
    private readonly ExpenseCategoryDAL _mExpenseCategoryDALCategory;
    public ExpenseCategoryBLL(DataHelper20251029 helper)
    {
        _mExpenseCategoryDALCategory = new ExpenseCategoryDAL(helper);
    }
    /// <summary>
    /// userId defaults to 0 when omitted; what 0 selects is decided by the data layer.
    /// </summary>
    public List<ExpenseCategoryModel> GetList(int userId = 0)
    {
        return _mExpenseCategoryDALCategory.GetList(userId);
    }
    public LedgerCategorySaveResponse Save(LedgerCategoryRequest request, int userId)
    {
        return _mExpenseCategoryDALCategory.Save(request, userId);
    }
    /// <summary>
    /// previousId defaults to 0 and is handed on unchanged.
    /// </summary>
    public bool CanUse(int id, int userId, int previousId = 0)
    {
        return _mExpenseCategoryDALCategory.CanUse(id, userId, previousId);
    }
}
