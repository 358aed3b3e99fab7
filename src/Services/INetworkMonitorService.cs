using System;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// 网络状态监控服务接口
    /// </summary>
    public interface INetworkMonitorService : IDisposable
    {
        /// <summary>
        /// 当前是否联网
        /// </summary>
        bool IsOnline { get; }
        
        /// <summary>
        /// 网络状态变化事件
        /// </summary>
        event EventHandler<bool> NetworkStatusChanged;
        
        /// <summary>
        /// 开始监控网络状态
        /// </summary>
        void StartMonitoring();
        
        /// <summary>
        /// 停止监控网络状态
        /// </summary>
        void StopMonitoring();
        
        /// <summary>
        /// 手动检查网络状态
        /// </summary>
        Task<bool> CheckNetworkAsync();
    }
}
