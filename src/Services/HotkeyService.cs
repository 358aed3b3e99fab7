/*
 * Watches the keyboard in two ways. Hotkeys registered with Windows arrive as WM_HOTKEY messages
 * on the window given to Initialize, and a global low-level keyboard hook sees raw key events.
 * WndProc raises OnHotkeyPressed and runs the callback stored for the hotkey id. The hook raises
 * an event when CapsLock is held for 500 ms, and another when two Ctrl presses start less than 300
 * ms apart. It also swallows the configured cancel and refine keys when their modifiers match and
 * a caller-supplied check returns true. Initialize must run before RegisterHotkey, which uses the
 * stored window handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SpeakWise.Services;

/// <summary>
/// 快捷键服务实现
/// </summary>
public class HotkeyService : IHotkeyService, IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int VK_F1 = 0x70;
    private const int VK_CAPITAL = 0x14; // CapsLock
    // The low-level hook reports left and right Ctrl by their own codes, never VK_CONTROL (0x11).
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;

    // Modifier flags
    public const uint MOD_NONE = 0x0000;
    /// <summary>
    /// RegisterHotKey modifier flags. The hook's own modifier check compares only Ctrl, Shift and
    /// Alt, so MOD_WIN in a cancel or refine setting is not tested.
    /// </summary>
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// The high bit (0x8000) of the result is set while the key is physically down.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    // 低级钩子 API
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandle(string? lpModuleName);

    // WH_KEYBOARD_LL constant
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    /// <summary>
    /// Ctrl released while Alt is held reports WM_SYSKEYUP, which the Ctrl tracking accepts as a
    /// release.
    /// </summary>
    private const int WM_SYSKEYUP = 0x0105;

    /// <summary>
    /// The argument is the id the hotkey was registered with.
    /// </summary>
    public event EventHandler<int>? OnHotkeyPressed;
    public event EventHandler? OnCapsLockLongPress;
    public event EventHandler? OnDoubleCtrl;
    public event EventHandler? OnCancelKeyPressed;
    public event EventHandler? OnRefineKeyPressed;

    private nint _windowHandle;
    private HwndSource? _source;
    /// <summary>
    /// Hotkey id to callback, which also records which ids are registered with Windows for
    /// UnregisterAllHotkeys and Dispose.
    /// </summary>
    private readonly Dictionary<int, Action> _hotkeyActions = new();
    /// <summary>
    /// Zero means no hook is installed, which also lets Dispose skip unhooking.
    /// </summary>
    private nint _keyboardHookId = nint.Zero;

    // CapsLock 长按检测
    private DateTime _capsLockPressTime = DateTime.MinValue;
    /// <summary>
    /// True from the first CapsLock key-down until its key-up, so auto-repeat key-downs while held
    /// do not restart the timer.
    /// </summary>
    private bool _isCapsLockPressed = false;
    private const int LONG_PRESS_THRESHOLD_MS = 500;
    /// <summary>
    /// Replaced on each fresh press; the previous timer is disposed first.
    /// </summary>
    private System.Timers.Timer? _capsLockTimer;

    // Ctrl 双击检测
    private DateTime _lastCtrlPressTime = DateTime.MinValue;
    /// <summary>
    /// True while either Ctrl is held, so auto-repeat key-downs are not counted as new presses.
    /// </summary>
    private bool _isCtrlDown = false;
    private const int DOUBLE_CLICK_THRESHOLD_MS = 300;
    private System.Timers.Timer? _ctrlTimer;

    public HotkeyService()
    {
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    /// <summary>
    /// Held in a field so the delegate passed to SetWindowsHookEx stays reachable. A collected
    /// delegate would leave the hook calling freed code.
    /// </summary>
    private LowLevelKeyboardProc? _keyboardProc;

    private uint _cancelKeyCode = VirtualKeys.VK_ESCAPE;
    private uint _refineKeyCode = VirtualKeys.VK_F2;

    /// <summary>
    /// While null, the cancel key is never intercepted, because the hook treats a missing check as
    /// false.
    /// </summary>
    private Func<bool>? _shouldInterceptCancelKey;
    /// <summary>
    /// 0 means modifiers are not checked at all, so the key matches whatever Ctrl, Shift or Alt
    /// state is present.
    /// </summary>
    private uint _cancelKeyModifiers = 0;

    private Func<bool>? _shouldInterceptRefineKey;
    private uint _refineKeyModifiers = 0;

    /// <summary>
    /// 设置取消键拦截规则（自定义处理函数）
    /// </summary>
    public void SetCancelKeyInterceptCheck(uint keyCode, uint modifiers, Func<bool> shouldIntercept)
    {
        // Read by the hook on the next key event; no re-hooking is needed.
        _cancelKeyCode = keyCode;
        _cancelKeyModifiers = modifiers;
        _shouldInterceptCancelKey = shouldIntercept;
    }

    /// <summary>
    /// 设置划词润色键拦截规则
    /// </summary>
    public void SetRefineKeyInterceptCheck(uint keyCode, uint modifiers, Func<bool> shouldIntercept)
    {
        _refineKeyCode = keyCode;
        _refineKeyModifiers = modifiers;
        _shouldInterceptRefineKey = shouldIntercept;
    }

    public void Initialize(nint windowHandle)
    {
        _windowHandle = windowHandle;
        // FromHwnd gives null for a window without an HwndSource. WM_HOTKEY is then never seen,
        // though the keyboard hook is still installed.
        _source = HwndSource.FromHwnd(windowHandle);
        _source?.AddHook(WndProc);

        // 安装键盘钩子
        InstallKeyboardHook();
    }

    /// <summary>
    /// 安装低级键盘钩子来检测 CapsLock 和 Ctrl
    /// </summary>
    private void InstallKeyboardHook()
    {
        _keyboardProc = KeyboardHookCallback;
        using (var curProcess = System.Diagnostics.Process.GetCurrentProcess())
        using (var curModule = curProcess.MainModule)
        {
            // Thread id 0 makes the hook global. Windows calls it on the installing thread, which
            // needs a message loop. A failed call returns zero.
            _keyboardHookId = SetWindowsHookEx(
                WH_KEYBOARD_LL,
                _keyboardProc,
                GetModuleHandle(curModule?.ModuleName),
                0);
        }
    }

    /// <summary>
    /// 低级键盘钩子回调
    /// </summary>
    private nint KeyboardHookCallback(int nCode, nint wParam, nint lParam)
    {
        // Injected keys (LLKHF_INJECTED in the flags at offset 8), such as the refine key this
        // program hands back when nothing is selected, are passed on, or they would fire again.
        if (nCode >= 0 && (Marshal.ReadInt32(lParam, 8) & 0x10) == 0)
        {
            // vkCode is the first field of the KBDLLHOOKSTRUCT that lParam points to.
            int vkCode = Marshal.ReadInt32(lParam);

            // CapsLock 键 - 长按检测
            if (vkCode == VK_CAPITAL)
            {
                // CapsLock events are only observed and then passed on, so the key still toggles
                // as usual.
                if (wParam == WM_KEYDOWN && !_isCapsLockPressed)
                {
                    _isCapsLockPressed = true;
                    _capsLockPressTime = DateTime.Now;

                    // 启动长按检测定时器
                    _capsLockTimer?.Dispose();
                    _capsLockTimer = new System.Timers.Timer(LONG_PRESS_THRESHOLD_MS);
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so
                    // OnCapsLockLongPress handlers run off the UI thread.
                    _capsLockTimer.Elapsed += (s, e) =>
                    {
                        // Stopped on first firing, so a long press raises the event at most once.
                        _capsLockTimer?.Stop();
                        // Releasing before 500 ms clears the flag and stops the timer, so a 300 ms
                        // tap raises nothing.
                        if (_isCapsLockPressed)
                        {
                            OnCapsLockLongPress?.Invoke(this, EventArgs.Empty);
                        }
                    };
                    _capsLockTimer.Start();
                }
                else if (wParam == WM_KEYUP)
                {
                    // Only WM_KEYUP ends the press; a WM_SYSKEYUP for CapsLock leaves the flag
                    // set.
                    _isCapsLockPressed = false;
                    _capsLockTimer?.Stop();
                }
            }

            // Ctrl 键 - 双击检测
            if ((vkCode == VK_LCONTROL || vkCode == VK_RCONTROL) && (wParam == WM_KEYUP || wParam == WM_SYSKEYUP))
            {
                _isCtrlDown = false;
            }
            // Auto-repeat of a held Ctrl sends more key-downs; only the first after a key-up counts.
            else if ((vkCode == VK_LCONTROL || vkCode == VK_RCONTROL) && wParam == WM_KEYDOWN && !_isCtrlDown)
            {
                _isCtrlDown = true;
                var now = DateTime.Now;
                // The first press compares against DateTime.MinValue, giving a huge gap, so it can
                // never count as the second press.
                var timeSinceLast = (now - _lastCtrlPressTime).TotalMilliseconds;

                // A press at 0 ms stores its time, and a second at 200 ms (under 300) fires
                // OnDoubleCtrl. The reset to MinValue makes a third quick press start a new pair
                // rather than fire again.
                if (timeSinceLast < DOUBLE_CLICK_THRESHOLD_MS)
                {
                    // 双击 Ctrl
                    OnDoubleCtrl?.Invoke(this, EventArgs.Empty);
                    _lastCtrlPressTime = DateTime.MinValue; // 重置
                }
                else
                {
                    _lastCtrlPressTime = now;
                }
            }

            // ESC 键检测（取消操作）
            if (vkCode == _cancelKeyCode && wParam == WM_KEYDOWN)
            {
                bool modifiersMatch = true;
                if (_cancelKeyModifiers != 0)
                {
                    bool needsCtrl = (_cancelKeyModifiers & MOD_CONTROL) != 0;
                    bool needsShift = (_cancelKeyModifiers & MOD_SHIFT) != 0;
                    bool needsAlt = (_cancelKeyModifiers & MOD_ALT) != 0;
                    
                    // The generic Ctrl, Shift and Alt codes cover both left and right keys.
                    bool hasCtrl = (GetAsyncKeyState(0x11) & 0x8000) != 0;
                    bool hasShift = (GetAsyncKeyState(0x10) & 0x8000) != 0;
                    bool hasAlt = (GetAsyncKeyState(0x12) & 0x8000) != 0;
                    
                    // Every tested modifier must match exactly: with MOD_CONTROL alone,
                    // Ctrl+Shift+Esc does not match because Shift is down but not required.
                    modifiersMatch = (needsCtrl == hasCtrl) && (needsShift == hasShift) && (needsAlt == hasAlt);
                }

                // The caller's check runs only after key and modifiers match. Only the key-down is
                // swallowed; the key-up still goes on through CallNextHookEx.
                if (modifiersMatch && (_shouldInterceptCancelKey?.Invoke() ?? false))
                {
                    OnCancelKeyPressed?.Invoke(this, EventArgs.Empty);
                    return 1; // 拦截按键，防止传递给下游
                }
            }

            // 划词润色键检测 (F2)
            if (vkCode == _refineKeyCode && _refineKeyCode != _cancelKeyCode && wParam == WM_KEYDOWN)
            {
                // Reached only when the refine key code differs from the cancel key code, even if
                // their modifiers differ, so one press cannot trigger both actions.
                bool modifiersMatch = true;
                if (_refineKeyModifiers != 0)
                {
                    bool needsCtrl = (_refineKeyModifiers & MOD_CONTROL) != 0;
                    bool needsShift = (_refineKeyModifiers & MOD_SHIFT) != 0;
                    bool needsAlt = (_refineKeyModifiers & MOD_ALT) != 0;
                    
                    bool hasCtrl = (GetAsyncKeyState(0x11) & 0x8000) != 0;
                    bool hasShift = (GetAsyncKeyState(0x10) & 0x8000) != 0;
                    bool hasAlt = (GetAsyncKeyState(0x12) & 0x8000) != 0;
                    
                    modifiersMatch = (needsCtrl == hasCtrl) && (needsShift == hasShift) && (needsAlt == hasAlt);
                }

                // Returning 1 keeps the key from every other application; when the check returns
                // false, the key passes through unchanged.
                if (modifiersMatch && (_shouldInterceptRefineKey?.Invoke() ?? false))
                {
                    OnRefineKeyPressed?.Invoke(this, EventArgs.Empty);
                    return 1; // 拦截按键，防止传递给下游
                }
            }
        }

        // Everything not swallowed goes on to the next hook, including events with a negative
        // nCode and injected keys.
        return CallNextHookEx(_keyboardHookId, nCode, wParam, lParam);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            // wParam carries the id that was given to RegisterHotKey.
            int id = wParam.ToInt32();
            OnHotkeyPressed?.Invoke(this, id);

            // 执行注册的回调
            if (_hotkeyActions.TryGetValue(id, out var action))
            {
                action?.Invoke();
            }

            // Marks the message as consumed for other WPF hooks on the same window.
            handled = true;
        }

        return nint.Zero;
    }

    public bool RegisterHotkey(int id, uint key, uint modifiers)
    {
        // Tracked with an empty action, so unregister-all and Dispose release it too.
        return RegisterHotkey(id, key, modifiers, () => { });
    }

    public bool RegisterHotkey(int id, uint key, uint modifiers, Action callback)
    {
        // Windows takes modifiers before the key, the reverse of this method's parameter order.
        var result = RegisterHotKey(_windowHandle, id, modifiers, key);
        if (result)
        {
            // The callback is stored only when Windows accepted the registration.
            _hotkeyActions[id] = callback;
        }
        return result;
    }

    public bool UnregisterHotkey(int id)
    {
        // The id is forgotten even if the Windows call fails.
        _hotkeyActions.Remove(id);
        return UnregisterHotKey(_windowHandle, id);
    }

    public void UnregisterAllHotkeys()
    {
        foreach (var id in _hotkeyActions.Keys.ToList())
        {
            UnregisterHotKey(_windowHandle, id);
        }
        // Cleared after the loop, whatever each UnregisterHotKey call returned.
        _hotkeyActions.Clear();
    }

    public void Dispose()
    {
        // 卸载键盘钩子
        if (_keyboardHookId != nint.Zero)
        {
            UnhookWindowsHookEx(_keyboardHookId);
            // Zeroed so a second Dispose skips unhooking.
            _keyboardHookId = nint.Zero;
        }

        // Iterates over a snapshot because UnregisterHotkey removes each id from the dictionary
        // being iterated.
        foreach (var id in _hotkeyActions.Keys.ToList())
        {
            UnregisterHotkey(id);
        }

        _capsLockTimer?.Dispose();
        _ctrlTimer?.Dispose();

        // Only the message hook is removed; the window itself is not owned by this service.
        _source?.RemoveHook(WndProc);
    }
}
