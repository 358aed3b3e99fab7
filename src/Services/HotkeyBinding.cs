namespace SpeakWise.Services
{
    /// <summary>
    /// A key and its modifier flags (HotkeyService.MOD_*) bound to one HotkeyAction
    /// </summary>
    public class HotkeyBinding
    {
        public uint Key { get; set; }

        public uint Modifiers { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public bool IsEnabled { get; set; } = true;

        public HotkeyBinding()
        {
        }

        public HotkeyBinding(uint key, uint modifiers, string displayName)
        {
            Key = key;
            Modifiers = modifiers;
            DisplayName = displayName;
        }

        /// <summary>
        /// "Ctrl+Shift+Z" style text; a binding with no key (a gesture such as double Ctrl) shows
        /// its display name.
        /// </summary>
        public string ToDisplayString()
        {
            if (Key == 0)
                return DisplayName;

            var parts = new List<string>();
            if ((Modifiers & HotkeyService.MOD_CONTROL) != 0) parts.Add("Ctrl");
            if ((Modifiers & HotkeyService.MOD_ALT) != 0) parts.Add("Alt");
            if ((Modifiers & HotkeyService.MOD_SHIFT) != 0) parts.Add("Shift");
            if ((Modifiers & HotkeyService.MOD_WIN) != 0) parts.Add("Win");
            parts.Add(GetKeyName(Key));
            return string.Join("+", parts);
        }

        private static string GetKeyName(uint key) => key switch
        {
            >= 0x70 and <= 0x87 => $"F{key - 0x6F}",
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
            0x1B => "Esc",
            0x20 => "Space",
            0x0D => "Enter",
            0x09 => "Tab",
            _ => $"0x{key:X2}"
        };
    }
}
