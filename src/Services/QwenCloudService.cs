/*
 * Sends text to a chat completions endpoint and reads the reply as a server-sent event stream.
 * Configure must run first: until both endpoint and key are set, PolishTextAsync throws for every
 * mode except Raw. BuildSystemPrompt combines the per-mode prompt from ConfigService with the
 * language and whisper state injected through the two setters. Each streamed token is raised as it
 * arrives and the joined text once at the end. Load and unload do nothing, so IsModelLoaded only
 * reflects configuration.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SpeakWise.Models;
using SpeakWise.ViewModels;

namespace SpeakWise.Services
{
    /// <summary>
    /// Polishes text through an OpenAI-compatible chat completions API (BYOK), streaming the reply
    /// as tokens. The system prompt is the mode's prompt from settings, plus the current language's
    /// hint in Coding mode and the whisper prompt while whisper mode is on.
    /// </summary>
    public class QwenCloudService : ILlmService
    {
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private string _endpoint = "";
        private string _apiKey = "";
        private string _model = "";
        private ConfigService? _configService;
        private ProgrammingLanguage? _currentLanguage;
        private IWhisperModeService? _whisperModeService;

        /// <summary>
        /// An empty model name still counts as loaded; only endpoint and key are checked.
        /// </summary>
        public bool IsModelLoaded => _endpoint.Length > 0 && _apiKey.Length > 0;
        public long MemoryUsageMB => 0;

        public event EventHandler<string>? OnTokenGenerated;
        public event EventHandler<string>? OnGenerationComplete;

        public void Configure(string endpoint, string apiKey, string model, ConfigService? configService)
        {
            _endpoint = endpoint.TrimEnd('/');
            _apiKey = apiKey;
            _model = model;
            _configService = configService;
        }

        public void SetCurrentLanguage(ProgrammingLanguage? language) => _currentLanguage = language;

        public void SetWhisperModeService(IWhisperModeService? whisperModeService) => _whisperModeService = whisperModeService;

        public Task LoadModelAsync() => Task.CompletedTask;
        public Task UnloadModelAsync() => Task.CompletedTask;

        public async Task<string> PolishTextAsync(string rawText, SpeakMode mode, CancellationToken cancellationToken = default)
        {
            // Raw returns before the configuration check, so it works unconfigured and raises
            // neither event.
            if (mode == SpeakMode.Raw)
                return rawText;
            if (!IsModelLoaded)
                throw new InvalidOperationException("API 未配置");

            // The anonymous type serializes with these lowercase names, which are the field names
            // the API reads.
            var body = new
            {
                model = _model,
                messages = new[]
                {
                    new { role = "system", content = BuildSystemPrompt(mode) },
                    new { role = "user", content = rawText }
                },
                stream = true
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_endpoint}/chat/completions")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            // ResponseHeadersRead returns once headers arrive, so tokens can be read and raised
            // while the server is still sending.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The server's own error message is preferred; otherwise the status name is used,
                // such as "TooManyRequests".
                var message = ErrorMessage(await response.Content.ReadAsStringAsync(cancellationToken)) ?? response.StatusCode.ToString();
                // HTTP 429 gets its own exception type so callers can tell rate limiting from
                // other failures.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    throw new RateLimitException(message);
                throw new Exception($"API 错误: {message}");
            }

            // Server-sent events: "data: {chunk}" lines, ended by "data: [DONE]".
            var result = new StringBuilder();
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
            // ReadLineAsync returns null at the end of the stream, so the loop also ends when no
            // [DONE] marker is sent.
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                // Blank separator lines and any other event fields are skipped.
                if (!line.StartsWith("data:"))
                    continue;
                // "data: {...}" becomes "{...}": Substring(5) removes the prefix and Trim removes
                // the optional space.
                var data = line.Substring(5).Trim();
                if (data == "[DONE]")
                    break;

                // A line that is not valid JSON, or that lacks "choices", throws out of the method
                // and discards the text gathered so far.
                using var chunk = JsonDocument.Parse(data);
                foreach (var choice in chunk.RootElement.GetProperty("choices").EnumerateArray())
                {
                    // Chunks that carry only a role, or empty content, are skipped, so no empty
                    // token events are raised.
                    if (choice.TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var content)
                        && content.GetString() is { Length: > 0 } token)
                    {
                        result.Append(token);
                        OnTokenGenerated?.Invoke(this, token);
                    }
                }
            }

            var text = result.ToString();
            OnGenerationComplete?.Invoke(this, text);
            return text;
        }

        /// <summary>
        /// With whisper mode on, Chat uses the "Whisper" prompt and the other modes get the whisper
        /// suffix appended.
        /// </summary>
        private string BuildSystemPrompt(SpeakMode mode)
        {
            // Comparing with true treats an unset whisper service as whisper mode off.
            var whisper = _whisperModeService?.IsEnabled == true;
            if (whisper && mode == SpeakMode.Chat)
                return GetPrompt("Whisper");

            var prompt = GetPrompt(mode.ToString());
            // The language hint applies only in Coding mode and is separated from the prompt by a
            // blank line.
            if (mode == SpeakMode.Coding && !string.IsNullOrEmpty(_currentLanguage?.LlmHint))
                prompt += "\n\n" + _currentLanguage.LlmHint;
            // The whisper suffix is appended with no separator.
            if (whisper)
                prompt += _whisperModeService!.GetPromptSuffix();
            return prompt;
        }

        /// <summary>
        /// When there is no config service or no custom prompt, the built-in default for the mode
        /// is used.
        /// </summary>
        private string GetPrompt(string mode) => _configService?.GetCustomPrompt(mode) ?? ConfigService.GetDefaultPrompt(mode);

        /// <summary>
        /// The message of an OpenAI-style error body {"error":{"message"}}, or null.
        /// </summary>
        private static string? ErrorMessage(string body)
        {
            // Any failure, whether the body is not JSON or the error or message field is missing,
            // yields null, and the caller falls back to the status code.
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.GetProperty("error").GetProperty("message").GetString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
