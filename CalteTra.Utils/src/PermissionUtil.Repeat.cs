/*
 * Converts permission data between ids, names and a delimited string. GetIntStr encodes ids as
 * ",{1},{2},", GetOutStr turns that form into a list such as "[1,2]", and GetPermission looks up a
 * name by id.
 */
using CalteTra.Model;

namespace CalteTra.Utils
{
    public static class PermissionUtil
    {
        /// <summary>
        /// 把权限id转name
        /// </summary>
        public static string GetPermission(int ui_permission_id, List<PermissionListModel> list)
        {
            string result = "";
            foreach (var item in list)
            {
                // Returns the name of the first entry whose pl_id converts to the id; with no
                // match the result stays empty.
                if (ui_permission_id == Convert.ToInt32(item.pl_id))
                {
                    result = item.pl_name;
                    break;
                }
            }

            return result;
        }
        /// <summary>
        /// 把字符串改成对应格式的字符串
        /// </summary>
        public static string GetOutStr(string str)
        {
            string result = "";
            if (str != "")
            {
                var length = str.Length;
                // Non-empty input needs at least two characters. For ",{1},{2}," this keeps
                // "{1},{2}", brace removal gives "1,2", and the result is "[1,2]".
                result = str.Substring(1, length - 2);//把开头和结尾的逗号去掉
                result = result.Replace("{", "").Replace("}", "");
                result = "[" + result + "]";
            }
            else
            {
                result = "[]";
            }
            return result;
        }
        /// <summary>
        /// 把输入的整数列表改为转换后的字符串
        /// </summary>
        public static string GetIntStr(List<int> PermissionIdList)
        {
            string result = "";
            foreach (var item in PermissionIdList)
            {
                result += $",{{{item}}}";
            }
            // The trailing comma is added only when there is an item, so an empty list gives "",
            // which GetOutStr maps to "[]".
            if (result != "")
            {
                result += ",";
            }
            return result;
        }
    }
}
