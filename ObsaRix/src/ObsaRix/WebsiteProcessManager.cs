using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    /// <summary>
    /// 管理本项目的网站程序（CalteTra，发布在程序目录的 Website 文件夹下）：在指定端口启动、
    /// 检测、停止，并提供网站地址。
    /// </summary>
    public class WebsiteProcessManager
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // 等待网站开始应答的最长时间
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
        private readonly string _websitePath;
        private readonly string _exePath;
        // 同一时刻只允许一次启动流程
        private int _starting;

        public WebsiteProcessManager(string websitePath, string exeName, int port)
        {
            _websitePath = websitePath;
            _exePath = Path.Combine(websitePath, exeName);
            WebsitePort = port;
        }

        public int WebsitePort { get; }

        /// <summary>
        /// 本机访问地址，不带结尾斜杠，例如 http://127.0.0.1:5168。
        /// </summary>
        public string WebsiteUrl => "http://127.0.0.1:" + WebsitePort;

        /// <summary>
        /// 查找由本目录网站程序启动的进程。返回的 Process 由调用方释放。
        /// </summary>
        public bool IsDotnetExeRunning(out Process[] processes)
        {
            processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_exePath))
                .Where(IsWebsiteProcess)
                .ToArray();
            return processes.Length > 0;
        }

        private bool IsWebsiteProcess(Process process)
        {
            try
            {
                if (string.Equals(process.MainModule?.FileName, _exePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // 读不到路径（权限不足或进程已退出）时不认作本网站
            }
            process.Dispose();
            return false;
        }

        /// <summary>
        /// 启动网站；已在运行时直接视为就绪。onStarting 收到按钮上显示的进度文字，onReady 在网站
        /// 开始应答后调用，两者都回到调用方的同步上下文（界面线程）。runAutoBrowser 为 true 时，
        /// 就绪后用默认浏览器打开网站。source 记入日志，标明是谁发起的启动。
        /// </summary>
        public void StartWebsite(bool runAutoBrowser, string source, Action<string> onStarting = null, Action onReady = null)
        {
            LogUtils.LogInfo("启动网站，来源：" + source, LogType.UpdateInfo);
            SynchronizationContext context = SynchronizationContext.Current;
            void Post(Action action)
            {
                if (action == null) return;
                if (context != null) context.Post(_ => action(), null);
                else action();
            }

            if (Interlocked.Exchange(ref _starting, 1) != 0)
            {
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    if (IsDotnetExeRunning(out Process[] running))
                    {
                        foreach (Process process in running) process.Dispose();
                    }
                    else
                    {
                        if (!File.Exists(_exePath))
                        {
                            LogUtils.LogInfo("网站程序不存在：" + _exePath, LogType.LogErr);
                            Post(() => onStarting?.Invoke("网站程序缺失"));
                            return;
                        }
                        Post(() => onStarting?.Invoke("网站启动中..."));
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = _exePath,
                            Arguments = "--urls http://*:" + WebsitePort,
                            WorkingDirectory = _websitePath,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        })?.Dispose();
                    }

                    Stopwatch watch = Stopwatch.StartNew();
                    while (!await IsAnsweringAsync())
                    {
                        if (watch.Elapsed >= StartTimeout)
                        {
                            LogUtils.LogInfo("网站在 " + StartTimeout.TotalSeconds + " 秒内未应答", LogType.LogErr);
                            Post(() => onStarting?.Invoke("网站启动超时"));
                            return;
                        }
                        int seconds = (int)watch.Elapsed.TotalSeconds;
                        Post(() => onStarting?.Invoke($"网站启动中({seconds}s)"));
                        await Task.Delay(1000);
                    }

                    Post(onReady);
                    if (runAutoBrowser)
                    {
                        Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true })?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    LogUtils.LogInfo("启动网站失败：" + ex, LogType.LogErr);
                    Post(() => onStarting?.Invoke("网站启动失败"));
                }
                finally
                {
                    Interlocked.Exchange(ref _starting, 0);
                }
            });
        }

        private async Task<bool> IsAnsweringAsync()
        {
            try
            {
                using HttpResponseMessage response = await _httpClient.GetAsync(WebsiteUrl + "/");
                // 任何 HTTP 应答都说明已在监听
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 结束本目录网站程序的所有进程，每个最多等 5 秒。
        /// </summary>
        public void StopWebsite()
        {
            if (!IsDotnetExeRunning(out Process[] processes))
            {
                return;
            }
            foreach (Process process in processes)
            {
                using (process)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo("停止网站进程失败：" + ex.Message, LogType.LogErr);
                    }
                }
            }
        }

        /// <summary>
        /// 读取网站配置（Website\appsettings.json 的 SupportContact:EngineerWechat）中的工程师微信，
        /// 没有时返回空字符串。
        /// </summary>
        public string ReadEngineerWechat()
        {
            try
            {
                string settingsPath = Path.Combine(_websitePath, "appsettings.json");
                if (!File.Exists(settingsPath))
                {
                    return "";
                }
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (document.RootElement.TryGetProperty("SupportContact", out JsonElement contact) &&
                    contact.ValueKind == JsonValueKind.Object &&
                    contact.TryGetProperty(nameof(SupportContactModel.EngineerWechat), out JsonElement wechat) &&
                    wechat.ValueKind == JsonValueKind.String)
                {
                    return wechat.GetString() ?? "";
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("读取工程师微信失败：" + ex.Message, LogType.LogErr);
            }
            return "";
        }
    }
}
