namespace SpeakWise.Services
{
    /// <summary>
    /// 耳语模式参数
    /// </summary>
    public class WhisperModeConfig
    {
        /// <summary>
        /// Sample gain, 1.0 to 5.0; replaced by the WhisperGain setting on load.
        /// </summary>
        public float Gain { get; set; } = 3.0f;

        /// <summary>
        /// Below the 0.5 used while the mode is off, so soft speech is still detected.
        /// </summary>
        public float VadThreshold { get; set; } = 0.3f;

        public float VadMinDuration { get; set; } = 0.25f;
    }
}
