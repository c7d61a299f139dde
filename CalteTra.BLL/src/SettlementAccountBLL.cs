/*
 * Manages each user's settlement accounts through SettlementAccountDAL: it lists them, looks one
 * up, checks whether an account may be chosen, and validates add, change or delete requests before
 * saving them.
 */
using CalteTra.DAL;
using CalteTra.Model;
namespace CalteTra.BLL;
/// <summary>
/// CanUse always allows id 0 and never allows a negative id; a positive id must exist for the user
/// and be undeleted unless it equals previousId, so a record may keep a deleted account it already
/// had.
/// </summary>
public class SettlementAccountBLL{private readonly SettlementAccountDAL dal;public SettlementAccountBLL(DataHelper20251029 helper){dal=new SettlementAccountDAL(helper);}public List<SettlementAccountModel> GetList(int userId)=>dal.GetList(userId);public SettlementAccountModel Get(int id,int userId)=>dal.Get(id,userId);public bool CanUse(int id,int userId,int previousId=0){if(id==0)return true;if(id<0)return false;var m=dal.Get(id,userId);return m!=null&&(!m.Deleted||id==previousId);}
public SettlementAccountModel Save(SettlementAccountRequest request,int userId){
 if(userId<=0)throw new ArgumentException("请先登录");
 if(request.Act!="Add"&&request.Act!="Change"&&request.Act!="Delete")throw new ArgumentException("参数错误");
 // Change and Delete need a positive Id; ids of zero or below are refused as the system cash
 // account.
 if(request.Act!="Add"&&request.Id<=0)throw new ArgumentException("系统现金账户不可修改或删除");
 var name=(request.Name??"").Trim();
 if(request.Act!="Delete"&&(name.Length==0||name.Length>50||name.Any(char.IsControl)))throw new ArgumentException("账户名称须为1至50个字符，不能包含换行等控制字符");
 if(request.Act!="Delete"&&name=="现金")throw new ArgumentException("现金已是系统默认账户，无需重复添加");
 var id=dal.Save(request.Act,request.Id,userId,name);
 // A non-positive id from the DAL gives null; otherwise the saved row is read back for this user.
 if(id<=0)return null;return dal.Get(id,userId);
}
}
