/*
 * Derives season and episode numbers from the names of video files under /视频/电视剧/. Parse tries its
 * patterns in a fixed order and stops at the first match: SxxEyy, then 第N集/话, then EP/E forms,
 * then a bare leading number. Apply writes the result onto a FileModel.
 */
using System.Text.RegularExpressions;
using CalteTra.Model;

namespace CalteTra.Utils
{
    public static class EpisodeNumberParser
    {
        /// <summary>
        /// For example, "Show.S02E05.mkv" gives season 2, episode 5; a letter or digit right before
        /// the S, as in "XS01E02", prevents a match.
        /// </summary>
        private static readonly Regex SeasonEpisodeRegex = new(
            @"(?:^|[^A-Za-z0-9])S(?<season>\d{1,2})[\s._-]*E(?<episode>\d{1,4})(?:[^0-9]|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ChineseEpisodeRegex = new(
            @"第\s*(?<episode>\d{1,4})\s*[集话]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex EnglishEpisodeRegex = new(
            @"(?:^|[^A-Za-z0-9])(?:EPISODE|EP|E)[\s._-]*0*(?<episode>\d{1,4})(?:[^0-9]|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a number at the very start, optionally inside a bracket; for example, "[07]
        /// Title" gives 7.
        /// </summary>
        private static readonly Regex LeadingEpisodeRegex = new(
            @"^\s*[\[\(\{]?\s*0*(?<episode>\d{1,4})(?=[\]\)\}\s._-]|$)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static EpisodeMetadata Parse(string route, string fileName, string fileType)
        {
            var result = new EpisodeMetadata();
            var normalizedRoute = (route ?? "").Replace('\\', '/');
            // Other file types, or routes without that exact prefix and its trailing slash, give
            // zeros and an empty Source.
            if (fileType != "视频" || !normalizedRoute.StartsWith("/视频/电视剧/")) return result;

            var baseName = Path.GetFileNameWithoutExtension(fileName ?? "");
            var match = SeasonEpisodeRegex.Match(baseName);
            if (match.Success)
            {
                // A season of "0" falls back to 1, while an episode of "0" stays 0 and leaves
                // Source empty; for example, "S01E00" gives season 1, episode 0.
                result.SeasonNumber = ParsePositiveNumber(match.Groups["season"].Value, 1);
                result.EpisodeNumber = ParsePositiveNumber(match.Groups["episode"].Value, 0);
                result.Source = result.EpisodeNumber > 0 ? "auto_sxe" : "";
                return result;
            }

            match = ChineseEpisodeRegex.Match(baseName);
            // The Chinese pattern is tried first, so "第3集 EP5" gives 3.
            if (!match.Success) match = EnglishEpisodeRegex.Match(baseName);
            if (match.Success)
            {
                result.SeasonNumber = 1;
                result.EpisodeNumber = ParsePositiveNumber(match.Groups["episode"].Value, 0);
                result.Source = result.EpisodeNumber > 0 ? "auto" : "";
                return result;
            }

            match = LeadingEpisodeRegex.Match(baseName);
            if (!match.Success) return result;
            // For example, "1080 Title" and "2023 Title" both match here but are rejected below;
            // "1080p Title" does not match, because "p" is not an allowed follower.
            var number = ParsePositiveNumber(match.Groups["episode"].Value, 0);
            // 常见文件名开头会放年份、分辨率等数字，不能猜成自然集数。
            if (IsLikelyYearOrResolution(number)) return result;
            result.SeasonNumber = 1;
            result.EpisodeNumber = number;
            result.Source = number > 0 ? "auto" : "";
            return result;
        }

        /// <summary>按当前文件名刷新自动集数；用户手动设置过的字段不会被覆盖。</summary>
        public static void Apply(FileModel model)
        {
            if (model == null || model.f_episode_source == "manual") return;
            var parsed = Parse(model.f_route, model.f_files_name, model.f_type);
            // Every source other than manual, including an empty one, is overwritten, so a renamed
            // file that no longer parses resets to zeros.
            model.f_season_number = parsed.SeasonNumber;
            model.f_episode_number = parsed.EpisodeNumber;
            model.f_episode_source = parsed.Source;
        }

        private static int ParsePositiveNumber(string value, int defaultValue)
            => int.TryParse(value, out var number) && number > 0 ? number : defaultValue;

        /// <summary>
        /// For example, a name starting "720 " gets no episode number, but one starting "719 " gets
        /// episode 719.
        /// </summary>
        private static bool IsLikelyYearOrResolution(int number)
            => number is >= 1900 and <= 2199 or 360 or 480 or 576 or 720 or 1080 or 1440 or 2160 or 4320;
    }

    /// <summary>
    /// An episode of 0 with an empty Source means no number was found; "auto_sxe" means the season
    /// came from the name, and "auto" means the season was set to 1.
    /// </summary>
    public class EpisodeMetadata
    {
        public int SeasonNumber { get; set; }
        public int EpisodeNumber { get; set; }
        public string Source { get; set; } = "";
    }
}
