/*
 * Supplies the startup schema and seed data for a SQLite database. GetCreateTableSql keeps every
 * CREATE TABLE IF NOT EXISTS statement and the two PermissionList seed inserts in one verbatim
 * string, then returns it split at each "//" marker into separate pieces. The IF NOT EXISTS and
 * insert or ignore forms let the same list run again on an existing database without failing on
 * present tables or on rows 1 and 2. WebInitData is fixed JSON text listing site categories, each
 * with a title, subtitle, top-menu flag and link array, plus an empty JobTypeDataArr. TableAct
 * holds a single value, MP4Conver = 1.
 */
using System.Text.RegularExpressions;

namespace ObsaRix.Data
{
    /// <summary>
    /// 系统基础资料
    /// </summary>
    public static class SystemData
    {
        /// <summary>
        /// 表后执行类
        /// </summary>
        public enum TableAct
        {
            /// <summary>
            /// 视频类型转码
            /// </summary>
            MP4Conver = 1
        }

        /// <summary>
        /// 获取初始化创建表sql语句
        /// </summary>
        /// <returns></returns>
        public static List<string> GetCreateTableSql()
        {
            // Each "//" marker ends one chunk. Regex.Split treats "//" as a plain two-character
            // pattern, so the 17 markers yield 18 chunks, and the fourth chunk holds both
            // PermissionList inserts. Each chunk keeps its surrounding newlines and any leading
            // "--" comment line. A "//" typed anywhere else in this text, such as inside a URL
            // default, would cut a statement in two. The permission columns default to the literal
            // text ',{1},', because this verbatim string is never passed through string
            // formatting. ui_permission_id defaults to 2, one of the two seeded PermissionList
            // ids, 1 and 2.
            var createTableSql = @"
CREATE TABLE IF NOT EXISTS  FloderList (
fl_id INTEGER PRIMARY KEY AUTOINCREMENT,
fl_path nvarchar(500) not null,
fl_name nvarchar(500) not null,
fl_preId int not null default 0,
fl_permission_ids nvarchar(2000) not null default ',{1},',
fl_userId int not null default 1,
fl_show int not null default 1,
fl_create_time datetime not null
)
//
CREATE TABLE IF NOT EXISTS  File (
f_id INTEGER PRIMARY KEY AUTOINCREMENT,
f_user_id int NOT NULL default 1,
f_files_name nvarchar(200) not null,
f_mp4_file nvarchar(200) not null default '',
f_conver_to_mp4 int not null default 0,
f_files_rel_name nvarchar(200) not null,
f_files_img nvarchar(400) not null,
f_files_size BIGINT not null,
f_type nvarchar(200) not null,
f_show int not null default 1,
f_permission_ids nvarchar(2000) not null default ',{1},',
f_route nvarchar(500) not null default '/',
f_upload_time datetime not null,
f_file_extensions nvarchar(200) not null)
//
CREATE TABLE IF NOT EXISTS PermissionList (
    pl_id INTEGER PRIMARY KEY AUTOINCREMENT,
    pl_name nvarchar(200) not null
)
//
insert or ignore into PermissionList (pl_id, pl_name) values (1, '管理员');
insert or ignore into PermissionList (pl_id, pl_name) values (2, '游客');
//
CREATE TABLE IF NOT EXISTS  WebsiteRecord ( 
    wr_id INTEGER PRIMARY KEY AUTOINCREMENT,
    wr_json nvarchar(2000),
    wr_updatetime TEXT NOT NULL DEFAULT (datetime('now'))
)
//
CREATE TABLE IF NOT EXISTS  RequiredMatters ( 
    rm_id INTEGER PRIMARY KEY AUTOINCREMENT,
    rm_tt nvarchar(1000) NOT NULL,
    rm_ct TEXT NOT NULL,
    rm_type TEXT NOT NULL,
    rm_notice_date datetime,
    rm_notice_day int,
    rm_notice_time time,
    rm_notice_next_date datetime,
    rm_notice_week nvarchar(100),
    rm_voice nvarchar(1000),
    rm_addtime TEXT NOT NULL DEFAULT (datetime('now'))
)
//
CREATE TABLE IF NOT EXISTS  SearchRecord (
    sr_id INTEGER PRIMARY KEY AUTOINCREMENT,
    sr_kw nvarchar(1000) NOT NULL,
    sr_type nvarchar(1000) NOT NULL,
    sr_addtime TEXT NOT NULL DEFAULT (datetime('now'))
)
//
CREATE TABLE IF NOT EXISTS  SearchResourceInfo (
    sri_id INTEGER PRIMARY KEY AUTOINCREMENT,
    sri_sr_id int NOT NULL,
    sri_tt nvarchar(1000) NOT NULL,
    sri_pic nvarchar(1000) NOT NULL,
    sri_url nvarchar(1000) NOT NULL,
    sri_addtime TEXT NOT NULL DEFAULT (datetime('now'))
)
//
CREATE TABLE IF NOT EXISTS  UserInfo (
    ui_id INTEGER PRIMARY KEY AUTOINCREMENT,
    ui_name nvarchar(20) NOT NULL,
    ui_pwd nvarchar(100) NOT NULL,
    ui_token nvarchar(100) NOT NULL,
    ui_permission_id int NOT NULL default 2,
    ui_login_time TEXT NOT NULL DEFAULT (datetime('now'))
)
//
CREATE TABLE IF NOT EXISTS  SystemInfo (
    si_id INTEGER PRIMARY KEY AUTOINCREMENT,
    si_version nvarchar(200) NOT NULL,
    si_windows_version nvarchar(200),
    si_windows_memory nvarchar(200),
    si_windows_cpu_info nvarchar(200),
    si_mac_address nvarchar(200),
    si_homepage_bg_img nvarchar(500),
    si_homepage_bg_music nvarchar(500),
    si_start_time int NOT NULL default 0,
    si_shutdown int NOT NULL default 0,
    si_cert nvarchar(2000) NOT NULL default '',
    si_wait_get_thumbnail int NOT NULL default 1,
    si_wait_convert_video int NOT NULL default 1,
    si_phone nvarchar(20),
    si_stime datetime,
    si_etime datetime,
    si_ui_token nvarchar(200)
)
//
CREATE TABLE IF NOT EXISTS  JournalType (
    jt_id  INTEGER PRIMARY KEY AUTOINCREMENT,
    jt_name nvarchar(100) not null
)
//
CREATE TABLE IF NOT EXISTS  Journal (
    j_id INTEGER PRIMARY KEY AUTOINCREMENT,
    j_imgs nvarchar(1000) not null,
    j_tt nvarchar(1000) not null,
    j_user_id int not null default 1,
    j_ct TEXT not null,
    j_jt_id int not null,
    j_addtime datetime not null
)
//
CREATE TABLE IF NOT EXISTS  IncomeAndExpenditureDetails (
    iaed_id INTEGER PRIMARY KEY AUTOINCREMENT,
    iaed_tt nvarchar(1000) not null,
    iaed_dowhat nvarchar(1000) not null,
    iaed_pur nvarchar(1000) not null,
    iaed_money decimal(17,2) not null,
    iaed_addtime datetime not null
)
//
CREATE TABLE IF NOT EXISTS  TrackingRecord (
    tr_id INTEGER PRIMARY KEY AUTOINCREMENT,
    tr_kw nvarchar(1000) not null,
    tr_type nvarchar(100) not null,
    tr_count int not null default 0,
    tr_status int not null default 0,
    tr_checktime datetime not null,
    tr_addtime datetime not null
)
//
CREATE TABLE IF NOT EXISTS  TrackingRecordResult (
    trr_id INTEGER PRIMARY KEY AUTOINCREMENT,
    trr_img nvarchar(1000) not null,
    trr_url nvarchar(1000) not null,
    trr_website_name nvarchar(1000) not null,
    trr_addtime datetime not null
)
//
--职业表
CREATE TABLE IF NOT EXISTS Jobs 
(
    j_id INTEGER PRIMARY KEY AUTOINCREMENT,
    j_user_id int not null,
    j_name nvarchar(1000) not null
)
//
--网站分类
CREATE TABLE IF NOT EXISTS WebsiteCategories 
(
    wc_id INTEGER PRIMARY KEY AUTOINCREMENT,
    wc_job_id int NOT NULL,
    wc_user_id int not null,
    wc_title nvarchar(1000) not null, 
    wc_sub_title nvarchar(1000), 
    wc_is_top_menu int not null default 0 
)
//
--网站链接
CREATE TABLE IF NOT EXISTS WebsiteLinks 
(
    wl_id INTEGER PRIMARY KEY AUTOINCREMENT,
    wl_category_id int NOT NULL,
    wl_user_id int not null,
    wl_name nvarchar(1000) not null,
    wl_url nvarchar(1000) not null,
    wl_icon  nvarchar(1000)
)
";

            //根据自定义拆分符号“//”拆分字符串
            return Regex.Split(createTableSql, "//").ToList<string>();
        }

        /// <summary>
        /// 网站记录 初始化数据 JSON
        /// </summary>
        public static string WebInitData { get; } = "{\"TypeDataArr\":[{\"Title\":\"搜索引擎\",\"SubTitle\":\"-\",\"TopMenu\":false,\"UrlArr\":[{\"Name\":\"秘塔\",\"Url\":\"https://metaso.cn\",\"Icon\":\"\"}]},{\"Title\":\"首页\",\"SubTitle\":\"\",\"TopMenu\":true,\"UrlArr\":[]},{\"Title\":\"翻译\",\"SubTitle\":\"\",\"TopMenu\":true,\"UrlArr\":[{\"Name\":\"百度翻译\",\"Url\":\"https://fanyi.baidu.com/?aldtype=16047#auto/zh\",\"Icon\":\"\"}]},{\"Title\":\"视频平台\",\"SubTitle\":\"Video platform\",\"TopMenu\":false,\"UrlArr\":[{\"Name\":\"抖音\",\"Url\":\"http://www.douyin.com/\",\"Icon\":\"\"},{\"Name\":\"bilibili\",\"Url\":\"https://www.bilibili.com/\",\"Icon\":\"\"},{\"Name\":\"优酷\",\"Url\":\"http://www.youku.com\",\"Icon\":\"\"},{\"Name\":\"爱奇艺\",\"Url\":\"http://www.iqiyi.com\",\"Icon\":\"\"},{\"Name\":\"腾讯视频\",\"Url\":\"https://v.qq.com/\",\"Icon\":\"\"}]},{\"Title\":\"AI相关\",\"SubTitle\":\"about AI\",\"TopMenu\":false,\"UrlArr\":[{\"Name\":\"豆包\",\"Url\":\"https://www.doubao.com/chat/\",\"Icon\":\"\"},{\"Name\":\"可灵AI\",\"Url\":\"https://klingai.kuaishou.com/\",\"Icon\":\"\"},{\"Name\":\"deepseek\",\"Url\":\"https://chat.deepseek.com/\",\"Icon\":\"\"}]},{\"Title\":\"电子书\",\"SubTitle\":\"-\",\"TopMenu\":true,\"UrlArr\":[{\"Name\":\"z-library\",\"Url\":\"https://zh.z-lib.gs/\",\"Icon\":\"\"}]},{\"Title\":\"音乐\",\"SubTitle\":\"-\",\"TopMenu\":false,\"UrlArr\":[{\"Name\":\"网易云音乐\",\"Url\":\"http://music.163.com/\",\"Icon\":\"\"},{\"Name\":\"QQ音乐\",\"Url\":\"https://y.qq.com/\",\"Icon\":\"\"},{\"Name\":\"酷狗音乐\",\"Url\":\"https://www.kugou.com/\",\"Icon\":\"\"},{\"Name\":\"酷我音乐\",\"Url\":\"https://bd.kuwo.cn/\",\"Icon\":\"\"}]},{\"Title\":\"装机必备\",\"SubTitle\":\"-\",\"TopMenu\":false,\"UrlArr\":[{\"Name\":\"ToDesk\",\"Url\":\"https://www.todesk.com/\",\"Icon\":\"\"},{\"Name\":\"UU远程\",\"Url\":\"https://uuyc.163.com/download/\",\"Icon\":\"\"},{\"Name\":\"QQ\",\"Url\":\"https://im.qq.com/index/?from=qqnews\",\"Icon\":\"\"},{\"Name\":\"迅雷\",\"Url\":\"https://www.xunlei.com/\",\"Icon\":\"\"},{\"Name\":\"微信\",\"Url\":\"https://weixin.qq.com/\",\"Icon\":\"\"},{\"Name\":\"winrar\",\"Url\":\"https://www.winrar.com.cn/download.htm\",\"Icon\":\"\"},{\"Name\":\"windows11\",\"Url\":\"https://www.microsoft.com/zh-cn/software-download/windows11\",\"Icon\":\"\"},{\"Name\":\"向日葵\",\"Url\":\"https://sunlogin.oray.com/download\",\"Icon\":\"\"},{\"Name\":\"chrome\",\"Url\":\"https://www.google.com/chrome/\",\"Icon\":\"\"},{\"Name\":\"百度网盘\",\"Url\":\"https://pan.baidu.com/\",\"Icon\":\"\"}]},{\"Title\":\"内网穿透\",\"SubTitle\":\"-\",\"TopMenu\":false,\"UrlArr\":[{\"Name\":\"花生壳\",\"Url\":\"https://hsk.oray.com/download\",\"Icon\":\"\"},{\"Name\":\"cpolar\",\"Url\":\"https://www.cpolar.com/\",\"Icon\":\"\"},{\"Name\":\"路由侠\",\"Url\":\"https://www.luyouxia.com/\",\"Icon\":\"\"}]}],\"JobTypeDataArr\":[]}";
    }
}
