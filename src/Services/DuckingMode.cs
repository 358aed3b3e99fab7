namespace SpeakWise.Services
{
    /// <summary>
    /// 音频ducking模式
    /// </summary>
    public enum DuckingMode
    {
        /// <summary>
        /// 静音模式
        /// </summary>
        Mute = 0,
        
        /// <summary>
        /// 降低音量模式
        /// </summary>
        ReduceVolume = 1
    }
}
