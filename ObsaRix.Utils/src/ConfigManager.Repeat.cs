/*
 * Keeps one lazily created instance holding the application settings read from AppConfig.json in
 * the application's base directory. The private constructor loads the file on the first access to
 * Instance. Load falls back to a new default settings object and writes it back whenever the file
 * is missing, empty or unreadable, so Settings is non-null after it returns. Save writes the
 * current Settings over the file and shows a message box on failure instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Windows;
using CalteTra.Model;

namespace ObsaRix.Utils
{
    public class ConfigManager
    {
        private static ConfigManager _instance;
        private static readonly object _lock = new object();
        private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppConfig.json");

        public AppSettingsModel Settings { get; set; }

        public static ConfigManager Instance
        {
            get
            {
                // Double-checked locking: the second check inside the lock stops two threads that
                // both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new ConfigManager();
                    }
                }

                return _instance;
            }
        }

        private ConfigManager()
        {
            Load();
        }

        public void Load()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // An empty file or the literal "null" deserializes to null, which the next
                    // check handles.
                    Settings = JsonConvert.DeserializeObject<AppSettingsModel>(json);

                    // 核心保障 2：如果反序列化结果为空 (如空文件)，强制创建默认实例
                    if (Settings == null)
                    {
                        Settings = new AppSettingsModel();
                        Save();
                    }
                }
                else
                {
                    Settings = new AppSettingsModel();
                    Save();
                }
            }
            catch (Exception ex)
            {
                // 核心保障 3：JSON 损坏或解析报错时，不仅返回一个默认配置，还要覆盖坏掉的文件
                CalteTra.Utils.LogUtils.LogInfo("配置文件损坏，已重置: " + ex.Message, CalteTra.Model.LogType.LogErr);
                // Writing the defaults back replaces the unreadable file, so its earlier content
                // is lost.
                Settings = new AppSettingsModel();
                Save();
            }
        }

        public void Save()
        {
            try
            {
                string json = JsonConvert.SerializeObject(Settings);
                // WriteAllText replaces the whole file on each save.
                File.WriteAllText(_configPath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存配置失败: " + ex.Message);
            }
        }
    }
}
