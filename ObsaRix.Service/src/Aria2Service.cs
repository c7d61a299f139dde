/*
 * Runs a bundled aria2c.exe as a child process and drives it over JSON-RPC on loopback port 6800.
 * The constructor only fixes the download directory, the session file and the HTTP client.
 * StartAsync must be awaited before any task call: it either adopts an aria2c from the same
 * executable path that already answers RPC, or launches one and polls until RPC responds. Every
 * public task operation goes through CallRpcAsync, which prepends the secret token and either
 * unwraps the result field or raises the RPC error. GetTasksAsync merges aria2's three queues,
 * ParseTaskStatuses flattens each entry into an Aria2TaskStatus, and Stop kills the process tree
 * that was started or adopted.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix.Service
{
    /// <summary>
    /// 管理随程序起动的 Aria2 进程。
    /// 说明：
    /// 1. 启动时以会话文件恢复任务，并通过 --save-session 持续写回同一文件；
    /// 2. 通过 JSON-RPC 维护任务状态，由前端主动刷新。
    /// </summary>
    public class Aria2Service
    {
        /// <summary>
        /// Shared by every RPC call; BaseAddress and Timeout are set in the constructor after it is
        /// built, so a handler passed in still receives requests aimed at the loopback endpoint.
        /// </summary>
        private readonly HttpClient mHttpClient;
        private readonly string mDownloadDirectory;
        private readonly string mSessionFilePath;
        /// <summary>
        /// Null until StartAsync launches or adopts aria2c; Stop does nothing while it is null.
        /// </summary>
        private Process? mProcess;
        /// <summary>
        /// Used both as the --rpc-secret launch argument and as the leading token parameter of
        /// every RPC call, so the two must match for any call to succeed.
        /// </summary>
        private const string RpcSecret = "<ARIA2_RPC_SECRET>";

        public Aria2Service(string downloadDirectory, HttpMessageHandler? mHttpMessageHandler = null)
        {
            //实例化对象
            mHttpClient = mHttpMessageHandler == null
                ? new HttpClient(new HttpClientHandler
                {
                    UseProxy = false
                })
                : new HttpClient(mHttpMessageHandler);

            // Bounds each RPC round trip, including readiness probes, so a hung aria2 makes
            // CallRpcAsync fail after 10 seconds instead of waiting indefinitely.
            mHttpClient.Timeout = TimeSpan.FromSeconds(10);
            // aria2 listens on its default RPC port, on loopback only (--rpc-listen-all=false).
            mHttpClient.BaseAddress = new Uri("http://127.0.0.1:6800/");
            // Stored as an absolute path so the --dir argument and AddUriAsync's default dir
            // option do not depend on the working directory at call time.
            mDownloadDirectory = Path.GetFullPath(downloadDirectory);
            // The session file lives beside the bundled executable under the application base
            // directory, not under the download directory.
            mSessionFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Aria2", "aria2.session");
        }
        /// <summary>
        /// 获取当前 Aria2 正在使用的下载目录。
        /// </summary>
        public string DownloadDirectory => mDownloadDirectory;

        /// <summary>
        /// 启动或复用独立的 Aria2 进程，并等待 RPC 服务就绪。
        /// </summary>
        public async Task StartAsync()
        {
            //创建目录
            Directory.CreateDirectory(mDownloadDirectory);
            // The session file's folder must exist because aria2c is given that file for both
            // --input-file and --save-session.
            Directory.CreateDirectory(Path.GetDirectoryName(mSessionFilePath)!);

            #region 确保会话文件存在

            // An empty file is created only on first run so --input-file names an existing file;
            // an existing file is kept, which is how tasks saved by an earlier run are restored.
            if (!File.Exists(mSessionFilePath))
            {
                File.WriteAllText(mSessionFilePath, string.Empty);
            }

            #endregion

            //定位程序包内置的 aria2 可执行文件
            string aria2FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Aria2", "aria2c.exe");
            if (!File.Exists(aria2FilePath))
            {
                throw new FileNotFoundException("未找到内置的 aria2c.exe。", aria2FilePath);
            }

            //RPC 已可用时复用同路径的已有进程
            if (await IsAria2RpcAvailableAsync())
            {
                // Something already answers RPC on port 6800; it is adopted only if an aria2c
                // process from this exact executable path is running, otherwise the exception
                // below is thrown instead of using an unknown instance.
                var reusedProcess = FindMatchingProcess(aria2FilePath);
                if (reusedProcess != null)
                {
                    mProcess = reusedProcess;
                    // The adopted process joins the job as well, so it is cleaned up like a
                    // freshly launched one.
                    AttachProcessToJob(mProcess);
                }
                else
                {
                    throw new InvalidOperationException("Aria2 RPC 已在运行，但未找到对应的内置进程。");
                }

                // Returns without relaunching; the adopted process keeps whatever arguments it was
                // started with.
                return;
            }

            //按固定参数拉起 aria2
            string arguments =
                "--dir=" + EscapeArgument(mDownloadDirectory) +
                " --input-file=" + EscapeArgument(mSessionFilePath) +
                " --save-session=" + EscapeArgument(mSessionFilePath) +
                $" --save-session-interval=1" +
                $" --auto-save-interval=1" +
                $" --force-save=false" +
                $" --enable-rpc=true" +
                $" --rpc-listen-all=false" +
                $" --rpc-allow-origin-all=true" +
                $" --max-overall-download-limit=0" +
                $" --max-concurrent-downloads=20" +
                $" --max-connection-per-server=16" +
                $" --split=16" +
                $" --continue=true" +
                $" --daemon=false" +
                $" --summary-interval=0" +
                " --rpc-secret=" + EscapeArgument(RpcSecret);

            // Every path value in the arguments goes through EscapeArgument so paths with spaces
            // stay single arguments; the input and save-session file are the same and the session
            // is saved every second, so a later start restores recent state.
            var startInfo = new ProcessStartInfo
            {
                FileName = aria2FilePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            mProcess = new Process
            {
                StartInfo = startInfo
            };

            mProcess.Start();
            // Attached right after Start; if attaching fails the process still runs and only the
            // log records it.
            AttachProcessToJob(mProcess);

            //等待 RPC 服务就绪，避免前端刚进入下载页就立即请求出错
            for (var i = 0; i < 20; i++)
            {
                // Polls up to 20 times with 150 ms pauses, about 3 seconds of delays plus probe
                // time, since each probe may itself wait up to the 10 second client timeout; the
                // first successful getVersion returns.
                if (await IsAria2RpcAvailableAsync()) return;
                await Task.Delay(150);
            }

            // Reached only after all 20 probes fail; mProcess still references the launched
            // process, so Stop can still kill it.
            throw new InvalidOperationException("Aria2 已启动，但 RPC 服务在预期时间内未就绪。");
        }
        /// <summary>
        /// 把 Aria2 进程挂到程序级 Job Object，确保宿主异常退出也不会残留。
        /// </summary>
        private static void AttachProcessToJob(Process process)
        {
            // A failed attach is logged rather than thrown, so startup continues without the job's
            // cleanup.
            if (!ChildProcessJob.Attach(process, out string errorMessage))
            {
                LogUtils.LogInfo("Aria2 进程挂入 Job Object 失败: " + errorMessage, LogType.LogErr);
            }
        }



        /// <summary>
        /// 添加下载任务，支持磁力链、HTTP 和 FTP。
        /// </summary>
        public async Task<string> AddUriAsync(string address, string? directory = null, string? gid = null)
        {
            // The dir option falls back to the service's download directory when the caller passes
            // null.
            var options = new Dictionary<string, string>
            {
                ["dir"] = directory ?? mDownloadDirectory
            };

            //指定了 GID 时一并交给 Aria2 使用
            if (!string.IsNullOrWhiteSpace(gid))
            {
                // A GID that aria2 refuses comes back as an RPC error and surfaces as the
                // InvalidOperationException from CallRpcAsync.
                options["gid"] = gid;
            }

            // addUri takes a list of URIs as its first parameter, so the single address is wrapped
            // in a one-element array; the result is the GID string, or empty if it is JSON null.
            JsonElement result = await CallRpcAsync("aria2.addUri", new object[] { new[] { address }, options });
            return result.GetString() ?? string.Empty;
        }

        /// <summary>
        /// 查询活动、等待与已停止的任务，并按 GID 去重。
        /// </summary>
        public async Task<List<Aria2TaskStatus>> GetTasksAsync()
        {
            var result = new List<Aria2TaskStatus>();

            // Queues are read in the order active, waiting, stopped; waiting and stopped are read
            // from offset 0 with a limit of 5000 entries each, so entries past that are not
            // listed.
            JsonElement tellActive = await CallRpcAsync("aria2.tellActive");
            result.AddRange(ParseTaskStatuses(tellActive));

            JsonElement tellWaiting = await CallRpcAsync("aria2.tellWaiting", new object[] { 0, 5000 });
            result.AddRange(ParseTaskStatuses(tellWaiting));

            JsonElement tellStopped = await CallRpcAsync("aria2.tellStopped", new object[] { 0, 5000 });
            result.AddRange(ParseTaskStatuses(tellStopped));

            // A task that moves between queues during the three calls can appear twice; GroupBy
            // keeps the first occurrence, so the active copy wins over waiting, and waiting over
            // stopped.
            return result
                .GroupBy(item => item.Gid)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// 暂停任务。
        /// </summary>
        public async Task PauseAsync(string gid)
        {
            await CallRpcAsync("aria2.pause", new object[] { gid });
        }

        /// <summary>
        /// 继续任务。
        /// </summary>
        public async Task ResumeAsync(string gid)
        {
            await CallRpcAsync("aria2.unpause", new object[] { gid });
        }

        /// <summary>
        /// 暂停当前 Aria2 中所有仍处于活动状态的任务。
        /// </summary>
        public async Task PauseAllAsync()
        {
            await CallRpcAsync("aria2.pauseAll");
        }

        /// <summary>
        /// 从 Aria2 队列中移除任务。
        /// 未停止的任务先用 forceRemove 移除，再用 removeDownloadResult 清除下载结果；
        /// 清除失败时每隔 100 毫秒重试，最多 20 次。
        /// </summary>
        public async Task RemoveAsync(string gid, string status)
        {
            // Only these three states mean aria2 already holds a download result; any other
            // status, including an unknown string, first goes through forceRemove.
            bool isStopped = status == "complete" || status == "error" || status == "removed";

            const int maxRetries = 20;
            Exception? lastError = null;

            if (!isStopped)
            {
                try
                {
                    // A forceRemove failure is only remembered; result cleanup still runs, and the
                    // error is reported only if that never succeeds either.
                    await CallRpcAsync("aria2.forceRemove", new object[] { gid });
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Each failure is retried, covering a result that is not yet available right
                    // after forceRemove; 20 attempts with 19 pauses of 100 ms wait about 1.9
                    // seconds plus call time.
                    await CallRpcAsync("aria2.removeDownloadResult", new object[] { gid });
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;

                    if (attempt < maxRetries)
                    {
                        await Task.Delay(100);
                    }
                }
            }

            // lastError holds the last removeDownloadResult failure, which replaces any earlier
            // forceRemove error.
            throw new InvalidOperationException($"删除任务失败，已重试 {maxRetries} 次：" + lastError?.Message, lastError);
        }

        /// <summary>
        /// 立即让 Aria2 写出当前 session。
        /// </summary>
        public async Task SaveSessionAsync()
        {
            await CallRpcAsync("aria2.saveSession");
        }

        /// <summary>
        /// 停止随服务托管的 Aria2 进程。
        /// </summary>
        public void Stop()
        {
            try
            {
                // Only a process that has not exited is killed, together with its children;
                // exceptions, such as the process exiting between the check and Kill, are
                // swallowed.
                if (mProcess != null && !mProcess.HasExited)
                {
                    mProcess.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                //程序关闭时无需额外打扰用户
            }
        }

        /// <summary>
        /// 查找仍在运行且路径完全一致的 Aria2 进程。
        /// </summary>
        private static Process? FindMatchingProcess(string filePath)
        {
            string normalizedPath = Path.GetFullPath(filePath);
            // GetProcessesByName matches the name without extension, so every aria2c on the
            // machine is a candidate; each is compared by full path, ignoring case.
            Process[] matches = Process.GetProcessesByName("aria2c");

            for (var i = 0; i < matches.Length; i++)
            {
                try
                {
                    // Reading MainModule can throw for processes this one cannot inspect; such
                    // candidates are skipped by the catch.
                    string? candidatePath = matches[i].MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(candidatePath) &&
                        string.Equals(Path.GetFullPath(candidatePath), normalizedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // The matching Process is returned without disposing it because the caller
                        // keeps it; non-matching ones are disposed below.
                        return matches[i];
                    }
                }
                catch
                {
                    //部分进程可能无权访问模块路径，直接跳过
                }

                matches[i].Dispose();
            }

            return null;
        }

        /// <summary>
        /// 探测当前会话里是否存在可用的 Aria2 JSON-RPC。
        /// </summary>
        private async Task<bool> IsAria2RpcAvailableAsync()
        {
            try
            {
                // Any failure, such as no listener, a timeout, a rejected token or an unparsable
                // reply, counts as unavailable.
                await CallRpcAsync("aria2.getVersion");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 调用 Aria2 JSON-RPC 接口。
        /// </summary>
        private async Task<JsonElement> CallRpcAsync(string method, params object[] parameters)
        {
            // Each request gets a fresh id and puts "token:" plus the secret ahead of the caller's
            // parameters, so pause(gid) sends params as [token, gid].
            string requestJson = JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = Guid.NewGuid().ToString("N"),
                method,
                @params = parameters.Prepend("token:" + RpcSecret).ToArray()
            });

            using HttpContent content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await mHttpClient.PostAsync("/jsonrpc", content);
            string responseText = await response.Content.ReadAsStringAsync();

            using JsonDocument document = JsonDocument.Parse(responseText);
            JsonElement root = document.RootElement;

            // The JSON error object is checked before the HTTP status, so a non-success response
            // that carries a JSON-RPC error reports aria2's message instead of a generic HTTP
            // failure.
            if (root.TryGetProperty("error", out JsonElement errorElement))
            {
                string? message = errorElement.TryGetProperty("message", out JsonElement messageElement)
                    ? messageElement.GetString()
                    : "Aria2 RPC 调用失败。";
                throw new InvalidOperationException(message);
            }

            response.EnsureSuccessStatusCode();

            if (!root.TryGetProperty("result", out JsonElement resultElement))
            {
                throw new InvalidOperationException("Aria2 RPC 返回结果缺少 result 字段。");
            }

            // Cloned because the JsonDocument is disposed when this method returns; the clone
            // stays valid afterwards.
            return resultElement.Clone();
        }

        /// <summary>
        /// 把任务列表解析成统一的前端状态对象。
        /// 额外补充 followedBy 和显示名，便于磁力链已展开为实际文件后继续跳转播放。
        /// </summary>
        private static List<Aria2TaskStatus> ParseTaskStatuses(JsonElement element)
        {
            var result = new List<Aria2TaskStatus>();
            // A result that is not an array yields an empty list rather than an exception.
            if (element.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (JsonElement item in element.EnumerateArray())
            {
                var status = new Aria2TaskStatus
                {
                    Gid = ReadString(item, "gid"),
                    Status = ReadString(item, "status"),
                    TotalLength = ReadLong(item, "totalLength"),
                    CompletedLength = ReadLong(item, "completedLength"),
                    DownloadSpeed = ReadLong(item, "downloadSpeed"),
                    ErrorMessage = ReadString(item, "errorMessage")
                };

                // Only the first GID in followedBy is kept.
                if (item.TryGetProperty("followedBy", out JsonElement followedByElement) && followedByElement.GetArrayLength() > 0)
                {
                    status.FollowedByGid = followedByElement[0].GetString() ?? string.Empty;
                }

                //BT 任务优先使用种子信息中的名称作为显示名
                if (item.TryGetProperty("bittorrent", out JsonElement bittorrentElement) &&
                    bittorrentElement.TryGetProperty("info", out JsonElement infoElement) &&
                    infoElement.TryGetProperty("name", out JsonElement nameElement))
                {
                    status.DisplayName = nameElement.GetString() ?? string.Empty;
                }

                if (item.TryGetProperty("files", out JsonElement filesElement))
                {
                    foreach (JsonElement fileElement in filesElement.EnumerateArray())
                    {
                        string path = ReadString(fileElement, "path");
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            status.FilePaths.Add(path);
                        }

                        // SourceAddress takes the first non-blank uri across files in file order;
                        // once set, later files only add their paths.
                        if (string.IsNullOrWhiteSpace(status.SourceAddress) &&
                            fileElement.TryGetProperty("uris", out JsonElement urisElement) &&
                            urisElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement uriElement in urisElement.EnumerateArray())
                            {
                                string uri = ReadString(uriElement, "uri");
                                if (string.IsNullOrWhiteSpace(uri)) continue;

                                status.SourceAddress = uri;
                                break;
                            }
                        }
                    }
                }

                // Without any uri, an info hash H gives the source address magnet:?xt=urn:btih:H.
                if (string.IsNullOrWhiteSpace(status.SourceAddress))
                {
                    string infoHash = ReadString(item, "infoHash");
                    if (!string.IsNullOrWhiteSpace(infoHash))
                    {
                        status.SourceAddress = "magnet:?xt=urn:btih:" + infoHash;
                    }
                }

                // Without a torrent name, the display name is the file name of the first path, so
                // a path ending in a/b.mp4 gives b.mp4.
                if (string.IsNullOrWhiteSpace(status.DisplayName) && status.FilePaths.Count > 0)
                {
                    status.DisplayName = Path.GetFileName(status.FilePaths[0]);
                }

                result.Add(status);
            }

            return result;
        }

        private static string ReadString(JsonElement element, string propertyName)
        {
            // A missing property or a JSON null both yield an empty string.
            if (!element.TryGetProperty(propertyName, out JsonElement valueElement)) return string.Empty;
            return valueElement.GetString() ?? string.Empty;
        }

        private static long ReadLong(JsonElement element, string propertyName)
        {
            // aria2 reports sizes and speeds as decimal strings, so they are parsed from text;
            // "1048576" gives 1048576, and a missing or unparsable value gives 0.
            if (!long.TryParse(ReadString(element, propertyName), out long result)) return 0;
            return result;
        }

        private static string EscapeArgument(string value)
        {
            // Wraps the value in double quotes and escapes embedded quotes with a backslash, so
            // C:\My Files is passed as the single argument "C:\My Files".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
