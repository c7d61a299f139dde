/*
 * Fills in missing media details for stored files. GetFilmInfoAsync asks the data layer for files
 * without posters. For each one it posts the file name, a stored token and a movie or tv type to
 * the "GetFilmPic" API, then copies the returned overview, release date, rating, genres, cast,
 * director and runtime onto the file. Backdrop and poster images are cached per tmdb id under
 * wwwroot/uploads/SmallPic and referenced by a site-relative path, with the file's own image as
 * the fallback. Each file is written back through UpdateMovieInfo, and a volatile flag makes an
 * overlapping call return at once.
 */
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    public class FilmService
    {
        /// <summary>
        /// Set for the length of a GetFilmInfoAsync run and cleared in its finally block; a call
        /// that finds it set returns without doing anything.
        /// </summary>
        private volatile bool _isProcessing = false;
        private readonly string _websiteUploadsPath;
        private readonly DataHelper20251029 _dataHelper;
        private ApiHelper mApiHelper;

        /// <summary>
        /// A single static client is shared by every instance for all image downloads.
        /// </summary>
        private static readonly HttpClient _httpClient = new();
        /// <summary>
        /// Both paths come from the website root: a root of "/site" gives "/site/ObsaRix.db" and
        /// "/site/wwwroot/uploads".
        /// </summary>
        public FilmService(string webSitePath)
        {
            string dbDirectory = Path.Combine(webSitePath, "ObsaRix.db");
            this._dataHelper = new DataHelper20251029(dbDirectory);
            this._websiteUploadsPath = Path.Combine(webSitePath, "wwwroot", "uploads");
            mApiHelper = new ApiHelper(); // 初始化API助手
        }

        /// <summary>
        /// Reads the whole image into memory before writing it to localPath. Any error is
        /// swallowed, so one bad image never stops the loop over files.
        /// </summary>
        private async Task DownloadImageAsync(string url, string localPath)
        {
            try
            {
                byte[] imageBytes = await _httpClient.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(localPath, imageBytes);
            }
            catch
            {
                // 不中断主流程
            }
        }
        /// <summary>
        /// fileId goes straight to GetNoPosterFilms and defaults to null; the run ends early when
        /// that query returns null or an empty list.
        /// </summary>
        public async Task GetFilmInfoAsync(string fileId = null)
        {
            if (_isProcessing)
            {
                return;
            }
            _isProcessing = true;
            try
            {
                FileBLL mFileBLL = new FileBLL(_dataHelper);
                SystemInfoBLL mSystemInfoBLL = new SystemInfoBLL(_dataHelper);
                // The token is read once from the first system info row and reused for every
                // request in the batch.
                SystemInfoModel mSystemInfoModel = mSystemInfoBLL.GetTop1Model();
                List<FileModel> mFileModels = mFileBLL.GetNoPosterFilms(fileId);
                if (mFileModels == null || mFileModels.Count == 0)
                {
                    return;
                }
                LogUtils.LogInfo("有" + mFileModels.Count + "个文件需要生成海报" + DateTime.Now, LogType.Debug);
                foreach (FileModel file in mFileModels)
                {
                    string filmName = Path.GetFileNameWithoutExtension(file.f_files_rel_name);
                    FilmPicRequest mFilmPicRequest = new FilmPicRequest();
                    mFilmPicRequest.Token = mSystemInfoModel.si_ui_token;
                    mFilmPicRequest.Name = filmName;
                    // A route containing "电影" gives media type "movie"; any other route gives
                    // "tv".
                    if (file.f_route.IndexOf("电影")!= -1)
                    {
                        mFilmPicRequest.MediaType = "movie";
                    }
                    else
                    {
                        mFilmPicRequest.MediaType = "tv";
                    }
                    string requestJson = Newtonsoft.Json.JsonConvert.SerializeObject(mFilmPicRequest);
                    string responseJson = await mApiHelper.PostStringAsync("GetFilmPic", requestJson);
                    // The response body is decoded twice: first as a JSON string literal, then
                    // that inner text as the detail response.
                    JsonDetailResponse<MediaInfoModel> mJsonDetailResponse  = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDetailResponse<MediaInfoModel>>(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(responseJson));
                    // Both image paths start as the file's own image and keep that value if the
                    // lookup fails or returns no URL.
                    file.f_backdrop_path = file.f_files_img;
                    file.f_poster_path = file.f_files_img;

                    if (mJsonDetailResponse.Status == ApiStatusCode.Status_Success)
                    {
                        MediaInfoModel mMediaInfoModel = mJsonDetailResponse.obj;
                        file.f_overview = mMediaInfoModel.mi_overview;
                        file.f_release_date = mMediaInfoModel.mi_release_date;
                        file.f_rating = mMediaInfoModel.mi_rating;
                        // 准备下载图片（如果还没缓存）
                        string baseImgDir = Path.Combine(_websiteUploadsPath, "SmallPic");
                        // 背景图
                        string saveName = "backdrop_" + mMediaInfoModel.mi_tmdb_id + ".jpg";
                        string localBackdropPath = Path.Combine(baseImgDir, saveName);
                        // An image already on disk is reused without downloading; otherwise the
                        // web path is only set when a URL was returned.
                        if (!Path.Exists(localBackdropPath))
                        {
                            if (!string.IsNullOrEmpty(mMediaInfoModel.mi_backdrop_url))
                            {
                                await DownloadImageAsync(mMediaInfoModel.mi_backdrop_url, localBackdropPath);
                                file.f_backdrop_path = "/uploads/SmallPic/" + saveName;
                            }
                        }
                        else
                        {
                            file.f_backdrop_path = "/uploads/SmallPic/" + saveName;
                        }
                        // 海报
                        saveName = "poster_" + mMediaInfoModel.mi_tmdb_id + ".jpg";
                        string localPosterPath = Path.Combine(baseImgDir, saveName);
                        if (!Path.Exists(localPosterPath))
                        {
                            if (!string.IsNullOrEmpty(mMediaInfoModel.mi_poster_url))
                            {
                                await DownloadImageAsync(mMediaInfoModel.mi_poster_url, localPosterPath);
                                file.f_poster_path = "/uploads/SmallPic/" + saveName;
                            }
                        }
                        else
                        {
                            file.f_poster_path = "/uploads/SmallPic/" + saveName;
                        }
                        file.f_genres = mMediaInfoModel.mi_genres;
                        file.f_cast = mMediaInfoModel.mi_cast;
                        file.f_director = mMediaInfoModel.mi_director;
                        file.f_runtime = mMediaInfoModel.mi_runtime;
                    }

                    // The update runs whether or not the API call succeeded, so failed lookups
                    // still store the fallback image paths.
                    int id = Convert.ToInt32(file.f_id);
                    mFileBLL.UpdateMovieInfo(id, file);
                }
            }
            catch (Exception ex)
            {
                 // An exception on any file ends the rest of the batch; it is logged here, and the
                 // flag is still cleared in finally.
                 LogUtils.LogInfo("[刮削失败] " + ex.Message, LogType.LogErr);
            }
            finally
            {
                _isProcessing = false;
            }
        }
    }
}
