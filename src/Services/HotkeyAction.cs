namespace SpeakWise.Services
{
    /// <summary>
    /// 快捷键操作类型
    /// </summary>
    public enum HotkeyAction
    {
        /// <summary>
        /// 切换录音状态
        /// </summary>
        ToggleRecording,

        /// <summary>
        /// 取消录音
        /// </summary>
        Cancel,

        /// <summary>
        /// 切换润色模式
        /// </summary>
        SwitchMode,

        /// <summary>
        /// 重录上次内容
        /// </summary>
        RedoRecording,

        /// <summary>
        /// 选中后指令润色
        /// </summary>
        RefineSelection
    }
}
