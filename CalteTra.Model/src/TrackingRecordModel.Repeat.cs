/*
 * Defines resource collection. TrackingRecordStatus names the numeric states of a collection job.
 * TrackingType builds, per instance, a table from seven resource kinds to the sites used for each,
 * and answers lookups for kind names, sites and file extensions. TrackingRecordModel and
 * TrackingRecordRequest carry job records in JSON. Only constructing a TrackingType fills
 * TypesDic, and each new instance builds its own lists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CalteTra.Model
{
    /// <summary>
    /// States run from -1 for cancelled, through 0 waiting and 1 collecting, to 2 finished. They
    /// are settable static ints, while tr_status on the record is a string, so comparing the two
    /// needs a conversion.
    /// </summary>
    public static class TrackingRecordStatus
    {
        /// <summary>
        /// -1：已取消
        /// </summary>
        public static int Status_Cancel { get; set; } = -1;

        /// <summary>
        /// 0：等待采集
        /// </summary>
        public static int Status_WaitTrack { get; set; } = 0;

        /// <summary>
        /// 1：正在采集
        /// </summary>
        public static int Status_Tracking { get; set; }  = 1;

        /// <summary>
        /// 2：采集完成
        /// </summary>
        public static int Status_Finish { get; set; } = 2;
    }

    /// <summary>
    /// 收集类型
    /// </summary>
    public class TrackingType
    {
        /// <summary>
        /// Filled by the constructor with one entry per item in Types. Kinds that hit the switch
        /// default still get an entry, with an empty list.
        /// </summary>
        public Dictionary<string, List<TrackerWebsite>> TypesDic;

        /// <summary>
        /// Field initializers run before the constructor body, so this array is ready when the
        /// constructor loops over it. The seven kinds are image, video, music, sound effect, icon,
        /// plugin and document.
        /// </summary>
        public string[] Types = new string[] { "图片","视频","音乐","音效","图标" ,"插件" , "文档"};



        /// <summary>
        /// Builds every site list from fixed values: three image sites, three video, two music, two
        /// sound effect, two icon, one plugin and one document site, fourteen in total.
        /// </summary>
        public TrackingType()
        {
            TypesDic = new Dictionary<string, List<TrackerWebsite>>();
            for (int i = 0; i < Types.Length; i++)
            {
                // A new list is made per kind, so no two kinds share a list instance.
                List<TrackerWebsite> lstSite = new List<TrackerWebsite>(); 
                string type = Types[i];
                // Matches on the exact kind text. A string not listed among the cases falls to
                // default and leaves lstSite empty.
                switch (type)
                {
                    // Each entry is tagged with the kind it serves and whether the site is in
                    // English. In this group the second site is marked false and the other two
                    // true.
                    case "图片":
                        TrackerWebsite twPic = new TrackerWebsite();
                        twPic.website_url = "https://pixabay.com/zh/photos/search/SearchKeywords";
                        twPic.website_name = "pixabay";
                        twPic.website_type = type;
                        twPic.is_en_website = true;
                        lstSite.Add(twPic);
                        twPic = new TrackerWebsite();
                        twPic.website_url = "https://www.pexels.com/zh-cn/search/SearchKeywords";
                        twPic.website_name = "pexels";
                        twPic.website_type = type;
                        twPic.is_en_website = false;
                        lstSite.Add(twPic);
                        twPic = new TrackerWebsite();
                        twPic.website_url = "https://pngtree.com/so/SearchKeywords";
                        twPic.website_name = "pngtree";
                        twPic.website_type = type;
                        twPic.is_en_website = true;
                        lstSite.Add(twPic);
                        break;
                    case "视频":
                        TrackerWebsite twVideo = new TrackerWebsite();
                        twVideo.website_url = "https://mixkit.co/free-stock-video/SearchKeywords";
                        twVideo.website_name = "mixkit";
                        twVideo.website_type = type;
                        twVideo.is_en_website = true;
                        lstSite.Add(twVideo);
                        twVideo = new TrackerWebsite();
                        twVideo.website_url = "https://pixabay.com/zh/videos/search/SearchKeywords";
                        twVideo.website_name = "pixabay";
                        twVideo.website_type = type;
                        twVideo.is_en_website = true;
                        lstSite.Add(twVideo);
                        twVideo = new TrackerWebsite();
                        twVideo.website_url = "https://www.pexels.com/zh-cn/search/videos/SearchKeywords";
                        twVideo.website_name = "pexels";
                        twVideo.website_type = type;
                        twVideo.is_en_website = true;
                        lstSite.Add(twVideo);
                        break;
                    case "音乐":
                        TrackerWebsite twMusic = new TrackerWebsite();
                        twMusic.website_url = "https://mixkit.co/free-stock-music/mood/SearchKeywords";
                        twMusic.website_name = "mixkit";
                        twMusic.website_type = type;
                        twMusic.is_en_website = true;
                        lstSite.Add(twMusic);
                        twMusic = new TrackerWebsite();
                        twMusic.website_url = "https://pixabay.com/zh/music/search/SearchKeywords";
                        twMusic.website_name = "pixabay";
                        twMusic.website_type = type;
                        twMusic.is_en_website = true;
                        lstSite.Add(twMusic);
                        break;
                    case "音效":
                        TrackerWebsite twAudio = new TrackerWebsite();
                        twAudio.website_url = "https://mixkit.co/free-sound-effects/SearchKeywords";
                        twAudio.website_name = "mixkit";
                        twAudio.website_type = type;
                        twAudio.is_en_website = true;
                        lstSite.Add(twAudio);
                        twAudio = new TrackerWebsite();
                        twAudio.website_url = "https://pixabay.com/zh/sound-effects/search/SearchKeywords";
                        twAudio.website_name = "pixabay";
                        twAudio.website_type = type;
                        twAudio.is_en_website = true;
                        lstSite.Add(twAudio);
                        break;
                    // Of the two icon sites, only the second is marked as English. Its URL carries
                    // the SearchKeywords text in two query parameters.
                    case "图标":
                        TrackerWebsite twIcon = new TrackerWebsite();
                        twIcon.website_url = "https://www.iconfont.cn/search/index?searchType=icon&q=SearchKeywords";
                        twIcon.website_name = "iconfont";
                        twIcon.website_type = type;
                        twIcon.is_en_website = false;
                        lstSite.Add(twIcon);
                        twIcon = new TrackerWebsite();
                        twIcon.website_url = "https://www.freepik.com/search?format=families&iconType=standard&last_filter=query&last_value=SearchKeywords&query=SearchKeywords&type=icon";
                        twIcon.website_name = "freepik";
                        twIcon.website_type = type;
                        twIcon.is_en_website = true;
                        lstSite.Add(twIcon);
                        break;
                    case "插件":
                        TrackerWebsite twPlugin = new TrackerWebsite();
                        twPlugin.website_url = "https://www.vfxcool.com/search/SearchKeywords";
                        twPlugin.website_name = "五分钱特效";
                        twPlugin.website_type = type;
                        twPlugin.is_en_website = false;
                        lstSite.Add(twPlugin);
                        break;
                    case "文档":
                        TrackerWebsite twDocument = new TrackerWebsite();
                        twDocument.website_url = "https://htsfwb.samr.gov.cn/List?key=SearchKeywords";
                        twDocument.website_name = "国家市场监督管理总局";
                        twDocument.website_type = type;
                        twDocument.is_en_website = false;
                        lstSite.Add(twDocument);
                        break;
                    default:
                        break;
                }
                // Dictionary.Add throws ArgumentException on a repeated key, so a duplicate name
                // in Types would make construction fail.
                TypesDic.Add(type, lstSite);
            }
        }

        /// <summary>
        /// 获取收集类型
        /// </summary>
        /// <returns></returns>
        public List<string> GetTypeList()
        {
            // Reads names from TypesDic rather than Types, so it reflects any entries added to or
            // removed from the dictionary after construction.
            List<string> lstType = new List<string>();
            foreach (KeyValuePair<string,List<TrackerWebsite>> kvp in TypesDic)
            {
                var type = kvp.Key;
                lstType.Add(type);  
            }
            return lstType;
        }

        /// <summary>
        /// 收集类型对应收集网址
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<TrackerWebsite> GetWebsiteList(string type)
        {
            // Starts with an empty list, so an unknown or null type returns an empty result
            // instead of null.
            List<TrackerWebsite> lstWebsite = new List<TrackerWebsite>();
            foreach (KeyValuePair<string, List<TrackerWebsite>> kvp in TypesDic)
            {
                string keyType = kvp.Key;
                // Plain string equality, so the name must match character for character.
                if (type == keyType)
                {
                    // Returns the dictionary's own list, not a copy. A caller that changes it
                    // changes what later calls return for that kind.
                    lstWebsite = kvp.Value;
                    break;
                }
            }
            return lstWebsite;
        }

        /// <summary>
        /// 获取后缀
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ForDatabase"></param>
        /// <returns></returns>
        public string GetFileExtension(string type,bool ForDatabase)
        {
            // Stays empty for a type with no match. An unknown type therefore returns "", or two
            // single quotes when ForDatabase is true.
            string extension = "";
            if (type == "图片")
            {
                extension = ".jpg,.jpeg,.png,.gif,.bmp,.tiff,.svg";
            }
            if (type == "视频")
            {
                extension = ".mp4,.avi,.mov,.wmv,.flv,.mkv,.webm";
            }
            // Music and sound effects share one extension set. The checks are separate ifs, but no
            // two of them match the same string, so at most one assignment happens.
            if (type == "音乐" || type == "音效")
            {
                extension = ".mp3,.wav,.aac,.flac,.ogg,.wma";
            }
            if (type == "图标")
                extension = ".ico,.png,.svg,.ai,.psd,.eps";
            if (type == "插件")
                extension = ".zip,.rar,.7z,.exe,.dmg,.jsx";
            if (type == "文档")
                extension = ".txt,.doc,.docx,.xls,.xlsx";

            // Quotes each extension as a text literal. For example, ".mp3,.wav" becomes
            // ".mp3','.wav" after Replace and "'.mp3','.wav'" after wrapping.
            if (ForDatabase)
            {
                extension = extension.Replace(",", "','");
                extension = "'" + extension + "'";
            }
            return extension;
        }
    }


    /// <summary>
    /// Holds one collection job. JSON key names drop the tr_ prefix, and count and status are
    /// strings. The last three properties have no attribute, so they serialize under their own
    /// names, with TrDownloadProgress starting at 0.
    /// </summary>
    public class TrackingRecordModel
    {
        [JsonProperty("kw", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 关键词
        /// </summary>
        public string tr_kw { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 收集类型
        /// </summary>
        public string tr_type { get; set; }

        [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 资源收集数量
        /// </summary>
        public string tr_count { get; set; }

        /// <summary>
        /// Holds one of the TrackingRecordStatus values as text, such as "2" for finished.
        /// </summary>
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 收集状态 -1：已取消 0：等待采集 1：正在采集 2：采集完成
        /// </summary>
        public string tr_status { get; set; }

        [JsonProperty("checktime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 更新时间
        /// </summary>
        public string tr_checktime { get; set; }

        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// 添加时间
        /// </summary>
        public string tr_addtime { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        /// <summary>
        /// ID
        /// </summary>
        public string tr_id { get; set; }

        /// <summary>
        /// 本地文件地址
        /// </summary>
        public string LocalFilePath { get; set; }

        /// <summary>
        /// 文件URL
        /// </summary>
        public string TrUrl { get; set; }

        /// <summary>
        /// 当前下载进度
        /// </summary>
        public int TrDownloadProgress { get; set; }
    }

    /// <summary>
    /// Adds only the kind to the base request; the property serializes as "type".
    /// </summary>
    public class TrackingRecordRequest : BaseRequest
    {
        /// <summary>
        /// 类型
        /// </summary>
        public string type { get; set; }
    }
}
