using System;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// 撤销服务接口
    /// </summary>
    public interface IUndoService
    {
        /// <summary>
        /// 上次输出的原始文本
        /// </summary>
        string LastOriginalText { get; }

        /// <summary>
        /// 上次输出内容
        /// </summary>
        string LastOutputText { get; }

        /// <summary>
        /// 是否可以撤销
        /// </summary>
        bool CanUndo { get; }

        /// <summary>
        /// 是否正在显示润色版本
        /// </summary>
        bool IsShowingPolished { get; }

        /// <summary>
        /// 撤销历史记录数量
        /// </summary>
        int HistoryCount { get; }

        /// <summary>
        /// 执行撤销
        /// </summary>
        /// <returns>是否成功</returns>
        Task<bool> UndoAsync();

        /// <summary>
        /// 执行重录上次内容
        /// </summary>
        /// <returns>是否成功</returns>
        Task<bool> RedoRecordingAsync();

        /// <summary>
        /// 切换原文/润色文本
        /// </summary>
        /// <returns>切换后的文本</returns>
        Task<string> TogglePolishAsync();

        /// <summary>
        /// 记录一次输出用于撤销
        /// </summary>
        void RecordOutput(string originalText, string outputText, nint targetWindow);

        /// <summary>
        /// 清空撤销历史
        /// </summary>
        void ClearHistory();

        /// <summary>
        /// 撤销事件
        /// </summary>
        event EventHandler<UndoEventArgs> OnUndoCompleted;

        /// <summary>
        /// 重录上次内容事件
        /// </summary>
        event EventHandler OnRedoRecordingRequested;
    }
}
