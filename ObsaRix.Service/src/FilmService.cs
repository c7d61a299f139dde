/*
 * Fills in missing metadata, posters and backdrops for file records and folders in one serialized
 * batch. GetFilmInfoAsync takes a single-slot lock, reads the token and loads the pending file
 * records. On a throttled schedule it also loads the pending folders. For each item it sends a
 * JSON request through the injectable _requestPosterAsync delegate, unwraps and parses the reply,
 * and requires a positive TMDB id. It then copies the metadata and saves images via
 * TrySaveMediaAssetAsync into a shared InfoTemp folder keyed by that id, then updates the
 * database. File records are wrapped in begin/finish attempt calls, and the method returns true
 * only when a final recheck finds nothing pending.
 */
using Newtonsoft.Json; // 用于 JSON 序列化/反序列化
using SixLabors.ImageSharp; // 用于海报图片合法性验证
using System; // 基础类
using System.Collections.Generic; // 用于集合操作
using System.IO; // 用于文件流操作 (保存海报)
using System.Net.Http; // 用于拉取远程海报
using System.Threading; // 用于并发锁与节奏控制
using System.Threading.Tasks; // 异步方法
using ObsaRix.Utils; // 引入公共Api请求处理
using CalteTra.BLL; // 引入业务逻辑层
using CalteTra.DAL; // 引入数据访问层
using CalteTra.Model; // 引入模型
using CalteTra.Utils; // 引入日志工具

namespace ObsaRix.Service
{
    public partial class FilmService
    {
        /// <summary>
        /// Single-slot semaphore held for a whole GetFilmInfoAsync run, so a second concurrent call
        /// waits for the first to finish instead of running alongside it.
        /// </summary>
        private readonly SemaphoreSlim _filmSyncLock = new SemaphoreSlim(1, 1); // 防止重复拉取海报
        /// <summary>
        /// Set once in the constructor; every metadata request in both loops goes through this
        /// delegate, never through _apiHelper directly.
        /// </summary>
        private readonly Func<string, Task<string>> _requestPosterAsync; // 真实远程请求入口，单测可注入替身
        private readonly string _filePath;
        private readonly DataHelper20251029 _dataHelper; // 数据访问对象
        private ApiHelper _apiHelper = null;
        /// <summary>
        /// Static, so one client with a 30-second timeout is shared by every FilmService instance
        /// for image downloads.
        /// </summary>
        private static readonly HttpClient _posterHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) }; // 下载海报专用客户端
        /// <summary>
        /// Earliest UTC time the next folder sweep may run; MinValue lets the first call sweep.
        /// </summary>
        private DateTime _lastFallbackSweepAtUtc = DateTime.MinValue; // 文件夹兜底扫描节流时间

        /// <summary>
        /// 验证本地海报文件是否可读且是有效的图片
        /// (是否合法的 JPEG/PNG, 文件未损坏, 可以被读取)
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static bool IsValidImage(string filePath)
        {
            try
            {
                // The zero-length check returns false before Image.Identify ever sees an empty
                // file, which may be a leftover from an interrupted write.
                if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0) // 文件不存在或为空
                {
                    return false;
                }
                // Identify reads only header data, so a truncated or non-image body either throws
                // (caught below) or yields no usable size.
                var imageInfo = Image.Identify(filePath); // 仅读取图片元信息不解码全图
                return imageInfo != null && imageInfo.Width > 0 && imageInfo.Height > 0; // 能解析出合法尺寸才视为有效图
            }
            catch
            {
                return false; // 任何异常视为图片无效
            }
        }


        public FilmService(string webSitePath, Func<string, Task<string>> requestPoster = null)
        {
            // All BLL objects created in GetFilmInfoAsync share this one data helper rooted at
            // App_Data.
            _dataHelper = new DataHelper20251029(Path.Combine(webSitePath, "App_Data")); // 构造DB路径并创建数据操作对象
            _filePath = Path.Combine(webSitePath, "xmlData", "images"); // 初始化海报保存根目录
            _apiHelper = new ObsaRix.Utils.ApiHelper(); // 初始化 ApiHelper 用于直连网络请求
            // With no delegate passed, requests fall back to RequestPosterAsync.
            _requestPosterAsync = requestPoster ?? RequestPosterAsync; // 单测可替换远程请求，避免直连互联网
        }

        /// <summary>
        /// 取出有效的 mi_tmdb_id (必须是正整数)
        /// </summary>
        private static bool TryGetRequiredTmdbId(MediaInfoModel mediaInfo, out string tmdbIdText)
        {
            // Null mediaInfo or a null id both become an empty string, so the out value is never
            // null.
            tmdbIdText = mediaInfo?.mi_tmdb_id?.Trim() ?? string.Empty;
            // Trace: " 603 " trims to "603" and returns true; "0", "-5", "abc" and "" all return
            // false, and the caller then skips the item.
            return long.TryParse(tmdbIdText, out var tmdbId) && tmdbId > 0;
        }

        /// <summary>
        /// 判断路径是否为剧集路径
        /// </summary>
        private static bool IsSeriesRoute(string route)
        {
            // Backslashes are turned into slashes before a case-insensitive prefix test, so a
            // route stored with either separator matches the same prefix; null counts as empty and
            // does not match.
            return (route ?? string.Empty).Replace('\\', '/').StartsWith(Strings.kl(427290754), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 判断路径是否为分集路径
        /// </summary>
        private static bool IsEpisodeRoute(string route)
        {
            // Same normalization as IsSeriesRoute, tested against a different fixed prefix.
            return (route ?? string.Empty).Replace('\\', '/').StartsWith(Strings.kl(427292160), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 取出地址中的主机名，仅用于日志
        /// </summary>
        private static string GetUrlHost(string url)
        {
            // Only the host goes into the error logs; a relative or malformed URL logs a fixed
            // placeholder instead.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return Strings.kl(427292185);
            }
            return uri.Host;
        }

        /// <summary>
        /// 下载远程图片：先写入临时文件，校验为有效图片后再覆盖目标文件
        /// </summary>
        private async Task<bool> TrySaveMediaAssetAsync(string url, string destinationPath, string filmName, string posterKind)
        {
            // Built before the try so the finally block can always delete it; it is the
            // destination path plus a fixed suffix, in the same folder, so the later move stays in
            // one directory.
            var tempPath = destinationPath + Strings.kl(427281818); // 临时文件路径
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    LogUtils.LogInfo($"{Strings.kl(427281898)}{filmName}{Strings.kl(427281865)}{posterKind}{Strings.kl(427281882)}", LogType.PosterErr);
                    return false;
                }
                var directory = Path.GetDirectoryName(destinationPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    LogUtils.LogInfo($"{Strings.kl(427281898)}{filmName}{Strings.kl(427281865)}{posterKind}{Strings.kl(427281415)}{destinationPath}", LogType.PosterErr);
                    return false;
                }
                // CreateDirectory does nothing when the folder already exists, so it is cheap to
                // repeat on every download.
                Directory.CreateDirectory(directory); // 确保目标目录存在
                // ResponseHeadersRead lets the body stream straight into the temp file instead of
                // being buffered whole in memory first.
                using (var response = await _posterHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LogUtils.LogInfo($"{Strings.kl(427281898)}{filmName}{Strings.kl(427281865)}{posterKind}{Strings.kl(427281436)}{GetUrlHost(url)}{Strings.kl(427281523)}{(int)response.StatusCode}{Strings.kl(427280558)}{response.StatusCode}{Strings.kl(427281476)}{destinationPath}", LogType.PosterErr);
                        return false;
                    }
                    await using (var remoteStream = await response.Content.ReadAsStreamAsync())
                    {
                        // FileMode.Create truncates any leftover temp file from an earlier failed
                        // run.
                        await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await remoteStream.CopyToAsync(fileStream);
                            await fileStream.FlushAsync();
                        }
                    }
                    // Validation runs on the temp file after its streams are closed, so an HTML
                    // error page or truncated body never replaces a good image at the destination.
                    if (!IsValidImage(tempPath))
                    {
                        LogUtils.LogInfo($"{Strings.kl(427281898)}{filmName}{Strings.kl(427281865)}{posterKind}{Strings.kl(427281436)}{GetUrlHost(url)}{Strings.kl(427281497)}{destinationPath}", LogType.PosterErr);
                        return false;
                    }
                    // Overwrite is true, so an existing image at the destination is replaced only
                    // after the new one passes validation.
                    File.Move(tempPath, destinationPath, true); // 校验通过后覆盖目标文件
                    LogUtils.LogInfo($"{Strings.kl(427281540)}{filmName}{Strings.kl(427281865)}{posterKind}{Strings.kl(427281476)}{destinationPath}", LogType.Debug);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"{Strings.kl(427281898)}{filmName}{Strings.kl(427281865)}{posterKind}{Strings.kl(427281436)}{GetUrlHost(url)}{Strings.kl(427281476)}{destinationPath}{Strings.kl(427281643)}{ex}", LogType.PosterErr);
                return false;
            }
            finally
            {
                // After a successful move the temp file no longer exists, so this cleanup only
                // acts on failed or rejected downloads; errors while deleting are swallowed so
                // they cannot change the result.
                if (File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath); // 清理残留的临时文件
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 响应若被再包了一层 JSON 字符串，则先解开
        /// </summary>
        private static string UnwrapPosterResponse(string response)
        {
            // Null or whitespace yields an empty string, which the callers' JSON parse turns into
            // a null result and logs as an empty reply.
            if (string.IsNullOrWhiteSpace(response))
            {
                return string.Empty;
            }
            var trimmed = response.Trim();
            // When the trimmed text begins with a fixed marker, the whole reply is parsed as one
            // JSON string literal and its content is returned for a second parse.
            if (trimmed.StartsWith(Strings.kl(427286359)))
            {
                // A JSON null literal deserializes to null, which becomes an empty string here.
                return JsonConvert.DeserializeObject<string>(trimmed) ?? string.Empty;
            }
            return trimmed;
        }

        /// <summary>
        /// 为缺少海报的电影档案与文件夹补齐元信息与海报；全部补完时返回 true
        /// </summary>
        public async Task<bool> GetFilmInfoAsync(string fileId = null)
        {
            // The finally at the end releases this on every path, including the early returns for
            // a missing token or an empty workload.
            await _filmSyncLock.WaitAsync(); // 获取同步锁，保证同一时刻只有一批次任务在跑
            try
            {
                var fileBLL = new FileBLL(_dataHelper); // 创建文件业务逻辑层实例
                var folderBLL = new FloderListBLL(_dataHelper); // 创建文件夹业务逻辑层实例
                var sysInfoBLL = new SystemInfoBLL(_dataHelper); // 创建系统信息业务逻辑层实例

                var sysInfo = sysInfoBLL.GetTop1Model(); // 获取系统配置信息(含Token)
                // Without a token no request can be made, so the batch returns false and nothing
                // is marked as attempted.
                if (sysInfo == null || string.IsNullOrWhiteSpace(sysInfo.si_ui_token))
                {
                    LogUtils.LogInfo("海报补齐跳过: 未获取到有效Token", LogType.PosterErr);
                    return false;
                }

                // With a fileId only that record is considered; folders are never swept in that
                // mode.
                var files = fileBLL.GetNoPosterFilms(fileId); // 读取需要补图的电影；指定编号时只看这一条
                // Folders are swept only on a full run, and only when the throttle time has passed
                // or si_wait_get_poster equals a fixed value, which bypasses the throttle.
                var sweepFolders = fileId == null && (DateTime.UtcNow >= _lastFallbackSweepAtUtc || sysInfo.si_wait_get_poster == Strings.kl(427291393));
                var folders = sweepFolders
                    ? folderBLL.GetNoPosterFilmFolders()
                    : new List<FloderListModel>(); // 文件夹扫描有节流

                if (sweepFolders)
                {
                    // Example: a sweep at 12:00:00 blocks further sweeps until 12:00:10 unless the
                    // override above applies.
                    _lastFallbackSweepAtUtc = DateTime.UtcNow.AddSeconds(10);
                }

                // Nothing pending means success; no log is written and no directory is created.
                if ((files == null || files.Count == 0) && (folders == null || folders.Count == 0))
                {
                    return true; // 没有需要补图的电影，直接结束
                }

                LogUtils.LogInfo($"海报补齐开始: 未补电影文件 {files.Count} 条，未补文件夹 {folders.Count} 条 {DateTime.Now}", LogType.Debug); // 输出待补齐数量

                // File records and folders share this folder and the same TMDB-id-based names, so
                // an image already saved for one is reused by the other.
                var tempFolderPath = Path.Combine(_filePath, "InfoTemp"); // 公共临时目录，下载海报先落在这里
                Directory.CreateDirectory(tempFolderPath); // 确保临时目录存在
                foreach (var item in files)
                {
                    // When this returns false the item is skipped without a request, and
                    // FinishPosterAttempt is not called for it.
                    if (!fileBLL.TryBeginPosterAttempt(item))
                    {
                        continue; // 尝试次数已满，不再请求
                    }
                    bool posterDone = false; // 记录本轮是否补齐成功
                    try
                    {
                        // A `continue` inside this try still runs the finally below, so a skipped
                        // route is still recorded as an attempt.
                        if (!FilmService.IsSeriesRoute(item.f_route) && !FilmService.IsEpisodeRoute(item.f_route))
                        {
                            LogUtils.LogInfo($"海报补齐跳过: 影片 f_id={item.f_id} 路径非调用安装包TMDB渡口 f_route={item.f_route}", LogType.PosterErr);
                            continue; // 非剧集/分集路径直接跳过
                        }

                        var fileName = FilmService.ResolveTitleForTmdb(item); // 解析用于查询的影片标题
                        // The media type is one fixed value for series routes and another for
                        // everything else that passed the route check, which here means episode
                        // routes.
                        var filmPicRequest = new FilmPicRequest
                        {
                            Token = sysInfo.si_ui_token,
                            Name = fileName,
                            MediaType = FilmService.IsSeriesRoute(item.f_route) ? Strings.kl(427291641) : Strings.kl(427291634)
                        }; // 装配海报请求载荷
                        var requestJson = JsonConvert.SerializeObject(filmPicRequest); // 请求对象序列化成JSON

                        var responseStr = await _requestPosterAsync(requestJson); // 请求远程接口获取档案与海报地址
                        // The raw reply is unwrapped first because it may arrive as a JSON string
                        // that itself contains the JSON object.
                        var result = JsonConvert.DeserializeObject<JsonDetailResponse<MediaInfoModel>>(FilmService.UnwrapPosterResponse(responseStr)); // 解析返回的档案与海报地址
                        if (result == null)
                        {
                            LogUtils.LogInfo($"海报补齐失败: f_id={item.f_id} 名称={fileName} 渡口返回为空", LogType.PosterErr);
                            continue;
                        }
                        if (result.Status != ApiStatusCode.Status_Success || result.obj == null)
                        {
                            LogUtils.LogInfo($"海报补齐失败: f_id={item.f_id} 名称={fileName} 响应状态={result.Status} 消息={result.Message}", LogType.PosterErr);
                            continue;
                        }

                        var mediaInfo = result.obj;
                        var tmdbIdText = string.Empty;
                        // Without a valid id no image file name can be built, so the item is
                        // skipped before any of its fields are changed.
                        var tmdbIdValid = FilmService.TryGetRequiredTmdbId(mediaInfo, out tmdbIdText); // 必须有有效的 mi_tmdb_id
                        if (!tmdbIdValid)
                        {
                            LogUtils.LogInfo($"海报补齐跳过: f_id={item.f_id} 名称={fileName} 渡口未返回有效mi_tmdb_id，禁用旧credits/search路径并写共享诊断日志", LogType.PosterErr);
                            continue;
                        }
                        // Metadata is copied before the images are handled, and it overwrites
                        // earlier values even when the reply's fields are empty.
                        item.f_overview = mediaInfo.mi_overview; // 简介
                        item.f_release_date = mediaInfo.mi_release_date; // 上映日期
                        item.f_rating = mediaInfo.mi_rating; // 评分
                        item.f_genres = mediaInfo.mi_genres; // 类型
                        item.f_cast = mediaInfo.mi_cast; // 演员
                        item.f_director = mediaInfo.mi_director; // 导演
                        item.f_runtime = mediaInfo.mi_runtime; // 片长
                        // 本地处理：保存背景图
                        var fileSaveName = $"{Strings.kl(427291311)}{tmdbIdText}{Strings.kl(427291327)}";
                        var tempFilePath = Path.Combine(tempFolderPath, fileSaveName); // 本地背景图存储路径(带tmdb_id)
                        // A valid image already on disk avoids a download; a failed backdrop
                        // download is not fatal and leaves f_backdrop_path as it was.
                        if (FilmService.IsValidImage(tempFilePath))
                        {
                            item.f_backdrop_path = $"/xmlData/images/InfoTemp/{fileSaveName}"; // 已有有效背景图，直接复用
                        }
                        else if (await TrySaveMediaAssetAsync(mediaInfo.mi_backdrop_url, tempFilePath, fileName, "背景图"))
                        {
                            item.f_backdrop_path = $"/xmlData/images/InfoTemp/{fileSaveName}";
                        }
                        fileSaveName = $"{Strings.kl(427291374)}{tmdbIdText}{Strings.kl(427291327)}";
                        tempFilePath = Path.Combine(tempFolderPath, fileSaveName); // 本地海报存储路径(带tmdb_id)
                        // Only the poster decides whether this round counts as a success.
                        var posterSaved = FilmService.IsValidImage(tempFilePath); // 已有有效海报直接复用
                        if (!posterSaved)
                        {
                            posterSaved = await TrySaveMediaAssetAsync(mediaInfo.mi_poster_url, tempFilePath, fileName, "海报");
                        }

                        if (posterSaved)
                        {
                            item.f_poster_path = $"/xmlData/images/InfoTemp/{fileSaveName}";
                            // When no backdrop exists, the poster path fills that field too, so
                            // the UI always has both paths once a poster is present.
                            if (string.IsNullOrWhiteSpace(item.f_backdrop_path))
                            {
                                item.f_backdrop_path = item.f_poster_path; // 没有背景图时以海报代替
                                LogUtils.LogInfo($"{Strings.kl(427291339)}{item.f_id}{Strings.kl(427291176)}{fileName}{Strings.kl(427290920)}", LogType.PosterErr);
                            }
                        }
                        // The update runs even when the poster failed, so the metadata and any
                        // backdrop obtained this round are still saved.
                        var updateCount = fileBLL.UpdateMovieInfo(Convert.ToInt32(item.f_id), item, true); // 更新数据库
                        // A missing poster leaves the record pending, so GetNoPosterFilms can
                        // return it again in a later batch.
                        if (!posterSaved)
                        {
                            LogUtils.LogInfo($"{Strings.kl(427291469)}{item.f_id}{Strings.kl(427291176)}{fileName}{Strings.kl(427290899)}", LogType.PosterErr);
                            continue; // 海报未取到：留待下批再补
                        }
                        // Zero affected rows is treated as failure even though the images exist on
                        // disk.
                        if (updateCount <= 0)
                        {
                            LogUtils.LogInfo($"海报补齐终末失败: f_id={item.f_id} 名称={fileName} 数据库受影响行数为 0", LogType.PosterErr);
                            continue;
                        }
                        // posterDone becomes true only here, after both a saved poster and a
                        // successful row update.
                        posterDone = true; // 海报补齐成功
                        LogUtils.LogInfo($"海报补齐成功: f_id={item.f_id} 名称={fileName} 海报路径={item.f_poster_path}", LogType.Debug); // 记录补齐结果便于追踪
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo($"海报补齐异常: f_id={item.f_id} f_files_rel_name={item.f_files_rel_name} f_route={item.f_route} 异常={ex}", LogType.PosterErr); // 保留异常链和路径证据
                    }
                    finally
                    {
                        // Runs once for every item that passed TryBeginPosterAttempt, whether it
                        // succeeded, skipped, or threw.
                        fileBLL.FinishPosterAttempt(item); // 记录本轮尝试
                        if (!posterDone)
                        {
                            // The log labels an item as having reached its limit at 4 or more
                            // attempts; for example, an item with 3 attempts is logged as waiting
                            // for the next batch.
                            LogUtils.LogInfo($"海报本轮未补成: f_id={item.f_id} 累计尝试={item.f_poster_attempts} {(item.f_poster_attempts >= 4 ? "已达上限收口" : "待下批续")}", LogType.PosterErr);
                        }
                    }
                }

                // 补文件夹（剧集）目录的海报与元信息
                foreach (var folder in folders)
                {
                    try
                    {
                        var fileName = folder.fl_name;

                        var folderRequest = new FilmPicRequest
                        {
                            Token = sysInfo.si_ui_token,
                            Name = fileName,
                            MediaType = folder.fl_path.StartsWith(Strings.kl(427290754), StringComparison.OrdinalIgnoreCase) ? Strings.kl(427291641) : Strings.kl(427291634)
                        }; // 装配文件夹(剧集)海报请求载荷
                        var requestJson = JsonConvert.SerializeObject(folderRequest); // 请求对象序列化成JSON

                        var responseStr = await _requestPosterAsync(requestJson); // 请求远程接口获取档案与海报地址
                        var result = JsonConvert.DeserializeObject<JsonDetailResponse<MediaInfoModel>>(FilmService.UnwrapPosterResponse(responseStr)); // 解析返回的档案与海报地址
                        if (result == null)
                        {
                            LogUtils.LogInfo($"文件夹海报补齐失败: fl_id={folder.fl_id} 名称={fileName} 渡口返回为空", LogType.PosterErr);
                            continue;
                        }
                        if (result.Status != ApiStatusCode.Status_Success || result.obj == null)
                        {
                            LogUtils.LogInfo($"文件夹海报补齐失败: fl_id={folder.fl_id} 名称={fileName} 响应状态={result.Status} 消息={result.Message}", LogType.PosterErr);
                            continue;
                        }

                        var mediaInfo = result.obj;
                        // Folders follow the same rules as file records, except that there is no
                        // attempt counting, so a failed folder is tried again on each folder
                        // sweep.
                        if (!FilmService.TryGetRequiredTmdbId(mediaInfo, out var folderTmdbIdText))
                        {
                            LogUtils.LogInfo($"文件夹海报补齐跳过: fl_id={folder.fl_id} 名称={fileName} 渡口未返回有效mi_tmdb_id，禁用旧credits/search路径并写共享诊断日志", LogType.PosterErr);
                            continue;
                        }
                        folder.fl_overview = mediaInfo.mi_overview; // 简介
                        folder.fl_release_date = mediaInfo.mi_release_date; // 上映日期
                        folder.fl_rating = mediaInfo.mi_rating; // 评分
                        folder.fl_genres = mediaInfo.mi_genres; // 类型
                        folder.fl_cast = mediaInfo.mi_cast; // 演员
                        folder.fl_director = mediaInfo.mi_director; // 导演
                        folder.fl_runtime = mediaInfo.mi_runtime; // 片长
                        // 本地处理：保存背景图
                        var fileSaveName = $"{Strings.kl(427291311)}{folderTmdbIdText}{Strings.kl(427291327)}";
                        var tempFilePath = Path.Combine(tempFolderPath, fileSaveName); // 本地背景图存储路径(带tmdb_id)
                        if (FilmService.IsValidImage(tempFilePath))
                        {
                            folder.fl_backdrop_path = $"/xmlData/images/InfoTemp/{fileSaveName}"; // 已有有效背景图，直接复用
                        }
                        else if (await TrySaveMediaAssetAsync(mediaInfo.mi_backdrop_url, tempFilePath, fileName, "文件夹背景图"))
                        {
                            folder.fl_backdrop_path = $"/xmlData/images/InfoTemp/{fileSaveName}";
                        }
                        fileSaveName = $"{Strings.kl(427291374)}{folderTmdbIdText}{Strings.kl(427291327)}";
                        tempFilePath = Path.Combine(tempFolderPath, fileSaveName); // 本地海报存储路径(带tmdb_id)
                        var folderPosterSaved = FilmService.IsValidImage(tempFilePath); // 已有有效海报直接复用
                        if (!folderPosterSaved)
                        {
                            folderPosterSaved = await TrySaveMediaAssetAsync(mediaInfo.mi_poster_url, tempFilePath, fileName, "文件夹海报");
                        }

                        if (folderPosterSaved)
                        {
                            folder.fl_poster_path = $"/xmlData/images/InfoTemp/{fileSaveName}";
                            if (string.IsNullOrWhiteSpace(folder.fl_backdrop_path))
                            {
                                folder.fl_backdrop_path = folder.fl_poster_path; // 没有背景图时以海报代替
                                LogUtils.LogInfo($"{Strings.kl(427292471)}{folder.fl_id}{Strings.kl(427290876)}{fileName}{Strings.kl(427290920)}", LogType.PosterErr);
                            }
                        }
                        // As with files, the update runs before the poster check so the metadata
                        // persists even without a poster.
                        var updateCount = folderBLL.UpdateMovieInfo(Convert.ToInt32(folder.fl_id), folder); // 更新数据库
                        if (!folderPosterSaved)
                        {
                            LogUtils.LogInfo($"{Strings.kl(427292440)}{folder.fl_id}{Strings.kl(427290876)}{fileName}{Strings.kl(427292487)}", LogType.PosterErr);
                            continue; // 海报未取到：留待下批再补
                        }
                        if (updateCount <= 0)
                        {
                            LogUtils.LogInfo($"文件夹海报补齐终末失败: fl_id={folder.fl_id} 名称={fileName} 数据库受影响行数为 0", LogType.PosterErr);
                            continue;
                        }
                        LogUtils.LogInfo($"文件夹海报补齐成功: fl_id={folder.fl_id} 名称={fileName} 海报路径={folder.fl_poster_path}", LogType.Debug); // 记录补齐结果便于追踪
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo($"文件夹海报补齐异常: fl_id={folder.fl_id} 名称={folder.fl_name} 路径={folder.fl_path} 异常={ex}", LogType.PosterErr); // 保留异常链和路径证据
                    }
                }

                // The recheck always passes null and ignores the folder throttle, so even a
                // single-fileId run returns false while any other file record or folder is still
                // pending.
                bool hasMoreFilmWork = fileBLL.GetNoPosterFilms(null).Count > 0 || folderBLL.GetNoPosterFilmFolders().Count > 0; // 是否还有待补海报的电影或文件夹
                return !hasMoreFilmWork; // 全部补完时返回 true
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-item try blocks, such as loading the lists or
                // the final recheck; the batch reports false and the lock is still released.
                LogUtils.LogInfo($"海報補齊漲琦：{ex}", LogType.PosterErr);
                return false;
            }
            finally
            {
                _filmSyncLock.Release(); // 释放同步锁
            }
        }

        /// <summary>
        /// 默认的远程海报请求
        /// </summary>
        private Task<string> RequestPosterAsync(string requestJson)
        {
            // Posts the request JSON to a fixed endpoint and returns the raw response text, which
            // GetFilmInfoAsync unwraps and parses.
            return _apiHelper.PostStringAsync(Strings.kl(427292266), requestJson);
        }
    }
}
