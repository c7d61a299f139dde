/*
 * Looks up a permission name by id, and converts permission id lists into a brace-delimited
 * storage string and from that string into a bracketed array string.
 */
using CalteTra.Model;

namespace CalteTra.Utils
{
    /// <summary>
    /// 权限工具类
    /// </summary>
    public static class PermissionUtil
    {
        /// <summary>
        /// 根据权限ID获取权限名
        /// </summary>
        public static string GetPermission(int ui_permission_id, List<PermissionListModel> list)
        {
            string value = "";
            foreach (var item in list)
            {
                // Compares ids as integers after converting pl_id; the first match wins, and with
                // no match the result stays empty.
                if (ui_permission_id == Convert.ToInt32(item.pl_id))
                {
                    value = item.pl_name;
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// 获取输出字符串
        /// </summary>
        public static string GetOutStr(string str)
        {
            string value = "";
            if (str != "")
            {
                // Expects the GetIntStr form: ",{1},{2}," loses its first and last characters and
                // its braces to give "1,2", returned as "[1,2]".
                value = str.Substring(1, str.Length - 2);
                value = value.Replace("{", "");
                value = value.Replace("}", "");
                value = $"[{value}]";
            }
            else
            {
                value = "[]";
            }
            return value;
        }

        /// <summary>
        /// 将权限ID列表转换为字符串
        /// </summary>
        public static string GetIntStr(List<int> PermissionIdList)
        {
            string value = "";
            foreach (var item in PermissionIdList)
            {
                // Each id adds ",{id}" and a final comma closes the list, so [1, 2] yields
                // ",{1},{2}," and an empty list yields "".
                value += ",{" + item.ToString() + "}";
            }
            if (value != "")
            {
                value += ",";
            }
            return value;
        }
    }
}
