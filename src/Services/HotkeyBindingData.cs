namespace SpeakWise.Services
{
    /// <summary>
    /// Stored data for a single hotkey binding
    /// </summary>
    public class HotkeyBindingData
    {
        public uint KeyCode { get; set; }

        public uint Modifiers { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public bool IsEnabled { get; set; } = true;
    }
}
