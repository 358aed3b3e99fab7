/*
 * Mutable holder of the main screen's state. It starts in Chat mode and Idle state, with empty
 * texts, whisper mode off and no language, and it implements no change notification.
 */
using SpeakWise.Models;

namespace SpeakWise.ViewModels
{
    /// <summary>
    /// 主界面状态
    /// </summary>
    public class MainViewModel
    {
        public SpeakMode CurrentMode { get; set; } = SpeakMode.Chat;

        public AppState CurrentState { get; set; } = AppState.Idle;

        public string RecognizedText { get; set; } = string.Empty;

        public string PolishedText { get; set; } = string.Empty;

        public bool IsWhisperMode { get; set; }

        public ProgrammingLanguage? CurrentLanguage { get; set; }
    }
}
