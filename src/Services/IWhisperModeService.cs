namespace SpeakWise.Services
{
    /// <summary>
    /// 耳语模式服务接口
    /// </summary>
    public interface IWhisperModeService
    {
        /// <summary>
        /// 是否启用耳语模式
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// 当前增益系数（调试用）
        /// </summary>
        float CurrentGain { get; }

        /// <summary>
        /// 当前VAD阈值（调试用）
        /// </summary>
        float CurrentVadThreshold { get; }

        /// <summary>
        /// 当前VAD最小时长（调试用）
        /// </summary>
        float CurrentVadMinDuration { get; }

        /// <summary>
        /// 处理音频样本
        /// </summary>
        /// <param name="samples">原始音频样本</param>
        /// <returns>处理后的音频样本</returns>
        float[] ProcessAudioSamples(float[] samples);

        /// <summary>
        /// 获取耳语模式提示词后缀
        /// </summary>
        string GetPromptSuffix();

        /// <summary>
        /// 获取当前配置
        /// </summary>
        WhisperModeConfig Config { get; }
    }
}
