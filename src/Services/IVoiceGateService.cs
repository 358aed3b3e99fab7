using System;

namespace SpeakWise.Services
{
    /// <summary>
    /// 噪声门服务接口
    /// </summary>
    public interface IVoiceGateService : IDisposable
    {
        /// <summary>
        /// 是否启用噪声门
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// 是否处于"待判定"状态（录音中，判定结果尚未确定）
        /// </summary>
        bool IsPendingVerification { get; }

        /// <summary>
        /// 当前录音会话是否已验证（声纹匹配成功 或 Shift Bypass）
        /// </summary>
        bool IsCurrentSessionVerified { get; }

        /// <summary>
        /// Shift bypass 是否激活（本次录音跳过噪声门）
        /// </summary>
        bool IsShiftBypass { get; set; }

        /// <summary>
        /// 当前 buffer 内的音频时长（秒）
        /// </summary>
        float GateAudioDuration { get; set; }

        /// <summary>
        /// 开始新的录音会话（重置所有状态）
        /// </summary>
        void StartSession();

        /// <summary>
        /// 结束录音会话
        /// </summary>
        void EndSession();

        /// <summary>
        /// ASR逐帧转发音频采样点（用于累积待验证音频）
        /// </summary>
        void AcceptAudioSamples(float[] samples);

        /// <summary>
        /// 噪声门判定结果事件
        /// </summary>
        event EventHandler<VoiceGateResult> OnGateResult;
    }
}
