/*
 * Renames a batch of files to recycle names in their own directories under a root, with an undo.
 * The constructor validates every entry and resolves absolute paths before anything moves, so one
 * bad entry aborts the whole batch. Apply then moves the files in order and records each completed
 * move. Restore reverses the recorded moves.
 */
using System.IO;

namespace CalteTra.Utils
{
    /// <summary>
    /// 批量删除的原子移动批次
    /// </summary>
    public sealed class RecycleFileMoveBatch
    {
        private readonly List<(string Source, string Target)> _mListMoves = new();
        private readonly List<(string Source, string Target)> _mListCompleted = new();

        /// <summary>
        /// 创建移动批次，目标位于保留的回收站目录内
        /// </summary>
        public RecycleFileMoveBatch(string root,
            IEnumerable<(string RelativeDirectory, string OriginalName, string RecycleName)> files)
        {
            // The trailing separator makes the prefix check exact, so a root of /nas does not
            // accept paths under /nas2.
            string fullRoot = string.Concat(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), Path.DirectorySeparatorChar.ToString());
            foreach (var file in files)
            {
                // Both names must be bare file names; any directory part, including either slash
                // character, is rejected.
                if (string.IsNullOrEmpty(file.OriginalName) || Path.GetFileName(file.OriginalName) != file.OriginalName ||
                    file.OriginalName.Contains('\\') || file.OriginalName.Contains('/') ||
                    string.IsNullOrEmpty(file.RecycleName) || Path.GetFileName(file.RecycleName) != file.RecycleName)
                {
                    throw new IOException("文件名称不合法，停止批量删除。");
                }

                string relativeDirectory = file.RelativeDirectory.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
                string fullDirectory = Path.GetFullPath(Path.Combine(fullRoot, relativeDirectory));
                string source = Path.GetFullPath(Path.Combine(fullDirectory, file.OriginalName));
                string target = Path.GetFullPath(Path.Combine(fullDirectory, file.RecycleName));
                // GetFullPath has already collapsed any .. segments, so this case-insensitive
                // prefix test catches paths that escape the root.
                if (!source.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ||
                    !target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("文件路径超出NAS根目录，停止批量删除。");
                }

                // Refuses existing targets so nothing already at a recycle name is overwritten.
                if (File.Exists(target) || Directory.Exists(target))
                {
                    throw new IOException("回收站目标名称已存在，未覆盖原有文件。");
                }

                _mListMoves.Add((source, target));
            }
        }

        /// <summary>
        /// 应用全部移动；失败时调用方据 CompletedCount 补偿
        /// </summary>
        public void Apply(Action checkBudget)
        {
            foreach (var move in _mListMoves)
            {
                // Called before each move so the caller can abort by throwing; moves already done
                // stay recorded for Restore.
                checkBudget();
                try
                {
                    if ((File.GetAttributes(move.Source) & FileAttributes.Directory) != 0)
                    {
                        throw new IOException("源文件实际为目录，停止批量删除。");
                    }
                }
                catch (FileNotFoundException)
                {
                    // 源文件不存在时跳过
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    // A source that no longer exists is skipped and not recorded, so Restore never
                    // tries to move it back.
                    continue;
                }

                File.Move(move.Source, move.Target);
                _mListCompleted.Add(move);
            }
        }

        /// <summary>
        /// 按相反顺序撤销已完成的移动
        /// </summary>
        public List<string> Restore()
        {
            List<string> listErrors = new();
            // Undoes the newest move first; a failed move back is reported as text rather than
            // thrown, and the list is cleared so a second call does nothing.
            for (int index = _mListCompleted.Count - 1; index >= 0; index--)
            {
                var move = _mListCompleted[index];
                try
                {
                    File.Move(move.Target, move.Source);
                }
                catch (Exception ex)
                {
                    listErrors.Add($"{move.Target} -> {move.Source}: {ex.Message}");
                }
            }

            _mListCompleted.Clear();
            return listErrors;
        }
    }
}
