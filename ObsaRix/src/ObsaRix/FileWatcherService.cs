using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// 文件自动入库：监视“文件自动入库管理器”（SetAutoToDatabaseWindow）保存在 si_paths 里的文件夹，
    /// 其中新出现的文件写完后复制到网站上传目录根下并登记到数据库（FileBLL.Insert，归管理员）。
    /// 登录通过后 LoadWatchFolderList 开始监视，文件夹列表改变时再调用一次；登出、退出时 StopAll。
    /// </summary>
    public class FileWatcherService
    {
        // 下载、复制中的临时文件不入库
        private static readonly string[] TempExtensions = { ".aria2", ".tmp", ".crdownload", ".part", ".download" };
        private readonly DataHelper20251029 _dataHelper;
        private readonly string _websiteUploadsPath;
        private readonly object _lock = new object();
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public FileWatcherService(DataHelper20251029 dataHelper, string websiteUploadsPath)
        {
            _dataHelper = dataHelper;
            _websiteUploadsPath = websiteUploadsPath;
        }

        /// <summary>
        /// 按数据库中的文件夹列表重建监视：先停掉旧的，再为每个存在的文件夹（含子文件夹）建立监视。
        /// </summary>
        public void LoadWatchFolderList()
        {
            StopAll();
            List<string> paths;
            try
            {
                string json = new SystemInfoBLL(_dataHelper).GetTop1Model()?.si_paths;
                paths = string.IsNullOrEmpty(json) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("读取自动入库文件夹失败：" + ex.Message, LogType.WatcherFileService);
                return;
            }
            lock (_lock)
            {
                foreach (string path in paths)
                {
                    if (!Directory.Exists(path))
                    {
                        LogUtils.LogInfo("自动入库文件夹不存在，跳过：" + path, LogType.WatcherFileService);
                        continue;
                    }
                    var watcher = new FileSystemWatcher(path)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName
                    };
                    watcher.Created += (s, e) => Task.Run(() => ImportFileAsync(e.FullPath));
                    // 下载工具常先写临时名，完成后改名
                    watcher.Renamed += (s, e) => Task.Run(() => ImportFileAsync(e.FullPath));
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                    LogUtils.LogInfo("开始监视自动入库文件夹：" + path, LogType.WatcherFileService);
                }
            }
        }

        /// <summary>停止并释放全部监视，可重复调用。</summary>
        public void StopAll()
        {
            lock (_lock)
            {
                foreach (FileSystemWatcher watcher in _watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                _watchers.Clear();
            }
        }

        private async Task ImportFileAsync(string sourcePath)
        {
            try
            {
                if (Array.IndexOf(TempExtensions, Path.GetExtension(sourcePath).ToLowerInvariant()) >= 0)
                {
                    return;
                }
                // 文件可能还在写入：等到能独占打开再入库，最多等 10 分钟
                for (int i = 0; ; i++)
                {
                    if (!File.Exists(sourcePath))
                    {
                        return;
                    }
                    try
                    {
                        using (File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                        }
                        break;
                    }
                    catch (IOException) when (i < 120)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5));
                    }
                }
                UserInfoModel admin = new UserInfoBLL(_dataHelper).GetAdminModel();
                if (admin == null)
                {
                    return;
                }
                string targetPath = Path.Combine(_websiteUploadsPath, Path.GetFileName(sourcePath));
                string error = new FileBLL(_dataHelper).Insert(_websiteUploadsPath, sourcePath, targetPath, Convert.ToInt32(admin.ui_id), false);
                LogUtils.LogInfo(string.IsNullOrEmpty(error) ? "自动入库：" + sourcePath : "自动入库失败：" + sourcePath + "，" + error, LogType.WatcherFileService);
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("自动入库失败：" + sourcePath + "，" + ex.Message, LogType.WatcherFileService);
            }
        }
    }
}
