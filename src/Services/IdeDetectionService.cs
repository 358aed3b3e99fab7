using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SpeakWise.Models;

namespace SpeakWise.Services
{
    public class IdeDetectedEventArgs : EventArgs
    {
        public string IdeName { get; init; } = string.Empty;

        public bool ShouldAutoSwitch { get; init; }

        public bool ShouldShowHint { get; init; }
    }

    public class LanguageChangedEventArgs : EventArgs
    {
        public ProgrammingLanguage? NewLanguage { get; init; }
    }

    /// <summary>
    /// 轮询前台窗口：进入已知 IDE 时触发 IdeDetected，离开时触发 IdeLeft，
    /// 窗口标题中的文件扩展名决定当前编程语言（LanguageChanged）
    /// </summary>
    public class IdeDetectionService : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        private const int PollIntervalMs = 1000;

        /// <summary>
        /// 进程名（不含 .exe，忽略大小写）→ IDE 显示名
        /// </summary>
        private static readonly Dictionary<string, string> KnownIdes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["code"] = "VS Code",
            ["code - insiders"] = "VS Code Insiders",
            ["cursor"] = "Cursor",
            ["windsurf"] = "Windsurf",
            ["devenv"] = "Visual Studio",
            ["idea64"] = "IntelliJ IDEA",
            ["pycharm64"] = "PyCharm",
            ["webstorm64"] = "WebStorm",
            ["goland64"] = "GoLand",
            ["clion64"] = "CLion",
            ["rider64"] = "Rider",
            ["rustrover64"] = "RustRover",
            ["phpstorm64"] = "PhpStorm",
            ["studio64"] = "Android Studio",
            ["sublime_text"] = "Sublime Text",
            ["notepad++"] = "Notepad++",
            ["zed"] = "Zed",
        };

        private readonly object _lock = new();
        private Timer? _timer;
        private string? _currentIde;

        public bool AutoSwitchEnabled { get; set; }

        public bool SmartHintEnabled { get; set; }

        public ProgrammingLanguage? CurrentLanguage { get; private set; }

        public event EventHandler<IdeDetectedEventArgs>? IdeDetected;
        public event EventHandler? IdeLeft;
        public event EventHandler<LanguageChangedEventArgs>? LanguageChanged;

        public void StartMonitoring()
        {
            _timer ??= new Timer(_ => Poll(), null, 0, PollIntervalMs);
        }

        public void StopMonitoring()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// 根据前台窗口的进程名与标题更新状态并触发事件（不依赖 Win32）
        /// </summary>
        public void Evaluate(string processName, string windowTitle)
        {
            if (!KnownIdes.TryGetValue(processName, out var ideName))
            {
                if (_currentIde != null)
                {
                    _currentIde = null;
                    IdeLeft?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            if (ideName != _currentIde)
            {
                _currentIde = ideName;
                IdeDetected?.Invoke(this, new IdeDetectedEventArgs
                {
                    IdeName = ideName,
                    ShouldAutoSwitch = AutoSwitchEnabled,
                    ShouldShowHint = SmartHintEnabled && !AutoSwitchEnabled
                });
            }

            // 标题中第一个可识别扩展名的词即当前文件，如 "main.py - project - Visual Studio Code"
            foreach (var word in windowTitle.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var language = ProgrammingLanguages.GetByExtension(Path.GetExtension(word.TrimEnd('*')));
                if (language == null) continue;

                if (language != CurrentLanguage)
                {
                    CurrentLanguage = language;
                    LanguageChanged?.Invoke(this, new LanguageChangedEventArgs { NewLanguage = language });
                }
                return;
            }
        }

        private void Poll()
        {
            lock (_lock)
            {
                var hwnd = GetForegroundWindow();
                if (hwnd == IntPtr.Zero) return;

                GetWindowThreadProcessId(hwnd, out var pid);
                if (pid == Environment.ProcessId) return; // 点击本程序的悬浮条不算离开 IDE

                string processName;
                try
                {
                    using var process = Process.GetProcessById((int)pid);
                    processName = process.ProcessName;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    return; // 进程已退出
                }

                var title = new StringBuilder(512);
                GetWindowText(hwnd, title, title.Capacity);
                Evaluate(processName, title.ToString());
            }
        }

        public void Dispose()
        {
            StopMonitoring();
        }
    }
}
