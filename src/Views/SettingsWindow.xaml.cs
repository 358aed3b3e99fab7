/*
 * Loads the user settings, the decrypted BYOK key, the per-mode prompts and the hotkey bindings
 * into the controls at construction. Edits stay in the controls, _prompts and _hotkeyConfig until
 * Save_Click writes back only what differs from the stored values and then raises change events.
 * Voiceprint registration records three 3-second microphone segments with NAudio and hands them to
 * VoiceprintService. Hotkey capture rebuilds the row list with one action marked as capturing,
 * then takes the next non-modifier key from the window's PreviewKeyDown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.Wave;
using SpeakWise.Services;

namespace SpeakWise.Views;

/// <summary>
/// 设置窗口：保存时写回用户设置、大模型通道、提示词和快捷键；声纹在录制/清除时立即生效
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Prompt mode keys; the radio buttons' Tag values must match these, since PromptMode_Checked
    /// indexes _prompts with the Tag.
    /// </summary>
    private static readonly string[] PromptModes = { "Chat", "Formal", "Translate", "Whisper" };
    private const int VoiceprintSegmentCount = 3;
    private const int VoiceprintSegmentMilliseconds = 3000;

    private readonly ConfigService _configService;
    private readonly HotkeyConfigService _hotkeyConfig = new();
    private readonly VoiceprintService _voiceprint = new();
    /// <summary>
    /// Working copy of each mode's prompt, with line breaks normalised to \n; it is compared with
    /// the stored prompts only at Save.
    /// </summary>
    private readonly Dictionary<string, string> _prompts = new();
    private string _promptMode = "Chat";
    private bool _topMost;
    /// <summary>
    /// Stays false until the model finishes loading in OnLoaded, so clicking register before then
    /// reports a missing model.
    /// </summary>
    private bool _voiceprintReady;
    /// <summary>
    /// Set by any accepted capture or by a reset; it decides whether Save writes the bindings and
    /// asks App to reload them.
    /// </summary>
    private bool _hotkeysChanged;
    /// <summary>
    /// Action whose row shows the capture placeholder and receives the next key; null when nothing
    /// is being captured.
    /// </summary>
    private HotkeyAction? _capturingAction;

    public event EventHandler<bool>? OnTopMostChanged;
    public event EventHandler<bool>? OnSoundEnabledChanged;
    public event EventHandler<bool>? OnIdeAutoSwitchChanged;

    public SettingsWindow(ConfigService configService)
    {
        InitializeComponent();
        _configService = configService;

        var settings = configService.UserSettings;
        SoundCheck.IsChecked = settings.EnableSound;
        DuckingCheck.IsChecked = settings.AudioDuckingEnabled;
        CaretFollowingCheck.IsChecked = settings.CaretFollowingEnabled;
        IdeAutoSwitchCheck.IsChecked = settings.IdeAutoSwitchEnabled;
        IdeHintCheck.IsChecked = settings.IdeSmartHintEnabled;
        WhisperGainSlider.Value = settings.WhisperGain;
        ByokCheck.IsChecked = settings.UseByok;
        // The box holds the plain key, and Save compares against the decrypted value to tell
        // whether it changed.
        ByokKeyBox.Password = configService.GetDecryptedByokApiKey();
        ByokEndpointBox.Text = settings.ByokEndpoint;
        ByokModelBox.Text = settings.ByokModel;
        GatewayEndpointBox.Text = settings.GatewayEndpoint;
        VoiceLockCheck.IsChecked = settings.VoiceLockEnabled;
        VoiceLockThresholdSlider.Value = settings.VoiceLockThreshold;

        foreach (var mode in PromptModes)
            _prompts[mode] = configService.GetCustomPrompt(mode);
        // The box is filled before the Chat radio is checked. A Checked handler that stores the
        // box for the current mode therefore writes back the Chat prompt instead of an empty box.
        PromptBox.Text = _prompts[_promptMode];
        PromptChatRadio.IsChecked = true;

        _hotkeyConfig.Load();
        BuildHotkeyRows();

        Loaded += OnLoaded;
        // VoiceprintService lives as long as the window and is released on Closed, whether or not
        // Save was clicked.
        Closed += (_, _) => _voiceprint.Dispose();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Owner 在构造之后才被设置，所以置顶状态在这里读取
        _topMost = Owner?.Topmost ?? true;
        TopMostCheck.IsChecked = _topMost;

        // The model loads after the window is shown, and the status line updates once loading
        // finishes.
        _voiceprintReady = await _voiceprint.InitializeAsync(App.VoiceprintModelPath);
        UpdateVoiceprintStatus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = _configService.UserSettings;
        bool topMost = TopMostCheck.IsChecked == true;
        bool sound = SoundCheck.IsChecked == true;
        bool ideAutoSwitch = IdeAutoSwitchCheck.IsChecked == true;
        // The change flags are taken before the settings are overwritten below. Afterwards both
        // sides would be equal and no event would fire.
        bool soundChanged = sound != settings.EnableSound;
        bool ideAutoSwitchChanged = ideAutoSwitch != settings.IdeAutoSwitchEnabled;

        settings.EnableSound = sound;
        settings.AudioDuckingEnabled = DuckingCheck.IsChecked == true;
        settings.CaretFollowingEnabled = CaretFollowingCheck.IsChecked == true;
        settings.IdeAutoSwitchEnabled = ideAutoSwitch;
        settings.IdeSmartHintEnabled = IdeHintCheck.IsChecked == true;
        settings.WhisperGain = WhisperGainSlider.Value;
        settings.VoiceLockEnabled = VoiceLockCheck.IsChecked == true;
        settings.VoiceLockThreshold = VoiceLockThresholdSlider.Value;
        // Plain settings are saved in one call; BYOK, gateway and prompts below go through their
        // own ConfigService setters.
        _configService.SaveUserSettings();

        bool useByok = ByokCheck.IsChecked == true;
        string apiKey = ByokKeyBox.Password.Trim();
        string endpoint = ByokEndpointBox.Text.Trim();
        string model = ByokModelBox.Text.Trim();
        // Written only if the switch, trimmed key, endpoint or model differs, so an untouched
        // dialog does not rewrite the encrypted key.
        if (useByok != settings.UseByok || apiKey != _configService.GetDecryptedByokApiKey()
            || endpoint != settings.ByokEndpoint || model != settings.ByokModel)
        {
            _configService.SetByokConfig(useByok, apiKey, endpoint, model);
        }

        string gateway = GatewayEndpointBox.Text.Trim();
        if (gateway != settings.GatewayEndpoint)
            _configService.SetGatewayEndpoint(gateway);

        // Captures the text still in the editor, which PromptMode_Checked has not stored yet.
        StoreCurrentPrompt();
        foreach (var mode in PromptModes)
        {
            var prompt = _prompts[mode];
            if (prompt == _configService.GetCustomPrompt(mode))
                continue;
            // A blank prompt, or one equal to the built-in text, resets the mode to default
            // instead of storing a copy. For example, pressing reset and then Save returns the
            // mode to its default.
            if (string.IsNullOrWhiteSpace(prompt) || prompt == ConfigService.GetDefaultPrompt(mode))
                _configService.ResetPromptToDefault(mode);
            else
                _configService.SetCustomPrompt(mode, prompt);
        }

        if (_hotkeysChanged)
        {
            _hotkeyConfig.Save();
            ((App)Application.Current).ReloadHotkeys();
        }

        // Events fire only after everything is stored, and only for values that changed; top-most
        // is compared with the state read in OnLoaded.
        if (topMost != _topMost)
            OnTopMostChanged?.Invoke(this, topMost);
        if (soundChanged)
            OnSoundEnabledChanged?.Invoke(this, sound);
        if (ideAutoSwitchChanged)
            OnIdeAutoSwitchChanged?.Invoke(this, ideAutoSwitch);

        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    // ===== 提示词 =====

    private void StoreCurrentPrompt()
    {
        // 输入的换行是 \r\n，内置提示词用 \n，统一后才能与内置文本比较
        _prompts[_promptMode] = PromptBox.Text.Replace("\r\n", "\n");
    }

    private void PromptMode_Checked(object sender, RoutedEventArgs e)
    {
        StoreCurrentPrompt();
        // The outgoing mode's text was stored above; the new mode comes from the radio's Tag, and
        // its working copy is shown.
        _promptMode = (string)((RadioButton)sender).Tag;
        PromptBox.Text = _prompts[_promptMode];
    }

    private void ResetPrompt_Click(object sender, RoutedEventArgs e)
    {
        // Only replaces the editor text. It reaches _prompts on the next mode switch or Save,
        // where matching the default resets the stored prompt.
        PromptBox.Text = ConfigService.GetDefaultPrompt(_promptMode);
    }

    // ===== 声纹锁 =====

    private void UpdateVoiceprintStatus()
    {
        VoiceprintStatusText.Text = !_voiceprintReady ? "未找到声纹模型，无法录制机主声纹"
            : _voiceprint.HasOwnerVoiceprint ? "已注册机主声纹" : "尚未注册机主声纹";
    }

    private async void RegisterVoiceprint_Click(object sender, RoutedEventArgs e)
    {
        if (!_voiceprintReady)
        {
            MessageBox.Show(this, $"未找到声纹模型：\n{App.VoiceprintModelPath}", "声纹锁",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabled for the whole capture so a second click cannot start an overlapping recording;
        // finally re-enables it and refreshes the status even after an error.
        RegisterVoiceprintButton.IsEnabled = false;
        try
        {
            var segments = new List<float[]>();
            for (int i = 1; i <= VoiceprintSegmentCount; i++)
            {
                VoiceprintStatusText.Text = $"请自然地说一句话…（第 {i}/{VoiceprintSegmentCount} 段）";
                // Segments are recorded one after another, each awaited, so the prompt counts up
                // from 1/3 to 3/3 over about 9 seconds.
                segments.Add(await RecordSegmentAsync(VoiceprintSegmentMilliseconds));
            }

            VoiceprintStatusText.Text = "正在注册…";
            // A false result from the service shows a retry message, while exceptions from
            // recording or registering go to the catch below.
            if (!await _voiceprint.RegisterOwnerFromSegmentsAsync(segments))
                MessageBox.Show(this, "声纹注册失败，请重试", "声纹锁", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"录音失败: {ex.Message}", "声纹锁", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            RegisterVoiceprintButton.IsEnabled = true;
            UpdateVoiceprintStatus();
        }
    }

    /// <summary>
    /// 从麦克风录一段 16kHz 单声道 16 位音频，返回 float 采样（NAudio 3 的 WaveIn 即原 WaveInEvent）
    /// </summary>
    private static async Task<float[]> RecordSegmentAsync(int milliseconds)
    {
        var samples = new List<float>();
        var stopped = new TaskCompletionSource();
        // Records at 16000 Hz, 16-bit, one channel; with 100 ms buffers, DataAvailable comes about
        // ten times a second.
        using var waveIn = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100 };
        waveIn.DataAvailable += (_, e) =>
        {
            // Each two bytes form one Int16 sample scaled by 1/32768 into [-1, 1), and a trailing
            // odd byte is skipped. A 3000 ms segment gives about 48000 samples.
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                samples.Add(BitConverter.ToInt16(e.Buffer, i) / 32768f);
        };
        waveIn.RecordingStopped += (_, _) => stopped.TrySetResult();

        waveIn.StartRecording();
        await Task.Delay(milliseconds);
        waveIn.StopRecording();
        // Returns only after RecordingStopped, not right after StopRecording, so the samples are
        // copied once the device reports it has stopped.
        await stopped.Task;
        return samples.ToArray();
    }

    private void ClearVoiceprint_Click(object sender, RoutedEventArgs e)
    {
        _voiceprint.ClearOwnerVoiceprint();
        UpdateVoiceprintStatus();
    }

    // ===== 快捷键 =====

    private void BuildHotkeyRows()
    {
        // The whole list is rebuilt on every change, so the rows always reflect _hotkeyConfig and
        // _capturingAction.
        HotkeyPanel.Children.Clear();
        foreach (var action in Enum.GetValues<HotkeyAction>())
        {
            var text = action == _capturingAction ? "请按下组合键…" : _hotkeyConfig.GetBinding(action)?.ToDisplayString() ?? "";
            FrameworkElement keyElement;
            if (action == HotkeyAction.SwitchMode)
            {
                // 双击 Ctrl 不是组合键，不可录制
                keyElement = new TextBlock { Text = text, TextAlignment = TextAlignment.Center };
            }
            else
            {
                // The Tag carries the action, so CaptureHotkey_Click knows which row was clicked.
                var button = new Button { Content = text, Tag = action };
                button.Click += CaptureHotkey_Click;
                keyElement = button;
            }
            keyElement.Width = 140;
            // The key control is docked right and added first, so the action name added last fills
            // the rest of the DockPanel.
            DockPanel.SetDock(keyElement, Dock.Right);

            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(keyElement);
            row.Children.Add(new TextBlock
            {
                Text = HotkeyConfigService.GetActionDisplayName(action),
                VerticalAlignment = VerticalAlignment.Center
            });
            HotkeyPanel.Children.Add(row);
        }
    }

    private void CaptureHotkey_Click(object sender, RoutedEventArgs e)
    {
        _capturingAction = (HotkeyAction)((Button)sender).Tag;
        BuildHotkeyRows();
        // 被点击的按钮已被移除，让窗口接住键盘焦点以收到下一次按键
        Focus();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Outside capture, keys pass through untouched.
        if (_capturingAction is not HotkeyAction action)
            return;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier key alone does not end the capture; it waits for the key pressed together
        // with the modifiers.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }
        // Marked handled so the key does not also reach the focused control.
        e.Handled = true;

        // Held modifiers are read from the keyboard state at the moment of the key press and
        // mapped to HotkeyService flags; a key pressed alone gets MOD_NONE.
        var modifiers = HotkeyService.MOD_NONE;
        var pressed = Keyboard.Modifiers;
        if (pressed.HasFlag(ModifierKeys.Control)) modifiers |= HotkeyService.MOD_CONTROL;
        if (pressed.HasFlag(ModifierKeys.Alt)) modifiers |= HotkeyService.MOD_ALT;
        if (pressed.HasFlag(ModifierKeys.Shift)) modifiers |= HotkeyService.MOD_SHIFT;
        if (pressed.HasFlag(ModifierKeys.Windows)) modifiers |= HotkeyService.MOD_WIN;

        // The WPF Key is converted to a virtual-key code, and the display name is then filled in
        // from the binding itself.
        var binding = new HotkeyBinding((uint)KeyInterop.VirtualKeyFromKey(key), modifiers, "");
        binding.DisplayName = binding.ToDisplayString();

        // Capture ends whether or not the binding is accepted.
        _capturingAction = null;
        // SetBinding returns false for a refused binding. A message is shown only when
        // CheckConflict names another action holding it; otherwise the refusal is silent.
        if (_hotkeyConfig.SetBinding(action, binding))
        {
            _hotkeysChanged = true;
        }
        else if (_hotkeyConfig.CheckConflict(binding, action) is HotkeyAction holder)
        {
            MessageBox.Show(this, $"{binding.ToDisplayString()} 已被「{HotkeyConfigService.GetActionDisplayName(holder)}」使用",
                            "快捷键冲突", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Rebuilding replaces the placeholder with the stored binding, old or new.
        BuildHotkeyRows();
    }

    private void ResetHotkeys_Click(object sender, RoutedEventArgs e)
    {
        // Resets only the in-memory bindings; nothing is written until Save.
        _hotkeyConfig.ResetToDefault();
        _capturingAction = null;
        _hotkeysChanged = true;
        BuildHotkeyRows();
    }
}
