namespace SpeakWise.Services
{
    /// <summary>
    /// 快捷键ID常量
    /// </summary>
    public static class HotkeyIds
    {
        /// <summary>
        /// F1 - 激活录音
        /// </summary>
        public const int F1_Activate = 1;

        /// <summary>
        /// Escape - 取消录音
        /// </summary>
        public const int Escape_Cancel = 3;

        /// <summary>
        /// Ctrl+Shift+Z - 重录上次内容
        /// </summary>
        public const int CtrlShiftZ_Redo = 4;

        /// <summary>
        /// F2 - 选中文字后指令润色
        /// </summary>
        public const int F2_Refine = 5;
    }
}
