/*
 * Reads the enabled domain-to-category rules on the caller's transaction, normalizes each domain
 * and category name, and returns them longest pattern first so callers try the most specific match
 * first.
 */
using Microsoft.Data.Sqlite;

namespace CalteTra.DAL;

/// <summary>
/// 网站域名模式到同步网站分类映射的DAL。
/// 
/// 数据结构：
/// - table: WebsiteDomainCategoryRule
/// - key: wdcr_domain，域名或域名模式
/// - value: wdcr_category_name，对应应用分类标题
/// - value: wdcr_include_subdomains，1表示匹配子域名
/// - value: wdcr_enabled，1表示启用
/// </summary>
public static class WebsiteDomainCategoryRuleDAL
{
	/// <summary>
	/// 在调用方提供的事务连接上读取启用的分类映射。
	/// 
	/// 域名去除首尾空白与末尾点并转为小写。
	/// 结果按域名模式长度降序排列，确保外层匹配代码可以优先使用最具体的模式。
	/// </summary>
	public static List<(string Domain, string CategoryName, bool IncludeSubdomains)> GetEnabledRules(
		SqliteTransaction transaction,
		CancellationToken cancellationToken)
	{
		// A null connection means the transaction has ended, so this throws rather than reading
		// outside it.
		SqliteConnection connection = transaction.Connection ?? throw new InvalidOperationException("事务已结束。");
		using SqliteCommand mSqliteCommand = connection.CreateCommand();
		mSqliteCommand.Transaction = transaction;
		// Sorting uses the stored length before trimming, so spaces or a trailing dot count toward
		// it; ties sort by domain text.
		mSqliteCommand.CommandText =
			"SELECT wdcr_domain,wdcr_category_name,wdcr_include_subdomains " +
			"FROM WebsiteDomainCategoryRule WHERE wdcr_enabled=1 " +
			"ORDER BY length(wdcr_domain) DESC,wdcr_domain";
		List<(string Domain, string CategoryName, bool IncludeSubdomains)> mRules = [];
		using SqliteDataReader mSqliteDataReader = mSqliteCommand.ExecuteReader();
		while (mSqliteDataReader.Read())
		{
			cancellationToken.ThrowIfCancellationRequested();
			// For example " Example.COM. " becomes "example.com"; only a flag of exactly 1 enables
			// subdomain matching.
			mRules.Add((
				mSqliteDataReader.GetString(0).Trim().TrimEnd('.').ToLowerInvariant(),
				mSqliteDataReader.GetString(1).Trim(),
				mSqliteDataReader.GetInt32(2) == 1));
		}

		return mRules;
	}
}
