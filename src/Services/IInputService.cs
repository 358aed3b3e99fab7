using System;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// 输入服务接口
    /// </summary>
    public interface IInputService
    {
        /// <summary>
        /// 发送文本到当前焦点窗口
        /// </summary>
        Task SendTextAsync(string text, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送退格键删除指定数量字符
        /// </summary>
        Task SendBackspaceAsync(int count);

        /// <summary>
        /// 复制文本到剪贴板
        /// </summary>
        void CopyToClipboard(string text);

        /// <summary>
        /// 获取当前焦点窗口句柄
        /// </summary>
        nint GetForegroundWindowHandle();

        /// <summary>
        /// 焦点窗口切换事件
        /// </summary>
        event EventHandler OnForegroundWindowChanged;

        /// <summary>
        /// 发送按键到前台窗口（如Ctrl+C）
        /// </summary>
        void SendKeyPress(uint keyCode, uint modifiers = 0);
    }
}
