using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObsaRix.Data
{
    /// <summary>
    /// Holds only constant SQL and seed data and has no state, so every call returns the same
    /// content.
    /// </summary>
    public static class SystemData
    {
        /// <summary>
        /// Returns the schema and seed statements in the order they must run. Every CREATE uses IF
        /// NOT EXISTS, and the category seeds and domain rules use INSERT OR IGNORE, so those parts
        /// add nothing when run again.
        /// </summary>
        public static List<string> GetCreateTableSql()
        {
            // "//" contains no regex metacharacters, so Regex.Split cuts on every literal
            // occurrence. Any "//" written inside the SQL text, for example in a string literal
            // holding a URL or in a comment, would split one statement into two invalid pieces.
            string excludeKey = "//";
            // The IX_File_ListName key is the text before the first space, cast to INTEGER. A
            // space is appended before INSTR so there is always a match, which means a name
            // without spaces is taken whole. For example, '12 Intro.mp4' yields '12' and sorts as
            // 12. '3.mp4' has no space, so the whole name is cast and SQLite keeps the leading
            // digits, giving 3. 'Intro.mp4' casts to 0. SQLite uses an expression index only when
            // the query writes exactly the same expression, so the list query must spell it
            // character for character.
            string sqlText = @"
            CREATE TABLE IF NOT EXISTS  FloderList (
            fl_id INTEGER PRIMARY KEY AUTOINCREMENT,
            fl_path nvarchar(500) not null,
            fl_name nvarchar(500) not null,
            fl_preId int not null default 0,
            fl_permission_ids nvarchar(2000) not null default ',{1},',
            fl_userId int not null default 1,
            fl_show int not null default 1,
            fl_deleted int not null default 0,
            fl_overview nvarchar(3000) not null default '',
            fl_rating REAL NOT NULL DEFAULT 0.0,
            fl_release_date nvarchar(100) not null default '',
            fl_backdrop_path nvarchar(1000) not null default '',
            fl_poster_path nvarchar(1000) not null default '',
            fl_genres TEXT not null default '',
            fl_cast TEXT not null default '',
            fl_director TEXT not null default '',
            fl_runtime INTEGER not null default 0,
            fl_create_time datetime not null
            )
            //
            -- 【数据库结构】文件夹海报待处理查询索引，统一由SystemData维护。
            CREATE INDEX IF NOT EXISTS IX_FloderList_PosterCandidate
            ON FloderList(fl_deleted, fl_poster_path, fl_id)
            //
            CREATE TABLE IF NOT EXISTS  File (
            f_id INTEGER PRIMARY KEY AUTOINCREMENT,
            f_user_id int NOT NULL default 1,
            f_files_name nvarchar(200) not null,
            f_files_rel_name nvarchar(200) not null,
            f_mp4_file nvarchar(200) not null default '',
            -- 【视频清晰度入库】1.1 新库只保存原片元数据；1080P流畅采用临时HLS，不保存兼容MP4尺寸。
            f_video_width INTEGER NOT NULL DEFAULT 0,
            f_video_height INTEGER NOT NULL DEFAULT 0,
            f_video_status INTEGER NOT NULL DEFAULT 0,
            f_video_revision TEXT NOT NULL DEFAULT '',
            f_video_checked_utc INTEGER NOT NULL DEFAULT 0,
            f_conver_to_mp4 int not null default 0,
            f_tags nvarchar(500) not null default '',
            f_pic_txt TEXT not null default '',

            f_deleted int not null default 0,
            f_md5_name nvarchar(500) not null default '',
            f_old_name nvarchar(500) not null default '',
            f_delete_time datetime,

            f_overview nvarchar(3000) not null default '',
            f_rating REAL NOT NULL DEFAULT 0.0,             -- 评分 (REAL 对应 C# 的 double)
            -- 【音频交互与歌词保存】5.1 新库按音频记录保存MD5歌词文件名，空字符串代表无歌词；不保存路径或原文。
            f_lyrics_file TEXT NOT NULL DEFAULT '',
            f_user_rating REAL NOT NULL DEFAULT 0.0,        -- 用户五星评分，0表示未评分，0.5至5按半星递增
            f_release_date nvarchar(100) not null default '',
            f_backdrop_path nvarchar(1000) not null default '',
            f_poster_path nvarchar(1000) not null default '',
            f_poster_attempts INTEGER NOT NULL DEFAULT 0, -- 首次加三次重试，最多4次
            f_poster_next_utc INTEGER NOT NULL DEFAULT 0, -- Unix毫秒，下次允许请求时间
            f_poster_revision TEXT NOT NULL DEFAULT '', -- 改名代次，拒绝旧请求回写

            f_genres TEXT,                                  -- [新增] 影视类型
            f_cast TEXT,                                    -- [新增] 演员阵容
            f_director TEXT,                                -- [新增] 导演
            f_runtime INTEGER DEFAULT 0,                    -- [新增] 时长(分钟) 
            f_season_number INTEGER NOT NULL DEFAULT 0,     -- 电视剧季号
            f_episode_number INTEGER NOT NULL DEFAULT 0,    -- 电视剧集数
            f_episode_source nvarchar(30) NOT NULL DEFAULT '',-- 集数识别来源


            f_files_img nvarchar(400) not null,
            f_files_size BIGINT not null,
            f_type nvarchar(200) not null,
            f_show int not null default 1,
            f_permission_ids nvarchar(2000) not null default ',{1},',
            f_route nvarchar(500) not null default '/',
            f_upload_time datetime not null,
            f_file_extensions nvarchar(200) not null
            )
            //
            -- 【数据库结构】缩略图与电视剧集数待处理查询索引，统一由SystemData维护。
            CREATE INDEX IF NOT EXISTS IX_File_ThumbnailCandidate
            ON File(f_deleted, f_type, f_id)
            //
            CREATE INDEX IF NOT EXISTS IX_File_EpisodeCandidate
            ON File(f_type, f_episode_number, f_route)
            //
            -- 【文件查询与备份读取优化】1.0 新库按删除状态、目录与排序字段建立索引；文件名表达式与现有自然排序保持一致。
            CREATE INDEX IF NOT EXISTS IX_File_ListName
            ON File(f_deleted, f_route, CAST(SUBSTR(f_files_rel_name, 1, INSTR(f_files_rel_name || ' ', ' ') - 1) AS INTEGER), f_files_rel_name)
            //
            CREATE INDEX IF NOT EXISTS IX_File_ListTime
            ON File(f_deleted, f_route, f_upload_time)
            //
            CREATE INDEX IF NOT EXISTS IX_File_ListSize
            ON File(f_deleted, f_route, f_files_size)
            //
            CREATE INDEX IF NOT EXISTS IX_File_ListRating
            ON File(f_deleted, f_route, f_user_rating)
            //
            -- 【网页离线下载】0.1 网页只写持久任务和命令；WPF统一执行，与桌面队列相通。
            CREATE TABLE IF NOT EXISTS DownloadTask (
                dt_id TEXT PRIMARY KEY NOT NULL,
                dt_user_id INTEGER NOT NULL CHECK(dt_user_id > 0),
                dt_permission_id INTEGER NOT NULL DEFAULT 1,
                dt_request_id TEXT NOT NULL,
                dt_gid TEXT NOT NULL,
                dt_source TEXT NOT NULL,
                dt_name TEXT NOT NULL DEFAULT '',
                dt_status TEXT NOT NULL DEFAULT 'waiting',
                dt_desired TEXT NOT NULL DEFAULT 'run' CHECK(dt_desired IN ('run','pause','remove')),
                dt_revision INTEGER NOT NULL DEFAULT 1,
                dt_applied_revision INTEGER NOT NULL DEFAULT 0,
                dt_total BIGINT NOT NULL DEFAULT 0,
                dt_completed BIGINT NOT NULL DEFAULT 0,
                dt_speed BIGINT NOT NULL DEFAULT 0,
                dt_error TEXT NOT NULL DEFAULT '',
                dt_registered INTEGER NOT NULL DEFAULT 0,
                dt_paths TEXT NOT NULL DEFAULT '[]',
                dt_created TEXT NOT NULL,
                dt_updated TEXT NOT NULL,
                UNIQUE(dt_user_id, dt_request_id)
            )
            //
            -- 【网页离线下载】0.2 归属过滤与后台扫描索引，不修改旧aria2会话或文件记录。
            CREATE INDEX IF NOT EXISTS IX_DownloadTask_User_Status ON DownloadTask(dt_user_id, dt_status, dt_created)
            //
            CREATE INDEX IF NOT EXISTS IX_DownloadTask_Worker ON DownloadTask(dt_status, dt_registered)
            //
            -- 【打包下载】0 新数据库统一创建后台打包任务表；网页创建任务，WPF负责执行。
            -- pdt_status：0=等待处理，1=正在打包，2=已完成，3=失败。
            CREATE TABLE IF NOT EXISTS PackageDownloadTask
            (
                pdt_id INTEGER PRIMARY KEY AUTOINCREMENT,
                pdt_task_id nvarchar(64) NOT NULL UNIQUE,
                pdt_user_id INTEGER NOT NULL,
                pdt_user_permission_id INTEGER NOT NULL DEFAULT 1,
                pdt_is_admin INTEGER NOT NULL DEFAULT 0,
                pdt_source_path nvarchar(1000) NOT NULL DEFAULT '/',
                pdt_file_ids TEXT NOT NULL DEFAULT '[]',
                pdt_folder_ids TEXT NOT NULL DEFAULT '[]',
                pdt_archive_name nvarchar(500) NOT NULL,
                pdt_archive_path nvarchar(1000) NOT NULL DEFAULT '',
                pdt_total_files INTEGER NOT NULL DEFAULT 0,
                pdt_processed_files INTEGER NOT NULL DEFAULT 0,
                pdt_total_bytes BIGINT NOT NULL DEFAULT 0,
                pdt_processed_bytes BIGINT NOT NULL DEFAULT 0,
                pdt_status INTEGER NOT NULL DEFAULT 0,
                pdt_error_message nvarchar(2000) NOT NULL DEFAULT '',
                pdt_worker_heartbeat TEXT NOT NULL DEFAULT '',
                pdt_create_time TEXT NOT NULL,
                pdt_start_time TEXT NOT NULL DEFAULT '',
                pdt_complete_time TEXT NOT NULL DEFAULT '',
                pdt_update_time TEXT NOT NULL
            )
            //
            -- 【打包下载】0.1 WPF按状态和创建顺序领取待执行任务。
            CREATE INDEX IF NOT EXISTS IX_PackageDownloadTask_Status_CreateTime
            ON PackageDownloadTask(pdt_status, pdt_create_time, pdt_id)
            //
            -- 【打包下载】0.2 网页按用户和任务编号查询进度，避免跨用户读取任务。
            CREATE INDEX IF NOT EXISTS IX_PackageDownloadTask_User_TaskId
            ON PackageDownloadTask(pdt_user_id, pdt_task_id)
            //
            CREATE TABLE IF NOT EXISTS DeleteRecord (
            dr_id INTEGER PRIMARY KEY AUTOINCREMENT,
            dr_name nvarchar(300) not null,
            dr_path nvarchar(300) not null,
            dr_files_img nvarchar(400) not null,
            dr_md5_name nvarchar(300) not null,
            dr_type nvarchar(30) not null default 'folder',
            dr_delete_time datetime not null,
            dr_pur_id int not null,
            dr_sub_path_list nvarchar(5000) not null default '',
            dr_delete_user_id int not null
            )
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
                wr_updatetime TEXT NOT NULL DEFAULT (datetime('now','localtime'))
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
                rm_notification_voice nvarchar(1000) not null default '',
                rm_man nvarchar(100),
                rm_emotion nvarchar(100),
                rm_play_count INTEGER NOT NULL DEFAULT 0,
                rm_script_id int not null default 0,
                rm_script_last_run_key nvarchar(20) not null default '',
                rm_repeat_time int not null default 10,
                rm_addtime TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            CREATE TABLE IF NOT EXISTS  SearchRecord (
                sr_id INTEGER PRIMARY KEY AUTOINCREMENT,
                sr_kw nvarchar(1000) NOT NULL,
                sr_type nvarchar(1000) NOT NULL,
                sr_addtime TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            CREATE TABLE IF NOT EXISTS  SearchResourceInfo (
                sri_id INTEGER PRIMARY KEY AUTOINCREMENT,
                sri_sr_id int NOT NULL,
                sri_tt nvarchar(1000) NOT NULL,
                sri_pic nvarchar(1000) NOT NULL,
                sri_url nvarchar(1000) NOT NULL,
                sri_addtime TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            CREATE TABLE IF NOT EXISTS  UserInfo (
                ui_id INTEGER PRIMARY KEY AUTOINCREMENT,
                ui_name nvarchar(20) NOT NULL,
                ui_pwd nvarchar(100) NOT NULL,
                ui_token nvarchar(100) NOT NULL,
                ui_website_bg nvarchar(500),
                ui_permission_id int NOT NULL default 2,
                ui_login_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                ui_talk_to_computer INTEGER NOT NULL DEFAULT 0,
                ui_talk_content TEXT NOT NULL DEFAULT '',
                ui_talk_session TEXT NOT NULL DEFAULT '',
                ui_talk_expires_utc INTEGER NOT NULL DEFAULT 0
            )
            //
            -- 【手机语音输入】0.0 新库队列；终态保留消息编号去重，正文完成后清除。
            CREATE TABLE IF NOT EXISTS VoiceWriteQueue
            (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                UserId INTEGER NOT NULL,
                SessionId TEXT NOT NULL,
                MessageId TEXT NOT NULL,
                Content TEXT NOT NULL DEFAULT '',
                State INTEGER NOT NULL DEFAULT 0 CHECK(State IN(0,1,2,3,4)),
                UNIQUE(UserId,SessionId,MessageId)
            )
            //
            CREATE INDEX IF NOT EXISTS IX_VoiceWriteQueue_Pending ON VoiceWriteQueue(UserId,SessionId,State,Id)
            //
            -- NAS 访客会话：普通请求只更新会话汇总，避免静态资源和视频分段产生海量日志
            CREATE TABLE IF NOT EXISTS VisitorSession
            (
                vs_id INTEGER PRIMARY KEY AUTOINCREMENT,
                vs_visit_id nvarchar(64) NOT NULL UNIQUE,
                vs_user_id INTEGER,
                vs_user_name nvarchar(100) NOT NULL DEFAULT '',
                vs_ip nvarchar(45) NOT NULL,
                vs_ip_hash nvarchar(64) NOT NULL,
                vs_ip_source INTEGER NOT NULL DEFAULT 0,
                vs_access_type INTEGER NOT NULL DEFAULT 0,
                vs_client_type INTEGER NOT NULL DEFAULT 0,
                vs_auth_type INTEGER NOT NULL DEFAULT 0,
                vs_user_agent nvarchar(1000) NOT NULL DEFAULT '',
                vs_last_route_group nvarchar(200) NOT NULL DEFAULT '',
                vs_first_seen_utc TEXT NOT NULL,
                vs_last_seen_utc TEXT NOT NULL,
                vs_request_count INTEGER NOT NULL DEFAULT 1,
                vs_bytes_in BIGINT NOT NULL DEFAULT 0,
                vs_bytes_out BIGINT NOT NULL DEFAULT 0,
                vs_status INTEGER NOT NULL DEFAULT 1,
                vs_end_reason INTEGER NOT NULL DEFAULT 0,
                vs_risk_level INTEGER NOT NULL DEFAULT 0
            )
            //
            CREATE INDEX IF NOT EXISTS IX_VisitorSession_LastSeen
            ON VisitorSession(vs_last_seen_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_VisitorSession_User
            ON VisitorSession(vs_user_id, vs_last_seen_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_VisitorSession_IpHash
            ON VisitorSession(vs_ip_hash, vs_last_seen_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_VisitorSession_Risk
            ON VisitorSession(vs_risk_level, vs_last_seen_utc DESC)
            //
            -- 关键安全行为只追加，不提供普通业务修改接口
            CREATE TABLE IF NOT EXISTS SecurityAuditLog
            (
                sal_id INTEGER PRIMARY KEY AUTOINCREMENT,
                sal_event_id nvarchar(64) NOT NULL UNIQUE,
                sal_visit_id nvarchar(64) NOT NULL,
                sal_user_id INTEGER,
                sal_user_name nvarchar(100) NOT NULL DEFAULT '',
                sal_ip nvarchar(45) NOT NULL,
                sal_access_type INTEGER NOT NULL DEFAULT 0,
                sal_client_type INTEGER NOT NULL DEFAULT 0,
                sal_auth_type INTEGER NOT NULL DEFAULT 0,
                sal_event_type INTEGER NOT NULL,
                sal_action nvarchar(100) NOT NULL,
                sal_resource_type INTEGER NOT NULL DEFAULT 0,
                sal_resource_id nvarchar(100) NOT NULL DEFAULT '',
                sal_resource_name nvarchar(500) NOT NULL DEFAULT '',
                sal_result INTEGER NOT NULL DEFAULT 0,
                sal_reason_code nvarchar(100) NOT NULL DEFAULT '',
                sal_http_status INTEGER NOT NULL DEFAULT 0,
                sal_risk_level INTEGER NOT NULL DEFAULT 0,
                sal_request_id nvarchar(64) NOT NULL DEFAULT '',
                sal_detail_json TEXT NOT NULL DEFAULT '{}',
                sal_event_time_utc TEXT NOT NULL,
                sal_prev_hash nvarchar(64) NOT NULL DEFAULT '',
                sal_row_hash nvarchar(64) NOT NULL DEFAULT ''
            )
            //
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_Time
            ON SecurityAuditLog(sal_event_time_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_Visit
            ON SecurityAuditLog(sal_visit_id, sal_event_time_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_User
            ON SecurityAuditLog(sal_user_id, sal_event_time_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_Event
            ON SecurityAuditLog(sal_event_type, sal_event_time_utc DESC)
            //
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_Risk
            ON SecurityAuditLog(sal_risk_level, sal_event_time_utc DESC)
            //
            -- 【访客记录与安全审计】页面访问汇总索引，统一由SystemData维护。
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_PageVisit
            ON SecurityAuditLog(sal_event_type, sal_resource_id, sal_ip, sal_user_id, sal_event_time_utc DESC)
            //
            -- 【访客页面汇总提速】1.0 按分组字段排列并覆盖全部汇总字段，减少加密表数据页的随机读取。
            CREATE INDEX IF NOT EXISTS IX_SecurityAuditLog_PageVisitCovering
            ON SecurityAuditLog(sal_event_type, sal_user_id, sal_ip, sal_resource_id, sal_user_name, sal_access_type, sal_client_type, sal_resource_name, sal_event_time_utc)
            //
            CREATE TABLE IF NOT EXISTS  SystemInfo (
                si_id INTEGER PRIMARY KEY AUTOINCREMENT,
                si_version nvarchar(200) NOT NULL,
                si_windows_version nvarchar(200),
                si_windows_memory nvarchar(200),
                si_windows_cpu_info nvarchar(200),
                si_mac_address nvarchar(200),
                si_mac_address_list TEXT NOT NULL DEFAULT '[]', -- 【NAS网卡地址列表】1.0 新库初始为空的JSON数组。
                si_homepage_bg_img nvarchar(500),
                si_homepage_bg_music nvarchar(500),

                si_paths nvarchar(3000),

                si_start_time int NOT NULL default 0,
                si_shutdown int NOT NULL default 0,
                si_forbidden_reg int NOT NULL default 0,
                -- 【AI识图设置开关】1.1 新库使用未设置标记，主机首次初始化统一保存开启状态，不重置历史标签。
                si_image_recognition_enabled INTEGER NOT NULL DEFAULT -1,
                si_remote_device_id TEXT NOT NULL DEFAULT '', -- 【IPv6多NAS】6.2 本机公开设备ID，供内网选择校验，不保存设备秘密凭据。
                si_cert nvarchar(2000) NOT NULL default '',
                si_wait_get_thumbnail int NOT NULL default 1,
                si_wait_get_poster int NOT NULL default 1,
                si_wait_convert_video int NOT NULL default 1,
                si_storage_free_bytes INTEGER NOT NULL default 0,
                si_storage_used_bytes INTEGER NOT NULL default 0,
                si_storage_updated_at nvarchar(30) NOT NULL default '',
                si_db_backup_enabled INTEGER NOT NULL DEFAULT 1,
                si_db_backup_interval_hours INTEGER NOT NULL DEFAULT 24,
                si_db_backup_last_success_at TEXT NOT NULL DEFAULT '',
                si_db_backup_next_run_at TEXT NOT NULL DEFAULT '',
                si_db_backup_last_attempt_at TEXT NOT NULL DEFAULT '',
                si_db_backup_last_result TEXT NOT NULL DEFAULT '',
                si_db_backup_retry_count INTEGER NOT NULL DEFAULT 0,
                si_phone nvarchar(20),
                si_stime datetime,
                si_etime datetime,
                si_server_time datetime,
                si_ui_token nvarchar(200)
            )
            //
            CREATE TABLE IF NOT EXISTS VideoNotes (vn_id INTEGER PRIMARY KEY AUTOINCREMENT, vn_file_id INTEGER NOT NULL, vn_user_id INTEGER NOT NULL, vn_position_ms INTEGER NOT NULL CHECK(vn_position_ms >= 0), vn_text TEXT NOT NULL, vn_snapshot BLOB NULL, vn_snapshot_file TEXT NOT NULL DEFAULT '', vn_created_utc TEXT NOT NULL, vn_updated_utc TEXT NOT NULL, FOREIGN KEY(vn_file_id) REFERENCES File(f_id) ON DELETE CASCADE)
            //
            CREATE INDEX IF NOT EXISTS IX_VideoNotes_File_User_Position ON VideoNotes(vn_file_id,vn_user_id,vn_position_ms,vn_id)
            //
            CREATE TABLE IF NOT EXISTS  JournalType (
                jt_id  INTEGER PRIMARY KEY AUTOINCREMENT,
                jt_name nvarchar(100) not null,
                jt_user_id int not null default 1
            )
            //
            CREATE TABLE IF NOT EXISTS  Journal (
                j_id INTEGER PRIMARY KEY AUTOINCREMENT,
                j_imgs nvarchar(1000) not null,
                j_tt nvarchar(1000) not null,
                j_user_id int not null default 1,
                j_view_times int not null default 0,
                j_ct TEXT not null,
                j_jt_id int not null,
                j_addtime datetime not null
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
            CREATE TABLE IF NOT EXISTS Jobs 
            (
                j_id INTEGER PRIMARY KEY AUTOINCREMENT,
                j_user_id int not null,
                j_name nvarchar(1000) not null,
                j_index int not null,
                j_show int not null default 1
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
                wc_is_top_menu int not null default 0,
                wc_index int not null,
                wc_show int not null default 1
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
                wl_icon  nvarchar(1000),
                wl_descr nvarchar(1000),
                wl_account nvarchar(128) not null default '',
                wl_password_hint nvarchar(256) not null default '',
                wl_deleted int not null default 0,
                wl_click_times int not null default 0,
                wl_index int not null,
                wl_first_letters nvarchar(1000) not null default '',
                wl_show int not null default 1
            )
            //
            -- 创建脚本表
            CREATE TABLE IF NOT EXISTS Scripts
            (
            s_id INTEGER PRIMARY KEY AUTOINCREMENT,
            s_name NVARCHAR(100) NOT NULL,
            s_script TEXT NOT NULL, 
            s_voice_kw NVARCHAR(200) NOT NULL default '',-----用户对麦克风说的话，配合语音助手使用
            s_waiting_run int not null default 0,--是否正在等待系统运行（MainWindow.cs定时器）
            s_show int not null default 1,-----------脚本是否给用户看
            s_result NVARCHAR(1000) NOT NULL default '',------脚本执行结果
            s_addtime datetime not null
            ) 
            //
            -- 【数据库结构】待执行脚本查询索引，统一由SystemData维护。
            CREATE INDEX IF NOT EXISTS IX_Scripts_WaitingRun
            ON Scripts(s_waiting_run, s_id)
            //
            CREATE TABLE IF NOT EXISTS VoiceScripts
            (
            vs_id INTEGER PRIMARY KEY AUTOINCREMENT,
            vs_kw nvarchar(1000) NOT NULL,
            vs_script_id int not null,--对应Scripts表的s_id
            vs_addtime datetime not null
            )
            //
            CREATE TABLE IF NOT EXISTS SysGuard 
            (
                sg_key nvarchar(100) PRIMARY KEY,
                sg_value nvarchar(200)
            )
            //
            -- 【结算账户】1 新库定义，创建者隔离，软删除保留历史关联。
            CREATE TABLE IF NOT EXISTS SettlementAccount
            (
                sa_id INTEGER PRIMARY KEY AUTOINCREMENT,
                sa_user_id INTEGER NOT NULL,
                sa_name TEXT NOT NULL CHECK(length(trim(sa_name)) BETWEEN 1 AND 50),
                sa_deleted INTEGER NOT NULL DEFAULT 0,
                sa_create_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                sa_update_time TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            CREATE UNIQUE INDEX IF NOT EXISTS UX_SettlementAccount_User_Name ON SettlementAccount(sa_user_id,sa_name COLLATE NOCASE) WHERE sa_deleted=0
            //
            -- 【我的账本·对象】1 对象候选按NAS用户独立保存；删除仅软删除候选，不影响历史账目快照。
            CREATE TABLE IF NOT EXISTS AccountingObject
            (
                ao_id INTEGER PRIMARY KEY AUTOINCREMENT,
                ao_user_id int NOT NULL,
                ao_name nvarchar(100) NOT NULL,
                ao_deleted int NOT NULL DEFAULT 0,
                ao_create_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                ao_update_time TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            -- 【我的账本·对象】1.1 同一用户不能保存两个同名的有效对象。
            CREATE UNIQUE INDEX IF NOT EXISTS UX_AccountingObject_User_Name
            ON AccountingObject(ao_user_id, ao_name) WHERE ao_deleted=0
            //
            -- 【我的账本·对象】1.2 按用户读取有效对象标签时使用。
            CREATE INDEX IF NOT EXISTS IX_AccountingObject_User_Deleted
            ON AccountingObject(ao_user_id, ao_deleted, ao_id)
            //
            -- 【记账·收支明细】1 收入和支出共用一张明细表，iaed_type区分业务类型：1=支出，2=收入。
            -- 分类表属于系统；明细属于具体NAS用户，所以明细必须保存iaed_user_id。
            CREATE TABLE IF NOT EXISTS IncomeAndExpenditureDetails
            (
                iaed_id INTEGER PRIMARY KEY AUTOINCREMENT,
                iaed_user_id int NOT NULL,
                iaed_type int NOT NULL,
                iaed_amount DECIMAL(18,2) NOT NULL DEFAULT 0,
                iaed_category_id int NOT NULL,
                iaed_account_id int NOT NULL DEFAULT 0,
                iaed_object_id int NOT NULL DEFAULT 0,
                iaed_object_name nvarchar(100) NOT NULL DEFAULT '',
                iaed_currency_code nvarchar(10) NOT NULL DEFAULT 'CNY',
                iaed_note nvarchar(2000) NOT NULL DEFAULT '',
                iaed_photo_paths TEXT NOT NULL DEFAULT '[]',
                iaed_record_time TEXT NOT NULL,
                iaed_create_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                iaed_update_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                CHECK (iaed_type IN (1, 2)),
                CHECK (iaed_amount >= 0)
            )
            //
            -- 【记账·收支明细】1.1 按用户和记账时间查询流水、账本首页时使用。
            CREATE INDEX IF NOT EXISTS IX_IncomeAndExpenditureDetails_User_RecordTime
            ON IncomeAndExpenditureDetails(iaed_user_id, iaed_record_time DESC, iaed_id DESC)
            //
            -- 【记账·收支明细】1.2 按用户、收支类型和时间查询收入或支出列表时使用。
            CREATE INDEX IF NOT EXISTS IX_IncomeAndExpenditureDetails_User_Type_RecordTime
            ON IncomeAndExpenditureDetails(iaed_user_id, iaed_type, iaed_record_time DESC, iaed_id DESC)
            //
            -- 【记账·收支明细】1.3 按分类生成统计报表时使用。
            CREATE INDEX IF NOT EXISTS IX_IncomeAndExpenditureDetails_User_Category_RecordTime
            ON IncomeAndExpenditureDetails(iaed_user_id, iaed_category_id, iaed_record_time DESC)
            //
            -- 【业务附件】1 统一记录“我的账本”和“知识库”上传的原文件、缩略图及业务归属。
            -- ba_status：0=临时上传，1=已绑定业务记录，2=等待删除，3=删除失败等待重试。
            CREATE TABLE IF NOT EXISTS BusinessAttachment
            (
                ba_id INTEGER PRIMARY KEY AUTOINCREMENT,
                ba_user_id int NOT NULL,
                ba_module nvarchar(30) NOT NULL,
                ba_business_id int NOT NULL DEFAULT 0,
                ba_original_path nvarchar(1000) NOT NULL,
                ba_thumbnail_path nvarchar(1000) NOT NULL DEFAULT '',
                ba_media_type nvarchar(30) NOT NULL DEFAULT 'image',
                ba_owns_file int NOT NULL DEFAULT 1,
                ba_status int NOT NULL DEFAULT 0,
                ba_create_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                ba_update_time TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            -- 【业务附件】1.1 按用户、业务模块和业务记录读取附件时使用。
            CREATE INDEX IF NOT EXISTS IX_BusinessAttachment_Business
            ON BusinessAttachment(ba_user_id, ba_module, ba_business_id, ba_status, ba_id)
            //
            -- 【业务附件】1.2 清理临时上传、删除失败附件时使用。
            CREATE INDEX IF NOT EXISTS IX_BusinessAttachment_Status_CreateTime
            ON BusinessAttachment(ba_status, ba_create_time, ba_id)
            //
            -- 【业务附件】1.3 判断同一原文件是否仍被其他业务记录引用，防止误删共享资源。
            CREATE INDEX IF NOT EXISTS IX_BusinessAttachment_OriginalPath
            ON BusinessAttachment(ba_user_id, ba_original_path, ba_status)
            //
            -- 【账本自定义分类】0.0 系统收入分类user_id=0，用户可添加自己的一级与二级分类。
            CREATE TABLE IF NOT EXISTS IncomeCategory
            (
                ic_id INTEGER PRIMARY KEY AUTOINCREMENT,
                ic_parent_id int NOT NULL DEFAULT 0,
                -- 【账本自定义分类】0.0 系统用户0，软删除不改变主键。
                ic_user_id int NOT NULL DEFAULT 0,
                ic_is_deleted int NOT NULL DEFAULT 0,
                ic_code nvarchar(50) NOT NULL,
                ic_name nvarchar(50) NOT NULL,
                ic_icon_key nvarchar(50) NOT NULL DEFAULT '',
                ic_sort int NOT NULL DEFAULT 0,
                ic_create_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                ic_update_time TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            CREATE UNIQUE INDEX IF NOT EXISTS UX_IncomeCategory_Code
            ON IncomeCategory(ic_user_id, ic_code)
            //
            CREATE UNIQUE INDEX IF NOT EXISTS UX_IncomeCategory_User_Parent_Name
            ON IncomeCategory(ic_user_id, ic_parent_id, ic_name)
            //
            CREATE INDEX IF NOT EXISTS IX_IncomeCategory_Parent_Sort
            ON IncomeCategory(ic_user_id, ic_is_deleted, ic_parent_id, ic_sort, ic_id)
            //
            -- 【记账·收入分类】3 写入全局一级收入分组，系统只保存一套。
            INSERT OR IGNORE INTO IncomeCategory
            (ic_parent_id, ic_code, ic_name, ic_icon_key, ic_sort)
            SELECT 0, Preset.ic_code, Preset.ic_name, Preset.ic_icon_key, Preset.ic_sort
            FROM
            (
                SELECT 'career_income' AS ic_code, '职业收入' AS ic_name, 'income_career' AS ic_icon_key, 10 AS ic_sort
                UNION ALL SELECT 'gift_income', '人情收礼', 'income_gift', 20
                UNION ALL SELECT 'other_income', '其他收入', 'income_other', 30
            ) AS Preset
            //
            -- 【记账·收入分类】3.1 写入全局二级收入分类。
            INSERT OR IGNORE INTO IncomeCategory
            (ic_parent_id, ic_code, ic_name, ic_icon_key, ic_sort)
            SELECT Parent.ic_id, Preset.ic_code, Preset.ic_name, Preset.ic_icon_key, Preset.ic_sort
            FROM
            (
                SELECT 'career_income' AS parent_code, 'overtime_income' AS ic_code, '加班收入' AS ic_name, 'income_overtime' AS ic_icon_key, 10 AS ic_sort
                UNION ALL SELECT 'career_income', 'interest_income', '利息收入', 'income_interest', 20
                UNION ALL SELECT 'career_income', 'salary_income', '工资收入', 'income_salary', 30
                UNION ALL SELECT 'career_income', 'part_time_income', '兼职收入', 'income_part_time', 40
                UNION ALL SELECT 'career_income', 'investment_income', '理财收入', 'income_investment', 50
                UNION ALL SELECT 'career_income', 'bonus_income', '奖金收入', 'income_bonus', 60
                UNION ALL SELECT 'gift_income', 'red_packet_received', '所收红包', 'income_red_packet', 10
                UNION ALL SELECT 'gift_income', 'full_moon_gift', '满月收礼', 'income_full_moon', 20
                UNION ALL SELECT 'gift_income', 'funeral_gift', '白事收礼', 'income_funeral', 30
                UNION ALL SELECT 'gift_income', 'wedding_gift', '婚嫁收礼', 'income_wedding', 40
                UNION ALL SELECT 'gift_income', 'housewarming_gift', '乔迁收礼', 'income_housewarming', 50
                UNION ALL SELECT 'gift_income', 'education_gift', '升学收礼', 'income_education', 60
                UNION ALL SELECT 'gift_income', 'birthday_gift', '寿辰收礼', 'income_birthday', 70
                UNION ALL SELECT 'other_income', 'gift_money_income', '礼金收入', 'income_gift_money', 10
                UNION ALL SELECT 'other_income', 'lottery_income', '中奖收入', 'income_lottery', 20
                UNION ALL SELECT 'other_income', 'business_income', '经营所得', 'income_business', 30
                UNION ALL SELECT 'other_income', 'windfall_income', '意外来钱', 'income_windfall', 40
            ) AS Preset
            INNER JOIN IncomeCategory AS Parent
                ON Parent.ic_code = Preset.parent_code AND Parent.ic_user_id = 0 AND Parent.ic_parent_id = 0
            //
            -- 【账本自定义分类】0.0 系统支出分类user_id=0，用户可添加自己的一级与二级分类。
            CREATE TABLE IF NOT EXISTS ExpenseCategory
            (
                ec_id INTEGER PRIMARY KEY AUTOINCREMENT,
                ec_parent_id int NOT NULL DEFAULT 0,
                -- 【账本自定义分类】0.0 系统用户0，软删除不改变主键。
                ec_user_id int NOT NULL DEFAULT 0,
                ec_is_deleted int NOT NULL DEFAULT 0,
                ec_code nvarchar(50) NOT NULL,
                ec_name nvarchar(50) NOT NULL,
                ec_icon_key nvarchar(50) NOT NULL DEFAULT '',
                ec_sort int NOT NULL DEFAULT 0,
                ec_create_time TEXT NOT NULL DEFAULT (datetime('now','localtime')),
                ec_update_time TEXT NOT NULL DEFAULT (datetime('now','localtime'))
            )
            //
            CREATE UNIQUE INDEX IF NOT EXISTS UX_ExpenseCategory_Code
            ON ExpenseCategory(ec_user_id, ec_code)
            //
            CREATE UNIQUE INDEX IF NOT EXISTS UX_ExpenseCategory_User_Parent_Name
            ON ExpenseCategory(ec_user_id, ec_parent_id, ec_name)
            //
            CREATE INDEX IF NOT EXISTS IX_ExpenseCategory_Parent_Sort
            ON ExpenseCategory(ec_user_id, ec_is_deleted, ec_parent_id, ec_sort, ec_id)
            //
            -- 【我的账本·支出分类】1.1 写入全局一级支出分组。
            INSERT OR IGNORE INTO ExpenseCategory
            (ec_parent_id, ec_code, ec_name, ec_icon_key, ec_sort)
            SELECT 0, Preset.ec_code, Preset.ec_name, Preset.ec_icon_key, Preset.ec_sort
            FROM
            (
                SELECT 'food_drink' AS ec_code, '食品酒水' AS ec_name, 'expense_food' AS ec_icon_key, 10 AS ec_sort
                UNION ALL SELECT 'clothing', '衣服饰品', 'expense_clothing', 20
                UNION ALL SELECT 'home_life', '居家生活', 'expense_home', 30
                UNION ALL SELECT 'transportation', '交通出行', 'expense_transportation', 40
                UNION ALL SELECT 'medical_education', '医疗教育', 'expense_medical', 50
                UNION ALL SELECT 'leisure', '休闲娱乐', 'expense_leisure', 60
                UNION ALL SELECT 'social_gift', '人情往来', 'expense_gift', 70
                UNION ALL SELECT 'other_expense', '其他支出', 'expense_other', 80
            ) AS Preset
            //
            -- 【我的账本·支出分类】1.2 写入全局二级支出分类。
            INSERT OR IGNORE INTO ExpenseCategory
            (ec_parent_id, ec_code, ec_name, ec_icon_key, ec_sort)
            SELECT Parent.ec_id, Preset.ec_code, Preset.ec_name, Preset.ec_icon_key, Preset.ec_sort
            FROM
            (
                SELECT 'food_drink' AS parent_code, 'meal_expense' AS ec_code, '伙食费' AS ec_name, 'expense_meal' AS ec_icon_key, 10 AS ec_sort
                UNION ALL SELECT 'food_drink', 'breakfast', '早餐', 'expense_breakfast', 20
                UNION ALL SELECT 'food_drink', 'lunch', '午餐', 'expense_lunch', 30
                UNION ALL SELECT 'food_drink', 'dinner', '晚餐', 'expense_dinner', 40
                UNION ALL SELECT 'food_drink', 'snack_fruit', '零食水果', 'expense_snack', 50
                UNION ALL SELECT 'food_drink', 'drink_wine', '饮料酒水', 'expense_drink', 60
                UNION ALL SELECT 'clothing', 'clothes', '衣服', 'expense_clothes', 10
                UNION ALL SELECT 'clothing', 'shoes_bags', '鞋包', 'expense_shoes_bags', 20
                UNION ALL SELECT 'clothing', 'accessories', '饰品', 'expense_accessories', 30
                UNION ALL SELECT 'home_life', 'rent', '房租', 'expense_rent', 10
                UNION ALL SELECT 'home_life', 'property_fee', '物业费', 'expense_property', 20
                UNION ALL SELECT 'home_life', 'utilities', '水电燃气', 'expense_utilities', 30
                UNION ALL SELECT 'home_life', 'daily_necessities', '生活用品', 'expense_daily', 40
                UNION ALL SELECT 'home_life', 'home_repair', '维修', 'expense_repair', 50
                UNION ALL SELECT 'transportation', 'public_transport', '公交地铁', 'expense_public_transport', 10
                UNION ALL SELECT 'transportation', 'taxi', '打车', 'expense_taxi', 20
                UNION ALL SELECT 'transportation', 'fuel', '加油', 'expense_fuel', 30
                UNION ALL SELECT 'transportation', 'parking', '停车', 'expense_parking', 40
                UNION ALL SELECT 'transportation', 'car_maintenance', '汽车保养', 'expense_car', 50
                UNION ALL SELECT 'medical_education', 'medical', '医疗', 'expense_medical_service', 10
                UNION ALL SELECT 'medical_education', 'medicine', '药品', 'expense_medicine', 20
                UNION ALL SELECT 'medical_education', 'study', '学习', 'expense_study', 30
                UNION ALL SELECT 'medical_education', 'training', '培训', 'expense_training', 40
                UNION ALL SELECT 'leisure', 'movie', '电影', 'expense_movie', 10
                UNION ALL SELECT 'leisure', 'game', '游戏', 'expense_game', 20
                UNION ALL SELECT 'leisure', 'travel', '旅游', 'expense_travel', 30
                UNION ALL SELECT 'leisure', 'sport', '运动', 'expense_sport', 40
                UNION ALL SELECT 'social_gift', 'red_packet_gift', '红包礼金', 'expense_red_packet', 10
                UNION ALL SELECT 'social_gift', 'support_parent', '孝敬长辈', 'expense_parent', 20
                UNION ALL SELECT 'other_expense', 'other', '其他支出', 'expense_other_item', 10
            ) AS Preset
            INNER JOIN ExpenseCategory AS Parent
                ON Parent.ec_code = Preset.parent_code AND Parent.ec_user_id = 0 AND Parent.ec_parent_id = 0
            ";
            List<string> arr = new List<string>();
            // Pieces that are only whitespace, such as the text before the first separator or
            // between two adjacent separators, are dropped. A piece that holds only a "--" comment
            // is not blank, so it stays in the list. Every piece keeps its own leading whitespace
            // and comment lines. The PermissionList piece holds two statements, each ending in a
            // semicolon.
            arr = Regex.Split(sqlText, excludeKey).ToList<string>().
                       Where(item => { return !string.IsNullOrWhiteSpace(item); }).ToList();
            // The domain rules are added after all pieces of the main text, so they come last in
            // the returned order. They are already separate strings and never pass through the
            // split, so their contents are not subject to the "//" rule.
            arr.AddRange(GetBrowserBookmarkRuleSql());

            return arr;
        }

        /// <summary>
        /// 【浏览器登记分类】0.1 固定分类规则；已落库记录不在档案稳定期重分类。
        /// </summary>
        public static IReadOnlyList<string> GetBrowserBookmarkRuleSql()
        {
            // The CREATE must come before the INSERT because the insert targets that table.
            // wdcr_domain is the primary key with NOCASE, and the insert uses OR IGNORE. A domain
            // already stored, in any letter case, therefore keeps its stored category, so a
            // category changed in this list reaches only new databases. If a domain appeared twice
            // in the list, the first row would win. Each call returns a new array.
            return new[]
            {
                @"CREATE TABLE IF NOT EXISTS WebsiteDomainCategoryRule (
    wdcr_domain TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
    wdcr_category_name TEXT NOT NULL,
    wdcr_include_subdomains INTEGER NOT NULL DEFAULT 1 CHECK(wdcr_include_subdomains IN (0,1)),
    wdcr_enabled INTEGER NOT NULL DEFAULT 1 CHECK(wdcr_enabled IN (0,1))
)",
                @"INSERT OR IGNORE INTO WebsiteDomainCategoryRule(wdcr_domain, wdcr_category_name, wdcr_include_subdomains, wdcr_enabled) VALUES
('baidu.com', '搜索引擎', 1, 1),
('bing.com', '搜索引擎', 1, 1),
('google.com', '搜索引擎', 1, 1),
('sogou.com', '搜索引擎', 1, 1),
('so.com', '搜索引擎', 1, 1),
('duckduckgo.com', '搜索引擎', 1, 1),
('baike.baidu.com', '知识', 1, 1),
('zhidao.baidu.com', '知识', 1, 1),
('wenku.baidu.com', '知识', 1, 1),
('zhihu.com', '知识', 1, 1),
('wikipedia.org', '知识', 1, 1),
('csdn.net', '知识', 1, 1),
('cnblogs.com', '知识', 1, 1),
('stackoverflow.com', '知识', 1, 1),
('music.163.com', '音乐', 1, 1),
('y.qq.com', '音乐', 1, 1),
('kugou.com', '音乐', 1, 1),
('kuwo.cn', '音乐', 1, 1),
('spotify.com', '音乐', 1, 1),
('bilibili.com', '视频', 1, 1),
('iqiyi.com', '视频', 1, 1),
('youku.com', '视频', 1, 1),
('v.qq.com', '视频', 1, 1),
('mgtv.com', '视频', 1, 1),
('youtube.com', '视频', 1, 1),
('douyin.com', '视频', 1, 1),
('doubao.com', 'AI工具', 1, 1),
('chat.deepseek.com', 'AI工具', 1, 1),
('chatgpt.com', 'AI工具', 1, 1),
('kimi.com', 'AI工具', 1, 1),
('kimi.moonshot.cn', 'AI工具', 1, 1),
('tongyi.aliyun.com', 'AI工具', 1, 1),
('claude.ai', 'AI工具', 1, 1),
('gemini.google.com', 'AI工具', 1, 1),
('7-zip.org', '装机必备', 1, 1),
('videolan.org', '装机必备', 1, 1),
('potplayer.daum.net', '装机必备', 1, 1),
('snipaste.com', '装机必备', 1, 1),
('voidtools.com', '装机必备', 1, 1),
('account.microsoft.com', '登录入口', 1, 1),
('login.live.com', '登录入口', 1, 1),
('accounts.google.com', '登录入口', 1, 1),
('passport.baidu.com', '登录入口', 1, 1),
('mail.qq.com', '登录入口', 1, 1),
('mail.163.com', '登录入口', 1, 1),
('taobao.com', '购物', 1, 1),
('tmall.com', '购物', 1, 1),
('jd.com', '购物', 1, 1),
('pinduoduo.com', '购物', 1, 1),
('suning.com', '购物', 1, 1),
('store.steampowered.com', '游戏', 1, 1),
('epicgames.com', '游戏', 1, 1),
('wegame.com.cn', '游戏', 1, 1),
('4399.com', '游戏', 1, 1),
('gamersky.com', '游戏', 1, 1),
('fanyi.baidu.com', '翻译', 1, 1),
('translate.google.cn', '翻译', 1, 1),
('metaso.cn', '搜索引擎', 1, 1),
('phet.colorado.edu', '知识', 1, 1),
('basic.smartedu.cn', '知识', 1, 1),
('developer.mozilla.org', '知识', 1, 1),
('chat.openai.com', 'AI工具', 1, 1),
('klingai.kuaishou.com', 'AI工具', 1, 1),
('jimeng.jianying.com', 'AI工具', 1, 1),
('latentbox.com', 'AI工具', 1, 1),
('seed.bytedance.com', 'AI工具', 1, 1),
('grok.com', 'AI工具', 1, 1),
('ai-coustics.com', 'AI工具', 1, 1),
('suno.com', 'AI工具', 1, 1),
('azure.microsoft.com', 'AI工具', 1, 1),
('midjourney.com', 'AI工具', 1, 1),
('civitai.com', 'AI工具', 1, 1),
('runwayml.com', 'AI工具', 1, 1),
('sora.chatgpt.com', 'AI工具', 1, 1),
('huggingface.co', 'AI工具', 1, 1),
('fish.audio', 'AI工具', 1, 1),
('meshy.ai', 'AI工具', 1, 1),
('liblib.art', 'AI工具', 1, 1),
('tiktok.com', '视频', 1, 1),
('xiaohongshu.com', '视频', 1, 1),
('kuaishou.com', '视频', 1, 1),
('uuyc.163.com', '装机必备', 1, 1),
('sunlogin.oray.com', '装机必备', 1, 1),
('nvidia.cn', '装机必备', 1, 1),
('im.qq.com', '装机必备', 1, 1),
('weixin.qq.com', '装机必备', 1, 1),
('todesk.com', '装机必备', 1, 1),
('xunlei.com', '装机必备', 1, 1),
('pan.baidu.com', '装机必备', 1, 1),
('winrar.com.cn', '装机必备', 1, 1),
('openscreen.io', '装机必备', 1, 1),
('icbc.com.cn', '登录入口', 1, 1),
('abchina.com', '登录入口', 1, 1),
('aliyun.com', '登录入口', 1, 1),
('cloud.baidu.com', '登录入口', 1, 1),
('cloud.tencent.com', '登录入口', 1, 1),
('epwk.com', '登录入口', 1, 1),
('alipay.com', '登录入口', 1, 1),
('95599.cn', '登录入口', 1, 1),
('xqnqn.com', '登录入口', 1, 1),
('volcengine.com', '登录入口', 1, 1),
('luyouxia.com', '内网穿透', 1, 1),
('hsk.oray.com', '内网穿透', 1, 1),
('cpolar.com', '内网穿透', 1, 1),
('fnnas.com', 'NAS', 1, 1),
('tilldream.com', 'NAS', 1, 1),
('homevault.example', 'NAS', 1, 1),
('playnas.com', 'NAS', 1, 1),
('fanxiang.com', 'NAS', 1, 1),
('developer.huawei.com', '发布入口', 1, 1),
('dev.vivo.com.cn', '发布入口', 1, 1),
('open.flyme.cn', '发布入口', 1, 1),
('developer.hihonor.com', '发布入口', 1, 1),
('dev.mi.com', '发布入口', 1, 1),
('open.oppomobile.com', '发布入口', 1, 1),
('idmsa.apple.com', '发布入口', 1, 1),
('open.sf-express.com', '接口', 1, 1),
('nodejs.org', '接口', 1, 1),
('developers.weixin.qq.com', '接口', 1, 1),
('developer.android.com', '接口', 1, 1),
('developer.apple.com', '接口', 1, 1),
('fanyi-api.baidu.com', '接口', 1, 1),
('developers.douban.com', '接口', 1, 1),
('help.aliyun.com', '接口', 1, 1),
('open.weixin.qq.com', '接口', 1, 1),
('pay.weixin.qq.com', '接口', 1, 1),
('mp.weixin.qq.com', '接口', 1, 1),
('themoviedb.org', '接口', 1, 1),
('github.com', '代码库', 1, 1),
('dowebok.com', '代码库', 1, 1),
('jquery.com', '代码库', 1, 1),
('uiverse.io', '代码库', 1, 1),
('videojs.com', '代码库', 1, 1),
('sms-man.com', '工具', 1, 1),
('cli.im', '工具', 1, 1),
('visualstudio.microsoft.com', '工具', 1, 1),
('sojson.com', '工具', 1, 1),
('sqlitebrowser.org', '工具', 1, 1),
('developer.android.google.cn', '工具', 1, 1),
('sqlitestudio.pl', '工具', 1, 1),
('learn.microsoft.com', '工具', 1, 1),
('git-scm.com', '工具', 1, 1),
('jrsoftware.org', '工具', 1, 1),
('winmerge.org', '工具', 1, 1),
('obfuscator.io', '工具', 1, 1),
('postman.com', '工具', 1, 1),
('python.org', '工具', 1, 1),
('oracle.com', '工具', 1, 1),
('java.com', '工具', 1, 1),
('meiye.art', '设计灵感', 1, 1),
('mycolor.space', '配色网站', 1, 1),
('zhongguose.com', '配色网站', 1, 1),
('iconfont.cn', '插画', 1, 1),
('iconpark.oceanengine.com', '插画', 1, 1),
('pixabay.com', '图片/图标', 1, 1),
('mockupworld.co', '图片/图标', 1, 1),
('iconfinder.com', '图片/图标', 1, 1),
('pexels.com', '图片/图标', 1, 1),
('pngtree.com', '图片/图标', 1, 1),
('ziyouziti.com', '字体', 1, 1),
('fonts.safe.360.cn', '字体', 1, 1),
('100font.com', '字体', 1, 1),
('fonts.net.cn', '字体', 1, 1),
('adobe.com', '软件官网', 1, 1),
('corel.com', '软件官网', 1, 1),
('figma.com', '软件官网', 1, 1),
('maxon.net', '软件官网', 1, 1),
('canva.cn', '软件官网', 1, 1),
('autodraw.com', '软件官网', 1, 1),
('lookae.com', '插件', 1, 1),
('vfxcool.com', '插件', 1, 1),
('cutterman.cn', '插件', 1, 1),
('freepd.com', '音乐', 1, 1),
('playlistmusic.com.cn', '音乐', 1, 1),
('mixkit.co', '音乐', 1, 1),
('hires365.com', '音乐', 1, 1),
('qcc.com', '资讯', 1, 1),
('gsxt.gov.cn', '政府信息公示', 1, 1),
('wenshu.court.gov.cn', '政府信息公示', 1, 1),
('zxgk.court.gov.cn', '政府信息公示', 1, 1),
('pbccrc.org.cn', '政府信息公示', 1, 1),
('nac.miit.gov.cn', '政府信息公示', 1, 1),
('sbj.cnipa.gov.cn', '知识产权', 1, 1),
('sbf.guangxi.chinatax.gov.cn', '办税入口', 1, 1),
('etax.guangxi.chinatax.gov.cn', '办税入口', 1, 1),
('etax.chinatax.gov.cn', '办税入口', 1, 1),
('zh.z-lib.gs', '电子书', 1, 1),
('66e.cc', '电影', 1, 1),
('ysjf.com', '视频素材', 1, 1),
('zhaotaici.cn', '工具', 1, 1),
('xiaodiqiuyi.com', '工具', 1, 1)"
            };
        }

        /// <summary>
        /// Each link's CatId must equal the Id of the category whose UrlArr holds it; for example,
        /// links 587 to 589 sit under "142". All ids and indexes are JSON strings, not numbers.
        /// Inside this verbatim C# string a literal quote is written as two quotes, so edits to the
        /// JSON must keep that doubling. The get-only property is initialized once and returns the
        /// same string on every read.
        /// </summary>
        public static string WebInitData { get; } = @"{
  ""TypeDataArr"": [
    {
      ""Id"": ""142"",
      ""Title"": ""云匣"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""云匣官网"",
          ""Descr"": """",
          ""Url"": ""https://www.homevault.example"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""142"",
          ""Id"": ""587""
        },
        {
          ""Name"": ""云匣教程"",
          ""Descr"": """",
          ""Url"": ""https://www.homevault.example/tutorial.html"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""142"",
          ""Id"": ""588""
        },
        {
          ""Name"": ""NAS公网地址"",
          ""Descr"": """",
          ""Url"": ""https://homevault.example/RemoteDevice"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""142"",
          ""Id"": ""589""
        }
      ]
    },
    {
      ""Id"": ""133"",
      ""Title"": ""搜索引擎"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""百度"",
          ""Descr"": ""国内最大的搜索引擎，提供网页、图片、视频等全方位的中文搜索服务。"",
          ""Url"": ""https://www.baidu.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""133"",
          ""Id"": ""538""
        },
        {
          ""Name"": ""google"",
          ""Descr"": ""全球最大的搜索引擎，提供最全面、准确的互联网搜索与资讯服务。"",
          ""Url"": ""https://www.google.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""133"",
          ""Id"": ""539""
        },
        {
          ""Name"": ""Bing"",
          ""Descr"": ""微软推出的搜索引擎，整合了强大的AI对话功能（Copilot），国内可直接访问。"",
          ""Url"": ""https://www.bing.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""133"",
          ""Id"": ""540""
        },
        {
          ""Name"": ""头条"",
          ""Descr"": ""字节跳动旗下的综合信息搜索平台，依托今日头条海量资讯生态。"",
          ""Url"": ""https://www.toutiao.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""133"",
          ""Id"": ""542""
        }
      ]
    },
    {
      ""Id"": ""134"",
      ""Title"": ""AI"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""豆包"",
          ""Descr"": ""字节跳动推出的免费AI对话助手，支持聊天、写作、写代码及多语言翻译。"",
          ""Url"": ""https://www.doubao.com/chat/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""134"",
          ""Id"": ""543""
        },
        {
          ""Name"": ""可灵AI"",
          ""Descr"": ""快手推出的新一代AI大模型平台，主打高质量的AI视频与图像生成。"",
          ""Url"": ""https://klingai.kuaishou.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""134"",
          ""Id"": ""544""
        },
        {
          ""Name"": ""Gemini"",
          ""Descr"": ""Google推出的强大AI模型，支持多模态交互、高级推理和复杂任务处理。"",
          ""Url"": ""https://gemini.google.com/app"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""134"",
          ""Id"": ""545""
        },
        {
          ""Name"": ""即梦"",
          ""Descr"": ""字节跳动推出的AI创作平台，提供创意AI绘画和一键视频生成服务。"",
          ""Url"": ""https://jimeng.jianying.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""134"",
          ""Id"": ""546""
        },
        {
          ""Name"": ""哩布哩布AI"",
          ""Descr"": ""国内领先的AI绘画原创模型库和创作者交流社区，提供丰富的Stable Diffusion模型下载。"",
          ""Url"": ""https://www.liblib.art/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""134"",
          ""Id"": ""547""
        }
      ]
    },
    {
      ""Id"": ""135"",
      ""Title"": ""视频平台"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""抖音"",
          ""Descr"": ""国内最受欢迎的短视频平台，涵盖娱乐、生活、学习等海量内容，记录美好生活。"",
          ""Url"": ""http://www.douyin.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""135"",
          ""Id"": ""548""
        },
        {
          ""Name"": ""bilibili"",
          ""Descr"": ""国内知名的年轻世代泛娱乐文化社区，拥有海量高质量的ACG、学习与创作视频。"",
          ""Url"": ""https://www.bilibili.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""135"",
          ""Id"": ""549""
        },
        {
          ""Name"": ""腾讯视频"",
          ""Descr"": ""腾讯旗下综合视频平台，拥有海量独播电视剧、热门综艺和精品动漫资源。"",
          ""Url"": ""https://v.qq.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""135"",
          ""Id"": ""550""
        },
        {
          ""Name"": ""爱奇艺"",
          ""Descr"": ""国内领先的在线视频网站，自制剧、迷雾剧场及各类头部综艺资源丰富。"",
          ""Url"": ""https://www.iqiyi.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""135"",
          ""Id"": ""551""
        },
        {
          ""Name"": ""芒果 TV"",
          ""Descr"": ""湖南广电旗下视频平台，主打独家热门综艺、自制剧和微短剧内容。"",
          ""Url"": ""https://www.mgtv.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""135"",
          ""Id"": ""552""
        }
      ]
    },
    {
      ""Id"": ""136"",
      ""Title"": ""音乐"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""网易云音乐"",
          ""Descr"": ""强社区热评、私人 FM、独立音乐人聚集地，小众、民谣、摇滚氛围浓厚，年轻人首选。"",
          ""Url"": ""http://music.163.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""136"",
          ""Id"": ""553""
        },
        {
          ""Name"": ""QQ音乐"",
          ""Descr"": ""华语版权最全，周杰伦、华纳、索尼、环球海量曲库，数字专辑、线上演唱会、K 歌一体，全年龄段"",
          ""Url"": ""https://y.qq.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""136"",
          ""Id"": ""554""
        },
        {
          ""Name"": ""酷狗音乐"",
          ""Descr"": ""曲库量大，K 歌、伴奏、直播齐全，适合车载、广场舞、大众流行歌曲"",
          ""Url"": ""https://www.kugou.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""136"",
          ""Id"": ""555""
        },
        {
          ""Name"": ""酷我音乐"",
          ""Descr"": ""高性价比无损音质，杜比全景声，大量免费老歌、影视原声。"",
          ""Url"": ""https://www.kuwo.cn"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""136"",
          ""Id"": ""556""
        },
        {
          ""Name"": ""汽水音乐"",
          ""Descr"": ""全网短视频 BGM 热歌，和抖音互通，免费听歌，短视频热门曲最全。"",
          ""Url"": ""https://music.douyin.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""136"",
          ""Id"": ""557""
        }
      ]
    },
    {
      ""Id"": ""137"",
      ""Title"": ""装机必备"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""ToDesk"",
          ""Descr"": ""安全流畅的国产远程控制软件，支持跨平台互通，操作简单极速。"",
          ""Url"": ""https://www.todesk.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""558""
        },
        {
          ""Name"": ""UU远程"",
          ""Descr"": ""网易推出的远程控制工具，主打低延迟、高画质，专为游戏玩家设计。"",
          ""Url"": ""https://uuyc.163.com/download/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""559""
        },
        {
          ""Name"": ""QQ"",
          ""Descr"": ""腾讯推出的经典国民级即时通讯与社交软件，支持文件极速传输与多人协作。"",
          ""Url"": ""https://im.qq.com/index/?from=qqnews"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""560""
        },
        {
          ""Name"": ""迅雷"",
          ""Descr"": ""国内老牌老字号离线下载，支持BT、磁力链及多种协议高速下载。"",
          ""Url"": ""https://www.xunlei.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""561""
        },
        {
          ""Name"": ""微信"",
          ""Descr"": ""腾讯推出的全能型国民级社交软件，集聊天、支付、小程序与生活服务于一体。"",
          ""Url"": ""https://weixin.qq.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""562""
        },
        {
          ""Name"": ""winrar"",
          ""Descr"": ""经典且强大的文件压缩与解压缩软件，Windows电脑必装工具。"",
          ""Url"": ""https://www.winrar.com.cn/download.htm"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""563""
        },
        {
          ""Name"": ""windows11"",
          ""Descr"": ""微软最新一代个人电脑操作系统官方下载入口。"",
          ""Url"": ""https://www.microsoft.com/zh-cn/software-download/windows11"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""564""
        },
        {
          ""Name"": ""向日葵"",
          ""Descr"": ""国内知名的老牌远程控制软件，功能全面，支持各类设备与企业级运维。"",
          ""Url"": ""https://sunlogin.oray.com/download"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""565""
        },
        {
          ""Name"": ""chrome"",
          ""Descr"": ""Google推出的网页浏览器，速度极快、扩展插件丰富，全球市场占有率第一。"",
          ""Url"": ""https://www.google.com/chrome/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""566""
        },
        {
          ""Name"": ""百度网盘"",
          ""Descr"": ""国内主流的云存储服务，提供超大空间、文件在线预览与便捷分享功能。"",
          ""Url"": ""https://pan.baidu.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""567""
        },
        {
          ""Name"": ""NVIDIA录屏"",
          ""Descr"": ""英伟达N卡官方应用，提供便捷的游戏内遮罩录屏、性能监控与驱动更新。"",
          ""Url"": ""https://www.nvidia.cn/software/nvidia-app-enterprise/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""568""
        },
        {
          ""Name"": ""office"",
          ""Descr"": ""微软官方办公套件门户，包含Word、Excel、PPT等核心生产力工具。"",
          ""Url"": ""https://www.office.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""137"",
          ""Id"": ""569""
        }
      ]
    },
    {
      ""Id"": ""139"",
      ""Title"": ""登录入口"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""农业银行"",
          ""Descr"": ""中国农业银行官方网站，提供个人网银与企业网银的安全登录入口。"",
          ""Url"": ""https://www.abchina.com/cn/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""139"",
          ""Id"": ""574""
        },
        {
          ""Name"": ""网易邮箱"",
          ""Descr"": ""网易官方邮箱登录入口，支持163、126及yeah等主流免费与VIP邮箱服务。"",
          ""Url"": ""https://mail.163.com/?msg=authfail#return"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""139"",
          ""Id"": ""575""
        },
        {
          ""Name"": ""工商银行"",
          ""Descr"": ""中国工商银行官方网站，提供个人网银与企业网银的安全登录入口。"",
          ""Url"": ""https://www.icbc.com.cn/icbc/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""139"",
          ""Id"": ""576""
        },
        {
          ""Name"": ""gmail"",
          ""Descr"": ""Google提供的安全、智能、易用的免费电子邮箱服务登录入口。"",
          ""Url"": ""https://accounts.google.com/v3/signin/identifier?..."",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""139"",
          ""Id"": ""577""
        },
        {
          ""Name"": ""路由器"",
          ""Descr"": ""本地局域网路由器管理后台通用登录入口（默认IP，用于设置WiFi及网络参数）。"",
          ""Url"": ""http://192.168.0.1/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""139"",
          ""Id"": ""578""
        }
      ]
    },
    {
      ""Id"": ""140"",
      ""Title"": ""购物"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""京东"",
          ""Descr"": ""国内领先的综合性正品购物平台，以数码家电、自营品质和极速物流见长。"",
          ""Url"": ""https://www.jd.com"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""140"",
          ""Id"": ""579""
        },
        {
          ""Name"": ""淘宝"",
          ""Descr"": ""阿里巴巴旗下国内最大的综合性C2C电商购物平台，商品种类万千。"",
          ""Url"": ""https://www.taobao.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""140"",
          ""Id"": ""580""
        },
        {
          ""Name"": ""闲鱼"",
          ""Descr"": ""阿里巴巴旗下的二手闲置物品交易与同城兴趣社区平台。"",
          ""Url"": ""https://www.goofish.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""140"",
          ""Id"": ""581""
        },
        {
          ""Name"": ""唯品会"",
          ""Descr"": ""主打品牌特卖的在线折扣零售商，在服饰、美妆等品类具有正品价格优势。"",
          ""Url"": ""https://www.vip.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""140"",
          ""Id"": ""582""
        },
        {
          ""Name"": ""得物"",
          ""Descr"": ""全球知名的潮流网购社区，主打正品球鞋、潮牌服饰的专业鉴定与交易。"",
          ""Url"": ""https://www.dewu.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""140"",
          ""Id"": ""583""
        }
      ]
    },
    {
      ""Id"": ""138"",
      ""Title"": ""知识"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""百度翻译"",
          ""Descr"": ""支持多语种互译的在线翻译工具，提供精准的文本、文档、网页及语音翻译服务。"",
          ""Url"": ""https://fanyi.baidu.com/?aldtype=16047#auto/zh"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""138"",
          ""Id"": ""570""
        },
        {
          ""Name"": ""phet"",
          ""Descr"": ""科罗拉多大学提供的免费交互式数学和科学模拟教学平台，适合直观演示理科原理。"",
          ""Url"": ""https://phet.colorado.edu/zh_CN/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""138"",
          ""Id"": ""571""
        },
        {
          ""Name"": ""中小学智慧平台"",
          ""Descr"": ""国家级教育数字基座，为师生提供海量优质的免费中小学课程视频与学习资源。"",
          ""Url"": ""https://basic.smartedu.cn/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""138"",
          ""Id"": ""572""
        },
        {
          ""Name"": ""百度文库"",
          ""Descr"": ""国内最大的在线文档分享平台，涵盖教育、工作、行业报告等各类资料库。"",
          ""Url"": ""https://wenku.baidu.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""138"",
          ""Id"": ""573""
        }
      ]
    },
    {
      ""Id"": ""141"",
      ""Title"": ""内网穿透"",
      ""SubTitle"": """",
      ""TopMenu"": false,
      ""UrlArr"": [
        {
          ""Name"": ""花生壳"",
          ""Descr"": ""国内老牌动态域名解析（DDNS）和内网穿透服务商，支持无公网IP建站部署。"",
          ""Url"": ""https://hsk.oray.com/download"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""141"",
          ""Id"": ""584""
        },
        {
          ""Name"": ""cpolar"",
          ""Descr"": ""安全高效的内网穿透工具，支持HTTP/TCP等协议，方便本地Web服务公网访问。"",
          ""Url"": ""https://www.cpolar.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""141"",
          ""Id"": ""585""
        },
        {
          ""Name"": ""路由侠"",
          ""Descr"": ""简单易用的内网穿透与端口映射软件，常用于本地建站测试与游戏多机联机。"",
          ""Url"": ""https://www.luyouxia.com/"",
          ""Icon"": """",
          ""Index"": ""0"",
          ""CatId"": ""141"",
          ""Id"": ""586""
        }
      ]
    }
  ],
  ""JobTypeDataArr"": []
}";

        /// <summary>
        /// 删除收支明细表sql语句
        /// </summary>
        public static string DropIncomeAndExpenditureDetailsTableSql { get; } = $"DROP TABLE IF EXISTS IncomeAndExpenditureDetails";


        public enum TableAct
        {
            /// <summary>
            /// The value is set explicitly, so adding or reordering members does not change the
            /// number it stands for.
            /// </summary>
            MP4Conver = 1
        }
    }
}
