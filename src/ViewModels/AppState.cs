namespace SpeakWise.ViewModels
{
    /// <summary>
    /// 应用状态枚举
    /// </summary>
    public enum AppState
    {
        /// <summary>
        /// 空闲状态
        /// </summary>
        Idle,
        
        /// <summary>
        /// 监听中
        /// </summary>
        Listening,
        
        /// <summary>
        /// 处理中
        /// </summary>
        Processing,
        
        /// <summary>
        /// 已完成
        /// </summary>
        Completed
    }
}
