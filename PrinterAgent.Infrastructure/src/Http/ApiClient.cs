/*
 * Sends JSON requests to the backend named by the saved ApiEndpoint and turns each outcome into an
 * ApiResponse instead of throwing. Each public method builds a request, sends it through the
 * shared HttpClient and passes any HTTP response to HandleResponse. A thrown exception is logged,
 * marks the client offline and returns Success false with the exception message. Connectivity is a
 * single flag: any received response, even one with an error status, sets it online, and
 * ConnectivityChanged fires only when the flag changes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Http
{
    public class ApiClient : IApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<ApiClient> _logger;
        private readonly IConfigService _configService;
        /// <summary>
        /// Web defaults mean camelCase names and case-insensitive reading; they are used both for
        /// request bodies and for response payloads.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

        public bool IsOnline => _isOnline;
        public event EventHandler<bool>? ConnectivityChanged;

        /// <summary>
        /// Starts as true, so the first failure raises ConnectivityChanged(false), while the first
        /// success raises nothing.
        /// </summary>
        private bool _isOnline = true;

        public ApiClient(HttpClient httpClient, ILogger<ApiClient> logger, IConfigService configService)
        {
            _httpClient = httpClient;
            _logger = logger;
            _configService = configService;
            var cfg = _configService.Load();
            var apiBase = cfg.ApiEndpoint?.TrimEnd('/') + "/";
            // The config is read only once, so a later change to ApiEndpoint takes effect only
            // when a new ApiClient is built.
            _httpClient.BaseAddress = new Uri(apiBase);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "PrinterAgent/1.0");
        }

        public async Task<ApiResponse<T>> PostAsync<T>(string endpoint, object body, Dictionary<string, string>? headers = null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = JsonContent.Create(body, options: JsonOpts)
                };

                if (headers != null)
                {
                    foreach (var h in headers)
                    {
                        // Entries with a blank name or a null value are dropped silently.
                        if (string.IsNullOrWhiteSpace(h.Key) || h.Value == null)
                            continue;

                        // Names that are rejected as request headers, such as Content-Type, are
                        // tried on the content headers instead; a name accepted by neither is
                        // ignored.
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        {
                            request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                }

                var response = await _httpClient.SendAsync(request);
                return await HandleResponse<T>(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "API POST error at {Endpoint}", endpoint);
                UpdateConnectivity(false);
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        public async Task<ApiResponse<T>> GetAsync<T>(string endpoint, Dictionary<string, string>? queryParams = null)
        {
            try
            {
                string url = endpoint;
                if (queryParams != null)
                {
                    // FormUrlEncodedContent does the escaping, so {"q":"a b","n":"1"} becomes
                    // "q=a+b&n=1".
                    var qs = await new FormUrlEncodedContent(queryParams).ReadAsStringAsync();
                    url += "?" + qs;
                }
                var response = await _httpClient.GetAsync(url);
                return await HandleResponse<T>(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "API GET error at {Endpoint}", endpoint);
                UpdateConnectivity(false);
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        public async Task<ApiResponse<T>> GetWithETagAsync<T>(string endpoint, string? etag)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                if (!string.IsNullOrEmpty(etag))
                {
                    // The tag is wrapped in quotes here and HandleResponse strips them, so a
                    // stored tag round-trips: a server ETag of "abc" is kept as abc and sent back
                    // as "abc".
                    request.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue($"\"{etag}\""));
                }
                var response = await _httpClient.SendAsync(request);
                return await HandleResponse<T>(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "API GET with ETag error at {Endpoint}", endpoint);
                UpdateConnectivity(false);
                return new ApiResponse<T> { Success = false, Error = ex.Message };
            }
        }

        private async Task<ApiResponse<T>> HandleResponse<T>(HttpResponseMessage response)
        {
            // Runs for every HTTP response, so a 4xx or 5xx still counts as online; only
            // exceptions mark the client offline.
            UpdateConnectivity(true);
            var apiResponse = new ApiResponse<T>
            {
                StatusCode = (int)response.StatusCode,
                Success = response.IsSuccessStatusCode,
                ETag = response.Headers.ETag?.Tag?.Trim('"'),
                NotModified = response.StatusCode == System.Net.HttpStatusCode.NotModified
            };

            // Responses with 204 and 304 carry no body, so Data stays at its default. A 304
            // returns Success false with NotModified true, because IsSuccessStatusCode covers only
            // 200 to 299.
            if (response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NoContent && !apiResponse.NotModified)
            {
                apiResponse.Data = await response.Content.ReadFromJsonAsync<T>(JsonOpts);
            }
            else if (!response.IsSuccessStatusCode)
            {
                var errRaw = await response.Content.ReadAsStringAsync();
                try
                {
                    // Error payloads may carry { "error": "<string>" }; take that string when present.
                    using var doc = JsonDocument.Parse(errRaw);
                    if (doc.RootElement.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String)
                    {
                        apiResponse.Error = errProp.GetString();
                    }
                    else
                    {
                        apiResponse.Error = errRaw;
                    }
                    
                    // Also try to deserialize data if it exists in the error payload
                    try
                    {
                        // Lets callers read structured fields from an error body when T fits it;
                        // if it does not fit, Data stays at its default.
                        apiResponse.Data = JsonSerializer.Deserialize<T>(errRaw, JsonOpts);
                    }
                    catch { /* Ignore deserialized data errors */ }
                }
                catch
                {
                    // A body that is not JSON, such as an HTML error page, becomes the error text
                    // unchanged.
                    apiResponse.Error = errRaw;
                }
            }

            return apiResponse;
        }

        private void UpdateConnectivity(bool online)
        {
            if (_isOnline != online)
            {
                _isOnline = online;
                ConnectivityChanged?.Invoke(this, online);
            }
        }
    }
}
