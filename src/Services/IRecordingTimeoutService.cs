using System;

namespace SpeakWise.Services
{
    /// <summary>
    /// 录音时长上限管理接口
    /// </summary>
    public interface IRecordingTimeoutService
    {
        /// <summary>
        /// 最大录音时长（秒）
        /// </summary>
        int MaxDurationSeconds { get; set; }
        
        /// <summary>
        /// 当前录音时长（秒）
        /// </summary>
        double CurrentDurationSeconds { get; }
        
        /// <summary>
        /// 是否正在计时
        /// </summary>
        bool IsRunning { get; }
        
        /// <summary>
        /// 超时事件
        /// </summary>
        event EventHandler OnTimeout;
        
        /// <summary>
        /// 时长更新事件（用于UI显示）
        /// </summary>
        event EventHandler<double> OnDurationUpdated;
        
        /// <summary>
        /// 即将超时事件（剩余时长警告）
        /// </summary>
        event EventHandler<int> OnTimeoutWarning;
        
        /// <summary>
        /// 开始计时
        /// </summary>
        void Start();
        
        /// <summary>
        /// 停止计时
        /// </summary>
        void Stop();
        
        /// <summary>
        /// 重置计时
        /// </summary>
        void Reset();
    }
}
