/*
 * Holds five fixed category names. GetTypeList copies them in order into a new list on every call,
 * so edits to that list leave Types untouched.
 */
namespace CalteTra.Model
{
    public class DataType
    {
        public static string[] Types = ["图标", "音效", "音乐", "视频素材", "电子书"];
        public static List<string> GetTypeList()
        {
            List<string> list = [];
            for (int i = 0; i < Types.Length; i++)
            {
                list.Add(Types[i]);
            }
            return list;
        }
    }
}
