namespace SpeakWise.Services
{
    /// <summary>
    /// 内存压力级别
    /// </summary>
    public enum MemoryLevel
    {
        /// <summary>
        /// 正常模式
        /// </summary>
        Normal,
        
        /// <summary>
        /// 警告模式
        /// </summary>
        Warning,

        /// <summary>
        /// 严重模式
        /// </summary>
        Critical,

        /// <summary>
        /// 紧急模式
        /// </summary>
        Panic
    }
}
