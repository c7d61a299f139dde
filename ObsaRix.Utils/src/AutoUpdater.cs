/*
 * Asks the update server whether a newer build exists by posting the current version as JSON and
 * comparing it with the Version the server returns. The result is a tuple of the decision, a
 * readable message and the parsed AppVersionInfo. Errors never escape; instead they produce false
 * plus the exception message.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using Newtonsoft.Json;

namespace ObsaRix.Utils
{
    public class AutoUpdater
    {
        // 检查更新信息
        private string VersionUrl = "https://www.updates.example/Api/WPFVersionChecker";

        /// <summary>
        /// One static client is shared by all instances. Building it also sets the static
        /// ServicePointManager protocols to TLS 1.2 and 1.3.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ObsaRix/2.86");
            return client;
        }

        public async Task<(bool needUpdate, string info, AppVersionInfo versionInfo)> CheckForUpdate(
            double currentVersion)
        {
            AppVersionInfo versionInfo = null;
            var result = "";
            var updateNow = false;
            // This sets the message, but the request below still runs and its outcome replaces the
            // message.
            if (NetworkInterface.GetIsNetworkAvailable() == false)
            {
                updateNow = false;
                result = "网络不可用，无法更新";
            }

            try
            {
                // 发送版本检查请求Post
                var content = new StringContent("{\"NowVersion\": \"" + currentVersion + "\"}",
                    Encoding.UTF8, "application/json");
                // The version is concatenated as text in the current culture's number format, for
                // example {"NowVersion": "2.85"}.
                var response = await _httpClient.PostAsync(VersionUrl, content);
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                versionInfo = JsonConvert.DeserializeObject<AppVersionInfo>(responseContent);
                // double.Parse also uses the current culture. A null response object or a null
                // Version throws and lands in the catch.
                var newServiceVersion = double.Parse(versionInfo.Version);

                // The comparison is strictly greater: 2.86 against 2.85 requests an update, and an
                // equal version does not.
                if (newServiceVersion > currentVersion)
                {
                    result = "需要更新，当前版本：" + currentVersion + "最新版本号：" + newServiceVersion;
                    updateNow = true;
                }
                else
                {
                    result = "无需更新，当前版本：" + currentVersion + "最新版本号：" + newServiceVersion;
                    updateNow = false;
                }
            }
            catch (Exception ex)
            {
                updateNow = false;
                result = "检查更新失败,原因：" + ex.Message;
            }

            // versionInfo is returned even when no update is needed. It stays null if the request
            // or the deserialization failed.
            return (updateNow, result, versionInfo);
        }
    }
}
