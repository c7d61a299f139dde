/*
 * Fetches a snapshot of jobs, categories and links from a cloud endpoint and uses it in two ways:
 * reporting, for each job, how many websites a user does not yet have, or importing one job's
 * categories and links for that user. Both public methods first call TryFetchSnapshot, which reads
 * the stored service token through SystemInfoBLL, posts a synchronous request and checks the reply
 * with ValidateSnapshot. TryImport then runs ValidateImportHierarchy, which trims fields and
 * rewrites URLs on the same model objects before they go to the import DAL. Outcomes come back as
 * a bool plus out status and message strings.
 */
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public sealed class WebsiteDatasourceBLL
    {
        /// <summary>
        /// Built in the constructor from the same data helper as the two DAL fields, so all three
        /// use one data source.
        /// </summary>
        private readonly SystemInfoBLL _mSystemInfoBLL;
        private readonly WebsiteLinksDAL _mWebsiteLinksDAL;
        private readonly WebsiteDatasourceImportDAL _mWebsiteDatasourceImportDAL;
        /// <summary>
        /// Supplied by the caller and stored as given; this class never disposes it.
        /// </summary>
        private readonly HttpClient _mHttpClient;
        /// <summary>
        /// TryFetchSnapshot reads this value on every fetch, so a change after construction affects
        /// later calls.
        /// </summary>
        public string CloudUrl { get; set; } = "https://cloud.example/api/WebsiteDatasource";

        public WebsiteDatasourceBLL(DataHelper20251029 mDataHelper20251029, HttpClient mHttpClient)
        {
            _mSystemInfoBLL = new SystemInfoBLL(mDataHelper20251029);
            _mWebsiteLinksDAL = new WebsiteLinksDAL(mDataHelper20251029);
            _mWebsiteDatasourceImportDAL = new WebsiteDatasourceImportDAL(mDataHelper20251029);
            _mHttpClient = mHttpClient;
        }

        /// <summary>
        /// Fills one availability entry per job, counting distinct (category title, normalized URL)
        /// pairs from the snapshot and how many of them are not yet in the user's existing scopes.
        /// </summary>
        public bool TryGetAvailable(
            int userId,
            out WebsiteDatasourceAvailabilityModel mWebsiteDatasourceAvailabilityModel,
            out string status,
            out string message)
        {
            mWebsiteDatasourceAvailabilityModel = new WebsiteDatasourceAvailabilityModel();

            // Rejected before any network request is made.
            if (userId <= 0)
            {
                status = ApiStatusCode.Status_Err;
                message = "登录用户无效，请重新登录。";
                return false;
            }

            WebsiteDatasourceRemoteModel mWebsiteDatasourceRemoteModel;
            if (!TryFetchSnapshot(out mWebsiteDatasourceRemoteModel, out status, out message))
            {
                return false;
            }

            // Looked up with (job name, category title, normalized URL) triples, so a match needs
            // all three to be equal.
            var existingWebsiteScopes = _mWebsiteLinksDAL.GetDatasourceWebsiteScopes(userId);
            // Sorting by Index, then Id, keeps the Industries list in a stable order when Index
            // values tie.
            foreach (var mWebsiteDatasourceRemoteJobModel in mWebsiteDatasourceRemoteModel.Jobs
                .OrderBy(item => item.Index)
                .ThenBy(item => item.Id))
            {
                var jobName = mWebsiteDatasourceRemoteJobModel.Name.Trim();
                // ToDictionary cannot hit a duplicate key here, because ValidateSnapshot has
                // already rejected repeated category ids.
                var categoryTitles = mWebsiteDatasourceRemoteModel.Categories
                    .Where(item => item.JobId == mWebsiteDatasourceRemoteJobModel.Id)
                    .ToDictionary(item => item.Id, item => item.Title.Trim());
                // The set merges repeats: two links whose URLs normalize to the same string under
                // the same category title count once, even across different categories with that
                // title.
                var importedWebsiteScopes = new HashSet<(string CategoryTitle, string NormalizedUrl)>();
                foreach (var mWebsiteDatasourceRemoteLinkModel in mWebsiteDatasourceRemoteModel.Links)
                {
                    // Links from other jobs' categories and links whose URL will not normalize are
                    // skipped silently here, whereas TryImport cancels the whole batch on a bad
                    // URL.
                    if (!categoryTitles.TryGetValue(mWebsiteDatasourceRemoteLinkModel.CategoryId, out var categoryTitle) ||
                        !BookmarkUrlHelper.TryNormalize(mWebsiteDatasourceRemoteLinkModel.Url, out var normalizedUrl, out _))
                    {
                        continue;
                    }

                    importedWebsiteScopes.Add((categoryTitle, normalizedUrl));
                }

                // For example, 5 distinct pairs with 2 already present gives TotalWebsiteCount 5
                // and NewWebsiteCount 3.
                var newWebsiteCount = importedWebsiteScopes.Count(item =>
                    !existingWebsiteScopes.Contains((jobName, item.CategoryTitle, item.NormalizedUrl)));

                mWebsiteDatasourceAvailabilityModel.Industries.Add(
                    new WebsiteDatasourceIndustryAvailabilityModel
                    {
                        JobId = mWebsiteDatasourceRemoteJobModel.Id,
                        Name = jobName,
                        TotalWebsiteCount = importedWebsiteScopes.Count,
                        NewWebsiteCount = newWebsiteCount
                    });
            }

            mWebsiteDatasourceAvailabilityModel.ServerTime = mWebsiteDatasourceRemoteModel.ServerTime;
            status = ApiStatusCode.Status_Success;
            message = "行业网站数据读取成功。";
            return true;
        }

        /// <summary>
        /// Imports a single job. On success the DAL result is returned and the message depends on
        /// how many websites were newly added.
        /// </summary>
        public bool TryImport(
            int userId,
            int jobId,
            out WebsiteDatasourceImportResultModel mWebsiteDatasourceImportResultModel,
            out string status,
            out string message)
        {
            mWebsiteDatasourceImportResultModel = new WebsiteDatasourceImportResultModel();

            // Both ids must be positive; either being zero or negative fails before the snapshot
            // is fetched.
            if (userId <= 0 || jobId <= 0)
            {
                status = ApiStatusCode.Status_Err;
                message = "请选择要导入的行业。";
                return false;
            }

            WebsiteDatasourceRemoteModel mWebsiteDatasourceRemoteModel;
            if (!TryFetchSnapshot(out mWebsiteDatasourceRemoteModel, out status, out message))
            {
                return false;
            }

            var mWebsiteDatasourceRemoteJobModel = mWebsiteDatasourceRemoteModel.Jobs
                .FirstOrDefault(item => item.Id == jobId);
            // The job id came from an earlier list and may no longer be in the latest snapshot, so
            // this reports NoData rather than a general error.
            if (mWebsiteDatasourceRemoteJobModel == null)
            {
                status = ApiStatusCode.Status_NoData;
                message = "该行业已经下架，请刷新列表后重试。";
                return false;
            }

            // Sorted by Index, then Id, so the DAL receives categories and links in a fixed order.
            var mWebsiteDatasourceRemoteCategoryModels = mWebsiteDatasourceRemoteModel.Categories
                .Where(item => item.JobId == jobId)
                .OrderBy(item => item.Index)
                .ThenBy(item => item.Id)
                .ToList();
            var categoryIds = mWebsiteDatasourceRemoteCategoryModels.Select(item => item.Id).ToHashSet();
            // Only links whose category belongs to this job are kept.
            var mWebsiteDatasourceRemoteLinkModels = mWebsiteDatasourceRemoteModel.Links
                .Where(item => categoryIds.Contains(item.CategoryId))
                .OrderBy(item => item.Index)
                .ThenBy(item => item.Id)
                .ToList();

            // Trims names and replaces each Url with its normalized form on these same objects, so
            // the DAL sees the cleaned values; one bad URL rejects the whole job.
            if (!ValidateImportHierarchy(
                    mWebsiteDatasourceRemoteJobModel,
                    mWebsiteDatasourceRemoteCategoryModels,
                    mWebsiteDatasourceRemoteLinkModels,
                    out message))
            {
                status = ApiStatusCode.Status_Err;
                return false;
            }

            mWebsiteDatasourceImportResultModel = _mWebsiteDatasourceImportDAL.Import(
                userId,
                mWebsiteDatasourceRemoteJobModel,
                mWebsiteDatasourceRemoteCategoryModels,
                mWebsiteDatasourceRemoteLinkModels);
            status = ApiStatusCode.Status_Success;
            // A count of zero means every website of the job was already present, which still
            // counts as success.
            message = mWebsiteDatasourceImportResultModel.ImportedWebsiteCount > 0
                ? $"已导入 {mWebsiteDatasourceImportResultModel.ImportedWebsiteCount} 个新网站。"
                : "该行业的网站已全部存在，无需重复导入。";
            return true;
        }

        /// <summary>
        /// Shared by both public methods; they continue only when this returns true.
        /// </summary>
        private bool TryFetchSnapshot(
            out WebsiteDatasourceRemoteModel mWebsiteDatasourceRemoteModel,
            out string status,
            out string message)
        {
            // Assigned first so the out parameter holds an empty model on every early return.
            mWebsiteDatasourceRemoteModel = new WebsiteDatasourceRemoteModel();
            var mSystemInfoModel = _mSystemInfoBLL.GetTop1Model();
            // Without a stored model or a valid token no request is sent and a token error status
            // is returned.
            if (mSystemInfoModel == null || !SystemInfoBLL.IsValidServiceToken(mSystemInfoModel.si_ui_token))
            {
                status = ApiStatusCode.Status_Token_Err;
                message = "请先在NAS电脑的WPF程序登录云端账号。";
                return false;
            }

            var mWebsiteDatasourceRequest = new WebsiteDatasourceRequest
            {
                Act = "GetLatest",
                Token = mSystemInfoModel.si_ui_token
            };
            var mRequestMessageContent = JsonConvert.SerializeObject(mWebsiteDatasourceRequest);
            // The JSON body carries Act and Token, posted as UTF-8 application/json.
            using var mHttpRequestMessage = new HttpRequestMessage(
                HttpMethod.Post,
                CloudUrl)
            {
                Content = new StringContent(
                    mRequestMessageContent,
                    System.Text.Encoding.UTF8,
                    "application/json")
            };
            // A synchronous Send blocks the calling thread. A non-success HTTP status makes
            // EnsureSuccessStatusCode throw HttpRequestException instead of returning false.
            using var mHttpResponseMessage = _mHttpClient.Send(mHttpRequestMessage);
            mHttpResponseMessage.EnsureSuccessStatusCode();
            using var mStreamReader = new StreamReader(mHttpResponseMessage.Content.ReadAsStream());
            var mJsonDetailResponse = JsonConvert
                .DeserializeObject<JsonDetailResponse<WebsiteDatasourceRemoteModel>>(mStreamReader.ReadToEnd());
            // Json.NET yields null for an empty body or a literal null, which is reported as a
            // format error.
            if (mJsonDetailResponse == null)
            {
                status = ApiStatusCode.Status_Err;
                message = "云端行业网站数据格式无效，请稍后重试。";
                return false;
            }

            // The server's own status and message are passed through when present, with local
            // defaults when they are blank.
            if (mJsonDetailResponse.Status != ApiStatusCode.Status_Success ||
                mJsonDetailResponse.obj == null)
            {
                status = string.IsNullOrWhiteSpace(mJsonDetailResponse.Status)
                    ? ApiStatusCode.Status_Err
                    : mJsonDetailResponse.Status;
                message = string.IsNullOrWhiteSpace(mJsonDetailResponse.Message)
                    ? "行业网站数据读取失败，请稍后重试。"
                    : mJsonDetailResponse.Message;
                return false;
            }

            mWebsiteDatasourceRemoteModel = mJsonDetailResponse.obj;
            // The lists are checked before any caller walks them, so later code can rely on
            // non-null collections and unique ids.
            if (!ValidateSnapshot(mWebsiteDatasourceRemoteModel, out message))
            {
                status = ApiStatusCode.Status_Err;
                return false;
            }

            status = ApiStatusCode.Status_Success;
            message = "行业网站数据读取成功。";
            return true;
        }

        /// <summary>
        /// The message is set up front, so every false return carries the same text.
        /// </summary>
        private static bool ValidateSnapshot(
            WebsiteDatasourceRemoteModel mWebsiteDatasourceRemoteModel,
            out string message)
        {
            message = "云端行业网站数据结构无效，请稍后重试。";
            if (mWebsiteDatasourceRemoteModel.Jobs == null || mWebsiteDatasourceRemoteModel.Categories == null ||
                mWebsiteDatasourceRemoteModel.Links == null)
            {
                return false;
            }

            // Limits of 1000 jobs, 10000 categories and 100000 links bound the work done on a
            // single snapshot.
            if (mWebsiteDatasourceRemoteModel.Jobs.Count > 1000 ||
                mWebsiteDatasourceRemoteModel.Categories.Count > 10000 ||
                mWebsiteDatasourceRemoteModel.Links.Count > 100000)
            {
                return false;
            }

            // Ids must be positive and Index may be zero; name length is measured after trimming.
            if (mWebsiteDatasourceRemoteModel.Jobs.Any(item =>
                    item.Id <= 0 || item.Index < 0 || string.IsNullOrWhiteSpace(item.Name) ||
                    item.Name.Trim().Length > 100))
            {
                return false;
            }

            if (mWebsiteDatasourceRemoteModel.Jobs.GroupBy(item => item.Id).Any(group => group.Count() > 1))
            {
                return false;
            }

            var jobIds = mWebsiteDatasourceRemoteModel.Jobs.Select(item => item.Id).ToHashSet();
            // Each category must point at a job in this snapshot. SubTitle is measured without
            // trimming, with null treated as empty.
            if (mWebsiteDatasourceRemoteModel.Categories.Any(item =>
                    item.Id <= 0 || !jobIds.Contains(item.JobId) || item.Index < 0 ||
                    string.IsNullOrWhiteSpace(item.Title) || item.Title.Trim().Length > 100 ||
                    (item.SubTitle ?? "").Length > 200))
            {
                return false;
            }

            if (mWebsiteDatasourceRemoteModel.Categories.GroupBy(item => item.Id)
                    .Any(group => group.Count() > 1))
            {
                return false;
            }

            var categoryIds = mWebsiteDatasourceRemoteModel.Categories.Select(item => item.Id).ToHashSet();
            // Each link must point at a known category. Url is not checked here; it is normalized
            // later, in TryGetAvailable or ValidateImportHierarchy.
            if (mWebsiteDatasourceRemoteModel.Links.Any(item =>
                    item.Id <= 0 || !categoryIds.Contains(item.CategoryId) || item.Index < 0 ||
                    string.IsNullOrWhiteSpace(item.Name) || item.Name.Trim().Length > 200 ||
                    (item.Icon ?? "").Length > 1000 || (item.Description ?? "").Length > 1000))
            {
                return false;
            }

            if (mWebsiteDatasourceRemoteModel.Links.GroupBy(item => item.Id)
                    .Any(group => group.Count() > 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Changes the given models in place. If it fails, the links before the failing one are
        /// already rewritten.
        /// </summary>
        private static bool ValidateImportHierarchy(
            WebsiteDatasourceRemoteJobModel mWebsiteDatasourceRemoteJobModel,
            List<WebsiteDatasourceRemoteCategoryModel> mWebsiteDatasourceRemoteCategoryModels,
            List<WebsiteDatasourceRemoteLinkModel> mWebsiteDatasourceRemoteLinkModels,
            out string message)
        {
            mWebsiteDatasourceRemoteJobModel.Name = mWebsiteDatasourceRemoteJobModel.Name.Trim();
            foreach (var mWebsiteDatasourceRemoteCategoryModel in mWebsiteDatasourceRemoteCategoryModels)
            {
                mWebsiteDatasourceRemoteCategoryModel.Title = mWebsiteDatasourceRemoteCategoryModel.Title.Trim();
                mWebsiteDatasourceRemoteCategoryModel.SubTitle =
                    (mWebsiteDatasourceRemoteCategoryModel.SubTitle ?? "").Trim();
            }

            foreach (var mWebsiteDatasourceRemoteLinkModel in mWebsiteDatasourceRemoteLinkModels)
            {
                mWebsiteDatasourceRemoteLinkModel.Name = mWebsiteDatasourceRemoteLinkModel.Name.Trim();
                mWebsiteDatasourceRemoteLinkModel.Icon = (mWebsiteDatasourceRemoteLinkModel.Icon ?? "").Trim();
                mWebsiteDatasourceRemoteLinkModel.Description =
                    (mWebsiteDatasourceRemoteLinkModel.Description ?? "").Trim();
                // A URL that normalizes to more than 1000 characters is rejected the same way as
                // one that will not normalize.
                if (!BookmarkUrlHelper.TryNormalize(
                        mWebsiteDatasourceRemoteLinkModel.Url,
                        out var normalizedUrl,
                        out _) ||
                    normalizedUrl.Length > 1000)
                {
                    message = $"行业“{mWebsiteDatasourceRemoteJobModel.Name}”包含无效网址，已取消整批导入。";
                    return false;
                }

                mWebsiteDatasourceRemoteLinkModel.Url = normalizedUrl;
            }

            // Cleared on success, since the out parameter must be assigned on every path.
            message = "";
            return true;
        }
    }
}
