/*
 * Asks a fixed version endpoint for the latest release and compares it with the caller's version
 * number. CheckForUpdate posts the current version as JSON, parses the reply into AppVersionInfo,
 * and reports an update only when the server version is strictly greater. Any failure, whether
 * from the network, the HTTP status, JSON parsing or number parsing, is caught and returned as no
 * update with the reason in the message. The HttpClient is static and shared by all instances.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.NetworkInformation;

namespace ObsaRix.Utils
{
    public class AutoUpdater
    {
        // 静态 HttpClient 实例
        private static readonly HttpClient _httpClient = CreateHttpClient();
        private String VersionUrl = "https://www.app-service.example/Api/WPFVersionChecker";

        private static HttpClient CreateHttpClient()
        {
            // 开启对 TLS 1.2 和 TLS 1.3 的支持
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            var client = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(15), // 可选：设置超时时间
            };

            client.DefaultRequestHeaders.UserAgent.ParseAdd("ObsaRix/1.9");

            return client;
        }

        /// <summary>
        /// 检查是否有新版本。
        /// </summary>
        public async Task<(bool IsNeedUpdate, string UpdateMessageForDebug, AppVersionInfo UpdateInfo)> CheckForUpdate(
            double currentVersion)
        {
            AppVersionInfo? mAppVersionInfo = null;
            string message = "";
            bool isNeedUpdate = false;

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                isNeedUpdate = false;
                message = "网络不可用，无法更新";
            }

            try
            {
                /**拼接json***/
                string parameter = "{\"NowVersion\": \"" + currentVersion.ToString() + "\"}";
                // currentVersion.ToString() uses the current culture, so the decimal separator
                // sent depends on the machine's regional settings.
                StringContent content =
                    new StringContent(parameter, Encoding.UTF8,
                        "application/json"); //参数:Http包内容，使用的编码，使用的媒体类型（）

                HttpResponseMessage response =
                    await _httpClient.PostAsync(VersionUrl, content); // post方法，参数中有url和循环中的对象
                response.EnsureSuccessStatusCode(); // http的响应码不是2开头的便会抛出异常

                string ips = await response.Content.ReadAsStringAsync(); //获取响应的结果

                mAppVersionInfo = JsonConvert.DeserializeObject<AppVersionInfo>(ips); //反序列化Json

                // Parsed with the current culture; a null Version throws and is caught below. A
                // server string of "1.10" parses as 1.1, which is not greater than 1.9.
                double serverVersion = double.Parse(mAppVersionInfo.Version);
                // Strictly greater: an equal version reports no update.
                if (serverVersion > currentVersion)
                {
                    message = "需要更新，当前版本：" + currentVersion.ToString() + "最新版本号：" + serverVersion.ToString();
                    isNeedUpdate = true;
                }
                else
                {
                    message = "无需更新，当前版本：" + currentVersion.ToString() + "最新版本号：" + serverVersion.ToString();
                    isNeedUpdate = false;
                }
            }
            catch (Exception ex)
            {
                isNeedUpdate = false;
                message = "检查更新失败,原因：" + ex.Message;
            }


            // The info is null when the request or deserialization fails, but it is still set when
            // only the version parse fails.
            return (isNeedUpdate, message, mAppVersionInfo);
        }
    }

    /// <summary>
    /// Target of Newtonsoft deserialization; the JSON property names are matched to these
    /// properties case-insensitively.
    /// </summary>
    public class AppVersionInfo
    {
        public string Version { get; set; }

        public string Url { get; set; }

        public string ReleaseNotes { get; set; }
    }
}
