/*
 * Loads the JSON file config and the user's settings, keeps both in memory, and offers typed
 * getters and setters that write every change back to the settings table. Load must run first: it
 * reads the file, then builds the user settings from the database, falling back to the file's
 * UserPreferences when the table has none of the settings keys. Each setter edits the in-memory
 * UserSettings and then calls SaveUserSettings, which rewrites all keys as strings that the loader
 * parses back, so the two key lists and their string formats must stay in step. SetCloudApiConfig
 * and SetByokConfig encrypt keys before storing, the matching getters decrypt them, and
 * GetLlmChannelConfig uses them to pick the model channel. Database calls block on the async
 * AppDatabase methods, and this class reads the file but never writes it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using SpeakWise.ViewModels;

namespace SpeakWise.Services
{
    /// <summary>
    /// Holds the file config (appsettings.json) and the user settings. User settings are stored in
    /// the database as string key/value pairs, and the file's UserPreferences only seeds them while
    /// the table holds none of this class's keys.
    /// </summary>
    public class ConfigService
    {
        /// <summary>
        /// Resolved against the executable's base directory, not the working directory, so the file
        /// is found wherever the app is started from.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        /// <summary>
        /// Public and static, so it can be read without a ConfigService instance; Load creates the
        /// folder if it is absent.
        /// </summary>
        public static readonly string UserDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData");
        
        /// <summary>
        /// Both start as defaults so Config and UserSettings are never null, even before Load runs;
        /// Load replaces them.
        /// </summary>
        private AppConfig _config = new AppConfig();
        private UserSettings _userSettings = new UserSettings();

        /// <summary>
        /// Used by GetLlmChannelConfig when no gateway endpoint is stored.
        /// </summary>
        public const string DefaultGatewayEndpoint = "http://gateway.example";

        public AppConfig Config => _config;
        public UserSettings UserSettings => _userSettings;

        /// <summary>
        /// A present key wins even when its value is empty: a stored "" comes back as "", and only
        /// an absent key yields the default.
        /// </summary>
        private static string GetSetting(Dictionary<string, string> settings, string key, string defaultValue)
        {
            return settings.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// The file is read before the database because the database fallback uses the file's
        /// UserPreferences. If the file is missing, the current _config is kept; if it is
        /// unreadable, malformed or deserializes to null, it is replaced with defaults, so a bad
        /// config file never stops Load.
        /// </summary>
        public void Load()
        {
            // Ensures the user data folder exists; an existing folder is left as is.
            Directory.CreateDirectory(UserDataPath);
            
            if (File.Exists(ConfigPath))
            {
                try
                {
                    var json = File.ReadAllText(ConfigPath);
                    _config = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                }
                catch (Exception)
                {
                    _config = new AppConfig();
                }
            }
            
            LoadUserSettingsFromDatabase();
        }

        private void LoadUserSettingsFromDatabase()
        {
            try
            {
                // Blocks the calling thread until the async query finishes; the result maps
                // setting names to their stored string values.
                var settings = AppDatabase.Instance.GetAllSettingsAsync().GetAwaiter().GetResult();
                
                // A table without any of this class's keys (one per UserSettings property) is a
                // first run: AppDatabase seeds its defaults under other names. Settings then come
                // from appsettings.json, or from UserSettings defaults, instead of the per-key
                // defaults below.
                if (!typeof(UserSettings).GetProperties().Any(p => settings.ContainsKey(p.Name)))
                {
                    _userSettings = _config.UserPreferences ?? new UserSettings();
                    return;
                }
                
                // Each missing key falls back to its own default here, matching the UserSettings
                // initializer. Booleans count as true only for the exact lowercase text "true"
                // that SaveUserSettings writes, so "True" or "1" read as false; a number that
                // fails to parse, such as "abc" for WhisperGain, gives 3.0. Custom prompts stay
                // null when their key is absent.
                _userSettings = new UserSettings
                {
                    DefaultMode = GetSetting(settings, "DefaultMode", "Chat"),
                    EnableSound = GetSetting(settings, "EnableSound", "true") == "true",
                    AutoStartWithWindows = GetSetting(settings, "AutoStartWithWindows", "false") == "true",
                    CloudProvider = GetSetting(settings, "CloudProvider", "None"),
                    CloudApiKey = GetSetting(settings, "CloudApiKey", ""),
                    CloudEndpoint = GetSetting(settings, "CloudEndpoint", ""),
                    CloudModel = GetSetting(settings, "CloudModel", "qwen-turbo"),
                    WhisperGain = double.TryParse(GetSetting(settings, "WhisperGain", "3.0"), out var gain) ? gain : 3.0,
                    NoiseReduction = GetSetting(settings, "NoiseReduction", "false") == "true",
                    VoiceLockEnabled = GetSetting(settings, "VoiceLockEnabled", "false") == "true",
                    VoiceLockThreshold = double.TryParse(GetSetting(settings, "VoiceLockThreshold", "0.55"), out var threshold) ? threshold : 0.55,
                    CustomPromptChat = settings.TryGetValue("CustomPromptChat", out var cpChat) ? cpChat : null,
                    CustomPromptFormal = settings.TryGetValue("CustomPromptFormal", out var cpFormal) ? cpFormal : null,
                    CustomPromptTranslate = settings.TryGetValue("CustomPromptTranslate", out var cpTranslate) ? cpTranslate : null,
                    CustomPromptWhisper = settings.TryGetValue("CustomPromptWhisper", out var cpWhisper) ? cpWhisper : null,
                    AudioDuckingEnabled = GetSetting(settings, "AudioDuckingEnabled", "true") == "true",
                    CaretFollowingEnabled = GetSetting(settings, "CaretFollowingEnabled", "false") == "true",
                    TechHotwordsEnabled = GetSetting(settings, "TechHotwordsEnabled", "true") == "true",
                    IdeAutoSwitchEnabled = GetSetting(settings, "IdeAutoSwitchEnabled", "false") == "true",
                    IdeSmartHintEnabled = GetSetting(settings, "IdeSmartHintEnabled", "true") == "true",
                    UseByok = GetSetting(settings, "UseByok", "false") == "true",
                    ByokApiKey = GetSetting(settings, "ByokApiKey", ""),
                    ByokEndpoint = GetSetting(settings, "ByokEndpoint", ""),
                    ByokModel = GetSetting(settings, "ByokModel", "qwen-turbo"),
                    GatewayEndpoint = GetSetting(settings, "GatewayEndpoint", "")
                };
            }
            catch (Exception)
            {
                // Any database failure falls back the same way as a first run.
                _userSettings = _config.UserPreferences ?? new UserSettings();
            }
        }

        /// <summary>
        /// Writes every setting, not just the changed one, so each setter costs a full rewrite. All
        /// writes are started before any is awaited; the first failure is caught and ignored, so a
        /// failed save leaves the in-memory settings changed while the table keeps its old values
        /// for those keys.
        /// </summary>
        public void SaveUserSettings()
        {
            try
            {
                var db = AppDatabase.Instance;
                // Booleans are written as lowercase "true" or "false" to match the loader's
                // comparison. WhisperGain keeps one decimal and VoiceLockThreshold two, so 2.47 is
                // saved as "2.5" and 0.5 as "0.50", and the rounded value is what the next load
                // sees.
                var tasks = new List<Task>
                {
                    db.SetSettingAsync("DefaultMode", _userSettings.DefaultMode),
                    db.SetSettingAsync("EnableSound", _userSettings.EnableSound.ToString().ToLower()),
                    db.SetSettingAsync("AutoStartWithWindows", _userSettings.AutoStartWithWindows.ToString().ToLower()),
                    db.SetSettingAsync("CloudProvider", _userSettings.CloudProvider),
                    db.SetSettingAsync("CloudApiKey", _userSettings.CloudApiKey),
                    db.SetSettingAsync("CloudEndpoint", _userSettings.CloudEndpoint),
                    db.SetSettingAsync("CloudModel", _userSettings.CloudModel),
                    db.SetSettingAsync("WhisperGain", _userSettings.WhisperGain.ToString("F1")),
                    db.SetSettingAsync("NoiseReduction", _userSettings.NoiseReduction.ToString().ToLower()),
                    db.SetSettingAsync("VoiceLockEnabled", _userSettings.VoiceLockEnabled.ToString().ToLower()),
                    db.SetSettingAsync("VoiceLockThreshold", _userSettings.VoiceLockThreshold.ToString("F2")),
                    db.SetSettingAsync("AudioDuckingEnabled", _userSettings.AudioDuckingEnabled.ToString().ToLower()),
                    db.SetSettingAsync("CaretFollowingEnabled", _userSettings.CaretFollowingEnabled.ToString().ToLower()),
                    db.SetSettingAsync("TechHotwordsEnabled", _userSettings.TechHotwordsEnabled.ToString().ToLower()),
                    db.SetSettingAsync("IdeAutoSwitchEnabled", _userSettings.IdeAutoSwitchEnabled.ToString().ToLower()),
                    db.SetSettingAsync("IdeSmartHintEnabled", _userSettings.IdeSmartHintEnabled.ToString().ToLower()),
                    db.SetSettingAsync("UseByok", _userSettings.UseByok.ToString().ToLower()),
                    db.SetSettingAsync("ByokApiKey", _userSettings.ByokApiKey),
                    db.SetSettingAsync("ByokEndpoint", _userSettings.ByokEndpoint),
                    db.SetSettingAsync("ByokModel", _userSettings.ByokModel),
                    db.SetSettingAsync("GatewayEndpoint", _userSettings.GatewayEndpoint)
                };

                // A null prompt (reset to default) is written as "", which reads back as the
                // built-in prompt.
                tasks.Add(db.SetSettingAsync("CustomPromptChat", _userSettings.CustomPromptChat ?? ""));
                tasks.Add(db.SetSettingAsync("CustomPromptFormal", _userSettings.CustomPromptFormal ?? ""));
                tasks.Add(db.SetSettingAsync("CustomPromptTranslate", _userSettings.CustomPromptTranslate ?? ""));
                tasks.Add(db.SetSettingAsync("CustomPromptWhisper", _userSettings.CustomPromptWhisper ?? ""));

                // Blocks until every write finishes, so the settings are stored by the time a
                // setter returns.
                Task.WhenAll(tasks).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the enum member's name, which GetDefaultMode parses back.
        /// </summary>
        public void SetDefaultMode(SpeakMode mode)
        {
            _userSettings.DefaultMode = mode.ToString();
            SaveUserSettings();
        }

        /// <summary>
        /// Falls back to Chat when the stored text does not parse; Enum.TryParse is case-sensitive
        /// here and also accepts numeric text, so "1" maps to the member with value 1.
        /// </summary>
        public SpeakMode GetDefaultMode()
        {
            if (Enum.TryParse<SpeakMode>(_userSettings.DefaultMode, out var mode))
                return mode;
            return SpeakMode.Chat;
        }

        /// <summary>
        /// Writes the provider and key to the in-memory file config and to the user settings, then
        /// saves only the user settings. A null or empty endpoint leaves the file config's endpoint
        /// unchanged but sets the user endpoint to "".
        /// </summary>
        public void SetCloudApiKey(string provider, string apiKey, string? endpoint = null)
        {
            // Creates the section when the file had none.
            _config.CloudApi ??= new CloudApiConfig();
            _config.CloudApi.Provider = provider;
            _config.CloudApi.ApiKey = apiKey;
            if (!string.IsNullOrEmpty(endpoint))
                _config.CloudApi.Endpoint = endpoint;
            
            _userSettings.CloudProvider = provider;
            _userSettings.CloudApiKey = apiKey;
            _userSettings.CloudEndpoint = endpoint ?? "";
            
            SaveUserSettings();
        }

        /// <summary>
        /// A user key takes priority; the file's key counts only as a fallback.
        /// </summary>
        public bool HasCloudApi()
        {
            if (!string.IsNullOrEmpty(_userSettings.CloudApiKey))
                return true;
            return !string.IsNullOrEmpty(_config.CloudApi?.ApiKey);
        }

        /// <summary>
        /// Same priority as HasCloudApi. The key is returned as stored, with no decryption; with no
        /// key anywhere the result is provider "None" and empty strings.
        /// </summary>
        public (string provider, string apiKey, string endpoint) GetCloudApi()
        {
            if (!string.IsNullOrEmpty(_userSettings.CloudApiKey))
            {
                return (_userSettings.CloudProvider, _userSettings.CloudApiKey, _userSettings.CloudEndpoint);
            }
            
            if (_config.CloudApi != null && !string.IsNullOrEmpty(_config.CloudApi.ApiKey))
            {
                return (_config.CloudApi.Provider, _config.CloudApi.ApiKey, _config.CloudApi.Endpoint);
            }
            
            return ("None", "", "");
        }

        /// <summary>
        /// Same priority as GetCloudApi, but the user key is decrypted before return while the file
        /// key is returned as read. Each branch replaces a null model with the default model name,
        /// and with no key the key and endpoint are empty.
        /// </summary>
        public (string apiKey, string endpoint, string model) GetCloudApiConfig()
        {
            if (!string.IsNullOrEmpty(_userSettings.CloudApiKey))
            {
                var model = _userSettings.CloudModel ?? "qwen-turbo";
                return (ApiKeyEncryption.Decrypt(_userSettings.CloudApiKey), _userSettings.CloudEndpoint, model);
            }
            
            if (_config.CloudApi != null && !string.IsNullOrEmpty(_config.CloudApi.ApiKey))
            {
                var model = _config.CloudApi.Model ?? "qwen-turbo";
                return (_config.CloudApi.ApiKey, _config.CloudApi.Endpoint, model);
            }
            
            return ("", "", "qwen-turbo");
        }

        /// <summary>
        /// Encrypts the key before storing it and sets the provider to a fixed name, overwriting
        /// any earlier provider.
        /// </summary>
        public void SetCloudApiConfig(string apiKey, string endpoint, string model)
        {
            _userSettings.CloudApiKey = ApiKeyEncryption.Encrypt(apiKey);
            _userSettings.CloudEndpoint = endpoint;
            _userSettings.CloudModel = model;
            _userSettings.CloudProvider = "Qwen";
            
            SaveUserSettings();
        }

        /// <summary>
        /// The empty check keeps Decrypt from being called on an unset key.
        /// </summary>
        public string GetDecryptedApiKey()
        {
            if (string.IsNullOrEmpty(_userSettings.CloudApiKey))
                return string.Empty;
            
            return ApiKeyEncryption.Decrypt(_userSettings.CloudApiKey);
        }

        public bool IsUsingByok => _userSettings.UseByok;

        /// <summary>
        /// Needs both the flag and a stored key; if either is missing, an empty key and endpoint
        /// with the default model come back, even when a key is stored but UseByok is off.
        /// </summary>
        public (string apiKey, string endpoint, string model) GetByokConfig()
        {
            if (!_userSettings.UseByok || string.IsNullOrEmpty(_userSettings.ByokApiKey))
                return ("", "", "qwen-turbo");
            
            return (
                ApiKeyEncryption.Decrypt(_userSettings.ByokApiKey),
                _userSettings.ByokEndpoint,
                _userSettings.ByokModel
            );
        }

        /// <summary>
        /// An empty key is stored as "" rather than encrypted, so the empty checks in the Byok
        /// getters and GetLlmChannelConfig still see it as unset. Endpoint and model are stored as
        /// given.
        /// </summary>
        public void SetByokConfig(bool enabled, string apiKey, string endpoint, string model)
        {
            _userSettings.UseByok = enabled;
            _userSettings.ByokApiKey = string.IsNullOrEmpty(apiKey) ? "" : ApiKeyEncryption.Encrypt(apiKey);
            _userSettings.ByokEndpoint = endpoint;
            _userSettings.ByokModel = model;
            
            SaveUserSettings();
        }

        public string GetDecryptedByokApiKey()
        {
            if (string.IsNullOrEmpty(_userSettings.ByokApiKey))
                return string.Empty;
            return ApiKeyEncryption.Decrypt(_userSettings.ByokApiKey);
        }

        /// <summary>
        /// Returns the stored value, which may be empty; GetLlmChannelConfig substitutes the
        /// default for an empty value, this getter does not.
        /// </summary>
        public string GetGatewayEndpoint()
        {
            return _userSettings.GatewayEndpoint;
        }

        public void SetGatewayEndpoint(string endpoint)
        {
            _userSettings.GatewayEndpoint = endpoint;
            SaveUserSettings();
        }

        /// <summary>
        /// Picks the channel in a fixed order: enabled Byok with a key, then a stored cloud key,
        /// which is also reported as the Byok channel, then the gateway. For example, with UseByok
        /// off and CloudApiKey set, the second branch returns the decrypted cloud key, endpoint and
        /// model. The gateway result carries no API key and a fixed model name, and an empty stored
        /// endpoint becomes DefaultGatewayEndpoint.
        /// </summary>
        public LlmChannelConfig GetLlmChannelConfig()
        {
            if (_userSettings.UseByok && !string.IsNullOrEmpty(_userSettings.ByokApiKey))
            {
                return new LlmChannelConfig
                {
                    Channel = LlmChannel.Byok,
                    ApiKey = ApiKeyEncryption.Decrypt(_userSettings.ByokApiKey),
                    Endpoint = _userSettings.ByokEndpoint,
                    Model = _userSettings.ByokModel
                };
            }
            
            if (!string.IsNullOrEmpty(_userSettings.CloudApiKey))
            {
                return new LlmChannelConfig
                {
                    Channel = LlmChannel.Byok,
                    ApiKey = ApiKeyEncryption.Decrypt(_userSettings.CloudApiKey),
                    Endpoint = _userSettings.CloudEndpoint,
                    Model = _userSettings.CloudModel
                };
            }
            
            var gatewayEndpoint = !string.IsNullOrEmpty(_userSettings.GatewayEndpoint)
                ? _userSettings.GatewayEndpoint
                : DefaultGatewayEndpoint;
            
            return new LlmChannelConfig
            {
                Channel = LlmChannel.Gateway,
                Endpoint = gatewayEndpoint,
                Model = "qwen-turbo"
            };
        }

        public bool IsSoundEnabled()
        {
            return _userSettings.EnableSound;
        }

        public void SetSoundEnabled(bool enabled)
        {
            _userSettings.EnableSound = enabled;
            SaveUserSettings();
        }

        /// <summary>
        /// Whitespace-only text counts as no custom prompt, as does a mode outside the four names;
        /// both return GetDefaultPrompt(mode). Names must match exactly, so "chat" gets the generic
        /// default.
        /// </summary>
        public string GetCustomPrompt(string mode)
        {
            var customPrompt = mode switch
            {
                "Chat" => _userSettings.CustomPromptChat,
                "Formal" => _userSettings.CustomPromptFormal,
                "Translate" => _userSettings.CustomPromptTranslate,
                "Whisper" => _userSettings.CustomPromptWhisper,
                _ => null
            };
            
            if (!string.IsNullOrWhiteSpace(customPrompt))
                return customPrompt;
            
            return GetDefaultPrompt(mode);
        }

        /// <summary>
        /// An unknown mode changes nothing but still triggers a full save. Passing null clears the
        /// custom prompt for that mode.
        /// </summary>
        public void SetCustomPrompt(string mode, string? prompt)
        {
            switch (mode)
            {
                case "Chat":
                    _userSettings.CustomPromptChat = prompt;
                    break;
                case "Formal":
                    _userSettings.CustomPromptFormal = prompt;
                    break;
                case "Translate":
                    _userSettings.CustomPromptTranslate = prompt;
                    break;
                case "Whisper":
                    _userSettings.CustomPromptWhisper = prompt;
                    break;
            }
            
            SaveUserSettings();
        }

        /// <summary>
        /// Static, so it needs no loaded settings. Unknown or differently cased mode names get the
        /// generic last entry.
        /// </summary>
        public static string GetDefaultPrompt(string mode)
        {
            return mode switch
            {
                "Chat" => "你是一个文字润色助手。请将语音识别的原始文本润色为更流畅的日常对话风格。\n规则：\n1. 修正语音识别错误和同音字\n2. 添加适当的标点符号\n3. 保持口语化、轻松的风格\n4. 可以适当添加 emoji 增加亲和力",
                "Formal" => "你是一个商务写作助手。请将语音识别的原始文本转换为正式的书面表达。\n规则：\n1. 修正语音识别错误\n2. 使用规范的书面语\n3. 调整语序使表达更加专业\n4. 添加适当的连接词和标点",
                "Translate" => "你是一个中英翻译助手。请将用户的中文语音转换为地道的英文表达。\n规则：\n1. 先修正可能的语音识别错误\n2. 翻译成流畅自然的英文\n3. 注意语法和时态的正确性\n4. 仅输出英文翻译结果",
                "Whisper" => "你是一个文字润色助手，专门处理低语/气声输入。\n【重要】用户正在低语或使用气声输入，语音非常轻微模糊。\n规则：\n1. 输入可能包含大量同音错字、漏字或断句错误\n2. 请根据上下文逻辑进行智能修复和补全\n3. 添加适当的标点符号\n4. 保持原意，使文字通顺",
                _ => "你是一个文字润色助手，负责将语音识别的原始文本进行润色。"
            };
        }

        /// <summary>
        /// Clears the stored prompt so GetCustomPrompt falls back to the built-in text.
        /// </summary>
        public void ResetPromptToDefault(string mode)
        {
            SetCustomPrompt(mode, null);
        }

        /// <summary>
        /// Uses the same whitespace test as GetCustomPrompt, so it is true exactly when
        /// GetCustomPrompt would return the user's text.
        /// </summary>
        public bool HasCustomPrompt(string mode)
        {
            return mode switch
            {
                "Chat" => !string.IsNullOrWhiteSpace(_userSettings.CustomPromptChat),
                "Formal" => !string.IsNullOrWhiteSpace(_userSettings.CustomPromptFormal),
                "Translate" => !string.IsNullOrWhiteSpace(_userSettings.CustomPromptTranslate),
                "Whisper" => !string.IsNullOrWhiteSpace(_userSettings.CustomPromptWhisper),
                _ => false
            };
        }

        /// <summary>
        /// Any database failure gives an empty list rather than an exception; the limit is passed
        /// to the query as given.
        /// </summary>
        public List<HistoryRecord> GetRecentHistory(int limit = 100)
        {
            try
            {
                return AppDatabase.Instance.GetRecentHistoryAsync(limit).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return new List<HistoryRecord>();
            }
        }

        /// <summary>
        /// Stamps the record with local time; failures are swallowed, so a lost record is not
        /// reported.
        /// </summary>
        public void AddHistoryRecord(string rawText, string polishedText, string mode)
        {
            try
            {
                var record = new HistoryRecord
                {
                    OriginalText = rawText,
                    PolishedText = polishedText,
                    Mode = mode,
                    CreatedAt = DateTime.Now
                };
                AppDatabase.Instance.AddHistoryAsync(record).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the other history calls, lets database exceptions reach the caller.
        /// </summary>
        public void ClearHistory()
        {
            AppDatabase.Instance.ClearHistoryAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Mirrors the top level of appsettings.json; its sections are nullable because the file may
    /// leave them out.
    /// </summary>
    public class AppConfig
    {
        public ModelPathsConfig? ModelPaths { get; set; }
        public UserSettings? UserPreferences { get; set; }
        public CloudApiConfig? CloudApi { get; set; }
    }

    public class ModelPathsConfig
    {
        public string ASR { get; set; } = "";
        public string LLM { get; set; } = "";
    }

    /// <summary>
    /// Property names double as database keys: the first-run test in LoadUserSettingsFromDatabase
    /// looks for them by reflection, and the load and save lists spell them out by hand, so a new
    /// property needs an entry in both lists. The initial values match the loader's per-key
    /// fallbacks.
    /// </summary>
    public class UserSettings
    {
        public string DefaultMode { get; set; } = "Chat";
        public bool EnableSound { get; set; } = true;
        public bool AutoStartWithWindows { get; set; } = false;
        public string CloudProvider { get; set; } = "None";
        public string CloudApiKey { get; set; } = "";
        public string CloudEndpoint { get; set; } = "";
        public string CloudModel { get; set; } = "qwen-turbo";
        public double WhisperGain { get; set; } = 3.0;
        public bool NoiseReduction { get; set; } = false;
        public bool VoiceLockEnabled { get; set; } = false;
        public double VoiceLockThreshold { get; set; } = 0.55;
        public string? CustomPromptChat { get; set; }
        public string? CustomPromptFormal { get; set; }
        public string? CustomPromptTranslate { get; set; }
        public string? CustomPromptWhisper { get; set; }
        public bool AudioDuckingEnabled { get; set; } = true;
        public bool CaretFollowingEnabled { get; set; } = false;
        public bool TechHotwordsEnabled { get; set; } = true;
        public bool IdeAutoSwitchEnabled { get; set; } = false;
        public bool IdeSmartHintEnabled { get; set; } = true;
        public bool UseByok { get; set; } = false;
        public string ByokApiKey { get; set; } = "";
        public string ByokEndpoint { get; set; } = "";
        public string ByokModel { get; set; } = "qwen-turbo";
        public string GatewayEndpoint { get; set; } = "";
    }

    /// <summary>
    /// The file's cloud section, read only as a fallback when the user settings hold no cloud key.
    /// </summary>
    public class CloudApiConfig
    {
        public string Provider { get; set; } = "None";
        public string ApiKey { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public string Model { get; set; } = "qwen-turbo";
    }

    /// <summary>
    /// Result of GetLlmChannelConfig; ApiKey stays empty for the gateway channel.
    /// </summary>
    public class LlmChannelConfig
    {
        public LlmChannel Channel { get; set; }
        public string ApiKey { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public string Model { get; set; } = "qwen-turbo";
        
        /// <summary>
        /// GetLlmChannelConfig yields only Byok or Gateway, so the Raw label appears only when
        /// Channel is set to Raw directly.
        /// </summary>
        public string DisplayName => Channel switch
        {
            LlmChannel.Raw => "极速模式",
            LlmChannel.Gateway => "免费通道",
            LlmChannel.Byok => "自定义 API",
            _ => "未知"
        };
    }
}
