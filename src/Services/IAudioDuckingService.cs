using System;

namespace SpeakWise.Services
{
    /// <summary>
    /// 背景音频Ducking服务接口
    /// </summary>
    public interface IAudioDuckingService : IDisposable
    {
        /// <summary>
        /// 是否启用ducking
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// 当前ducking模式
        /// </summary>
        DuckingMode Mode { get; set; }

        /// <summary>
        /// 降低音量百分比（0-100）
        /// </summary>
        int VolumeReductionPercent { get; set; }

        /// <summary>
        /// 开始降低背景音频音量
        /// </summary>
        void StartDucking();

        /// <summary>
        /// 恢复背景音频音量
        /// </summary>
        void StopDucking();

        /// <summary>
        /// 当前是否正在降低音量
        /// </summary>
        bool IsDucking { get; }
    }
}
