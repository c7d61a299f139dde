/*
 * Builds a fixed catalogue of search sites for seven media types and answers lookups over it. The
 * constructor walks Types in order; for each name it creates a fresh list of TrackerWebsite
 * entries and adds it to TypesDic under that name. Every type key therefore exists, even one whose
 * list would be empty. GetTypeList and GetWebsiteList read only TypesDic, while GetFileExtension
 * works from fixed strings and never touches the dictionary. Nothing here is static, so each
 * instance builds its own dictionary.
 */
using System.Collections.Generic;

namespace CalteTra.Model
{
    public class TrackingType
    {
        /// <summary>
        /// This is a public, writable field that the constructor reads. Its entries become
        /// dictionary keys, so two equal names would make TypesDic.Add throw an ArgumentException
        /// during construction.
        /// </summary>
        public string[] Types = { "图片", "视频", "音乐", "音效", "图标", "插件", "文档" };

        /// <summary>
        /// This is a public field, so callers can replace or edit it after construction. Both
        /// lookup methods then see whatever it holds.
        /// </summary>
        public Dictionary<string, List<TrackerWebsite>> TypesDic;

        public TrackingType()
        {
            TypesDic = new Dictionary<string, List<TrackerWebsite>>();
            // Each pass handles one name. The if/else chain matches it to a literal, and a name
            // that matches no branch still gets an empty list.
            for (int i = 0; i < Types.Length; i++)
            {
                // A new list per type keeps the types from sharing one list object.
                List<TrackerWebsite> TrackerWebsiteList = new List<TrackerWebsite>();
                string type = Types[i];
                if (type == "图片")
                {
                    // Each entry is a new TrackerWebsite before its fields are set. Reusing the
                    // variable name does not make the list entries refer to the same object.
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    // The URL ends in the literal token SearchKeywords. Nothing in this class
                    // replaces it.
                    TrackerWebsiteModel.website_url = "https://pixabay.com/zh/photos/search/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pixabay";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://www.pexels.com/zh-cn/search/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pexels";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = false;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://pngtree.com/so/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pngtree";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                else if (type == "视频")
                {
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://mixkit.co/free-stock-video/SearchKeywords";
                    TrackerWebsiteModel.website_name = "mixkit";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://pixabay.com/zh/videos/search/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pixabay";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://www.pexels.com/zh-cn/search/videos/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pexels";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                else if (type == "音乐")
                {
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://mixkit.co/free-stock-music/mood/SearchKeywords";
                    TrackerWebsiteModel.website_name = "mixkit";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://pixabay.com/zh/music/search/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pixabay";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                else if (type == "音效")
                {
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://mixkit.co/free-sound-effects/SearchKeywords";
                    TrackerWebsiteModel.website_name = "mixkit";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://pixabay.com/zh/sound-effects/search/SearchKeywords";
                    TrackerWebsiteModel.website_name = "pixabay";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                else if (type == "图标")
                {
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://www.iconfont.cn/search/index?searchType=icon&q=SearchKeywords";
                    TrackerWebsiteModel.website_name = "iconfont";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = false;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);

                    TrackerWebsiteModel = new TrackerWebsite();
                    // This URL contains SearchKeywords twice, in last_value and in query, so any
                    // substitution has to cover both places.
                    TrackerWebsiteModel.website_url = "https://www.freepik.com/search?format=families&iconType=standard&last_filter=query&last_value=SearchKeywords&query=SearchKeywords&type=icon";
                    TrackerWebsiteModel.website_name = "freepik";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = true;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                else if (type == "插件")
                {
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://www.vfxcool.com/search/SearchKeywords";
                    TrackerWebsiteModel.website_name = "五分钱特效";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = false;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                else if (type == "文档")
                {
                    TrackerWebsite TrackerWebsiteModel = new TrackerWebsite();
                    TrackerWebsiteModel.website_url = "https://htsfwb.samr.gov.cn/List?key=SearchKeywords";
                    TrackerWebsiteModel.website_name = "国家市场监督管理总局";
                    TrackerWebsiteModel.website_type = type;
                    TrackerWebsiteModel.is_en_website = false;
                    TrackerWebsiteList.Add(TrackerWebsiteModel);
                }
                // Add rather than the indexer, so a repeated type name throws instead of silently
                // overwriting the earlier list.
                TypesDic.Add(type, TrackerWebsiteList);
            }
        }

        /// <summary>
        /// Returns a new list of the keys on every call, so callers can change it without touching
        /// TypesDic. The order follows Dictionary enumeration, which the Dictionary type does not
        /// promise.
        /// </summary>
        public List<string> GetTypeList()
        {
            List<string> TypeList = new List<string>();
            foreach (KeyValuePair<string, List<TrackerWebsite>> kv in TypesDic)
            {
                string k = kv.Key;
                TypeList.Add(k);
            }
            return TypeList;
        }

        /// <summary>
        /// Scans the keys with == instead of a keyed lookup. A null or unknown type matches nothing
        /// and yields a new empty list. A match returns the stored list itself, so adding to or
        /// removing from the result changes TypesDic.
        /// </summary>
        public List<TrackerWebsite> GetWebsiteList(string type)
        {
            List<TrackerWebsite> TrackerWebsiteList = new List<TrackerWebsite>();
            foreach (KeyValuePair<string, List<TrackerWebsite>> kv in TypesDic)
            {
                string k = kv.Key;
                if (type == k)
                {
                    List<TrackerWebsite> v = kv.Value;
                    TrackerWebsiteList = v;
                    break;
                }
            }
            return TrackerWebsiteList;
        }

        /// <summary>
        /// Each type check is a separate if, and a type matches at most one of them. 音乐 and 音效
        /// share one list. Some extensions, such as .png and .svg, appear under more than one type.
        /// An unknown type leaves result as "".
        /// </summary>
        public string GetFileExtension(string type, bool ForDatabase)
        {
            string result = "";
            if (type == "图片")
            {
                result = ".jpg,.jpeg,.png,.gif,.bmp,.tiff,.svg";
            }
            if (type == "视频")
            {
                result = ".mp4,.avi,.mov,.wmv,.flv,.mkv,.webm";
            }
            if (type == "音乐" || type == "音效")
            {
                result = ".mp3,.wav,.aac,.flac,.ogg,.wma";
            }
            if (type == "图标")
            {
                result = ".ico,.png,.svg,.ai,.psd,.eps";
            }
            if (type == "插件")
            {
                result = ".zip,.rar,.7z,.exe,.dmg,.jsx";
            }
            if (type == "文档")
            {
                result = ".txt,.doc,.docx,.xls,.xlsx";
            }

            // When ForDatabase is set, the list is turned into a quoted value list. For example,
            // ".zip,.rar" becomes ".zip','.rar" after the Replace and "'.zip','.rar'" after
            // wrapping. An unknown type becomes "''".
            if (ForDatabase)
            {
                result = result.Replace(",", "','");
                result = $"'{result}'";
            }
            return result;
        }
    }
}
