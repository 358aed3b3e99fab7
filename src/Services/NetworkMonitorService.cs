/*
 * Reports whether the machine has a usable network connection, using only what the OS says about
 * its network adapters. StartMonitoring subscribes to the NetworkChange availability and address
 * events. Those events, and each CheckNetworkAsync call, go through Update, which re-queries the
 * adapters, stores the result under _lock and raises NetworkStatusChanged only when the value
 * flips. IsOnline is valid before monitoring starts because the first reading is taken at
 * construction.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// 网络状态监控：订阅系统的网络变化通知，向系统查询网卡状态，不访问任何外部地址
    /// </summary>
    public class NetworkMonitorService : INetworkMonitorService
    {
        private readonly object _lock = new();
        /// <summary>
        /// Read once when the object is built, so the first event fires only on a change from this
        /// snapshot.
        /// </summary>
        private bool _isOnline = IsNetworkUp();
        private bool _monitoring;

        public bool IsOnline => _isOnline;

        public event EventHandler<bool>? NetworkStatusChanged;

        public void StartMonitoring()
        {
            // Without this guard a second call would attach the handlers twice and every OS
            // notification would run Update twice.
            if (_monitoring) return;
            _monitoring = true;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        public void StopMonitoring()
        {
            if (!_monitoring) return;
            _monitoring = false;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        }

        public Task<bool> CheckNetworkAsync()
        {
            return Task.Run(Update);
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Update();

        private void OnNetworkAddressChanged(object? sender, EventArgs e) => Update();

        /// <summary>
        /// 重新查询状态，仅在变化时触发 NetworkStatusChanged
        /// </summary>
        private bool Update()
        {
            var online = IsNetworkUp();
            bool changed;
            lock (_lock)
            {
                changed = online != _isOnline;
                _isOnline = online;
            }

            // The event is raised outside the lock so subscriber code never runs while _lock is
            // held.
            if (changed)
            {
                NetworkStatusChanged?.Invoke(this, online);
            }
            return online;
        }

        /// <summary>
        /// 有一块已启用的非回环、非隧道网卡且配置了网关，视为联网
        /// </summary>
        private static bool IsNetworkUp()
        {
            return NetworkInterface.GetIsNetworkAvailable() &&
                   NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                       n.OperationalStatus == OperationalStatus.Up &&
                       n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                       n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                       n.GetIPProperties().GatewayAddresses.Any(g =>
                           !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)));
        }

        public void Dispose()
        {
            // Disposal only detaches the static NetworkChange handlers, which would otherwise keep
            // this instance reachable.
            StopMonitoring();
        }
    }
}
