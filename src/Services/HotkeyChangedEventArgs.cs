namespace SpeakWise.Services
{
    /// <summary>
    /// 快捷键变更事件参数
    /// </summary>
    public class HotkeyChangedEventArgs : EventArgs
    {
        public HotkeyAction Action { get; }

        public HotkeyBinding? OldBinding { get; }

        public HotkeyBinding NewBinding { get; }

        public HotkeyChangedEventArgs(HotkeyAction action, HotkeyBinding? oldBinding, HotkeyBinding newBinding)
        {
            Action = action;
            OldBinding = oldBinding;
            NewBinding = newBinding;
        }
    }
}
