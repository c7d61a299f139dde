/*
 * Request for user edits, with fields grouped by region: changing permission, name and background,
 * resetting a password, and changing one's own password with a phone code. UserId names the
 * target.
 */
namespace CalteTra.Model
{
    public class UserInfoRequest : BaseRequest
    {
        public int UserId { get; set; }

        #region 修改权限

        public int PermissionId { get; set; }
        public string Name { get; set; }
        public string WebsiteBg { get; set; }

        #endregion 修改权限

        #region 重置密码

        public string Pwd { get; set; }

        #endregion 重置密码

        #region 修改自己的密码

        public string PhoneCode { get; set; }
        public string OldPwd { get; set; }
        public string NewPwd { get; set; }

        #endregion 修改自己的密码
    }
}
