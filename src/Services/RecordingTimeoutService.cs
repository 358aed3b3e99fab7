/*
 * Caps a recording's length with a Stopwatch polled by a 100 ms System.Threading.Timer. Each Tick
 * reads the elapsed time under the lock. It then raises OnDurationUpdated, a countdown warning
 * once per whole second within the last WarningSeconds, and OnTimeout once at the limit after
 * stopping itself. Stop disposes the timer, so Start must be called for every recording. All
 * events arrive on a thread-pool thread.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace SpeakWise.Services
{
    /// <summary>
    /// 录音时长上限：计时中定期报告时长，最后 10 秒每秒报告一次剩余秒数，到达上限时触发一次 OnTimeout 并停止
    /// </summary>
    public class RecordingTimeoutService : IRecordingTimeoutService
    {
        private const int TickIntervalMs = 100;
        public const int WarningSeconds = 10;

        private readonly object _lock = new();
        private readonly Stopwatch _stopwatch = new();
        private Timer? _timer;
        /// <summary>
        /// Last countdown value raised; Start sets it to 0, so the first warning always differs
        /// from it.
        /// </summary>
        private int _lastWarning;

        // 与识别器的最长单句 30 秒一致
        public int MaxDurationSeconds { get; set; } = 30;

        public double CurrentDurationSeconds => _stopwatch.Elapsed.TotalSeconds;

        public bool IsRunning { get; private set; }

        public event EventHandler? OnTimeout;
        public event EventHandler<double>? OnDurationUpdated;
        public event EventHandler<int>? OnTimeoutWarning;

        /// <summary>
        /// 从 0 开始计时（每次录音调用一次）
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                _stopwatch.Restart();
                _lastWarning = 0;
                IsRunning = true;
                // Because of ??=, an existing timer is kept, so calling Start while running
                // restarts the count without adding a second timer.
                _timer ??= new Timer(_ => Tick(), null, TickIntervalMs, TickIntervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IsRunning = false;
                _stopwatch.Stop();
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Reset()
        {
            Stop();
            _stopwatch.Reset();
        }

        private void Tick()
        {
            double duration;
            int warning = 0;
            bool timedOut;
            lock (_lock)
            {
                if (!IsRunning) return;

                duration = CurrentDurationSeconds;
                var remaining = MaxDurationSeconds - duration;
                timedOut = remaining <= 0;
                if (timedOut)
                {
                    Stop();
                }
                else if (remaining <= WarningSeconds && (int)Math.Ceiling(remaining) != _lastWarning)
                {
                    // Example with the 30 s limit: at 20.05 s the remaining time is 9.95, Ceiling
                    // gives 10 and 10 is raised. Later ticks in that second give 10 again and are
                    // skipped, until about 21.0 s gives 9. The last value raised is 1, because
                    // remaining <= 0 takes the timeout branch instead.
                    warning = _lastWarning = (int)Math.Ceiling(remaining);
                }
            }

            // 事件在锁外触发：订阅者可能在回调里调用 Stop
            OnDurationUpdated?.Invoke(this, duration);
            if (warning > 0) OnTimeoutWarning?.Invoke(this, warning);
            if (timedOut) OnTimeout?.Invoke(this, EventArgs.Empty);
        }
    }
}
