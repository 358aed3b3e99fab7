using System;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// 语音识别服务接口
    /// </summary>
    public interface IAsrService : IDisposable
    {
        /// <summary>
        /// 是否正在识别
        /// </summary>
        bool IsRecording { get; }

        /// <summary>
        /// 开始实时识别
        /// </summary>
        Task StartRecognitionAsync();

        /// <summary>
        /// 停止识别
        /// </summary>
        Task StopRecognitionAsync();

        /// <summary>
        /// 识别过程中触发（临时结果）
        /// </summary>
        event EventHandler<string> OnPartialResult;

        /// <summary>
        /// 一句话识别完成时触发
        /// </summary>
        event EventHandler<string> OnFinalResult;

        /// <summary>
        /// 检测到语音停顿时触发
        /// </summary>
        event EventHandler OnSpeechEnd;

        /// <summary>
        /// 识别音量变化时触发（用于ducking）
        /// </summary>
        event EventHandler<float> OnVolumeChanged;

        /// <summary>
        /// 噪声门判定结果事件
        /// </summary>
        event EventHandler<VoiceGateResult> OnVoiceGateResult;
        
        /// <summary>
        /// 设置噪声门服务
        /// </summary>
        void SetVoiceGateService(IVoiceGateService gateService);
        
        /// <summary>
        /// 设置录音超时服务
        /// </summary>
        void SetTimeoutService(IRecordingTimeoutService timeoutService);
    }
}
