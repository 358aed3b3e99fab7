/*
 * Drives a small floating voice-input bar whose public methods restyle it for the idle, listening,
 * processing and completed stages, showing status, hint text, streamed or final text and a live
 * volume meter. The owner calls these methods from any thread: most run their body through
 * Dispatcher.Invoke, and the rest first check CheckAccess and call themselves again on the UI
 * thread. User actions (dragging, double-click, the right-click menu, the mode indicator, the
 * microphone icon and the whisper toggle) are not handled here but raised as events for the owner.
 * The current mode, programming language, hotkey labels and voice-lock flags are kept as shared
 * fields that later state changes read. The completed stage starts a 3-second timer that returns
 * the bar to idle, and the window is given a no-activate style so clicking it leaves keyboard
 * focus in the target window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SpeakWise.Models;
using SpeakWise.ViewModels;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace SpeakWise.Views;

/// <summary>
/// Floating Action Bar - Elegant, minimal voice input bar
/// </summary>
public partial class FloatingBar : Window
{
    private const int WS_EX_TRANSPARENT = 0x00000020;
    /// <summary>
    /// Win32 extended window style that stops the window from being activated when clicked;
    /// OnSourceInitialized ORs it into the existing styles.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// Index passed to GetWindowLong/SetWindowLong to read or write the extended style bits rather
    /// than the basic style.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);
    
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
    
    /// <summary>
    /// Whisper toggle state; changed by the toggle click, which raises OnWhisperModeChanged, or by
    /// the IsWhisperEnabled setter, which only updates the visual and raises nothing.
    /// </summary>
    private bool _isWhisperEnabled;
    
    // 状态颜色 - Apple 深色模式风格
    private static readonly SolidColorBrush IdleBrush = new(Color.FromRgb(58, 58, 60)); // 灰色边框
    /// <summary>
    /// UpdateStreamingText compares BorderBrush against this exact instance to tell whether the bar
    /// is listening, so SetListeningState must keep assigning this shared object and never a new
    /// brush of the same colour.
    /// </summary>
    private static readonly SolidColorBrush ListeningBrush = new(Color.FromRgb(255, 159, 10)); // 橙色边框
    private static readonly SolidColorBrush ProcessingBrush = new(Color.FromRgb(10, 132, 255)); // 蓝色边框
    private static readonly SolidColorBrush CompletedBrush = new(Color.FromRgb(48, 209, 88)); // 绿色边框
    
    // 模式图标 - 紧凑显示
    private static readonly Dictionary<SpeakMode, string> ModeIcons = new()
    {
        [SpeakMode.Raw] = "极速",
        [SpeakMode.Chat] = "聊天",
        [SpeakMode.Formal] = "正式",
        [SpeakMode.Translate] = "译文",
        [SpeakMode.Coding] = "</>"
    };
    
    /// <summary>
    /// Only shown when the mode is Coding; in every other mode UpdateModeIndicatorText ignores it.
    /// </summary>
    private ProgrammingLanguage? _currentLanguage;
    
    // 拖动
    private bool _isDragging;
    /// <summary>
    /// The grab point inside the window, not on the screen; OnMouseMove measures the pointer
    /// against it to move the window.
    /// </summary>
    private Point _dragStartPoint;
    
    // 网络状态
    private bool _isNetworkOffline;
    
    // 声纹锁状态
    private bool _isVoiceLockEnabled;
    /// <summary>
    /// Stored on every verification result, even while the lock is disabled.
    /// </summary>
    private bool _isVoiceLockVerified;
    
    // 用户拖动事件
    public event EventHandler? OnUserDragged;
    
    // 双击事件
    public event EventHandler? OnDoubleClicked;
    
    // 麦克风点击事件
    public event EventHandler? OnMicrophoneClicked;
    
    // 设置请求事件
    public event EventHandler? OnSettingsRequested;
    
    // 模式变更事件
    public event EventHandler<SpeakMode>? OnModeChanged;
    
    // 低语模式变更事件
    public event EventHandler<bool>? OnWhisperModeChanged;
    
    // 当前模式
    private SpeakMode _currentMode = SpeakMode.Chat;

    // 热键提示
    private string _toggleRecordingHotkey = "F1";
    /// <summary>
    /// Both hotkey labels only change the text of the idle and listening prompts; they start as F1
    /// and F2 until SetHotkeyHints is called.
    /// </summary>
    private string _refineSelectionHotkey = "F2";
    
    // 最小模式状态
    private bool _isMiniMode;
    /// <summary>
    /// Heights in device-independent pixels; AnimateHeight switches between NormalHeight and
    /// ExpandedHeight depending on how much text is shown.
    /// </summary>
    private const double NormalWidth = 420;
    private const double NormalHeight = 80;
    private const double ExpandedHeight = 140;
    
    // 自动收回定时器
    private DispatcherTimer? _autoCollapseTimer;

    /// <summary>
    /// Wires the mouse handlers, applies the OS-specific background and prepares the collapse timer
    /// before the first SetIdleState, so the idle prompt and hint bar are filled before the window
    /// is first shown.
    /// </summary>
    public FloatingBar()
    {
        // Must run first: ApplyCompatibilitySettings and SetIdleState use MainBorder, DisplayText
        // and other elements created from the XAML.
        InitializeComponent();
        Loaded += OnLoaded;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseRightButtonUp += OnMouseRightButtonUp;
        
        // Apply Windows compatibility settings
        ApplyCompatibilitySettings();
        
        // 初始化自动收回定时器
        InitializeAutoCollapseTimer();
        
        // 鼠标悬停事件
        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
        
        // Starts in idle, so the prompt uses the default hotkey labels until SetHotkeyHints
        // changes them.
        SetIdleState();
    }

    /// <summary>
    /// Creates a one-shot timer: SetCompletedState starts it, and every other state method stops it
    /// so a late tick cannot wipe a recording or processing view.
    /// </summary>
    private void InitializeAutoCollapseTimer()
    {
        _autoCollapseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _autoCollapseTimer.Tick += (s, e) =>
        {
            // Stopped inside the tick so the timer fires only once per completed result instead of
            // repeating every 3 seconds.
            _autoCollapseTimer.Stop();
            SetIdleState();
        };
    }

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
    }

    /// <summary>
    /// Both branches use the same dark colour and differ only in alpha: Windows 10 gets 248 and
    /// Windows 11 242, so the Windows 10 background is slightly more opaque; on other versions the
    /// XAML background stays.
    /// </summary>
    private void ApplyCompatibilitySettings()
    {
        // Adjust background opacity based on Windows version
        if (Helpers.WindowsCompatibility.IsWindows10)
        {
            MainBorder.Background = new SolidColorBrush(Color.FromArgb(248, 30, 30, 30));
            return;
        }
        if (Helpers.WindowsCompatibility.IsWindows11)
        {
            MainBorder.Background = new SolidColorBrush(Color.FromArgb(242, 30, 30, 30));
        }
    }

    /// <summary>
    /// Runs after layout so ActualWidth and ActualHeight are known. Example: on a 1920x1080 primary
    /// screen with a 420x80 bar, Left = (1920 - 420) / 2 = 750 and Top = 1080 - 80 - 120 = 880.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 默认位置：屏幕底部居中
        var screenWidth = SystemParameters.PrimaryScreenWidth;
        var screenHeight = SystemParameters.PrimaryScreenHeight;
        
        Left = (screenWidth - ActualWidth) / 2;
        Top = screenHeight - ActualHeight - 120;
    }

    /// <summary>
    /// Starts a manual drag unless the press landed on one of the clickable parts or is the second
    /// press of a double-click.
    /// </summary>
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 点击按钮时不拖动
        var source = e.OriginalSource as FrameworkElement;
        if (source != null)
        {
            // These named elements have their own click handlers; starting a drag here would
            // capture the mouse and stop those clicks from working.
            if (IsChildOf(source, "ModeIndicator") ||
                IsChildOf(source, "StatusIconBorder") ||
                IsChildOf(source, "WhisperToggleBorder"))
            {
                return;
            }
        }

        // 双击的第二次按下不算拖动，否则松开时的 OnUserDragged 会撤销双击的恢复跟随
        if (e.ClickCount > 1) return;

        // 清除动画锁定，允许手动拖动；清除后基值会回到动画前，所以先记下当前位置再写回
        double top = Top, left = Left;
        // Top and Left may still be held by an AnimateHeight animation, which would override every
        // assignment the drag makes.
        BeginAnimation(TopProperty, null);
        BeginAnimation(LeftProperty, null);
        Top = top;
        Left = left;

        _isDragging = true;
        _dragStartPoint = e.GetPosition(this);
        // Capture keeps MouseMove and MouseLeftButtonUp coming to this window even when the
        // pointer moves faster than the window and leaves it.
        CaptureMouse();
    }

    /// <summary>
    /// Because the window moves with the pointer, the grab point stays fixed in window coordinates.
    /// Example: grabbed at (50, 20), pointer now at (60, 25) inside the window, so Left grows by 10
    /// and Top by 5, which puts the grab point back under the pointer.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;

        var currentPoint = e.GetPosition(this);
        var deltaX = currentPoint.X - _dragStartPoint.X;
        var deltaY = currentPoint.Y - _dragStartPoint.Y;

        Left += deltaX;
        Top += deltaY;
    }

    /// <summary>
    /// Raises OnUserDragged only when a drag really started, so clicks on buttons and the second
    /// press of a double-click never report a move.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            _isDragging = false;
            ReleaseMouseCapture();
            // 通知拖动完成，用于保存位置
            OnUserDragged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // 点击悬浮条不抢焦点，输出目标仍是用户正在输入的窗口
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Reads the current extended style and ORs in the no-activate bit, so all other style bits
        // stay as they were.
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// Fires for any double-click on the window, including one on the buttons, since the filter in
    /// OnMouseLeftButtonDown only affects dragging.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        OnDoubleClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 检查元素是否包含指定名称的父元素
    /// </summary>
    private bool IsChildOf(FrameworkElement element, string parentName)
    {
        FrameworkElement? current = element;
        while (current != null)
        {
            // The element itself counts, so a press directly on a named element matches as well as
            // a press on one of its children.
            if (current.Name == parentName)
                return true;
            // Walks the logical Parent chain; the search ends with false once a parent is not a
            // FrameworkElement or there is no parent.
            current = current.Parent as FrameworkElement;
        }
        return false;
    }

    /// <summary>
    /// 右键菜单
    /// </summary>
    private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A new menu is built on every right-click so the check mark always follows the current
        // mode.
        var contextMenu = new ContextMenu();
        
        // 模式切换菜单
        var modeMenu = new MenuItem { Header = "切换模式" };
        // One item for each SpeakMode value in enum order, and ModeIcons is read with the indexer,
        // so every mode needs an entry there or the menu throws.
        foreach (var mode in Enum.GetValues<SpeakMode>())
        {
            var item = new MenuItem
            {
                Header = $"{ModeIcons[mode]} {GetModeName(mode)}",
                IsChecked = mode == _currentMode
            };
            // Each foreach iteration has its own mode variable, so every item switches to its own
            // mode and not to the last one in the loop.
            item.Click += (s, args) => SwitchMode(mode);
            modeMenu.Items.Add(item);
        }
        contextMenu.Items.Add(modeMenu);
        
        contextMenu.Items.Add(new Separator());

        // 设置菜单项
        var settingsItem = new MenuItem { Header = "⚙️ 设置..." };
        settingsItem.Click += (s, args) => OnSettingsRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(settingsItem);
        
        var exitItem = new MenuItem { Header = "退出" };
        // Ends the whole application, not just this window.
        exitItem.Click += (s, args) => System.Windows.Application.Current.Shutdown();
        contextMenu.Items.Add(exitItem);
        
        contextMenu.IsOpen = true;
    }

    /// <summary>
    /// Full names for the menu; any value without a case shows its enum name.
    /// </summary>
    private static string GetModeName(SpeakMode mode) => mode switch
    {
        SpeakMode.Raw => "极速模式",
        SpeakMode.Chat => "闲聊模式",
        SpeakMode.Formal => "商务模式",
        SpeakMode.Translate => "翻译模式",
        SpeakMode.Coding => "编程模式",
        _ => mode.ToString()
    };

    /// <summary>
    /// 设置网络状态（在线/离线）
    /// </summary>
    public void SetNetworkOffline(bool isOffline)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the UI thread has run the call again with the
            // same argument.
            Dispatcher.Invoke(new Action(() => SetNetworkOffline(isOffline)));
            return;
        }
        
        _isNetworkOffline = isOffline;
        NetworkWarningBorder.Visibility = isOffline ? Visibility.Visible : Visibility.Collapsed;
        
        if (isOffline)
        {
            // Only the offline case sets a colour; when going online the border is simply
            // collapsed.
            NetworkWarningBorder.Background = new SolidColorBrush(Color.FromArgb(51, 255, 159, 10));
        }
    }
    
    /// <summary>
    /// 获取当前网络状态
    /// </summary>
    public bool IsNetworkOffline => _isNetworkOffline;
    
    /// <summary>
    /// 设置声纹锁状态
    /// </summary>
    public void SetVoiceLockEnabled(bool enabled)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new Action(() => SetVoiceLockEnabled(enabled)));
            return;
        }
        
        _isVoiceLockEnabled = enabled;
        VoiceLockBorder.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        
        if (enabled)
        {
            // The neutral grey lock look; ResetVoiceLockState applies the same background, icon
            // and tooltip again.
            VoiceLockBorder.Background = new SolidColorBrush(Color.FromArgb(51, 136, 136, 136));
            VoiceLockIcon.Text = "🔒";
            VoiceLockBorder.ToolTip = "声纹锁已启用 (按住 Shift 可绕过)";
        }
    }
    
    /// <summary>
    /// 设置声纹验证状态（验证成功/失败）
    /// 注意：参数名 verified 避免与属性名冲突
    /// </summary>
    public void SetVoiceLockVerified(bool verified)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new Action(() => SetVoiceLockVerified(verified)));
            return;
        }
        
        _isVoiceLockVerified = verified;

        // The flag was stored above, but the icon only changes when the lock is shown.
        if (!_isVoiceLockEnabled) return;

        if (verified)
        {
            VoiceLockBorder.Background = new SolidColorBrush(Color.FromArgb(51, 48, 209, 88));
            VoiceLockIcon.Text = "🔓";
            VoiceLockBorder.ToolTip = "声纹验证通过";
        }
        else
        {
            VoiceLockBorder.Background = new SolidColorBrush(Color.FromArgb(51, 255, 69, 58));
            VoiceLockIcon.Text = "🔒";
            // The failure view stays until ResetVoiceLockState or a later verification changes it.
            VoiceLockBorder.ToolTip = "声纹验证失败 - 非机主声音";

            // 播放震动动画
            ShakeVoiceLockIcon();
        }
    }
    
    /// <summary>
    /// 声纹锁图标震动动画
    /// </summary>
    private void ShakeVoiceLockIcon()
    {
        // Keyframes move the lock icon left and right by 3 pixels every 50 ms and end at 0 after
        // 250 ms, so it settles back where it started.
        var shakeAnimation = new DoubleAnimationUsingKeyFrames();
        shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(50))));
        shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
        shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(-3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
        shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(3, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
        shakeAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))));
        
        var transform = new TranslateTransform();
        // A new transform is set each time, so a second failure restarts the shake from a clean
        // offset.
        VoiceLockBorder.RenderTransform = transform;
        transform.BeginAnimation(TranslateTransform.XProperty, shakeAnimation);
    }
    
    /// <summary>
    /// 重置声纹验证状态（下次录音前调用）
    /// </summary>
    public void ResetVoiceLockState()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new Action(ResetVoiceLockState));
            return;
        }
        
        // Does nothing while the lock is disabled, because the lock border is collapsed then.
        if (_isVoiceLockEnabled)
        {
            VoiceLockBorder.Background = new SolidColorBrush(Color.FromArgb(51, 136, 136, 136));
            VoiceLockIcon.Text = "🔒";
            VoiceLockBorder.ToolTip = "声纹锁已启用 (按住 Shift 可绕过)";
        }
    }

    /// <summary>
    /// 显示录音时长
    /// </summary>
    public void ShowRecordingDuration(double seconds, int maxSeconds, bool isWarning = false)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new Action(() => ShowRecordingDuration(seconds, maxSeconds, isWarning)));
            return;
        }
        
        // The cast drops the fraction, so the remaining count only goes down once a full second
        // has passed.
        var remaining = maxSeconds - (int)seconds;

        if (isWarning)
        {
            DisplayText.Text = $"录音中... (剩余 {remaining}s)";
            DisplayText.Foreground = new SolidColorBrush(Color.FromRgb(255, 159, 10)); // 橙色警告
        }
    }
    
    /// <summary>
    /// 显示录音超时提示
    /// </summary>
    public void ShowTimeoutMessage()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new Action(ShowTimeoutMessage));
            return;
        }
        
        DisplayText.Text = "录音已达最大时长，自动结束";
        DisplayText.Foreground = new SolidColorBrush(Color.FromRgb(255, 159, 10));
        
        // 3秒后恢复颜色
        Task.Delay(3000).ContinueWith(_ => Dispatcher.Invoke(() =>
        {
            DisplayText.Foreground = new SolidColorBrush(Colors.White);
        }));
    }
    
    /// <summary>
    /// 重置文字颜色
    /// </summary>
    public void ResetTextColor()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new Action(ResetTextColor));
            return;
        }
        
        DisplayText.Foreground = new SolidColorBrush(Colors.White);
    }

    /// <summary>
    /// 模式指示器点击事件
    /// </summary>
    private void ModeIndicator_Click(object sender, MouseButtonEventArgs e)
    {
        // Cycles through the modes in enum order and wraps from the last back to the first; if the
        // current mode is not in the list, IndexOf gives -1 and the first mode is chosen.
        var modes = Enum.GetValues<SpeakMode>();
        var currentIndex = Array.IndexOf(modes, _currentMode);
        var nextIndex = (currentIndex + 1) % modes.Length;
        SwitchMode(modes[nextIndex]);
    }

    /// <summary>
    /// 低语模式切换按钮点击事件
    /// </summary>
    private void WhisperToggle_Click(object sender, MouseButtonEventArgs e)
    {
        // Flips the state, repaints the toggle and then tells the owner; unlike the property
        // setter this path always raises the event.
        _isWhisperEnabled = !_isWhisperEnabled;
        UpdateWhisperToggleVisual();
        OnWhisperModeChanged?.Invoke(this, _isWhisperEnabled);
    }

    /// <summary>
    /// 更新低语模式按钮视觉状态
    /// </summary>
    private void UpdateWhisperToggleVisual()
    {
        if (_isWhisperEnabled)
        {
            // On and off differ in background and text colour; the text stays the same in both.
            WhisperToggleBorder.Background = new SolidColorBrush(Color.FromArgb(102, 255, 159, 10));
            WhisperToggleIcon.Foreground = new SolidColorBrush(Colors.White);
            WhisperToggleIcon.Text = "低语";
        }
        else
        {
            WhisperToggleBorder.Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
            WhisperToggleIcon.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            WhisperToggleIcon.Text = "低语";
        }
    }

    /// <summary>
    /// 获取或设置低语模式状态
    /// </summary>
    public bool IsWhisperEnabled
    {
        get => _isWhisperEnabled;
        set
        {
            // Repaints only on a real change and raises no event, so the owner can sync the toggle
            // without triggering its own handler.
            if (_isWhisperEnabled != value)
            {
                _isWhisperEnabled = value;
                UpdateWhisperToggleVisual();
            }
        }
    }

    /// <summary>
    /// 状态图标点击事件 - 触发麦克风录音
    /// </summary>
    private void StatusIcon_Click(object sender, MouseButtonEventArgs e)
    {
        OnMicrophoneClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 切换模式（供外部调用）
    /// </summary>
    public void SwitchMode(SpeakMode mode)
    {
        _currentMode = mode;
        UpdateModeIndicatorText();
        OnModeChanged?.Invoke(this, mode);
    }
    
    public SpeakMode CurrentMode => _currentMode;
    
    /// <summary>
    /// 设置当前编程语言
    /// </summary>
    public void SetCurrentLanguage(ProgrammingLanguage language)
    {
        // Compares ids, so a different object for the same language is ignored; if both the
        // current and new languages are null the call also returns early.
        if (_currentLanguage?.Id == language?.Id)
            return;
            
        _currentLanguage = language;
        
        // The field is set on the calling thread, and only the indicator refresh is sent to the UI
        // thread.
        Dispatcher.Invoke(() =>
        {
            UpdateModeIndicatorText();
        });
    }
    
    public ProgrammingLanguage? CurrentLanguage => _currentLanguage;

    /// <summary>
    /// 设置热键提示
    /// </summary>
    public void SetHotkeyHints(string toggleRecording, string refineSelection)
    {
        _toggleRecordingHotkey = toggleRecording;
        _refineSelectionHotkey = refineSelection;

        // 更新空闲状态的提示文字
        Dispatcher.Invoke(() =>
        {
            // Only rewrites the text while the idle prompt is showing; in other states the new
            // keys appear the next time SetIdleState runs.
            if (DisplayText.Text.Contains("开始说话"))
            {
                DisplayText.Text = $"按一下 {_toggleRecordingHotkey} 开始说话...";
                UpdateHintBar($"{_toggleRecordingHotkey} 录音 │ {_refineSelectionHotkey} 润色 │ 右键菜单");
            }
        });
    }
    
    /// <summary>
    /// 更新模式指示器文字
    /// </summary>
    private void UpdateModeIndicatorText()
    {
        // In Coding mode with a known language the indicator shows its short name as a tag, for
        // example </py> when ShortName is py; without a language it falls back to the plain </>
        // label.
        if (_currentMode == SpeakMode.Coding && _currentLanguage != null)
        {
            // 编程模式：显示语言标签
            ModeIndicator.Text = $"</{_currentLanguage.ShortName}>";
            ModeIndicator.ToolTip = $"编程模式 - {_currentLanguage.DisplayName}";
        }
        else
        {
            ModeIndicator.Text = ModeIcons[_currentMode];
            ModeIndicator.ToolTip = null;
        }
    }

    /// <summary>
    /// 关闭所有动态效果（其他状态切换前调用）
    /// </summary>
    private void StopAllEffects()
    {
        MainBorder.Effect = null;
        VolumeTrack.Visibility = Visibility.Collapsed;
        VolumeBar.Visibility = Visibility.Collapsed;
        VolumeBar.Width = 0;
    }

    /// <summary>
    /// 设置空闲状态
    /// </summary>
    public void SetIdleState()
    {
        Dispatcher.Invoke(() =>
        {
            // Stops the collapse timer, which matters when something other than the timer calls
            // this method.
            _autoCollapseTimer?.Stop();
            StopAllEffects();
            HideGhostText();
            MainBorder.BorderBrush = IdleBrush;
            DisplayText.Text = $"按一下 {_toggleRecordingHotkey} 开始说话...";
            DisplayText.Foreground = new SolidColorBrush(Colors.White);

            UpdateStatusIndicator("待机", Color.FromRgb(136, 136, 136));
            UpdateHintBar($"{_toggleRecordingHotkey} 录音 │ {_refineSelectionHotkey} 润色 │ 右键菜单");

            // Returning to NormalHeight shrinks a bar that a long result expanded.
            AnimateHeight(NormalHeight);
        });
    }

    /// <summary>
    /// 设置聆听状态
    /// </summary>
    public void SetListeningState()
    {
        Dispatcher.Invoke(() =>
        {
            _autoCollapseTimer?.Stop();
            StopAllEffects();
            HideGhostText();
            MainBorder.BorderBrush = ListeningBrush;

            // Cleared so the listening view starts empty and only streamed text from
            // UpdateStreamingText or SetGhostText appears.
            DisplayText.Text = "";
            
            VolumeBar.Fill = new SolidColorBrush(Color.FromRgb(255, 159, 10));
            VolumeTrack.Visibility = Visibility.Visible;
            VolumeBar.Visibility = Visibility.Visible;

            UpdateStatusIndicator("录音中", Color.FromRgb(255, 69, 58));
            // Listening is the only state whose hint offers Esc next to the stop key.
            UpdateHintBar($"{_toggleRecordingHotkey} 停止 │ Esc 取消");

            AnimateHeight(NormalHeight);
        });
    }

    /// <summary>
    /// 设置处理状态
    /// </summary>
    public void SetProcessingState()
    {
        SetProcessingState(null);
    }

    /// <summary>
    /// 设置处理状态（带润色前文本回显）
    /// </summary>
    public void SetProcessingState(string? rawText)
    {
        Dispatcher.Invoke(() =>
        {
            _autoCollapseTimer?.Stop();
            StopAllEffects();
            MainBorder.BorderBrush = ProcessingBrush;

            UpdateStatusIndicator("处理中", Color.FromRgb(10, 132, 255));
            UpdateHintBar("正在润色... │ Esc 取消");

            // 显示结果文本或清空
            if (!string.IsNullOrEmpty(rawText))
            {
                DisplayText.Text = rawText;
                // 有文本时扩展高度，展示更多信息
                AnimateHeight(ExpandedHeight);
            }
            else
            {
                DisplayText.Text = "";
                AnimateHeight(NormalHeight);
            }
        });
    }

    /// <summary>
    /// 设置完成状态
    /// </summary>
    public void SetCompletedState(string text)
    {
        Dispatcher.Invoke(() =>
        {
            StopAllEffects();
            HideGhostText();
            MainBorder.BorderBrush = CompletedBrush;

            DisplayText.Text = string.IsNullOrEmpty(text) ? "" : text;

            UpdateStatusIndicator("完成", Color.FromRgb(48, 209, 88));
            UpdateHintBar($"{_toggleRecordingHotkey} 重新录音");

            // 根据文本长度决定窗口高度
            if (!string.IsNullOrEmpty(text) && text.Length > 30)
            {
                AnimateHeight(ExpandedHeight);
            }
            else
            {
                AnimateHeight(NormalHeight);
            }

            // 完成状态 Bounce 动画
            PlayCompletedBounce();
            
            // 启动自动收回定时器（3秒后自动收回）
            _autoCollapseTimer?.Stop();
            _autoCollapseTimer?.Start();
        });
    }
    
    /// <summary>
    /// 完成状态弹跳动画
    /// </summary>
    private void PlayCompletedBounce()
    {
        // 确保有 ScaleTransform
        if (MainBorder.RenderTransform is not ScaleTransform)
        {
            MainBorder.RenderTransform = new ScaleTransform(1, 1);
            MainBorder.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        
        var scaleTransform = (ScaleTransform)MainBorder.RenderTransform;
        
        var bounceAnimation = new DoubleAnimationUsingKeyFrames();
        bounceAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        bounceAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.03, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
        bounceAnimation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
        
        // The same keyframes on both axes give an even 3% grow and shrink over 200 ms, ending at
        // the normal scale.
        scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, bounceAnimation);
        scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, bounceAnimation);
    }

    /// <summary>
    /// 更新提示栏
    /// </summary>
    private void UpdateHintBar(string hint)
    {
        HintBar.Visibility = Visibility.Visible;
        HintText.Text = hint;
    }

    /// <summary>
    /// 更新状态指示器
    /// </summary>
    private void UpdateStatusIndicator(string status, Color color)
    {
        StatusDot.Fill = new SolidColorBrush(color);
        StatusText.Text = status;
        StatusText.Foreground = new SolidColorBrush(color);
    }

    /// <summary>
    /// 隐藏提示栏
    /// </summary>
    private void HideHintBar()
    {
        HintBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 动画更改窗口高度
    /// </summary>
    private void AnimateHeight(double targetHeight)
    {
        var currentHeight = Height;
        var currentTop = Top;

        // Height and Top are NaN before they have been given a value, as in the constructor's
        // first SetIdleState; the height is then set directly without animating.
        if (double.IsNaN(currentHeight) || double.IsNaN(currentTop))
        {
            Height = targetHeight;
            return;
        }
        
        var deltaHeight = targetHeight - currentHeight;
        // Skips changes under 0.1 pixels so repeated calls with the same target start no new
        // animations.
        if (Math.Abs(deltaHeight) < 0.1) return;

        var heightAnimation = new DoubleAnimation(currentHeight, targetHeight, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var topAnimation = new DoubleAnimation(currentTop, currentTop - deltaHeight, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        BeginAnimation(HeightProperty, heightAnimation);
        // These animations keep holding Top and Height afterwards; OnMouseLeftButtonDown clears
        // them before a drag for that reason.
        BeginAnimation(TopProperty, topAnimation);
    }

    /// <summary>
    /// 流式文本更新（在聆听时显示ghost/dimmed文本）
    /// </summary>
    public void UpdateStreamingText(string text)
    {
        Dispatcher.Invoke(() =>
        {
            // 当处于聆听状态时显示ghost文本
            if (MainBorder.BorderBrush == ListeningBrush)
            {
                GhostText.Text = text;
                GhostText.Visibility = Visibility.Visible;
                DisplayText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // 非聆听状态，直接显示
                DisplayText.Text = text;
                DisplayText.Visibility = Visibility.Visible;
                GhostText.Visibility = Visibility.Collapsed;
            }
            
            // Scrolls to the right end so the newest words stay visible as the line grows.
            TextScrollViewer.ScrollToHorizontalOffset(TextScrollViewer.ExtentWidth);
        });
    }

    /// <summary>
    /// 设置Ghost文本（流式录音时显示）
    /// </summary>
    public void SetGhostText(string text)
    {
        Dispatcher.Invoke(() =>
        {
            GhostText.Text = text;
            GhostText.Visibility = Visibility.Visible;
            DisplayText.Visibility = Visibility.Collapsed;
            TextScrollViewer.ScrollToEnd();
        });
    }
    
    /// <summary>
    /// 用最终文本替换Ghost文本
    /// </summary>
    public void ReplaceGhostWithFinal(string finalText)
    {
        Dispatcher.Invoke(() =>
        {
            // 显示最终文本
            DisplayText.Text = finalText;
            // Starts at half opacity to match the ghost text and fades to full over 200 ms, so the
            // final text appears to firm up instead of jumping in.
            DisplayText.Opacity = 0.5;
            DisplayText.Visibility = Visibility.Visible;
            GhostText.Visibility = Visibility.Collapsed;
            GhostText.Text = "";
            
            // 渐变动画
            var fadeIn = new DoubleAnimation(0.5, 1.0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            DisplayText.BeginAnimation(OpacityProperty, fadeIn);
            
            TextScrollViewer.ScrollToEnd();
        });
    }
    
    /// <summary>
    /// 隐藏Ghost文本
    /// </summary>
    public void HideGhostText()
    {
        // Also resets DisplayText opacity to 1, undoing any half-way fade, so later states show
        // the main text at full strength.
        Dispatcher.Invoke(() =>
        {
            GhostText.Visibility = Visibility.Collapsed;
            GhostText.Text = "";
            DisplayText.Visibility = Visibility.Visible;
            DisplayText.Opacity = 1.0;
        });
    }

    /// <summary>
    /// 音量可视化更新
    /// </summary>
    public void UpdateVolume(float volume)
    {
        Dispatcher.Invoke(() =>
        {
            // Volume updates are ignored unless the bar is visible, which SetListeningState
            // arranges and StopAllEffects undoes.
            if (VolumeBar.Visibility == Visibility.Visible)
            {
                // ActualWidth is 0 before the track has been laid out; 400 is used then.
                var trackWidth = VolumeTrack.ActualWidth > 0 ? VolumeTrack.ActualWidth : 400;
                // 使用平方根曲线增强低音量灵敏度
                var scaledVolume = Math.Sqrt(Math.Clamp(volume, 0f, 1f));
                var targetWidth = trackWidth * scaledVolume;

                // No From value is set, so each 50 ms animation starts at the current animated
                // width, keeping the bar smooth under frequent updates.
                var widthAnimation = new DoubleAnimation
                {
                    To = targetWidth,
                    Duration = TimeSpan.FromMilliseconds(50),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                VolumeBar.BeginAnimation(WidthProperty, widthAnimation);
            }
        });
    }
    
    /// <summary>
    /// 获取当前显示文本（供自动插入使用）
    /// </summary>
    public string GetDisplayText()
    {
        // Runs on the UI thread and returns the value to the caller, blocking until it is read.
        return Dispatcher.Invoke(() => DisplayText.Text);
    }
    
    /// <summary>
    /// 显示临时Toast提示（用于插入失败时的文本回显）
    /// </summary>
    public void ShowToast(string message, int durationMs = 3000)
    {
        // Shows the warning in orange and, after the delay, returns to idle only if the warning is
        // still displayed; a state change during the wait leaves the newer view untouched.
        Dispatcher.Invoke(async () =>
        {
            var originalText = DisplayText.Text;
            var originalForeground = DisplayText.Foreground;
            
            // 显示提示
            DisplayText.Text = $"⚠️ {message}";
            DisplayText.Foreground = new SolidColorBrush(Color.FromRgb(255, 159, 10));
            
            // 延迟恢复
            await Task.Delay(durationMs);
            
            // 只有文本没被其他操作修改时才恢复
            if (DisplayText.Text == $"⚠️ {message}")
            {
                DisplayText.Foreground = new SolidColorBrush(Colors.White);
                SetIdleState();
            }
        });
    }
    
    /// <summary>
    /// 显示悬浮条
    /// </summary>
    public void ShowBar()
    {
        Dispatcher.Invoke(() =>
        {
            // Show makes the window visible and Activate brings it to the foreground.
            Show();
            Activate();
        });
    }
    
    /// <summary>
    /// 隐藏悬浮条
    /// </summary>
    public void HideBar()
    {
        Dispatcher.Invoke(() =>
        {
            // Only hides the window; it is not closed and can be shown again with ShowBar.
            Hide();
        });
    }
}
