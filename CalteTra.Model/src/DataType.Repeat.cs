/*
 * Holds the fixed material type names and copies them into a list on request.
 */
using System.Collections.Generic;

namespace CalteTra.Model
{
    public class DataType
    {
        public static string[] Types = new string[5] { "图标", "音效", "音乐", "视频素材", "电子书"  };
        /// <summary>
        /// Returns a new list on each call, so editing the list leaves Types unchanged.
        /// </summary>
        public static List<string> GetTypeList()
        {
            List<string> stplist = new List<string>();
            for(int i=0;i<Types.Length;i++)
            {
                stplist.Add(Types[i]);
            }
            return stplist;
        }
    }
   
}
