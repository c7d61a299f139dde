namespace CalteTra.Utils
{
    /// <summary>
    /// 在上传根目录内移动文件。路径一律是以 "/" 开头的站内路径，换算到根目录下的物理路径，越出根目录即拒绝。
    /// </summary>
    public class FileMover
    {
        private readonly string _uploadsRoot;

        public FileMover(string uploadsRoot)
        {
            _uploadsRoot = Path.GetFullPath(uploadsRoot);
        }

        /// <summary>
        /// 站内路径换算为物理路径；含 ".." 等越出上传根目录时抛出异常。
        /// </summary>
        public string GetPhysicalPath(string route)
        {
            if (string.IsNullOrEmpty(route)) throw new InvalidOperationException("路径不能为空。");
            string relative = route.Replace('\\', '/').TrimStart('/');
            string physical = Path.GetFullPath(Path.Combine(_uploadsRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            string root = _uploadsRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!physical.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !physical.Equals(_uploadsRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("路径超出上传目录：" + route);
            return route.EndsWith('/') ? physical + Path.DirectorySeparatorChar : physical;
        }

        /// <summary>
        /// 把 sourceRoute 的文件移到 targetRoute（站内完整路径）。目标已有同名文件时改名，newFileName 返回新名字，未改名则为 ""；
        /// newDir 返回目标目录的站内路径（以 "/" 结尾）。
        /// </summary>
        public bool MoveFile(string sourceRoute, string targetRoute, out string newFileName, out string newDir, out string errMessage)
        {
            newFileName = "";
            newDir = "";
            errMessage = "";
            try
            {
                string sourcePath = GetPhysicalPath(sourceRoute);
                if (!File.Exists(sourcePath))
                {
                    errMessage = "源文件不存在：" + sourceRoute;
                    return false;
                }
                int slash = targetRoute.LastIndexOf('/');
                string targetDir = targetRoute.Substring(0, slash + 1);
                string fileName = targetRoute.Substring(slash + 1);
                string targetDirPath = GetPhysicalPath(targetDir);
                Directory.CreateDirectory(targetDirPath);
                string finalName = fileName;
                string name = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                for (int i = 1; File.Exists(Path.Combine(targetDirPath, finalName)); i++)
                {
                    finalName = name + "(" + i + ")" + ext;
                }
                File.Move(sourcePath, Path.Combine(targetDirPath, finalName));
                newFileName = finalName == fileName ? "" : finalName;
                newDir = targetDir;
                return true;
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 回滚：把已移动的文件移回原位置；原位置已有文件时不覆盖。
        /// </summary>
        public bool RestoreFile(string movedRoute, string originalRoute, out string errMessage)
        {
            errMessage = "";
            try
            {
                string movedPath = GetPhysicalPath(movedRoute);
                string originalPath = GetPhysicalPath(originalRoute);
                Directory.CreateDirectory(Path.GetDirectoryName(originalPath)!);
                File.Move(movedPath, originalPath);
                return true;
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
                return false;
            }
        }
    }
}
