/*
 * Wraps one HttpClient bound to a fixed base address for JSON calls: a GET that adds an escaped
 * query string, a POST that returns the body or throws, and a cancellable POST that returns the
 * status, a JSON flag and a size-capped body without throwing on error statuses. Both POST
 * overloads build their request through CreatePostRequest, and only the cancellable one reads
 * through ReadDeviceResponseAsync. The client and its handler are disposed together in Dispose.
 */
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using CalteTra.Model;
using CalteTra.Utils;
using System.Windows;

namespace ObsaRix.Utils
{
    // API助手类，负责与服务器进行HTTP通信
    public class ApiHelper : IDisposable
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Cap on the body the cancellable POST will decode: a body of exactly 307200 bytes passes,
        /// and 307201 bytes is rejected.
        /// </summary>
        private const int MaximumDeviceResponseBytes = 307200;
        private readonly string _baseUrl = "https://www.updates.example/Api/";

        public ApiHelper() : this(new HttpClientHandler()) { }
        
        /// <summary>
        /// Accepts any handler so a caller can supply its own; the parameterless constructor passes
        /// a plain HttpClientHandler.
        /// </summary>
        public ApiHelper(HttpMessageHandler handler)
        {
            // disposeHandler: true makes the client own the handler, so Dispose releases both.
            // Relative URLs resolve against a base ending in Api/, so "Check" maps to Api/Check,
            // while a leading slash would replace that path. Every request gets a 30-second
            // timeout.
            _httpClient = new HttpClient(handler, disposeHandler: true)
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };
            // Every request advertises that it accepts JSON.
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
        
        public void Dispose() { _httpClient.Dispose(); }

        // 发送GET请求并获取字符串响应
        public async Task<string> GetStringAsync(string relativeUrl, Dictionary<string, string> parameters = null)
        {
            // Any failure, including a non-success status or a timeout, is rethrown below as
            // HttpRequestException, with the original kept as InnerException.
            try
            {
                var url = BuildUrlWithParameters(relativeUrl, parameters);
                var response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                throw new HttpRequestException($"GET请求失败: {ex.Message}", ex);
            }
        }

        // 发送POST请求并获取字符串响应
        public async Task<string> PostStringAsync(string relativeUrl, string jsonData)
        {
            // Disposing the request when the method returns also disposes its StringContent.
            using var request = CreatePostRequest(relativeUrl, jsonData);
            try
            {
                using var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                throw new HttpRequestException($"POST请求失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Unlike the overload above, this one does not throw on error statuses. The caller gets
        /// the status, whether the content type is application/json, and the body, which is empty
        /// whenever it was not read. A null shouldReadBody means every JSON body is read; returning
        /// false for a status skips it, so a 500 with JSON can be dropped while a 200 is kept.
        /// </summary>
        public async Task<(System.Net.HttpStatusCode StatusCode, bool IsJson, string Body)> PostStringAsync(
            string relativeUrl,
            string jsonData,
            CancellationToken cancellationToken,
            Func<System.Net.HttpStatusCode, bool> shouldReadBody = null)
        {
            using var request = CreatePostRequest(relativeUrl, jsonData);
            // ResponseHeadersRead returns as soon as the headers arrive, so a skipped or oversized
            // body is never buffered in full.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // Only the media type is compared, so "application/json; charset=utf-8" counts as
            // JSON. A missing Content-Type gives null, which counts as not JSON.
            var isJson = string.Equals(
                response.Content.Headers.ContentType?.MediaType,
                "application/json",
                StringComparison.OrdinalIgnoreCase);
            var statusCode = (int)response.StatusCode;
            // Redirect statuses from 300 to 399 never yield a body. The callback test is == false
            // because a null callback yields null, and that must not skip the read.
            if (!isJson || statusCode is >= 300 and < 400 ||
                shouldReadBody?.Invoke(response.StatusCode) == false)
            {
                return (response.StatusCode, isJson, string.Empty);
            }

            var body = await ReadDeviceResponseAsync(response.Content, cancellationToken)
                .ConfigureAwait(false);
            // isJson is necessarily true here, since non-JSON responses already returned above.
            return (response.StatusCode, true, body);
        }

        private static HttpRequestMessage CreatePostRequest(string relativeUrl, string jsonData) =>
            new(HttpMethod.Post, relativeUrl)
            {
                Content = new StringContent(jsonData, Encoding.UTF8, "application/json")
            };

        private static async Task<string> ReadDeviceResponseAsync(
            HttpContent content,
            CancellationToken cancellationToken)
        {
            // A declared length over the cap fails early. When the header is absent, the nullable
            // comparison is false and the counted read below enforces the cap instead.
            long? contentLength = content.Headers.ContentLength;
            if (contentLength > MaximumDeviceResponseBytes)
            {
                throw new JsonException("设备响应超过大小限制。");
            }
            // The array is one byte larger than the cap, so an oversized body shows up as a full
            // array and the rest of the stream is never read.
            var rented = new byte[MaximumDeviceResponseBytes + 1];
            try
            {
                using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                var total = 0;
                // Loops because a single ReadAsync may return fewer bytes than asked for; it stops
                // at end of stream or when the array is full.
                while (total < rented.Length)
                {
                    var read = await stream.ReadAsync(
                        rented.AsMemory(total),
                        cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0) break;
                    total += read;
                }
                // total reaches 307201 only if the body had at least one byte beyond the cap.
                if (total > MaximumDeviceResponseBytes)
                {
                    throw new JsonException("设备响应超过大小限制。");
                }
                // Decodes without a byte-order mark and with throwOnInvalidBytes set, so malformed
                // UTF-8 raises DecoderFallbackException. That exception is turned into a
                // JsonException below, the same type the size errors use.
                return new UTF8Encoding(false, true).GetString(rented, 0, total);
            }
            catch (DecoderFallbackException)
            {
                throw new JsonException("设备响应不是有效UTF8。");
            }
            finally
            {
                // Clears the array on every exit path, including size and decoding failures.
                CryptographicOperations.ZeroMemory(rented);
            }
        }

        private string BuildUrlWithParameters(string relativeUrl, Dictionary<string, string> parameters)
        {
            // Null or empty parameters leave the URL untouched.
            if (parameters == null || parameters.Count == 0) return relativeUrl;
            var queryString = new StringBuilder();
            queryString.Append("?");
            foreach (var param in parameters)
            {
                // Values are percent-escaped and a null value becomes empty, while keys are
                // appended as given. Example: {a: "x y", b: null} gives "?a=x%20y&b=" once the
                // trailing & is removed below.
                var value = Uri.EscapeDataString(param.Value ?? string.Empty);
                queryString.Append($"{param.Key}={value}&");
            }
            if (queryString.Length > 1) { queryString.Length--; }
            return $"{relativeUrl}{queryString}";
        }
    }
}
