/*
 * Event data holding a text, a character count and a success flag, all set once by the constructor
 * and read-only afterwards.
 */
namespace SpeakWise.Services
{
    /// <summary>
    /// 撤回完成事件参数
    /// </summary>
    public class UndoEventArgs : EventArgs
    {
        public string Text { get; }

        public int CharCount { get; }

        public bool Success { get; }

        public UndoEventArgs(string text, int charCount, bool success)
        {
            Text = text;
            CharCount = charCount;
            Success = success;
        }
    }
}
