/*
 * Plans and performs a batch of renames, each moving a file to a new name in the same directory
 * under a root. The constructor checks every entry and throws before anything moves. Apply moves
 * the files in order and records each move it completes. Restore undoes the recorded moves in
 * reverse order and returns failure messages instead of throwing.
 */
namespace CalteTra.Utils
{
    /// <summary>批量删除的物理移动；只负责文件操作，不碰数据库或文件记录。</summary>
    public sealed class RecycleFileMoveBatch
    {
        private readonly List<(string Source, string Target)> _mListMoves = new();
        /// <summary>
        /// Only moves that actually happened are stored here, and these are the only ones Restore
        /// reverts.
        /// </summary>
        private readonly List<(string Source, string Target)> _mListCompleted = new();

        public RecycleFileMoveBatch(string root, IEnumerable<(string Route, string OriginalName, string TargetName)> files)
        {
            // The trailing separator stops the prefix check from accepting a sibling folder such
            // as "root2" for the root "root".
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            foreach (var file in files)
            {
                // Both names must be bare file names with no directory part; either slash is
                // rejected on every platform.
                if (string.IsNullOrEmpty(file.OriginalName)
                    || Path.GetFileName(file.OriginalName) != file.OriginalName
                    || file.OriginalName.Contains('\\') || file.OriginalName.Contains('/')
                    || string.IsNullOrEmpty(file.TargetName) || Path.GetFileName(file.TargetName) != file.TargetName)
                {
                    throw new IOException("文件名称不合法，停止批量删除。");
                }

                // Leading slashes are stripped so that the route joins under the root instead of
                // replacing it; GetFullPath resolves ".." so the prefix check below catches paths
                // that leave the root.
                var directory = Path.GetFullPath(Path.Combine(fullRoot, file.Route.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar)));
                var source = Path.GetFullPath(Path.Combine(directory, file.OriginalName));
                var target = Path.GetFullPath(Path.Combine(directory, file.TargetName));
                if (!source.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
                    || !target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("文件路径超出NAS根目录，停止批量删除。");
                }
                // This is checked only while planning, so two entries with the same target both
                // pass here, and the second File.Move throws.
                if (File.Exists(target) || Directory.Exists(target))
                {
                    throw new IOException("回收站目标名称已存在，未覆盖原有文件。");
                }
                _mListMoves.Add((source, target));
            }
        }

        public void Apply(Action checkBudget)
        {
            foreach (var move in _mListMoves)
            {
                // If checkBudget throws, the batch stops and the moves made so far remain recorded
                // for Restore.
                checkBudget();
                try
                {
                    if ((File.GetAttributes(move.Source) & FileAttributes.Directory) != 0)
                        throw new IOException("源文件实际为目录，停止批量删除。");
                }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                File.Move(move.Source, move.Target);
                _mListCompleted.Add(move);
            }
        }

        public List<string> Restore()
        {
            var failures = new List<string>();
            for (var i = _mListCompleted.Count - 1; i >= 0; i--)
            {
                var move = _mListCompleted[i];
                try { File.Move(move.Target, move.Source); }
                catch (Exception exception) { failures.Add($"{move.Target} -> {move.Source}: {exception.Message}"); }
            }
            // Clearing the list makes a second Restore call do nothing.
            _mListCompleted.Clear();
            return failures;
        }
    }
}
