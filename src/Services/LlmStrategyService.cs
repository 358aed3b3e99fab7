using System;
using System.Threading;
using System.Threading.Tasks;
using SpeakWise.ViewModels;

namespace SpeakWise.Services
{
    /// <summary>
    /// Routes polishing to the LLM channel chosen in settings: the BYOK API (QwenCloudService) or
    /// the hosted gateway. Offline or in Raw mode the text comes back unchanged without a request.
    /// </summary>
    public class LlmStrategyService : ILlmService
    {
        private readonly QwenCloudService _qwen;
        private readonly GatewayLlmService _gateway;
        private readonly ConfigService? _configService;
        private ILlmService? _active;
        private bool _isOffline;

        public string CurrentStrategy { get; private set; } = "";
        public bool IsModelLoaded => _active?.IsModelLoaded == true;
        public long MemoryUsageMB => 0;

        public event EventHandler<string>? OnTokenGenerated;
        public event EventHandler<string>? OnGenerationComplete;
        public event EventHandler<string>? OnStrategyChanged;
        public event EventHandler<RateLimitInfo>? OnRateLimited;
        public event EventHandler<int>? OnUsageUpdated;

        public LlmStrategyService(QwenCloudService qwen, GatewayLlmService gateway, ConfigService? configService)
        {
            _qwen = qwen;
            _gateway = gateway;
            _configService = configService;

            _qwen.OnTokenGenerated += (s, token) => OnTokenGenerated?.Invoke(this, token);
            _qwen.OnGenerationComplete += (s, text) => OnGenerationComplete?.Invoke(this, text);
            _gateway.OnTokenGenerated += (s, token) => OnTokenGenerated?.Invoke(this, token);
            _gateway.OnGenerationComplete += (s, text) => OnGenerationComplete?.Invoke(this, text);
            _gateway.OnRateLimited += (s, info) => OnRateLimited?.Invoke(this, info);
            _gateway.OnUsageUpdated += (s, remaining) => OnUsageUpdated?.Invoke(this, remaining);
        }

        /// <summary>
        /// Reads the channel from settings and configures the matching service; called again after
        /// the settings window closes.
        /// </summary>
        public Task InitializeAsync()
        {
            var channel = _configService?.GetLlmChannelConfig();
            if (channel == null)
                return Task.CompletedTask;

            if (channel.Channel == LlmChannel.Byok)
            {
                _qwen.Configure(channel.Endpoint, channel.ApiKey, channel.Model, _configService);
                _active = _qwen;
            }
            else
            {
                _gateway.Configure(channel.Endpoint);
                _active = _gateway;
            }

            if (CurrentStrategy != channel.DisplayName)
            {
                CurrentStrategy = channel.DisplayName;
                OnStrategyChanged?.Invoke(this, CurrentStrategy);
            }
            return Task.CompletedTask;
        }

        public void SetOfflineMode(bool offline) => _isOffline = offline;

        public Task<string> PolishTextAsync(string rawText, SpeakMode mode, CancellationToken cancellationToken = default)
        {
            if (_isOffline || mode == SpeakMode.Raw || _active == null)
                return Task.FromResult(rawText);
            return _active.PolishTextAsync(rawText, mode, cancellationToken);
        }

        public Task LoadModelAsync() => InitializeAsync();

        public Task UnloadModelAsync() => _active?.UnloadModelAsync() ?? Task.CompletedTask;

        public void Dispose()
        {
            _qwen.Dispose();
            _gateway.Dispose();
        }
    }
}
