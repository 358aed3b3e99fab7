namespace SpeakWise.ViewModels
{
    /// <summary>
    /// 表达模式枚举
    /// </summary>
    public enum SpeakMode
    {
        /// <summary>
        /// 原文输出 — 不润色
        /// </summary>
        Raw,
        
        /// <summary>
        /// 聊天润色
        /// </summary>
        Chat,
        
        /// <summary>
        /// 正式润色
        /// </summary>
        Formal,
        
        /// <summary>
        /// 翻译
        /// </summary>
        Translate,
        
        /// <summary>
        /// 代码语音 — 变量名、命令行、伪代码
        /// </summary>
        Coding
    }
}
