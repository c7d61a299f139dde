/*
 * Keeps one lazily created AppSettingsModel, loaded from AppConfig.json in the application base
 * directory and written back by Save. The first access to Instance runs Load. Load falls back to
 * default settings and rewrites the file when the file is missing, deserializes to null or fails
 * to parse. Changes to Settings stay in memory until Save is called.
 */
using System.IO;
using Newtonsoft.Json;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Utils
{
    public class ConfigManager
    {
        private static readonly object _lock = new object();
        private static ConfigManager _instance;

        private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "AppConfig.json");

        private ConfigManager()
        {
            Load();
        }

        public static ConfigManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building an
                // instance.
                if (_instance == null)
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new ConfigManager();
                    }

                return _instance;
            }
        }

        public AppSettingsModel Settings { get; set; }

        public void Load()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    // A file holding the JSON literal null deserializes to null, which is handled
                    // next.
                    Settings = JsonConvert.DeserializeObject<AppSettingsModel>(json);
                    // 这里是关键，对可能为 null 的情况做兜底
                    if (Settings == null)
                    {
                        Settings = new AppSettingsModel();
                        Save();
                    }
                }
                else
                {
                    Settings = new AppSettingsModel();
                    Save(); // 首次运行生成默认配置
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo($"配置文件损坏，已重置: {ex.Message}", LogType.LogErr);
                Settings = new AppSettingsModel();
                Save(); // 重置损坏的配置文件
            }
        }

        public void Save()
        {
            try
            {
                // Save errors are shown in a dialog and not rethrown, so callers cannot tell
                // whether the write succeeded.
                var json = JsonConvert.SerializeObject(Settings);
                File.WriteAllText(_configPath, json);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"保存配置失败: {ex.Message}");
            }
        }
    }
}
