/*
 * Reads Chromium-style bookmarks from a user data directory into a scan result that holds one
 * entry per profile folder. Scan maps "Edge" or "Chrome" to its folder under local application
 * data and hands off to ScanDirectory. ScanDirectory first collects display names from the
 * "info_cache" section of "Local State". It then adds any profile folders found on disk that are
 * not yet named. Finally it reads each profile's Bookmarks file, walking every root recursively.
 * IO, access and JSON failures are turned into warnings or a per-profile Error instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using CalteTra.Model;

namespace CalteTra.Utils
{
    /// <summary>
    /// 按Chromium在本机使用的目录结构读取书签和资料名称。
    /// 只有资料文件夹（Default、Profile 1...）会被读取；系统和分享资料不属于个人收藏。
    /// </summary>
    public sealed partial class ChromiumBookmarkReader
    {
        public BrowserBookmarkScanResult Scan(string browser, CancellationToken cancellationToken)
        {
            // The names are compared exactly, so "edge" or any other value throws
            // ArgumentException.
            var relativePath = browser switch
            {
                "Edge" => Path.Combine("Microsoft", "Edge", "User Data"),
                "Chrome" => Path.Combine("Google", "Chrome", "User Data"),
                _ => throw new ArgumentException("仅支持Edge和Chrome。", nameof(browser))
            };
            return ScanDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), relativePath), cancellationToken);
        }

        public BrowserBookmarkScanResult ScanDirectory(string userDataDirectory, CancellationToken cancellationToken)
        {
            var result = new BrowserBookmarkScanResult();
            // A missing directory gives an empty result with one warning and no profiles.
            if (!Directory.Exists(userDataDirectory))
            {
                result.Warnings.Add("未找到该浏览器的本机资料。请先使用该浏览器添加或同步收藏；便携版、自定义数据目录暂不自动识别。");
                return result;
            }

            // Maps each profile folder name to its display name, which is filled first from Local
            // State and then from the folders on disk.
            var profileNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var localStatePath = Path.Combine(userDataDirectory, "Local State");
            // If Local State fails partway, any names already added stay in the map, and the
            // folder scan below still adds the rest.
            try
            {
                if (File.Exists(localStatePath))
                {
                    using var localState = ReadJson(localStatePath, cancellationToken);
                    if (localState.RootElement.TryGetProperty("profile", out var profile)
                        && profile.TryGetProperty("info_cache", out var cache) && cache.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var profileProperty in cache.EnumerateObject())
                        {
                            // Entries whose names are not profile folders are skipped; for
                            // example, "System Profile" passes neither test.
                            if (!IsProfileFolder(profileProperty.Name)) continue;
                            // GetText gives "" when "name" is missing, and a blank name later
                            // falls back to the folder name.
                            profileNames[profileProperty.Name] = GetText(profileProperty.Value, "name");
                        }
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                result.Warnings.Add("资料名称信息暂时无法读取，已尝试按资料文件夹识别。可关闭浏览器后重新读取。");
            }

            foreach (var directory in Directory.EnumerateDirectories(userDataDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folderName = Path.GetFileName(directory);
                // TryAdd keeps names already taken from Local State, so only folders unknown there
                // get the folder name, or 默认资料 for Default.
                if (IsProfileFolder(folderName)) profileNames.TryAdd(folderName, folderName == "Default" ? "默认资料" : folderName);
            }

            // Default comes first, and the rest are ordered by key as text, so "Profile 10" sorts
            // before "Profile 2".
            foreach (var pair in profileNames.OrderBy(p => p.Key == "Default" ? 0 : 1).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var profileDirectory = Path.Combine(userDataDirectory, pair.Key);
                // Profiles listed in Local State that have no folder are left out of the result.
                if (!Directory.Exists(profileDirectory)) continue;
                var profile = new BrowserBookmarkProfile { DirectoryName = pair.Key, DisplayName = string.IsNullOrWhiteSpace(pair.Value) ? pair.Key : pair.Value };
                try
                {
                    var bookmarksPath = Path.Combine(profileDirectory, "Bookmarks");
                    // A profile without a Bookmarks file is still added, with an empty list and no
                    // Error.
                    if (File.Exists(bookmarksPath))
                    {
                        using var bookmarks = ReadJson(bookmarksPath, cancellationToken);
                        if (!bookmarks.RootElement.TryGetProperty("roots", out var roots) || roots.ValueKind != JsonValueKind.Object)
                        {
                            // A missing roots object is handled like a parse failure, by the catch
                            // below.
                            throw new JsonException("收藏根节点缺失");
                        }
                        foreach (var rootChild in roots.EnumerateObject()) ReadNode(rootChild.Value, profile.Bookmarks, cancellationToken);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
                {
                    // Entries read before the failure are discarded, so a profile is either
                    // complete or empty with Error set.
                    profile.Bookmarks.Clear();
                    profile.Error = "无法读取收藏，请关闭浏览器后重试";
                }
                result.Profiles.Add(profile);
            }
            return result;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so "Profile 3" passes, while "Profile " (length 8) and
        /// "Profile 2a" fail.
        /// </summary>
        private static bool IsProfileFolder(string name) => name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal) && name.Length > 8 && name[8..].All(char.IsDigit);
        /// <summary>
        /// Returns "" when the element is not an object, the property is missing, or the property
        /// is not a string.
        /// </summary>
        private static string GetText(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

        /// <summary>
        /// Opens the file so that a running browser may keep writing it.
        /// </summary>
        private static JsonDocument ReadJson(string path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FileShare.Delete also lets the open succeed while the browser replaces or deletes
            // the file; Parse reads the whole stream before it is disposed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonDocument.Parse(stream);
        }

        private static void ReadNode(JsonElement node, List<BrowserBookmarkEntry> entries, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (node.ValueKind != JsonValueKind.Object) return;
            // Only nodes of type "url" become entries; folders are not added, but their children
            // are still walked, and a missing name or url becomes "".
            if (GetText(node, "type") == "url") entries.Add(new BrowserBookmarkEntry { Name = GetText(node, "name"), Url = GetText(node, "url") });
            if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in children.EnumerateArray()) ReadNode(child, entries, cancellationToken);
            }
        }
    }
}
