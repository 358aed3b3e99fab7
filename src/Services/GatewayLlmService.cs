/*
 * Implements ILlmService by posting text to a remote polishing gateway rather than running a local
 * model, so the load and unload calls do nothing. Configure must run first with a non-empty
 * endpoint. PolishTextAsync applies two client-side limits, a 30-minute cooldown after the server
 * answers 429 and a one-hour window of 20 returned results, then CallGatewayAsync sends the text,
 * mode and device fingerprint and replays the returned text through OnTokenGenerated.
 * Server-reported remaining quota is kept and raised through OnUsageUpdated.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SpeakWise.ViewModels;

namespace SpeakWise.Services
{
    public class GatewayLlmService : ILlmService, IDisposable
    {
        private readonly HttpClient _httpClient;
        private string _gatewayEndpoint = "";
        private bool _isConfigured;
        
        /// <summary>
        /// Counts results returned in the current window; _hourlyResetTime marks when that window
        /// ends.
        /// </summary>
        private int _hourlyRequestCount;
        private DateTime _hourlyResetTime = DateTime.MinValue;
        private DateTime _rateLimitedUntil = DateTime.MinValue;
        /// <summary>
        /// -1 until a response carries a remaining count.
        /// </summary>
        private int _remainingCount = -1;
        
        private const int MAX_REQUESTS_PER_HOUR = 20;
        
        public bool IsModelLoaded => _isConfigured;
        public int RemainingCount => _remainingCount;
        public long MemoryUsageMB => 0;

        public event EventHandler<string>? OnTokenGenerated;
        public event EventHandler<string>? OnGenerationComplete;
        public event EventHandler<RateLimitInfo>? OnRateLimited;
        public event EventHandler<int>? OnUsageUpdated;

        public GatewayLlmService()
        {
            // Requests that take longer than 60 seconds are cancelled.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        /// <summary>
        /// Trailing slashes are removed so an endpoint ending in "/" still posts to /polish with a
        /// single slash. An empty endpoint leaves the service unconfigured. Default headers are
        /// cleared and replaced, so calling again does not stack Accept headers.
        /// </summary>
        public void Configure(string gatewayEndpoint)
        {
            _gatewayEndpoint = gatewayEndpoint.TrimEnd('/');
            _isConfigured = !string.IsNullOrEmpty(_gatewayEndpoint);
            
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public Task LoadModelAsync() => Task.CompletedTask;
        public Task UnloadModelAsync() => Task.CompletedTask;

        public async Task<string> PolishTextAsync(string rawText, SpeakMode mode, CancellationToken cancellationToken = default)
        {
            if (!_isConfigured)
                throw new InvalidOperationException("Gateway 未配置");

            // Raw mode returns the text unchanged without a request or touching the counters.
            if (mode == SpeakMode.Raw)
                return rawText;

            
            if (IsClientRateLimited())
            {
                var remaining = _rateLimitedUntil - DateTime.Now;
                throw new RateLimitException($"请求过于频繁，请等待 {remaining.Minutes} 分钟后再试");
            }

            // Starts a new window once the old one has ended: a first call at 10:00 opens a window
            // to 11:00, and if 20 results come back before then, calls are refused until one made
            // at or after 11:00 resets the count.
            UpdateLocalRateLimit();

            if (_hourlyRequestCount >= MAX_REQUESTS_PER_HOUR)
            {
                var remaining = _hourlyResetTime - DateTime.Now;
                OnRateLimited?.Invoke(this, new RateLimitInfo
                {
                    Message = $"免费额度已用完，请等待 {remaining.Minutes} 分钟",
                    ResetTime = _hourlyResetTime
                });
                throw new RateLimitException($"每小时免费额度已用完，请等待 {remaining.Minutes} 分钟");
            }

            try
            {
                var result = await CallGatewayAsync(rawText, mode, cancellationToken);
                OnGenerationComplete?.Invoke(this, result);
                return result;
            }
            catch (HttpRequestException ex) when (ex.Message.Contains("429"))
            {
                _rateLimitedUntil = DateTime.Now.AddMinutes(30);
                OnRateLimited?.Invoke(this, new RateLimitInfo
                {
                    Message = "服务器限流，请稍后再试",
                    ResetTime = _rateLimitedUntil
                });
                throw new RateLimitException("服务器限流");
            }
        }

        private async Task<string> CallGatewayAsync(string text, SpeakMode mode, CancellationToken cancellationToken)
        {
            var fingerprint = DeviceFingerprintService.GetFingerprint();
            
            // The body carries the device fingerprint and the mode name in lowercase.
            var request = new
            {
                text = text,
                mode = mode.ToString().ToLower(),
                fingerprint = fingerprint,
                version = "1.5.0"
            };

            using var content = new StringContent(
                JsonSerializer.Serialize(request),
                System.Text.Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.PostAsync(
                $"{_gatewayEndpoint}/polish",
                content,
                cancellationToken);

            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

            // Only a JSON error body with an "error" field yields its message; a body that is not
            // JSON gives a generic exception with the status code, even for 429, so no cooldown
            // starts in that case.
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    using var errorDoc = JsonDocument.Parse(responseJson);
                    var errorMsg = errorDoc.RootElement.GetProperty("error").GetString() ?? "未知错误";
                    
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        throw new HttpRequestException("429: " + errorMsg);
                    }
                    throw new Exception($"Gateway 错误: {errorMsg}");
                }
                catch (JsonException)
                {
                    throw new Exception($"Gateway 请求失败: {response.StatusCode}");
                }
            }

            using var resultDoc = JsonDocument.Parse(responseJson);
            var root = resultDoc.RootElement;

            if (root.TryGetProperty("result", out var resultElement))
            {
                var result = resultElement.GetString() ?? text;
                
                if (root.TryGetProperty("remaining", out var remainingElement))
                {
                    // Stores the server's count and reports it; a response without this field
                    // leaves the previous value.
                    _remainingCount = remainingElement.GetInt32();
                    OnUsageUpdated?.Invoke(this, _remainingCount);
                }

                // Counted before the replay, so a request cancelled during it still counts.
                _hourlyRequestCount++;

                // Replays the finished result one character at a time with a 5 ms delay. A
                // 200-character result therefore takes at least about 1 second.
                foreach (var ch in result)
                {
                    OnTokenGenerated?.Invoke(this, ch.ToString());
                    await Task.Delay(5, cancellationToken);
                }

                return result;
            }

            // A successful response without a "result" field is an error and does not count toward
            // the hourly limit.
            throw new Exception("无法解析 Gateway 响应");
        }

        private bool IsClientRateLimited()
        {
            return DateTime.Now < _rateLimitedUntil;
        }

        private void UpdateLocalRateLimit()
        {
            var now = DateTime.Now;
            
            if (now >= _hourlyResetTime)
            {
                _hourlyRequestCount = 0;
                _hourlyResetTime = now.AddHours(1);
            }
        }

        /// <summary>
        /// Clearing both times lets the next call open a fresh window and skip any server cooldown.
        /// </summary>
        public void ResetRateLimitStatus()
        {
            _hourlyRequestCount = 0;
            _rateLimitedUntil = DateTime.MinValue;
            _hourlyResetTime = DateTime.MinValue;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
