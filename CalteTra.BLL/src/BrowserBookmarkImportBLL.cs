/*
 * Cleans a list of browser bookmark entries on a thread-pool task, then hands the valid ones and a
 * fixed list of category names to BrowserBookmarkImportDAL for storage. Each URL goes through
 * BookmarkUrlHelper.TryNormalize. An entry that fails, or whose normalized address is longer than
 * 1000 characters, is counted as skipped. The DAL's result is returned with that skip count
 * written onto it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public sealed class BrowserBookmarkImportBLL
    {
        private readonly BrowserBookmarkImportDAL _dal;

        public BrowserBookmarkImportBLL(DataHelper20251029 db) => _dal = new BrowserBookmarkImportDAL(db);

        public Task<BrowserBookmarkImportResult> ImportAsync(IReadOnlyList<BrowserBookmarkEntry> entries,
            IProgress<int> progress, CancellationToken cancellationToken)
            => Task.Run(() =>
            {
                var valid = new List<BrowserBookmarkEntry>();
                var skipped = 0;
                foreach (var entry in entries)
                {
                    // Checked before each entry so a long list can stop between items;
                    // cancellation surfaces from the returned task as OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();
                    string address, plainAddress;
                    if (!BookmarkUrlHelper.TryNormalize(entry.Url, out address, out plainAddress)
                        || address.Length > 1000)
                    {
                        skipped++;
                        continue;
                    }

                    // 保留书签原始名称，不用每批重复追加域名，否则每次导入都会产生不同书签，无法判重。
                    var name = string.IsNullOrWhiteSpace(entry.Name) ? plainAddress : entry.Name.Trim();
                    // Cuts the name to 1000 characters, or to 999 when the 1000th character is a
                    // high surrogate, so a surrogate pair is never split.
                    if (name.Length > 1000) name = name[..(char.IsHighSurrogate(name[999]) ? 999 : 1000)];
                    valid.Add(new BrowserBookmarkEntry { Name = name, Url = address });
                }
                // When nothing is valid the DAL is not called, and the result carries only the
                // skip count.
                if (valid.Count == 0) return new BrowserBookmarkImportResult { Skipped = skipped };
                var categories = new[] { "搜索引擎", "知识", "音乐", "视频", "AI工具", "装机必备", "登录入口", "购物", "游戏" };
                // Progress and the token are only passed through here, so any progress reporting
                // happens inside the DAL.
                var result = _dal.Import(valid, categories, progress, cancellationToken);
                result.Skipped = skipped;
                return result;
            }, cancellationToken);
    }
}
