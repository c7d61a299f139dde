/*
 * Business rules for settlement accounts. Reads pass through to the data layer, CanUse decides
 * whether an account id may be chosen, and Save validates the action and name before the data
 * layer writes and the saved row is read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL;
/// <summary>
/// 结算账户业务逻辑
/// </summary>
public class SettlementAccountBLL
{
    private readonly SettlementAccountDAL dal;
    public SettlementAccountBLL(DataHelper20251029 helper)
    {
        dal = new SettlementAccountDAL(helper);
    }
    public List<SettlementAccountModel> GetList(int userId) => dal.GetList(userId);
    public SettlementAccountModel Get(int id, int userId) => dal.Get(id, userId);
    /// <summary>
    /// 判断账户是否可用
    /// </summary>
    /// <param name="id">账户编号，0 为未选择；-1 为历史文本下拉选项</param>
    /// <param name="userId">当前用户编号</param>
    /// <param name="previousId">允许继续使用的原账户编号</param>
    /// <returns>账户可用返回 true；否则返回 false</returns>
    public bool CanUse(int id, int userId, int previousId = 0)
    {
        if (id == 0) return true;
        if (id < 0) return false;
        var model = dal.Get(id, userId);
        // An account the data layer cannot find for the user is refused; a deleted one stays
        // usable only as the already recorded account, so deleted id 7 passes with previousId 7
        // and fails with previousId 0.
        return model != null && (!model.Deleted || id == previousId);
    }
    public SettlementAccountModel Save(SettlementAccountRequest request, int userId)
    {
        if (userId <= 0) throw new ArgumentException("请先登录");
        if (request.Act != "Add" && request.Act != "Change" && request.Act != "Delete") throw new ArgumentException("参数错误");
        // Ids of zero or less belong to the system cash account, so only Add may come without a
        // positive id.
        if (request.Act != "Add" && request.Id <= 0) throw new ArgumentException("系统现金账户不可修改或删除");
        var name = (request.Name ?? "").Trim();
        // Delete skips the name checks, so an empty name is accepted for it.
        if (request.Act != "Delete")
        {
            if (name.Length == 0 || name.Length > 50 || name.Any(char.IsControl))
                throw new ArgumentException("账户名称须为1至50个字符，不能包含换行等控制字符");
        }
        // The name 现金 is refused because the built-in cash account already has it.
        if (request.Act != "Delete" && name == "现金")
            throw new ArgumentException("现金已是系统默认账户，无需重复添加");
        var id = dal.Save(request.Act, request.Id, userId, name);
        // The saved row is reread by the id the data layer returns; a non-positive id yields null
        // instead of a model.
        return id > 0 ? dal.Get(id, userId) : null;
    }
}
