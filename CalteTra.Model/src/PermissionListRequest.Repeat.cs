/*
 * Request carrying a permission name on top of BaseRequest.
 */
namespace CalteTra.Model
{
    public class PermissionListRequest : BaseRequest
    {
        /// <summary>
        /// 权限名称
        /// </summary>
        public string name { get; set; }
    }
}
