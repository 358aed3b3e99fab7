/*
 * Keeps the last ten outputs typed into other windows and lets the user remove the latest one or
 * swap it between its polished and original text. RecordOutput pushes a record together with its
 * target window handle. UndoAsync and TogglePolishAsync act only on the top record, and only while
 * that window still has focus, using InputService to send deletions or to select and retype.
 * _isShowingPolished tracks which version of the top record is on screen, and that decides how
 * many characters each operation removes.
 */
namespace SpeakWise.Services;

/// <summary>
/// 撤回状态管理服务
/// 状态流转：
/// 录音 → 转写 → AI输出 → 【撤回】→ 【恢复原声波】 → 【撤回】→ 【恢复原声波】...
/// </summary>
public class UndoService : IUndoService
{
    private readonly InputService _inputService;

    /// <summary>
    /// 最大历史记录数
    /// </summary>
    private const int MaxHistoryCount = 10;

    /// <summary>
    /// 输出记录栈
    /// </summary>
    private readonly Stack<OutputRecord> _undoStack = new();

    /// <summary>
    /// 当前是否显示AI润色版本
    /// </summary>
    private bool _isShowingPolished = true;

    /// <summary>
    /// 上次原声波文本
    /// </summary>
    public string? LastOriginalText => _undoStack.Count > 0 ? _undoStack.Peek().OriginalText : null;

    /// <summary>
    /// 上次输出文本
    /// </summary>
    public string? LastOutputText => _undoStack.Count > 0 ? _undoStack.Peek().OutputText : null;

    /// <summary>
    /// 是否可以撤回
    /// </summary>
    public bool CanUndo => _undoStack.Count > 0;

    /// <summary>
    /// 当前是否显示AI润色版本
    /// </summary>
    public bool IsShowingPolished => _isShowingPolished;

    /// <summary>
    /// 历史记录数量
    /// </summary>
    public int HistoryCount => _undoStack.Count;

    /// <summary>
    /// 前台窗口句柄
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// 撤回完成事件
    /// </summary>
    public event EventHandler<UndoEventArgs>? OnUndoCompleted;

    /// <summary>
    /// 触发重新录音请求事件
    /// </summary>
    public event EventHandler? OnRedoRecordingRequested;

    public UndoService(InputService inputService)
    {
        _inputService = inputService ?? throw new ArgumentNullException(nameof(inputService));
    }

    /// <summary>
    /// 记录一次输出（逐字打字已完成，此时只记录历史）
    /// </summary>
    public void RecordOutput(string originalText, string outputText, nint targetWindow)
    {
        // Empty output is not recorded, so no record exists whose undo would delete nothing.
        if (string.IsNullOrEmpty(outputText))
            return;

        var record = new OutputRecord
        {
            OriginalText = originalText,
            OutputText = outputText,
            TargetWindow = targetWindow,
            Timestamp = DateTime.Now
        };

        _undoStack.Push(record);
        // A newly pushed record is always on screen in its polished form.
        _isShowingPolished = true;

        // 限制栈大小
        while (_undoStack.Count > MaxHistoryCount)
        {
            // ToArray lists the newest record first; pushing indices 9 down to 0 rebuilds the
            // stack with the ten newest and the newest on top. With eleven records, temp[10], the
            // oldest, is dropped.
            var temp = _undoStack.ToArray();
            _undoStack.Clear();
            for (int i = 0; i < MaxHistoryCount; i++)
                _undoStack.Push(temp[MaxHistoryCount - 1 - i]);
        }
    }

    /// <summary>
    /// 执行撤回
    /// </summary>
    public async Task<bool> UndoAsync()
    {
        if (_undoStack.Count == 0)
        {
            // An empty history still raises the event with a failure, so listeners can report it.
            OnUndoCompleted?.Invoke(this, new UndoEventArgs("", 0, false));
            return false;
        }

        // 撤回成功后才出栈，失败时记录仍在
        var record = _undoStack.Peek();
        var currentHwnd = GetForegroundWindow();

        // 焦点已换到别的窗口：退格会删掉那里无关的文字，不撤回
        if (currentHwnd != record.TargetWindow)
        {
            OnUndoCompleted?.Invoke(this, new UndoEventArgs(record.OutputText, 0, false));
            return false;
        }

        // 删除当前显示的版本长度
        int charCount = _isShowingPolished
            ? record.OutputText.Length
            : record.OriginalText.Length;

        try
        {
            // The count is the length of whichever version is on screen: after a toggle to the
            // original, undo removes OriginalText.Length rather than OutputText.Length. Length
            // counts UTF-16 code units, for example 4 for 你好世界.
            await _inputService.UndoLastInputAsync(charCount);
            _undoStack.Pop();
            
            OnUndoCompleted?.Invoke(this, new UndoEventArgs(
                record.OutputText, charCount, true));
            
            // The flag is reset for whichever record is now on top, regardless of how that record
            // was last shown.
            _isShowingPolished = true;
            return true;
        }
        catch (Exception)
        {
            // A failed input call leaves the record on the stack and the flag unchanged, so the
            // undo can be tried again.
            OnUndoCompleted?.Invoke(this, new UndoEventArgs(record.OutputText, 0, false));
            return false;
        }
    }

    /// <summary>
    /// 撤回并重新录音
    /// </summary>
    public async Task<bool> RedoRecordingAsync()
    {
        // Re-recording is requested whether or not the undo succeeded; the return value tells the
        // caller which happened.
        var result = await UndoAsync();
        OnRedoRecordingRequested?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <summary>
    /// 切换AI润色状态
    /// 将当前上屏的 AI润色版 ⇄ 原生声波版
    /// </summary>
    public async Task<string?> TogglePolishAsync()
    {
        if (_undoStack.Count == 0)
            return null;

        var record = _undoStack.Peek();
        // Nothing to swap when polishing left the text unchanged.
        if (record.OriginalText == record.OutputText)
            return null; // 无变化，跳过
        if (GetForegroundWindow() != record.TargetWindow)
            return null; // 焦点已换到别的窗口

        var currentText = _isShowingPolished ? record.OutputText : record.OriginalText;
        var targetText = _isShowingPolished ? record.OriginalText : record.OutputText;
        var charCount = currentText.Length;

        try
        {
            // 向后选中当前文字
            await _inputService.SelectBackwardAsync(charCount);
            // The pause sits between selecting the current text and typing over it. The flag flips
            // only after both steps succeed, so a failure leaves it describing what was last fully
            // typed.
            await Task.Delay(100);

            // 输入另一个版本
            await _inputService.TypeTextAsync(targetText, keepSelection: true);

            _isShowingPolished = !_isShowingPolished;
            return targetText;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 清空历史
    /// </summary>
    public void ClearHistory()
    {
        // Clearing also resets the version flag, so the next record starts in the polished state.
        _undoStack.Clear();
        _isShowingPolished = true;
    }

    /// <summary>
    /// 输出记录
    /// </summary>
    private class OutputRecord
    {
        public string OriginalText { get; set; } = string.Empty;
        public string OutputText { get; set; } = string.Empty;
        public nint TargetWindow { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
