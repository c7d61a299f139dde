/*
 * Wraps one HttpClient bound to a fixed base address for JSON GET and POST calls that return the
 * response body as a string. GET first builds a query string from an optional dictionary. Both
 * methods require a 2xx status and rethrow any failure, including timeouts and non-success codes,
 * as an HttpRequestException whose message carries the original error text. Each instance owns its
 * own client, so every call made through that instance shares its base address, 30-second timeout
 * and Accept header.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace ObsaRix.Utils
{
    public class ApiHelper
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Relative paths passed to the methods resolve against this address; because it ends with
        /// a slash, a path such as "Users" is appended to it rather than replacing its last
        /// segment.
        /// </summary>
        private readonly string _baseUrl = "https://app-service.example/Api/";

        /// <summary>
        /// 构造函数，初始化 HttpClient
        /// </summary>
        public ApiHelper()
        {
            // The client is created once per instance and reused for every request made through
            // that instance.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = TimeSpan.FromSeconds(30) // 设置超时时间
            };

            // 设置默认的请求头
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// 发送 GET 请求并返回结果
        /// </summary>
        /// <param name="relativeUrl">请求的相对路径</param>
        /// <param name="parameters">请求参数（可选）</param>
        /// <returns>请求返回的字符串内容</returns>
        public async Task<string> GetStringAsync(string relativeUrl, Dictionary<string, string> parameters = null)
        {
            try
            {
                string requestUrl = BuildUrlWithParameters(relativeUrl, parameters);
                // requestUrl is relative, so it is combined with BaseAddress before sending.
                var response = await _httpClient.GetAsync(requestUrl);

                // 确保响应是成功的
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // 统一异常处理
                throw new HttpRequestException("GET请求失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 发送 POST 请求并返回结果
        /// </summary>
        /// <param name="relativeUrl">请求的相对路径</param>
        /// <param name="jsonData">请求的 JSON 数据</param>
        /// <returns>请求返回的字符串内容</returns>
        public async Task<string> PostStringAsync(string relativeUrl, string jsonData)
        {
            try
            {
                var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                // jsonData goes out as-is with a UTF-8 application/json content type; the caller
                // must supply already-serialized JSON.
                var response = await _httpClient.PostAsync(relativeUrl, content);

                // 确保响应是成功的
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // 统一异常处理
                throw new HttpRequestException("POST请求失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 构建带参数的 URL
        /// </summary>
        /// <param name="relativeUrl">请求的相对路径</param>
        /// <param name="parameters">请求的参数</param>
        /// <returns>拼接后的带参数的 URL</returns>
        private string BuildUrlWithParameters(string relativeUrl, Dictionary<string, string> parameters)
        {
            // Null or empty parameters return the path unchanged, so no bare "?" is appended.
            if (parameters == null || parameters.Count == 0)
                return relativeUrl;

            var queryString = new StringBuilder();
            queryString.Append("?");
            foreach (var param in parameters)
            {
                // Only values are escaped and keys are appended as given; a null value becomes
                // empty, e.g. {a: null, b: "x y"} builds "?a=&b=x%20y&" and then drops the
                // trailing "&".
                var encodedValue = Uri.EscapeDataString(param.Value ?? string.Empty);
                queryString.Append($"{param.Key}={encodedValue}&");
            }

            // 删除最后的 '&' 符号
            if (queryString.Length > 1)
                queryString.Length--;

            return $"{relativeUrl}{queryString}";
        }
    }
}
