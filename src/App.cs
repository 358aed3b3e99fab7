/*
 * Runs the desktop dictation app: at startup it loads settings and shows the floating bar, and
 * once the bar has a window handle it builds the hotkey, speech recognition, text input and helper
 * services and wires their events back to the UI thread. Dictation is a state machine on the view
 * model's CurrentState: the toggle hotkey or a microphone click moves Idle or Completed to
 * Listening, and a second press or the end of speech moves Listening on to output, after which a
 * short pause returns it to Idle. Recognised text is sent through the language model service and
 * typed into the window that was in front when recording began. Other modes load that service on
 * first use, while Raw mode uses it only if it already exists. When typing is not possible, the
 * text goes to the clipboard. Escape cancels listening or processing, the redo key undoes the last
 * output and records again, and the refine key polishes the selected text in place.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using SpeakWise.Services;
using SpeakWise.Views;
using SpeakWise.ViewModels;

namespace SpeakWise
{
    public class App : Application
    {
        /// <summary>
        /// Each service field stays null until its initializer runs, and a failing optional service
        /// can leave it null for good, so handlers reach these fields through null checks or the
        /// null-conditional operator.
        /// </summary>
        private FloatingBar? _floatingBar;
        private HotkeyService? _hotkeyService;
        private SherpaAsrService? _asrService;
        private ILlmService? _llmService;
        private LlmStrategyService? _llmStrategy;
        private InputService? _inputService;
        private ConfigService? _configService;
        private SoundService? _soundService;
        private MainViewModel? _viewModel;
        private MemoryWatchdog? _memoryWatchdog;
        private UndoService? _undoService;
        private HistoryService? _historyService;
        private AudioDuckingService? _audioDuckingService;
        private WhisperModeService? _whisperModeService;
        private NetworkMonitorService? _networkMonitor;
        private IdeDetectionService? _ideDetection;
        private QwenCloudService? _qwenService;
        private HotwordsService? _hotwordsService;
        private HotkeyConfigService? _hotkeyConfigService;
        private VoiceprintService? _voiceprintService;
        private VoiceGateService? _voiceGateService;
        private RecordingTimeoutService? _recordingTimeout;
        private CaretTrackingService? _caretTracking;
        /// <summary>
        /// _llmLoadRequested lets InitializeLlmServiceAsync build the model service only once; the
        /// memory handlers clear it after unloading so the next dictation loads again.
        /// _llmLoadFailed is set only when that load throws and nothing in this class clears it, so
        /// afterwards EnsureLlmLoadedAsync gives up at once.
        /// </summary>
        private bool _llmLoadRequested = false;
        private bool _llmLoadFailed = false;
        /// <summary>
        /// Recreated for each dictation that goes to the model and cancelled either by Escape or by
        /// its own timer; ProcessSpeechAsync tells the two apart by the state left behind, because
        /// Escape sets Idle and the timer does not.
        /// </summary>
        private System.Threading.CancellationTokenSource? _processingCts;
        private const int ProcessingTimeoutSeconds = 60;

        /// <summary>
        /// Model folders are resolved against the executable's directory rather than the working
        /// directory, so the app finds them however it is launched.
        /// </summary>
        private static string AsrModelDir => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "ASR");
        private static string LlmModelDir => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "LLM");
        public static string VoiceprintModelPath => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "Voiceprint", "voiceprint.onnx");

        /// <summary>
        /// Order matters here: settings load before the view model takes its default mode, and the
        /// SourceInitialized handler is attached before Show, because Show creates the window
        /// handle and raises that event. If it were attached later, it would never run and no
        /// hotkey or ASR service would exist.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // 优化 GC 设置以提高性能
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
            
            // 启动优化器 - 必须最先启动
            Helpers.StartupOptimizer.Start();

            // On an unsupported system the app shuts down before any window or service exists;
            // CheckSystemCompatibility has already shown the reason.
            if (!CheckSystemCompatibility()) { Shutdown(); return; }
            Helpers.StartupOptimizer.Mark("系统兼容性检查");

            _configService = new ConfigService();
            _configService.Load();
            Helpers.StartupOptimizer.Mark("配置加载");

            _viewModel = new MainViewModel();
            // The mode saved in settings becomes the starting mode and is pushed to the bar once
            // it has been created.
            _viewModel.CurrentMode = _configService.GetDefaultMode();

            _floatingBar = new FloatingBar();
            Helpers.StartupOptimizer.Mark("窗口创建");
            
            _floatingBar.SwitchMode(_viewModel.CurrentMode);

            // 窗口句柄创建后立即初始化热键和ASR
            _floatingBar.SourceInitialized += (s, args) =>
            {
                // Runs on the UI thread as soon as the bar's HWND exists. Hotkeys need that
                // handle, and the ASR service must come before the whisper mode service, which
                // hooks itself into ASR only if ASR already exists. A throw from any step skips
                // all later steps and shows a single error box.
                try
                {
                    InitializeHotkeys(); // 热键立即初始化
                    Helpers.StartupOptimizer.Mark("快捷键注册");
                    InitializeAsrService(); // ASR也立即初始化
                    Helpers.StartupOptimizer.Mark("ASR 服务");
                    InitializeInputService();
                    InitializeSoundService();
                    InitializeHistoryService();
                    InitializeAudioDuckingService();
                    InitializeWhisperModeService();
                    InitializeNetworkMonitor();
                    InitializeIdeDetection();
                    ApplyCaretFollowing();
                    
                    // 延迟初始化内存监控和 JIT 预热（不影响启动速度）
                    Helpers.StartupOptimizer.DeferredInit(() =>
                    {
                        InitializeMemoryWatchdog();
                        Helpers.StartupOptimizer.Mark("内存监控");
                        
                        // JIT 预热
                        Helpers.StartupOptimizer.WarmupJit();
                        
                        // 打印启动报告
                        Helpers.StartupOptimizer.PrintReport();
                    }, 1000);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"初始化出错: {ex.Message}", "言之 - 错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // Show creates the window handle, so the SourceInitialized handler above runs during
            // this call.
            _floatingBar.Show();
            Helpers.StartupOptimizer.Mark("窗口显示");

            // Mode changes from the bar are stored as the default mode, which the next OnStartup
            // reads back through GetDefaultMode.
            _floatingBar.OnModeChanged += (s, mode) =>
            {
                _viewModel.CurrentMode = mode;
                _configService?.SetDefaultMode(mode);
            };

            // Whisper mode is mirrored into the view model and, when that service was created,
            // into the whisper mode service that ASR and the cloud model service were given.
            _floatingBar.OnWhisperModeChanged += (s, isEnabled) =>
            {
                _viewModel.IsWhisperMode = isEnabled;
                if (_whisperModeService != null)
                {
                    _whisperModeService.IsEnabled = isEnabled;
                }
            };

            // A microphone click takes the same path as the toggle hotkey, including its debounce.
            _floatingBar.OnMicrophoneClicked += (s, e) =>
            {
                OnF1Pressed();
            };

            _floatingBar.OnSettingsRequested += (s, e) =>
            {
                OpenSettingsWindow();
            };
        }

        /// <summary>
        /// Shows settings modally. Three options take effect live through events while the dialog
        /// is open; everything else is applied by ApplyChangedSettings after it closes. That is
        /// followed by a background re-initialization of the LLM strategy, but only once the
        /// strategy has been created by a first model load.
        /// </summary>
        private void OpenSettingsWindow()
        {
            if (_configService == null)
            {
                return;
            }

            try
            {
                // With the bar as owner, the dialog stays above the bar and is tied to its
                // lifetime.
                var settingsWindow = new SettingsWindow(_configService)
                {
                    Owner = _floatingBar
                };

                settingsWindow.OnTopMostChanged += (s, isTopMost) =>
                {
                    if (_floatingBar != null)
                    {
                        _floatingBar.Topmost = isTopMost;
                    }
                };

                settingsWindow.OnSoundEnabledChanged += (s, isEnabled) =>
                {
                    _configService?.SetSoundEnabled(isEnabled);
                    if (_soundService != null)
                    {
                        _soundService.IsMuted = !isEnabled;
                    }
                };

                settingsWindow.OnIdeAutoSwitchChanged += (s, isEnabled) =>
                {
                    if (_ideDetection != null)
                    {
                        _ideDetection.AutoSwitchEnabled = isEnabled;
                    }
                };

                // ShowDialog blocks until the window closes, so the lines below run only after the
                // user is done with settings.
                settingsWindow.ShowDialog();
                ApplyChangedSettings();

                // 配置可能已更改，重新初始化 LLM 策略服务
                if (_llmStrategy != null)
                {
                    // InitializeAsync runs on a thread-pool thread. The bar is reset only through
                    // the dispatcher and only if the app is still Idle, so a dictation begun
                    // during re-initialization keeps its display.
                    Task.Run(async () =>
                    {
                        await _llmStrategy.InitializeAsync();
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (_viewModel?.CurrentState == AppState.Idle)
                            {
                                _floatingBar?.SetIdleState();
                            }
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开设置窗口: {ex.Message}\n\n详情: {ex}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 设置窗口关闭后，让运行中的服务使用新设置
        /// </summary>
        private async void ApplyChangedSettings()
        {
            // Called without await: everything up to the voiceprint reload runs before
            // OpenSettingsWindow continues, and the reload finishes later. _configService is
            // non-null here because OpenSettingsWindow returns early otherwise.
            var settings = _configService!.UserSettings;
            if (_audioDuckingService != null)
            {
                _audioDuckingService.IsEnabled = settings.AudioDuckingEnabled;
            }
            if (_ideDetection != null)
            {
                _ideDetection.SmartHintEnabled = settings.IdeSmartHintEnabled;
            }
            _whisperModeService?.UpdateGain((float)settings.WhisperGain);
            ApplyCaretFollowing();

            // Voice lock settings apply only when both voice services exist, and those are created
            // only after the ASR service starts.
            if (_voiceGateService != null && _voiceprintService != null)
            {
                _voiceGateService.IsEnabled = settings.VoiceLockEnabled;
                _voiceprintService.Threshold = (float)settings.VoiceLockThreshold;
                _floatingBar?.SetVoiceLockEnabled(settings.VoiceLockEnabled);
                // 设置窗口可能重新注册或清除了机主声纹
                if (_voiceprintService.IsInitialized && !await _voiceprintService.LoadOwnerVoiceprintAsync())
                {
                    _voiceprintService.ClearOwnerVoiceprint();
                }
            }
        }

        /// <summary>
        /// Binds the hotkey service to the bar's window, so it must run from SourceInitialized. The
        /// event subscriptions below happen only here, while the key bindings themselves come from
        /// RegisterHotkeysFromConfig.
        /// </summary>
        private void InitializeHotkeys()
        {
            if (_floatingBar == null) return;
            // WindowInteropHelper.Handle is zero until the window has been created, which is why
            // this runs only after SourceInitialized.
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(_floatingBar).Handle;

            _hotkeyService = new HotkeyService();
            _hotkeyService.Initialize(hwnd);
            // 快捷键将从 HotkeyConfigService 加载并注册

            _hotkeyConfigService = new HotkeyConfigService();
            _hotkeyConfigService.Load();
            
            _hotkeyConfigService.OnHotkeyChanged += (s, args) =>
            {
            };

            RegisterHotkeysFromConfig();

            // 只订阅一次：ReloadHotkeys 会再次调用 RegisterHotkeysFromConfig
            _hotkeyService.OnCancelKeyPressed += (s, e) =>
            {
                OnEscapePressed();
            };
            _hotkeyService.OnRefineKeyPressed += (s, e) =>
            {
                OnF2RefinePressed();
            };

            // These two handlers marshal onto the UI thread before touching the bar or the state
            // machine; the cancel and refine handlers above call straight through.
            _hotkeyService.OnCapsLockLongPress += (s, e) =>
            {
                Dispatcher.Invoke(() => OnF1Pressed());
            };

            // Double Ctrl steps to the next SpeakMode in declaration order, wrapping at the end,
            // and plays the mode change sound.
            _hotkeyService.OnDoubleCtrl += (s, e) =>
            {
                Dispatcher.Invoke(() =>
                {
                    _floatingBar?.SwitchMode(GetNextMode());
                    _soundService?.PlayModeChangeSound();
                });
            };
        }

        /// <summary>
        /// A binding whose Key is 0 counts as unbound and is skipped. Only the toggle and redo
        /// actions are registered through RegisterHotkey; cancel and refine are handed to the
        /// service as a key plus a predicate that decides, at each press, whether the app takes the
        /// key.
        /// </summary>
        private void RegisterHotkeysFromConfig()
        {
            if (_hotkeyService == null || _hotkeyConfigService == null)
            {
                return;
            }

            var f1Binding = _hotkeyConfigService.GetBinding(HotkeyAction.ToggleRecording);
            if (f1Binding != null && f1Binding.Key != 0)
            {
                bool registered = _hotkeyService.RegisterHotkey(HotkeyIds.F1_Activate, f1Binding.Key, f1Binding.Modifiers, OnF1Pressed);
                if (!registered)
                {
                    // The Ctrl+F1 fallback is tried only when the failed binding is plain F1 with
                    // no modifiers; any other binding that fails to register stays unregistered
                    // without a message.
                    if (f1Binding.Key == VirtualKeys.VK_F1 && f1Binding.Modifiers == 0)
                    {
                        bool fallbackRegistered = _hotkeyService.RegisterHotkey(HotkeyIds.F1_Activate, VirtualKeys.VK_F1, HotkeyService.MOD_CONTROL, OnF1Pressed);
                        if (fallbackRegistered)
                        {
                            MessageBox.Show("F1 被占用，已改用 Ctrl+F1 作为快捷键", "言之",
                                            MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show("快捷键注册失败，请使用鼠标点击麦克风图标操作。", "言之",
                                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }

            var escapeBinding = _hotkeyConfigService.GetBinding(HotkeyAction.Cancel);
            if (escapeBinding != null && escapeBinding.Key != 0)
            {
                // The predicate is true only while Listening or Processing, the two states
                // OnEscapePressed acts on, so in every other state the key is left to other
                // applications.
                _hotkeyService.SetCancelKeyInterceptCheck(escapeBinding.Key, escapeBinding.Modifiers, () =>
                    _viewModel?.CurrentState == AppState.Listening || _viewModel?.CurrentState == AppState.Processing);
            }

            var ctrlShiftZBinding = _hotkeyConfigService.GetBinding(HotkeyAction.RedoRecording);
            if (ctrlShiftZBinding != null && ctrlShiftZBinding.Key != 0)
            {
                _hotkeyService.RegisterHotkey(HotkeyIds.CtrlShiftZ_Redo, ctrlShiftZBinding.Key, ctrlShiftZBinding.Modifiers, OnCtrlShiftZPressed);
            }

            var f2Binding = _hotkeyConfigService.GetBinding(HotkeyAction.RefineSelection);
            if (f2Binding != null && f2Binding.Key != 0)
            {
                // ShouldInterceptRefineKey is evaluated per press, so changes in state or
                // foreground window count without registering again.
                _hotkeyService.SetRefineKeyInterceptCheck(f2Binding.Key, f2Binding.Modifiers, ShouldInterceptRefineKey);
            }

            // The hints are refreshed on every registration, so a reload also updates the key
            // labels on the bar.
            UpdateFloatingBarHints();
        }

        /// <summary>
        /// Does nothing until InitializeHotkeys has created the hotkey service. Everything is
        /// unregistered before the bindings are reloaded and registered again, so a removed binding
        /// does not linger, and the event subscriptions from InitializeHotkeys are left alone, so
        /// their handlers do not double.
        /// </summary>
        public void ReloadHotkeys()
        {
            if (_hotkeyService == null)
            {
                return;
            }

            _hotkeyService.UnregisterAllHotkeys();
            _hotkeyConfigService?.Load();
            RegisterHotkeysFromConfig();
        }

        /// <summary>
        /// Falls back to the labels F1 and F2 when an action has no binding object.
        /// </summary>
        private void UpdateFloatingBarHints()
        {
            if (_floatingBar == null || _hotkeyConfigService == null)
            {
                return;
            }

            var f1Binding = _hotkeyConfigService.GetBinding(HotkeyAction.ToggleRecording);
            var f2Binding = _hotkeyConfigService.GetBinding(HotkeyAction.RefineSelection);

            string f1Text = f1Binding?.ToDisplayString() ?? "F1";
            string f2Text = f2Binding?.ToDisplayString() ?? "F2";

            _floatingBar.SetHotkeyHints(f1Text, f2Text);
        }

        /// <summary>
        /// If the model directory does not exist, it is created, a warning is shown and _asrService
        /// stays null; the same happens when the encoder file is absent, which is the only file
        /// checked here. A null _asrService later makes StartRecording show the same warning. Voice
        /// lock and recording timeout attach to the ASR service, so they are set up only after it
        /// has initialized.
        /// </summary>
        private void InitializeAsrService()
        {
            try
            {
                if (!System.IO.Directory.Exists(AsrModelDir))
                {
                    System.IO.Directory.CreateDirectory(AsrModelDir);
                    ShowAsrModelMissingWarning();
                    return;
                }

                string encoderPath = System.IO.Path.Combine(AsrModelDir, "encoder.int8.onnx");
                if (!System.IO.File.Exists(encoderPath))
                {
                    ShowAsrModelMissingWarning();
                    return;
                }

                _asrService = new SherpaAsrService(AsrModelDir);

                // Partial results update both RecognizedText and the streaming display, while the
                // final result only replaces RecognizedText, the value ProcessSpeechAsync later
                // reads.
                _asrService.OnPartialResult += (s, text) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _viewModel!.RecognizedText = text;
                        _floatingBar?.UpdateStreamingText(text);
                    });
                };

                _asrService.OnFinalResult += (s, text) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _viewModel!.RecognizedText = text;
                    });
                };

                // End of speech starts processing only while still Listening, so a late event
                // after Escape has returned to Idle does nothing.
                _asrService.OnSpeechEnd += (s, e) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (_viewModel!.CurrentState == AppState.Listening)
                        {
                            OnSpeechEnded();
                        }
                    });
                };

                _asrService.OnVolumeChanged += (s, volume) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _floatingBar?.UpdateVolume(volume);
                    });
                };

                _asrService.Initialize();
                InitializeHotwordsService();
                InitializeVoiceLock();
                InitializeRecordingTimeout();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ASR 服务初始化失败: {ex.Message}", "言之", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Everything before the await runs synchronously inside InitializeAsrService; the
        /// voiceprint model then loads in the background, so the gate is attached to ASR before
        /// that model is ready.
        /// </summary>
        private async void InitializeVoiceLock()
        {
            var settings = _configService!.UserSettings;
            _voiceprintService = new VoiceprintService { Threshold = (float)settings.VoiceLockThreshold };
            _voiceGateService = new VoiceGateService(_voiceprintService) { IsEnabled = settings.VoiceLockEnabled };
            _asrService!.SetVoiceGateService(_voiceGateService);
            _floatingBar?.SetVoiceLockEnabled(settings.VoiceLockEnabled);

            _asrService.OnVoiceGateResult += (s, result) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A rejected speaker empties RecognizedText, so when processing runs it finds
                    // no text and returns to Idle without output.
                    if (!result.IsAllowed)
                    {
                        // 非机主声音：本轮录音作废
                        _viewModel!.RecognizedText = string.Empty;
                    }
                    _floatingBar?.SetVoiceLockVerified(result.IsAllowed);
                });
            };

            await _voiceprintService.InitializeAsync(VoiceprintModelPath);
        }

        private void InitializeRecordingTimeout()
        {
            _recordingTimeout = new RecordingTimeoutService();
            _asrService!.SetTimeoutService(_recordingTimeout);

            // The warning flag is on once the remaining seconds fall to WarningSeconds or below;
            // with a maximum of 60 and a warning window of 10, every update from second 50 on is
            // flagged. At the timeout this handler only shows a message, and stopping the
            // recording is left to the service.
            _recordingTimeout.OnDurationUpdated += (s, seconds) =>
            {
                int max = _recordingTimeout.MaxDurationSeconds;
                _floatingBar?.ShowRecordingDuration(seconds, max, max - seconds <= RecordingTimeoutService.WarningSeconds);
            };
            _recordingTimeout.OnTimeout += (s, e) => _floatingBar?.ShowTimeoutMessage();
        }

        /// <summary>
        /// 按设置开启或关闭悬浮条跟随光标
        /// </summary>
        private void ApplyCaretFollowing()
        {
            // Can be called repeatedly: the tracking service and its three subscriptions are
            // created once, and later calls only start or stop tracking according to the current
            // setting. A missing config counts as disabled, because the null-conditional result is
            // not true.
            if (_floatingBar == null) return;

            if (_configService?.UserSettings.CaretFollowingEnabled != true)
            {
                _caretTracking?.StopTracking();
                return;
            }

            if (_caretTracking == null)
            {
                _caretTracking = new CaretTrackingService();
                _caretTracking.CaretPositionChanged += (s, caretPos) =>
                {
                    // 光标是物理像素，窗口位置是设备无关单位
                    var source = PresentationSource.FromVisual(_floatingBar);
                    // If the bar has no presentation source yet, the caret point is used without
                    // conversion.
                    if (source?.CompositionTarget != null)
                        caretPos = source.CompositionTarget.TransformFromDevice.Transform(caretPos);
                    var barSize = new Size(_floatingBar.ActualWidth, _floatingBar.ActualHeight);
                    // The position comes from the bar's current rendered size and the primary
                    // screen's work area.
                    var position = _caretTracking.CalculateFloatingBarPosition(caretPos, barSize, SystemParameters.WorkArea);
                    // 高度动画会锁住 Top，先清除
                    _floatingBar.BeginAnimation(Window.TopProperty, null);
                    _floatingBar.BeginAnimation(Window.LeftProperty, null);
                    _floatingBar.Left = position.X;
                    _floatingBar.Top = position.Y;
                };
                // A drag is reported to the tracker through OnUserDragged, and a double-click
                // calls ResumeFollowing.
                _floatingBar.OnUserDragged += (s, e) => _caretTracking.OnUserDragged();
                _floatingBar.OnDoubleClicked += (s, e) => _caretTracking.ResumeFollowing();
            }
            _caretTracking.StartTracking();
        }

        /// <summary>
        /// If the hotwords service cannot be built, the field stays null and language switches and
        /// hotword counts skip it.
        /// </summary>
        private void InitializeHotwordsService()
        {
            try
            {
                _hotwordsService = new HotwordsService();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The undo service is built on the same input service that types the output; its redo
        /// request re-enters the toggle path on the UI thread.
        /// </summary>
        private void InitializeInputService()
        {
            _inputService = new InputService();

            _undoService = new UndoService(_inputService);
            _undoService.OnRedoRecordingRequested += (s, e) =>
            {
                Dispatcher.Invoke(() => OnF1Pressed());
            };

            // When the input service reports a window change with text still remaining, that text
            // is put on the clipboard and the bar says so.
            _inputService.OnForegroundWindowChanged += (s, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrEmpty(args.RemainingText))
                    {
                        System.Windows.Clipboard.SetText(args.RemainingText);
                        _floatingBar?.UpdateStreamingText("⚠️ 窗口切换，文本已复制到剪贴板");
                    }
                });
            };
        }

        private bool CheckSystemCompatibility()
        {
            if (!Helpers.WindowsCompatibility.CheckMinimumRequirements())
            {
                var message = "言之 需要 Windows 10 1809 或更高版本。\n\n当前系统: " +
                             Helpers.WindowsCompatibility.GetVersionString() +
                             "\n\n请升级 Windows 后重试。";
                MessageBox.Show(message, "言之 - 系统不兼容", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        private void InitializeSoundService()
        {
            _soundService = new SoundService();
            // Sound is on by default: a missing config or EnableSound set to true leaves the
            // service unmuted.
            _soundService.IsMuted = !(_configService?.UserSettings.EnableSound ?? true);
        }

        /// <summary>
        /// The await hands control back to the startup handler, so the remaining services
        /// initialize while history loads.
        /// </summary>
        private async void InitializeHistoryService()
        {
            try
            {
                _historyService = new HistoryService();
                await _historyService.InitializeAsync();
            }
            catch (Exception)
            {
            }
        }

        private void InitializeAudioDuckingService()
        {
            try
            {
                // Ducking is on unless settings turn it off and uses Mute mode; StartRecording
                // starts it, and the recording and processing paths stop it again when they
                // finish.
                _audioDuckingService = new AudioDuckingService
                {
                    IsEnabled = _configService?.UserSettings.AudioDuckingEnabled ?? true,
                    Mode = DuckingMode.Mute
                };
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Needs the config service; the same instance is later given to the cloud model service
        /// when InitializeLlmServiceAsync creates it.
        /// </summary>
        private void InitializeWhisperModeService()
        {
            try
            {
                if (_configService != null)
                {
                    _whisperModeService = new WhisperModeService(_configService);
                    _asrService?.SetWhisperModeService(_whisperModeService);
                }
            }
            catch (Exception)
            {
            }
        }

        private void InitializeNetworkMonitor()
        {
            try
            {
                _networkMonitor = new NetworkMonitorService();
                _networkMonitor.NetworkStatusChanged += OnNetworkStatusChanged;
                _networkMonitor.StartMonitoring();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the bar's offline flag and the LLM strategy follow the network state. Until the
        /// first model load creates _llmStrategy, the call is skipped, and
        /// InitializeLlmServiceAsync reads IsOnline at creation instead.
        /// </summary>
        private void OnNetworkStatusChanged(object? sender, bool isOnline)
        {
            Dispatcher.Invoke(() =>
            {
                _floatingBar?.SetNetworkOffline(!isOnline);

                if (!isOnline)
                {
                    _llmStrategy?.SetOfflineMode(true);
                    _floatingBar?.ShowToast("", 3000);
                }
                else
                {
                    _llmStrategy?.SetOfflineMode(false);
                    _floatingBar?.ShowToast("", 2000);
                }
            });
        }

        /// <summary>
        /// With no config, IDE auto-switch defaults to off and the smart hint to on.
        /// </summary>
        private void InitializeIdeDetection()
        {
            try
            {
                _ideDetection = new IdeDetectionService
                {
                    AutoSwitchEnabled = _configService?.UserSettings.IdeAutoSwitchEnabled ?? false,
                    SmartHintEnabled = _configService?.UserSettings.IdeSmartHintEnabled ?? true
                };

                _ideDetection.IdeDetected += OnIdeDetected;
                _ideDetection.IdeLeft += OnIdeLeft;
                _ideDetection.LanguageChanged += OnLanguageChanged;

                _ideDetection.StartMonitoring();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Auto-switch wins over the hint: when both are set, only the switch to Coding runs, and
        /// it does nothing if Coding is already active.
        /// </summary>
        private void OnIdeDetected(object? sender, IdeDetectedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (e.ShouldAutoSwitch && _viewModel != null && _floatingBar != null)
                {
                    if (_viewModel.CurrentMode != SpeakMode.Coding)
                    {
                        _viewModel.CurrentMode = SpeakMode.Coding;
                        _floatingBar.SwitchMode(SpeakMode.Coding);

                        string message = $"已切换至编程模式 ({e.IdeName})";
                        _floatingBar.ShowToast(message, 2000);
                    }
                }
                else if (e.ShouldShowHint && _floatingBar != null)
                {
                    string message = $"检测到 {e.IdeName}，可切换至编程模式";
                    _floatingBar.ShowToast(message, 3000);
                }
            });
        }

        private void OnIdeLeft(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// The new language, which may be null, goes to hotwords, the cloud model service, the view
        /// model and the bar. SwitchLanguage runs before LanguageHotwordsCount is read, so the
        /// count refers to the new language, and the toast appears only for a non-null language in
        /// Coding mode with at least one hotword.
        /// </summary>
        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                var newLang = e.NewLanguage;
                string langName = newLang?.DisplayName ?? "未知";

                _hotwordsService?.SwitchLanguage(newLang);
                _qwenService?.SetCurrentLanguage(newLang);

                if (_viewModel != null)
                {
                    _viewModel.CurrentLanguage = newLang;
                }

                _floatingBar?.SetCurrentLanguage(newLang);

                if (newLang != null && _floatingBar != null)
                {
                    if (_viewModel?.CurrentMode == SpeakMode.Coding)
                    {
                        int count = _hotwordsService?.LanguageHotwordsCount ?? 0;
                        if (count > 0)
                        {
                            string message = $"切换至 {langName}，已加载 {count} 个专属热词";
                            _floatingBar.ShowToast(message, 2000);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Three escalating handlers: a warning only shows the process memory figure; critical
        /// unloads a loaded model and clears _llmLoadRequested so the next dictation loads it
        /// again; panic does the same and also forces Raw mode, which outputs the raw text when the
        /// model call fails.
        /// </summary>
        private void InitializeMemoryWatchdog()
        {
            _memoryWatchdog = new MemoryWatchdog(_llmService);

            _memoryWatchdog.OnMemoryWarning += (s, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    _floatingBar?.UpdateStreamingText($"⚠️ 内存: {args.ProcessMemoryMB} MB");
                });
            };

            _memoryWatchdog.OnMemoryCritical += async (s, args) =>
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    _floatingBar?.UpdateStreamingText("⚠️ 内存不足，卸载AI模型...");
                    
                    if (_llmService != null && _llmService.IsModelLoaded)
                    {
                        await _llmService.UnloadModelAsync();
                        // 下次口述时重新加载
                        _llmLoadRequested = false;
                        MemoryWatchdog.ForceGarbageCollection();
                    }
                });
            };

            _memoryWatchdog.OnMemoryPanic += (s, args) =>
            {
                Dispatcher.InvokeAsync(async () =>
                {
                    if (_llmService != null && _llmService.IsModelLoaded)
                    {
                        await _llmService.UnloadModelAsync();
                        _llmLoadRequested = false;
                    }
                    
                    _viewModel!.CurrentMode = SpeakMode.Raw;
                    _floatingBar?.SwitchMode(SpeakMode.Raw);
                    
                    MemoryWatchdog.ForceGarbageCollection();
                    
                    MessageBox.Show("系统内存紧张！已自动切换到极速模式（不使用AI润色）。\n\n请关闭其他程序释放内存后，可通过双击Ctrl切换回其他模式。",
                                    "言之 - 内存保护", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            };

            _memoryWatchdog.Start();
        }

        /// <summary>
        /// Builds the cloud and gateway services, wraps them in LlmStrategyService and exposes it
        /// as _llmService. The flag is set before any await, so a second caller during loading
        /// returns at once without waiting. The current IDE language, whisper mode service and
        /// network state are copied in at creation, and later changes reach it through the language
        /// and network handlers.
        /// </summary>
        private async Task InitializeLlmServiceAsync()
        {
            if (_llmLoadRequested) return;
            _llmLoadRequested = true;

            try
            {
                var qwenService = new QwenCloudService();
                var gatewayService = new GatewayLlmService();

                _qwenService = qwenService;
                if (_ideDetection?.CurrentLanguage != null)
                {
                    qwenService.SetCurrentLanguage(_ideDetection.CurrentLanguage);
                }

                qwenService.SetWhisperModeService(_whisperModeService);

                _llmStrategy = new LlmStrategyService(qwenService, gatewayService, _configService);
                _llmService = _llmStrategy;
                if (_networkMonitor != null)
                {
                    _llmStrategy.SetOfflineMode(!_networkMonitor.IsOnline);
                }

                _llmStrategy.OnStrategyChanged += (s, strategy) =>
                {
                };

                // The reset hint is added only when more than one minute remains: with 90 seconds
                // left TotalMinutes is 1.5 and the text shows 1, while 45 seconds adds nothing.
                _llmStrategy.OnRateLimited += (s, info) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        string message = "⚠️ " + info.Message;
                        if (info.ResetTime > DateTime.Now)
                        {
                            var remaining = info.ResetTime - DateTime.Now;
                            if (remaining.TotalMinutes > 1)
                            {
                                message += $"\n约 {(int)remaining.TotalMinutes} 分钟后重置";
                            }
                        }
                        _floatingBar?.ShowToast(message, 5000);
                    });
                };

                // From 1 to 5 remaining shows the count, exactly 0 shows a longer toast, and any
                // other value shows nothing; the range is checked before marshalling, so other
                // values cost no dispatcher call.
                _llmStrategy.OnUsageUpdated += (s, remaining) =>
                {
                    if (remaining <= 5 && remaining > 0)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _floatingBar?.ShowToast($"💡 今日免费额度剩余 {remaining} 次\n配置自己的 API Key 可无限使用", 3000);
                        });
                    }
                    else if (remaining == 0)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _floatingBar?.ShowToast("", 5000);
                        });
                    }
                };

                if (_viewModel?.CurrentState == AppState.Idle)
                {
                    _floatingBar?.UpdateStreamingText("正在初始化 AI...");
                }

                // Status text appears only while Idle, so an active dictation's display is not
                // overwritten; 1.5 seconds later the bar returns to its idle look if still Idle.
                await _llmStrategy.InitializeAsync();

                Dispatcher.Invoke(() =>
                {
                    if (_viewModel?.CurrentState == AppState.Idle)
                    {
                        _floatingBar?.UpdateStreamingText("AI 就绪 (" + _llmStrategy.CurrentStrategy + ")");
                    }
                });

                await Task.Delay(1500);
                Dispatcher.Invoke(() =>
                {
                    if (_viewModel?.CurrentState == AppState.Idle)
                    {
                        _floatingBar?.SetIdleState();
                    }
                });
            }
            catch (Exception ex)
            {
                // The details go to llm_error.log beside the executable, replacing any earlier
                // log, and the flag stops any further load attempt.
                _llmLoadFailed = true;
                string innerEx = ex.InnerException?.Message ?? "";
                string errorMsg = $"LLM 加载失败: {ex.Message}\n内部异常: {innerEx}\n{ex.StackTrace}";
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "llm_error.log"), errorMsg);
                Dispatcher.Invoke(() =>
                {
                    _floatingBar?.UpdateStreamingText("AI 加载失败: " + ex.Message);
                });
            }
        }

        /// <summary>
        /// Returns true at once when a loaded model exists and false at once after a failed load.
        /// Otherwise it triggers the one-time load and reports IsModelLoaded afterwards, which can
        /// be false without any exception, for example when another caller had already requested
        /// the load.
        /// </summary>
        private async Task<bool> EnsureLlmLoadedAsync()
        {
            if (_llmService != null && _llmService.IsModelLoaded)
                return true;

            if (_llmLoadFailed)
                return false;

            await InitializeLlmServiceAsync();
            return _llmService != null && _llmService.IsModelLoaded;
        }

        private void ShowAsrModelMissingWarning()
        {
            MessageBox.Show("未找到 ASR 模型文件。\n\n请下载以下文件到 Models\\ASR 目录：\n• encoder.int8.onnx\n• decoder.int8.onnx\n• tokens.txt\n\n下载地址：\nhttps://huggingface.co/csukuangfj/sherpa-onnx-streaming-paraformer-bilingual-zh-en",
                            "言之 - 模型缺失", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The window in front when recording starts, and its title. Output is typed only if that
        /// window is still in front, and the title is stored in the history record.
        /// </summary>
        private nint _targetWindowHandle = IntPtr.Zero;
        private string _targetWindowTitle = string.Empty;
        /// <summary>
        /// Time of the last accepted toggle press. Presses within 500 ms of it are dropped: after
        /// an accepted press at 0 ms, one at 300 ms is ignored and one at 600 ms is accepted.
        /// Ignored presses do not move the timestamp.
        /// </summary>
        private DateTime _lastF1PressTime = DateTime.MinValue;
        private const int F1_DEBOUNCE_MS = 500;

        /// <summary>
        /// GetAsyncKeyState reports the physical key state; a negative result means the high bit is
        /// set and the key is down.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Idle and Completed start a recording, and Listening stops it and processes the text. Any
        /// other state, Processing included, ignores the press, so a running polish is not
        /// interrupted.
        /// </summary>
        private async void OnF1Pressed()
        {
            if (_floatingBar == null || _viewModel == null) 
            {
                Console.WriteLine("OnF1Pressed: _floatingBar 或 _viewModel 为 null");
                return;
            }

            var now = DateTime.Now;
            if ((now - _lastF1PressTime).TotalMilliseconds < F1_DEBOUNCE_MS)
            {
                return;
            }
            _lastF1PressTime = now;

            Console.WriteLine($"=== OnF1Pressed 被调用 ===");
            Console.WriteLine($"当前状态: {_viewModel.CurrentState}");

            switch (_viewModel.CurrentState)
            {
                case AppState.Idle:
                    await StartRecording();
                    break;
                case AppState.Listening:
                    await StopRecordingAndProcess();
                    break;
                case AppState.Completed:
                    await StartRecording();
                    break;
            }
        }

        /// <summary>
        /// Ducking starts first, then the foreground window is captured so output can later return
        /// to the app that was in front. RecognizedText is cleared so text from the last round
        /// cannot be processed. If recognition fails to start, ducking stops and the app goes back
        /// to Idle.
        /// </summary>
        private async Task StartRecording()
        {
            Console.WriteLine("=== StartRecording 开始 ===");
            
            if (_asrService == null)
            {
                Console.WriteLine("ASR 服务为 null，显示模型缺失警告");
                ShowAsrModelMissingWarning();
                return;
            }

            _audioDuckingService?.StartDucking();

            _targetWindowHandle = _inputService?.CurrentForegroundWindow ?? IntPtr.Zero;
            _targetWindowTitle = _inputService?.GetWindowTitle(_targetWindowHandle) ?? "";

            _viewModel!.CurrentState = AppState.Listening;
            _viewModel.RecognizedText = string.Empty;

            _floatingBar!.ResetVoiceLockState();
            if (_voiceGateService != null)
            {
                // 用户在其他窗口输入，本程序的键盘状态不更新，需读取 Shift 的物理状态
                _voiceGateService.IsShiftBypass = GetAsyncKeyState(0x10) < 0;
            }

            _soundService?.PlayStartSound();
            
            Console.WriteLine("调用 SetListeningState");
            _floatingBar!.SetListeningState();

            try
            {
                Console.WriteLine("开始调用 ASR StartRecognitionAsync");
                await _asrService.StartRecognitionAsync();
                Console.WriteLine("ASR StartRecognitionAsync 完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"启动录音失败: {ex.Message}");
                _audioDuckingService?.StopDucking();
                MessageBox.Show($"启动录音失败: {ex.Message}", "言之", MessageBoxButton.OK, MessageBoxImage.Error);
                _viewModel.CurrentState = AppState.Idle;
                _floatingBar.SetIdleState();
            }
        }

        /// <summary>
        /// A failure while stopping recognition is ignored, and processing still runs on whatever
        /// text has arrived.
        /// </summary>
        private async Task StopRecordingAndProcess()
        {
            if (_asrService == null) return;

            try
            {
                await _asrService.StopRecognitionAsync();
            }
            catch (Exception)
            {
            }

            await ProcessSpeechAsync();
        }

        /// <summary>
        /// There are three outcomes. Blank text returns to Idle with no output. Raw mode outputs at
        /// once and goes to Completed. Any other mode goes to Processing and waits for the model.
        /// processingStart is taken first, so the history duration includes model loading and
        /// typing.
        /// </summary>
        private async Task ProcessSpeechAsync()
        {
            string rawText = _viewModel!.RecognizedText;
            var processingStart = DateTime.Now;

            if (string.IsNullOrWhiteSpace(rawText))
            {
                _audioDuckingService?.StopDucking();
                _viewModel.CurrentState = AppState.Idle;
                _floatingBar!.SetIdleState();
                return;
            }

            // Raw mode never triggers a model load; it uses _llmService only if it already exists,
            // so Raw dictations before the first model load output the text unchanged.
            if (_viewModel.CurrentMode == SpeakMode.Raw)
            {
                _viewModel.CurrentState = AppState.Completed;

                string outputText;
                if (_llmService != null)
                {
                    try
                    {
                        outputText = await _llmService.PolishTextAsync(rawText, SpeakMode.Raw);
                    }
                    catch (Exception)
                    {
                        // 极速模式不依赖 AI，调用失败时直接输出原文
                        outputText = rawText;
                    }
                }
                else
                {
                    outputText = rawText;
                }

                _viewModel.PolishedText = outputText;
                _floatingBar!.SetCompletedState(outputText);
                _soundService?.PlayCompleteSound();
                _audioDuckingService?.StopDucking();

                await OutputTextAsync(outputText);
                await AddHistoryRecordAsync(rawText, outputText, false, processingStart);

                // The result stays on screen 2 seconds in Raw mode and 3 in other modes. In both
                // cases the reset to Idle is skipped if the state has moved on, such as a new
                // recording started during the pause.
                await Task.Delay(2000);
                if (_viewModel.CurrentState == AppState.Completed)
                {
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar!.SetIdleState();
                }
                return;
            }

            _viewModel.CurrentState = AppState.Processing;
            _floatingBar!.SetGhostText(rawText);
            _floatingBar.SetProcessingState();

            // The previous source is disposed and a new one with a 60 second timer replaces it, so
            // each dictation gets a fresh timeout.
            _processingCts?.Dispose();
            _processingCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(ProcessingTimeoutSeconds));

            try
            {
                string polishedText;

                // The timer is already running while the model loads, so load time uses up part of
                // the 60 seconds, although the load itself is not given the token.
                bool modelReady = await EnsureLlmLoadedAsync();
                bool usedLlm = modelReady && _llmService != null && _llmService.IsModelLoaded;
                if (usedLlm)
                {
                    // Tokens stream to the bar only during this call; the finally block
                    // unsubscribes even when the call throws, so handlers do not pile up across
                    // dictations.
                    _llmService.OnTokenGenerated += OnLlmTokenGenerated;
                    try
                    {
                        polishedText = await _llmService!.PolishTextAsync(rawText, _viewModel.CurrentMode, _processingCts.Token);
                    }
                    finally
                    {
                        _llmService!.OnTokenGenerated -= OnLlmTokenGenerated;
                    }
                }
                else
                {
                    // Without a model the raw text is output after a pause, reusing the 500 ms
                    // debounce value, so the notice stays readable.
                    polishedText = rawText;
                    _floatingBar!.UpdateStreamingText("(AI 未就绪) " + rawText);
                    await Task.Delay(F1_DEBOUNCE_MS);
                }

                // If cancellation was requested but the call returned normally, nothing is output
                // and no history is written.
                if (_processingCts.IsCancellationRequested)
                {
                    _audioDuckingService?.StopDucking();
                    return;
                }

                _viewModel.PolishedText = polishedText;
                _viewModel.CurrentState = AppState.Completed;
                _floatingBar.ReplaceGhostWithFinal(polishedText);
                _floatingBar.SetCompletedState(polishedText);
                _soundService?.PlayCompleteSound();
                _audioDuckingService?.StopDucking();

                await OutputTextAsync(polishedText);
                await AddHistoryRecordAsync(rawText, polishedText, usedLlm, processingStart);

                await Task.Delay(3000);
                if (_viewModel.CurrentState == AppState.Completed)
                {
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar.SetIdleState();
                }
            }
            catch (OperationCanceledException)
            {
                // Escape has already set Idle before this exception arrives, so the message and
                // reset run only for the timer, which leaves the state at Processing.
                _audioDuckingService?.StopDucking();
                if (_viewModel.CurrentState == AppState.Processing)
                {
                    _floatingBar.UpdateStreamingText("处理超时，已取消");
                    _soundService?.PlayErrorSound();
                    await Task.Delay(1500);
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar.SetIdleState();
                }
            }
            catch (Exception ex)
            {
                // Any other failure shows its message for 2 seconds and returns to Idle, with no
                // output and no history record.
                _audioDuckingService?.StopDucking();
                _floatingBar.UpdateStreamingText("润色失败: " + ex.Message);
                _soundService?.PlayErrorSound();
                await Task.Delay(2000);
                _viewModel.CurrentState = AppState.Idle;
                _floatingBar.SetIdleState();
            }
        }

        /// <summary>
        /// 每次听写输出记入历史
        /// </summary>
        private async Task AddHistoryRecordAsync(string rawText, string outputText, bool usedLlm, DateTime processingStart)
        {
            // Mode is read at save time rather than when processing began, and UsedCloud is false
            // for every Raw dictation. ProcessingTime runs from processingStart through typing:
            // 1.2 s of polish plus 0.3 s of typing gives 1500.
            if (_historyService == null) return;

            try
            {
                await _historyService.AddRecordAsync(new HistoryRecord
                {
                    OriginalText = rawText,
                    PolishedText = outputText,
                    Mode = _viewModel!.CurrentMode.ToString(),
                    CreatedAt = DateTime.Now,
                    TargetApp = _targetWindowTitle,
                    UsedCloud = usedLlm,
                    ProcessingTime = (int)(DateTime.Now - processingStart).TotalMilliseconds
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tokens reach the bar only while Processing, so tokens arriving after Escape are dropped.
        /// The first token replaces the placeholder 思考中... when the bar shows exactly that text,
        /// and later tokens are appended to whatever the bar shows.
        /// </summary>
        private void OnLlmTokenGenerated(object? sender, string token)
        {
            Dispatcher.Invoke(() =>
            {
                string currentText = _floatingBar?.GetDisplayText() ?? "";
                if (_viewModel?.CurrentState == AppState.Processing)
                {
                    if (currentText == "思考中...")
                    {
                        _floatingBar?.UpdateStreamingText(token);
                    }
                    else
                    {
                        _floatingBar?.UpdateStreamingText(currentText + token);
                    }
                }
            });
        }

        /// <summary>
        /// Called from the speech-end handler on the UI thread; the returned task is not awaited,
        /// so the handler returns at once.
        /// </summary>
        private void OnSpeechEnded()
        {
            ProcessSpeechAsync();
        }

        /// <summary>
        /// Types only when the target captured at StartRecording is still in front, and a zero
        /// target skips that check. Text longer than 50 characters sets the long-text flag for
        /// TypeTextAsync. A successful type is recorded for undo with RecognizedText as the
        /// original, and a failed type or an exception sends the text to the clipboard instead.
        /// </summary>
        private async Task OutputTextAsync(string text)
        {
            if (_inputService == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                var currentWindow = _inputService.CurrentForegroundWindow;
                if (_targetWindowHandle != IntPtr.Zero && currentWindow != _targetWindowHandle)
                {
                    System.Windows.Clipboard.SetText(text);
                    _floatingBar?.UpdateStreamingText("⚠️ 窗口已切换，文本已复制到剪贴板");

                    return;
                }

                bool isLongText = text.Length > 50;

                bool typeResult = await _inputService.TypeTextAsync(text, isLongText);
                if (typeResult)
                {
                    string originalText = _viewModel?.RecognizedText ?? text;
                    _undoService?.RecordOutput(originalText, text, currentWindow);
                }
                else
                {
                    System.Windows.Clipboard.SetText(text);
                    _floatingBar?.UpdateStreamingText("已复制到剪贴板 (Ctrl+V 粘贴)");
                }
            }
            catch (Exception)
            {
                try
                {
                    System.Windows.Clipboard.SetText(text);
                    _floatingBar?.UpdateStreamingText("已复制到剪贴板");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Decides at each press whether the refine key belongs to this app: never while Listening
        /// or Processing, always when the binding has modifiers, and for a bare key only when the
        /// app's own bar is in the foreground. A failure while checking the window gives false,
        /// leaving the key to the other application.
        /// </summary>
        private bool ShouldInterceptRefineKey()
        {
            if (_viewModel?.CurrentState == AppState.Listening || _viewModel?.CurrentState == AppState.Processing)
            {
                return false;
            }

            var f2Binding = _hotkeyConfigService?.GetBinding(HotkeyAction.RefineSelection);
            if (f2Binding == null)
            {
                return false;
            }

            if (f2Binding.Modifiers != 0)
            {
                return true;
            }

            if (_inputService != null && _floatingBar != null)
            {
                try
                {
                    var hwnd = _inputService.GetForegroundWindowHandle();
                    var ourHwnd = new System.Windows.Interop.WindowInteropHelper(_floatingBar).Handle;
                    if (hwnd == ourHwnd)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Listening: recognition is stopped, the text discarded and the app returns to Idle
        /// without processing. Processing: the token is cancelled and the state set to Idle at
        /// once, so ProcessSpeechAsync skips both output and the timeout message, and
        /// OnF2RefinePressed skips the replacement. Other states are ignored, which matches the
        /// intercept predicate.
        /// </summary>
        private async void OnEscapePressed()
        {
            if (_viewModel == null || _floatingBar == null) return;

            switch (_viewModel.CurrentState)
            {
                case AppState.Listening:
                    try
                    {
                        await (_asrService?.StopRecognitionAsync() ?? Task.CompletedTask);
                    }
                    catch { }
                    _viewModel.CurrentState = AppState.Idle;
                    _viewModel.RecognizedText = string.Empty;
                    _floatingBar.SetIdleState();
                    _floatingBar.UpdateStreamingText("已取消录音");
                    _soundService?.PlayStopSound();
                    _audioDuckingService?.StopDucking();
                    break;

                case AppState.Processing:
                    _processingCts?.Cancel();
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar.SetIdleState();
                    _floatingBar.UpdateStreamingText("已取消处理");
                    break;
            }
        }

        /// <summary>
        /// Acts only from Idle or Completed. After a successful undo it waits 200 ms and then goes
        /// through the toggle path, whose 500 ms debounce drops the press if the toggle was used
        /// just before.
        /// </summary>
        private async void OnCtrlShiftZPressed()
        {
            if (_viewModel == null || _floatingBar == null || _undoService == null) return;

            if (_viewModel.CurrentState != AppState.Idle && _viewModel.CurrentState != AppState.Completed)
                return;

            try
            {
                bool undoSuccess = await _undoService.UndoAsync();

                if (undoSuccess)
                {
                    await Task.Delay(200);
                    OnF1Pressed();
                }
                else
                {
                    _floatingBar.ShowToast("", 2000);
                }
            }
            catch (Exception ex)
            {
                _floatingBar.ShowToast("重说失败: " + ex.Message, 2000);
            }
        }

        /// <summary>
        /// Cycles in enum declaration order and wraps: with four modes and the current one at index
        /// 3, (3 + 1) % 4 gives 0. A value not found gives index -1 and therefore the first mode.
        /// </summary>
        private SpeakMode GetNextMode()
        {
            if (_viewModel == null) return SpeakMode.Chat;

            var modes = Enum.GetValues<SpeakMode>();
            int currentIndex = Array.IndexOf(modes, _viewModel.CurrentMode);
            return modes[(currentIndex + 1) % modes.Length];
        }

        /// <summary>
        /// With no selected text, the key press is sent back out so the foreground app still
        /// receives it. Raw mode is polished as Formal here, and the result replaces the selection
        /// only if the state is still Processing when the model returns.
        /// </summary>
        private async void OnF2RefinePressed()
        {
            if (_inputService == null || _floatingBar == null || _viewModel == null) return;

            if (_viewModel.CurrentState != AppState.Idle && _viewModel.CurrentState != AppState.Completed)
                return;

            try
            {
                var selectedText = await _inputService.GetSelectedTextAsync();

                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    var f2Binding = _hotkeyConfigService?.GetBinding(HotkeyAction.RefineSelection);
                    if (f2Binding != null && _inputService != null)
                    {
                        _inputService.SendKeyPress(f2Binding.Key, f2Binding.Modifiers);
                    }
                    return;
                }
                _viewModel.CurrentState = AppState.Processing;
                // Long selections are shortened for display: 45 characters show as the first 30
                // followed by an ellipsis.
                var displayText = selectedText.Length > 30 ? selectedText.Substring(0, 30) + "..." : selectedText;
                _floatingBar.SetProcessingState("正在润色: " + displayText);

                await EnsureLlmLoadedAsync();

                if (_llmService == null)
                {
                    _floatingBar.ShowToast("", 2000);
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar.SetIdleState();
                    return;
                }

                var targetMode = _viewModel.CurrentMode;
                if (targetMode == SpeakMode.Raw)
                {
                    targetMode = SpeakMode.Formal;
                }

                // Raw has already been replaced above, so this returns to Idle whenever the model
                // is not loaded.
                if (!_llmService.IsModelLoaded && targetMode != SpeakMode.Raw)
                {
                    _floatingBar.ShowToast("", 3000);
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar.SetIdleState();
                    return;
                }

                var polishedText = await _llmService.PolishTextAsync(selectedText, targetMode);
                // Esc 已取消润色
                if (_viewModel.CurrentState != AppState.Processing) return;

                bool replaceSuccess = await _inputService.ReplaceSelectedTextAsync(polishedText);

                if (replaceSuccess)
                {
                    var hwnd = _inputService.CurrentForegroundWindow;
                    _undoService?.RecordOutput(selectedText, polishedText, hwnd);

                    _viewModel.CurrentState = AppState.Completed;
                    _floatingBar.SetCompletedState("✓ 已润色");
                    _soundService?.PlayCompleteSound();
                }
                else
                {
                    System.Windows.Clipboard.SetText(polishedText);
                    _floatingBar.SetCompletedState("✓ 润色完成，已复制到剪贴板");
                }

                await Task.Delay(3000);
                if (_viewModel.CurrentState == AppState.Completed)
                {
                    _viewModel.CurrentState = AppState.Idle;
                    _floatingBar.SetIdleState();
                }
            }
            catch (Exception ex)
            {
                // The state goes to Idle at once, while the bar keeps the error for 2 seconds
                // before its idle look returns.
                _floatingBar.ShowToast("润色失败: " + ex.Message, 3000);
                _viewModel.CurrentState = AppState.Idle;
                await Task.Delay(2000);
                _floatingBar.SetIdleState();
            }
        }

        /// <summary>
        /// Any running polish is cancelled first, then the monitors are stopped and each created
        /// service is released, with the hotkey service last. Undo history is cleared rather than
        /// disposed.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _processingCts?.Cancel();
            _processingCts?.Dispose();
            
            _networkMonitor?.StopMonitoring();
            _networkMonitor?.Dispose();
            
            _memoryWatchdog?.Dispose();
            _caretTracking?.Dispose();
            _ideDetection?.Dispose();
            _audioDuckingService?.Dispose();
            _voiceGateService?.Dispose();
            _voiceprintService?.Dispose();
            _soundService?.Dispose();
            _historyService?.Dispose();
            _undoService?.ClearHistory();
            _inputService?.Dispose();
            _llmService?.Dispose();
            _asrService?.Dispose();
            _hotkeyService?.Dispose();
            base.OnExit(e);
        }
    }
}
