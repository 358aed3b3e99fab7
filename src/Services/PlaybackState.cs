namespace SpeakWise.Services
{
    /// <summary>
    /// 音频播放状态
    /// </summary>
    public enum PlaybackState
    {
        /// <summary>
        /// 停止状态
        /// </summary>
        Stopped,
        
        /// <summary>
        /// 播放中
        /// </summary>
        Playing,
        
        /// <summary>
        /// 暂停状态
        /// </summary>
        Paused
    }
}
