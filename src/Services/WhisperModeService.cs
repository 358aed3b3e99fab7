/*
 * Runs a whisper mode for the speech pipeline. While enabled, it boosts sample amplitude by a
 * configured gain, supplies its own voice-activity thresholds and adds a note to the model prompt.
 * While disabled, every member passes input through or returns neutral values. The constructor
 * loads only the gain from ConfigService.UserSettings, and the Update methods change the in-memory
 * config afterwards. Toggling IsEnabled never touches the config, so the last gain and VAD
 * settings survive a switch off and on.
 */
using System;
using SpeakWise.Models;

namespace SpeakWise.Services
{
    public class WhisperModeService : IWhisperModeService
    {
        private readonly ConfigService _configService;
        private bool _isEnabled;
        /// <summary>
        /// VadThreshold and VadMinDuration keep whatever a new WhisperModeConfig starts with until
        /// UpdateVadConfig runs. Only Gain is loaded from settings.
        /// </summary>
        private WhisperModeConfig _config = new WhisperModeConfig();

        public WhisperModeService(ConfigService configService)
        {
            _configService = configService;
            LoadConfig();
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                }
            }
        }

        /// <summary>
        /// When disabled, this reports unity gain, threshold 0.5 and minimum duration 0.5, whatever
        /// the stored config holds.
        /// </summary>
        public float CurrentGain => _isEnabled ? _config.Gain : 1.0f;

        public float CurrentVadThreshold => _isEnabled ? _config.VadThreshold : 0.5f;

        public float CurrentVadMinDuration => _isEnabled ? _config.VadMinDuration : 0.5f;

        public WhisperModeConfig Config => _config;

        public float[] ProcessAudioSamples(float[] samples)
        {
            // Gain is clamped to at least 1, so this skips any gain below 1.01 and returns the
            // caller's own array rather than a copy.
            if (!_isEnabled || Math.Abs(_config.Gain - 1.0f) < 0.01f)
                return samples;

            float gain = _config.Gain;
            float[] result = new float[samples.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                // Amplified samples are clamped to the -1 to 1 float audio range. With gain 3, a
                // sample of 0.2 becomes 0.6, while 0.5 would become 1.5 and is cut to 1.0.
                result[i] = Math.Clamp(samples[i] * gain, -1.0f, 1.0f);
            }
            return result;
        }

        /// <summary>
        /// Same scaling without allocating a new array. It overwrites the caller's array, so use
        /// the copying version if the original samples are still needed.
        /// </summary>
        public void ProcessAudioSamplesInPlace(float[] samples)
        {
            if (!_isEnabled || Math.Abs(_config.Gain - 1.0f) < 0.01f)
                return;

            float gain = _config.Gain;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = Math.Clamp(samples[i] * gain, -1.0f, 1.0f);
            }
        }

        public string GetPromptSuffix()
        {
            if (!_isEnabled)
                return string.Empty;

            // Two newlines separate this fixed note from the prompt it is appended to.
            return "\n\n【特别说明】用户正在低语或使用气声输入，语音可能比较轻微模糊。输入文本可能包含大量同音错字、漏字或断句错误，请根据上下文逻辑进行智能修复和补全。";
        }

        private void LoadConfig()
        {
            var userSettings = _configService.UserSettings;
            // Settings hold a double. It is clamped to 1–5 before narrowing to float, so a stored
            // 8.0 loads as 5.
            _config.Gain = (float)Math.Clamp(userSettings.WhisperGain, 1.0, 5.0);
        }

        public void UpdateGain(float gain)
        {
            _config.Gain = Math.Clamp(gain, 1.0f, 5.0f);
        }

        public void UpdateVadConfig(float threshold, float minDuration)
        {
            // Threshold is capped at 0.5, the same value used when disabled, so 0.8 becomes 0.5
            // and 0.01 becomes 0.05. Minimum duration is held to the range 0.05–1.0.
            _config.VadThreshold = Math.Clamp(threshold, 0.05f, 0.5f);
            _config.VadMinDuration = Math.Clamp(minDuration, 0.05f, 1.0f);
        }
    }
}
