using System;

namespace SpeakWise.Services
{
    /// <summary>
    /// 全局快捷键服务接口
    /// </summary>
    public interface IHotkeyService : IDisposable
    {
        /// <summary>
        /// 注册全局快捷键
        /// </summary>
        /// <param name="id">快捷键ID</param>
        /// <param name="key">虚拟键码</param>
        /// <param name="modifiers">修饰键</param>
        /// <returns>是否注册成功</returns>
        bool RegisterHotkey(int id, uint key, uint modifiers);

        /// <summary>
        /// 注销全局快捷键
        /// </summary>
        /// <param name="id">快捷键ID</param>
        /// <returns>是否注销成功</returns>
        bool UnregisterHotkey(int id);

        /// <summary>
        /// 快捷键被按下事件
        /// </summary>
        event EventHandler<int> OnHotkeyPressed;

        /// <summary>
        /// CapsLock长按事件
        /// </summary>
        event EventHandler OnCapsLockLongPress;

        /// <summary>
        /// 双击Ctrl事件
        /// </summary>
        event EventHandler OnDoubleCtrl;

        /// <summary>
        /// Esc按键被录音服务拦截时触发（录音中按Esc取消）
        /// </summary>
        event EventHandler OnCancelKeyPressed;

        /// <summary>
        /// 注册Esc拦截条件检查
        /// </summary>
        void SetCancelKeyInterceptCheck(uint keyCode, uint modifiers, Func<bool> shouldIntercept);

        /// <summary>
        /// F2按下且存在有效选区时触发
        /// </summary>
        event EventHandler OnRefineKeyPressed;

        /// <summary>
        /// 注册F2选区拦截条件检查
        /// </summary>
        void SetRefineKeyInterceptCheck(uint keyCode, uint modifiers, Func<bool> shouldIntercept);
    }

    /// <summary>
    /// 虚拟键码常量
    /// </summary>
    public static class VirtualKeys
    {
        /// <summary>
        /// These are Win32 virtual-key codes passed to RegisterHotkey and to the intercept checks.
        /// </summary>
        public const uint VK_F1 = 0x70;
        public const uint VK_F2 = 0x71;
        public const uint VK_Z = 0x5A;
        public const uint VK_ESCAPE = 0x1B;
        /// <summary>
        /// C is used for sending Ctrl+C to copy the current selection, not as a registered hotkey.
        /// </summary>
        public const uint VK_C = 0x43;
    }
}
