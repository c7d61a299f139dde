/*
 * Imports one cloud job with its categories and website links for a user inside a single SQLite
 * transaction, so either all of it is written or none of it is. It checks the user, gets or
 * creates the job, and maps each remote category id to a local category id while noting the next
 * free link index per category. It then inserts links in remote order, skipping any category and
 * URL pair that is already active or appeared earlier in the batch, and returns the counts after
 * commit.
 */
using Microsoft.Data.Sqlite;
using CalteTra.Model;

namespace CalteTra.DAL;

/// <summary>
/// 将云端网站数据源导入当前NAS账号的DAL。
/// </summary>
public sealed class WebsiteDatasourceImportDAL
{
	private readonly DataHelper20251029 _mDataHelper20251029;

	/// <summary>
	/// 初始化DAL。
	/// </summary>
	public WebsiteDatasourceImportDAL(DataHelper20251029 mDataHelper20251029)
	{
		_mDataHelper20251029 = mDataHelper20251029;
	}

	/// <summary>
	/// 在单个本地事务中导入一份云端数据源。
	/// </summary>
	public WebsiteDatasourceImportResultModel Import(
		int userId,
		WebsiteDatasourceRemoteJobModel mWebsiteDatasourceRemoteJobModel,
		IReadOnlyList<WebsiteDatasourceRemoteCategoryModel> mWebsiteDatasourceRemoteCategoryModels,
		IReadOnlyList<WebsiteDatasourceRemoteLinkModel> mWebsiteDatasourceRemoteLinkModels)
	{
		if (userId <= 0 || mWebsiteDatasourceRemoteJobModel == null)
		{
			throw new ArgumentException("行业网站导入参数无效。");
		}

		// These DALs share the data helper, but every call below passes the transaction opened
		// here, so they all see rows written earlier in this import.
		UserInfoDAL mUserInfoDAL = new(_mDataHelper20251029);
		JobsDAL mJobsDAL = new(_mDataHelper20251029);
		WebsiteCategoriesDAL mWebsiteCategoriesDAL = new(_mDataHelper20251029);
		WebsiteLinksDAL mWebsiteLinksDAL = new(_mDataHelper20251029);

		using SqliteConnection mSqliteConnection = new(_mDataHelper20251029._connectionString);
		mSqliteConnection.Open();
		using SqliteTransaction mSqliteTransaction = mSqliteConnection.BeginTransaction();

		// Any exception from here on leaves the transaction uncommitted, and disposing it rolls
		// back everything already written.
		if (!mUserInfoDAL.Exists(userId, mSqliteTransaction))
		{
			throw new InvalidOperationException("当前NAS登录用户不存在，请重新登录。");
		}

		(long jobId, bool createdJob) = mJobsDAL.GetOrCreateForDatasource(
			userId,
			mWebsiteDatasourceRemoteJobModel.Name,
			mWebsiteDatasourceRemoteJobModel.Index,
			mSqliteTransaction);

		WebsiteDatasourceImportResultModel mWebsiteDatasourceImportResultModel = new()
		{
			JobName = mWebsiteDatasourceRemoteJobModel.Name,
			CreatedJob = createdJob
		};

		Dictionary<int, long> mCategoryIdMap = new();
		Dictionary<long, long> mNextWebsiteIndexMap = new();
		foreach (WebsiteDatasourceRemoteCategoryModel mWebsiteDatasourceRemoteCategoryModel in mWebsiteDatasourceRemoteCategoryModels
			.OrderBy(item => item.Index)
			.ThenBy(item => item.Id))
		{
			(long categoryId, bool createdCategory) = mWebsiteCategoriesDAL.GetOrCreateForDatasource(
				userId,
				jobId,
				mWebsiteDatasourceRemoteCategoryModel.Title,
				mWebsiteDatasourceRemoteCategoryModel.SubTitle,
				mWebsiteDatasourceRemoteCategoryModel.IsTopMenu,
				mWebsiteDatasourceRemoteCategoryModel.Index,
				mSqliteTransaction);
			// Links refer to remote category ids, so this map translates them; a link whose remote
			// category is missing from the list aborts the whole import below.
			mCategoryIdMap[mWebsiteDatasourceRemoteCategoryModel.Id] = categoryId;
			if (createdCategory)
			{
				mWebsiteDatasourceImportResultModel.CreatedCategoryCount++;
			}

			// Read once per category so new links go after existing ones; if this returns 5, two
			// new links get indexes 5 and 6.
			mNextWebsiteIndexMap[categoryId] = mWebsiteLinksDAL.GetNextIndex(userId, categoryId, mSqliteTransaction);
		}

		// Holds the existing active records, and Add below also rejects repeats within this batch;
		// the URL comparison is exact and case-sensitive.
		HashSet<(long CategoryId, string Url)> mImportedLinkKeys = mWebsiteLinksDAL.GetActiveImportRecords(userId, mSqliteTransaction, CancellationToken.None)
			.Select(item => (item.Item2, item.Item3))
			.ToHashSet();

		foreach (WebsiteDatasourceRemoteLinkModel mWebsiteDatasourceRemoteLinkModel in mWebsiteDatasourceRemoteLinkModels
			.OrderBy(item => item.Index)
			.ThenBy(item => item.Id))
		{
			if (!mCategoryIdMap.TryGetValue(mWebsiteDatasourceRemoteLinkModel.CategoryId, out long categoryId))
			{
				throw new InvalidOperationException("云端网站所属分类不存在，已取消本次导入。");
			}

			if (!mImportedLinkKeys.Add((categoryId, mWebsiteDatasourceRemoteLinkModel.Url)))
			{
				mWebsiteDatasourceImportResultModel.DuplicateWebsiteCount++;
				continue;
			}

			long mWebsiteIndex = mNextWebsiteIndexMap[categoryId];
			mWebsiteLinksDAL.InsertForDatasource(userId, categoryId, mWebsiteDatasourceRemoteLinkModel, mWebsiteIndex, mSqliteTransaction);
			mNextWebsiteIndexMap[categoryId] = mWebsiteIndex + 1;
			mWebsiteDatasourceImportResultModel.ImportedWebsiteCount++;
		}

		// Reached only after every link was handled, so the counts match what is committed.
		mSqliteTransaction.Commit();
		return mWebsiteDatasourceImportResultModel;
	}
}
