/*
 * Imports parsed browser bookmarks for the account with id 1 in one SQLite transaction, sorting
 * each into a home category by domain rules. Before the loop, it loads the current state inside
 * the transaction: enabled rules, category scopes, active links, names per category and home
 * categories. If the account has no home categories, it creates the defaults first. Each entry is
 * then counted as a duplicate by URL, updated in place when its category already holds the same
 * name, restored from a link whose category is gone, or inserted new. The in-memory maps are
 * updated after each step so later entries see earlier ones. Cancellation is checked per entry and
 * again before Commit.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.DAL
{
    /// <summary>
    /// Holds only the shared DataHelper20251029; each Import opens its own connection from that
    /// helper's connection string.
    /// </summary>
    public sealed class BrowserBookmarkImportDAL
    {
        private readonly DataHelper20251029 _mDataHelper20251029;

        public BrowserBookmarkImportDAL(DataHelper20251029 db) { _mDataHelper20251029 = db; }

        public BrowserBookmarkImportResult Import(IReadOnlyList<BrowserBookmarkEntry> entries, IReadOnlyList<string> defaultCategories, IProgress<int> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            UserInfoDAL userDal = new UserInfoDAL(_mDataHelper20251029);
            WebsiteLinksDAL linkDal = new WebsiteLinksDAL(_mDataHelper20251029);
            WebsiteCategoriesDAL categoryDal = new WebsiteCategoriesDAL(_mDataHelper20251029);
            using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(_mDataHelper20251029._connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    // Every query and write below passes id 1 and this transaction, so the import
                    // fails at once if that account row is missing.
                    if (!userDal.Exists(1, transaction)) throw new InvalidOperationException("管理员账户（ID 1）不存在，请先完成NAS初始化。");
                    // 规则放在事务内读取，保证只使用本次导入批次看到的同一份已启用规则快照。
                    List<(string Domain, string CategoryName, bool MatchSubdomains)> categoryRules = WebsiteDomainCategoryRuleDAL.GetEnabledRules(transaction, cancellationToken);
                    BrowserBookmarkImportResult result = new BrowserBookmarkImportResult();
                    Dictionary<long, long> categoryScopes = categoryDal.GetImportCategoryScopes(1, transaction, cancellationToken);
                    List<(long LinkId, long CategoryId, string Url)> records = linkDal.GetActiveImportRecords(1, transaction, cancellationToken);
                    // URL 唯一性只统计范围为 0 的分类；其它范围中 URL 相同会被视为不同记录。
                    Dictionary<string, int> urlCounts = records.Where(record => categoryScopes.TryGetValue(record.CategoryId, out long scope) && scope == 0).GroupBy(record => record.Url, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
                    // Links whose category id has no scope entry are treated as sitting in a
                    // missing category. Only the first link per URL is kept, as the one a matching
                    // entry can restore.
                    Dictionary<string, (long LinkId, long CategoryId, string Url)> invalidRecords = records.Where(record => !categoryScopes.ContainsKey(record.CategoryId)).GroupBy(record => record.Url, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
                    HashSet<string> seenInBatch = new HashSet<string>(StringComparer.Ordinal);
                    var exactNames = linkDal.GetImportNameRecords(1, transaction, cancellationToken);
                    Dictionary<string, long> homeCategories = categoryDal.GetHomeCategoryIds(1, transaction, cancellationToken);
                    long nextHomeIndex = categoryDal.GetNextHomeIndex(1, transaction);
                    // Defaults are added only when the account has no home category at all, and
                    // each takes the next home index in list order.
                    if (homeCategories.Count == 0)
                    {
                        foreach (string categoryName in defaultCategories)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            homeCategories[categoryName] = categoryDal.InsertHomeCategory(1, categoryName, nextHomeIndex++, transaction);
                            result.CreatedCategories++;
                        }
                    }
                    Dictionary<long, long> nextRecordIndexByCategory = new Dictionary<long, long>();

                    for (int offset = 0; offset < entries.Count; offset++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        BrowserBookmarkEntry entry = entries[offset];
                        // A count above zero means the URL is already present, either from the
                        // database or from an earlier entry in this batch, and seenInBatch tells
                        // which. For example, a new URL listed twice is imported once, and its
                        // second copy counts as a batch duplicate.
                        if (urlCounts.TryGetValue(entry.Url, out int existingUrlCount) && existingUrlCount > 0)
                        {
                            result.Duplicates++;
                            if (seenInBatch.Contains(entry.Url))
                            {
                                result.BatchDuplicates++;
                            }
                            else
                            {
                                result.ExistingDuplicates++;
                            }
                        }
                        else
                        {
                            // URL 已由 BrowserBookmarkParser 规范化，这里直接使用，避免默认规则与自定义规则规范化口径漂移。
                            BookmarkUrlHelper.TryNormalize(entry.Url, out string normalizedUrl, out string normalizedHost);
                            string targetCategory = "其它";
                            // Rules are tried in the order returned, the first match wins, and
                            // with no match the entry stays in 其它. The leading dot in the
                            // subdomain test means rule example.com matches a.example.com but not
                            // badexample.com.
                            foreach ((string Domain, string CategoryName, bool MatchSubdomains) rule in categoryRules)
                            {
                                if (string.IsNullOrEmpty(rule.Domain) || string.IsNullOrEmpty(rule.CategoryName)) continue;
                                bool exactMatch = normalizedHost == rule.Domain;
                                bool subdomainMatch = rule.MatchSubdomains && normalizedHost.EndsWith("." + rule.Domain, StringComparison.Ordinal);
                                if (exactMatch || subdomainMatch)
                                {
                                    targetCategory = rule.CategoryName;
                                    break;
                                }
                            }
                            // 不存在的首页分类才创建。
                            if (!homeCategories.TryGetValue(targetCategory, out long categoryId))
                            {
                                categoryId = categoryDal.InsertHomeCategory(1, targetCategory, nextHomeIndex++, transaction);
                                homeCategories[targetCategory] = categoryId;
                                result.CreatedCategories++;
                            }
                            // exactNames is keyed by category id and then by exact name. A
                            // category with no names yet gets an empty map so that the writes
                            // below can be recorded.
                            if (!exactNames.TryGetValue(categoryId, out var categoryNames))
                            {
                                categoryNames = new Dictionary<string, (long LinkId, string NormalizedUrl)>(StringComparer.Ordinal);
                                exactNames[categoryId] = categoryNames;
                            }
                            if (categoryNames.TryGetValue(entry.Name, out var exact))
                            {
                                // 同分类同名更新现有记录，而不是插入重复标题或覆盖别的网站。
                                if (linkDal.UpdateImportedBookmark(exact.LinkId, 1, categoryId, entry.Name, entry.Url, "", transaction) != 1) throw new InvalidOperationException("同名网站在导入期间发生变化，请重试。");
                                // The replaced URL loses one count, floored at 0, and the new URL
                                // gains one. A later entry with the old URL is then no longer a
                                // duplicate, while one with the new URL is.
                                if (!string.IsNullOrEmpty(exact.NormalizedUrl) && urlCounts.TryGetValue(exact.NormalizedUrl, out int oldUrlCount)) urlCounts[exact.NormalizedUrl] = Math.Max(0, oldUrlCount - 1);
                                urlCounts[entry.Url] = urlCounts.TryGetValue(entry.Url, out int newUrlCount) ? newUrlCount + 1 : 1;
                                categoryNames[entry.Name] = (exact.LinkId, entry.Url);
                                result.Updated++;
                            }
                            else
                            {
                                // 失效分类中相同 URL 的网站优先恢复到目标分类，否则新建链接。
                                if (!nextRecordIndexByCategory.TryGetValue(categoryId, out long nextIndex)) nextIndex = linkDal.GetNextIndex(1, categoryId, transaction);
                                long linkId;
                                // Remove lets each orphaned link be restored only once. Another
                                // entry with the same URL would count as a duplicate anyway,
                                // because the restore raises that URL's count.
                                if (invalidRecords.Remove(entry.Url, out var invalid))
                                {
                                    if (linkDal.RestoreImportedBookmarkCategory(invalid.LinkId, 1, invalid.CategoryId, categoryId, entry.Name, nextIndex, transaction) != 1) throw new InvalidOperationException("失效分类中的网站在导入期间发生变化，请重试。");
                                    linkId = invalid.LinkId;
                                    result.Restored++;
                                }
                                else
                                {
                                    linkId = linkDal.InsertImportedBookmark(1, categoryId, entry.Name, entry.Url, nextIndex, transaction);
                                    result.Imported++;
                                }
                                categoryNames[entry.Name] = (linkId, entry.Url);
                                urlCounts[entry.Url] = urlCounts.TryGetValue(entry.Url, out int newUrlCount) ? newUrlCount + 1 : 1;
                                nextRecordIndexByCategory[categoryId] = nextIndex + 1;
                            }
                        }
                        seenInBatch.Add(entry.Url);
                        // Progress reports the number of processed entries every 50 entries and
                        // once at the end. For example, 120 entries report 50, 100 and 120.
                        if ((offset + 1) % 50 == 0 || offset + 1 == entries.Count) progress?.Report(offset + 1);
                    }
                    // This check runs once more so that a cancel arriving after the last entry
                    // still ends without Commit. Disposing the uncommitted transaction then rolls
                    // it back.
                    cancellationToken.ThrowIfCancellationRequested();
                    transaction.Commit();
                    return result;
                }
            }
        }
    }
}
