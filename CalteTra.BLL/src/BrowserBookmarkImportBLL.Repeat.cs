/*
 * Validates browser bookmark entries on a worker thread and hands the survivors to the data
 * layer's import together with a fixed list of category names. It returns that import result with
 * the count of entries dropped here.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
namespace CalteTra.BLL;
/// <summary>
/// 浏览器书签导入业务：规范化/校验 URL 后交由数据层导入。
/// </summary>
public sealed class BrowserBookmarkImportBLL
{
    private readonly BrowserBookmarkImportDAL _dal;
    /// <summary>
    /// 初始化浏览器书签导入模块，绑定数据访问组件。
    /// </summary>
    public BrowserBookmarkImportBLL(DataHelper20251029 db) => _dal = new BrowserBookmarkImportDAL(db);
    /// <summary>
    /// 校验并导入书签。
    /// </summary>
    public Task<BrowserBookmarkImportResult> ImportAsync(IReadOnlyList<BrowserBookmarkEntry> entries, IProgress<int>? progress, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var validated = new List<BrowserBookmarkEntry>();
            int skipped = 0;
            foreach (var item in entries)
            {
                // Checked once per entry, so a cancel stops validation before the data layer is
                // ever called.
                cancellationToken.ThrowIfCancellationRequested();
                // An entry is skipped when its URL fails to normalize or the normalized URL is
                // longer than 1000 characters.
                if (!BookmarkUrlHelper.TryNormalize(item.Url, out var url, out var fallbackName) || url.Length > 1000) { skipped++; continue; }
                var name = string.IsNullOrWhiteSpace(item.Name) ? fallbackName : item.Name.Trim();
                // Truncation keeps 999 characters when character 999 is a high surrogate, so a
                // surrogate pair is never cut in half.
                if (name.Length > 1000) name = name[..(char.IsHighSurrogate(name[999]) ? 999 : 1000)];
                validated.Add(new BrowserBookmarkEntry { Name = name, Url = url });
            }
            // With nothing valid the data layer is not called, and the result carries only the
            // skip count.
            if (validated.Count == 0) return new BrowserBookmarkImportResult { Skipped = skipped };
            var result = _dal.Import(validated, new[] { "搜索引擎", "知识", "音乐", "视频", "AI工具", "装机必备", "登录入口", "购物", "游戏" }, progress, cancellationToken);
            result.Skipped = skipped;
            return result;
        }, cancellationToken);
}
