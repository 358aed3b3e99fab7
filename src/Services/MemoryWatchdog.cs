using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;

namespace SpeakWise.Services
{
    public class MemoryEventArgs : EventArgs
    {
        public long ProcessMemoryMB { get; init; }
    }

    /// <summary>
    /// 内存看门狗：定期检查本进程与系统内存，级别升高时触发对应事件；
    /// 卸载模型、切换模式等处置由订阅者完成
    /// </summary>
    public class MemoryWatchdog : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        private const int CheckIntervalMs = 10_000;

        // 进程内存（MB）阈值
        private const long WarningProcessMB = 800;
        private const long CriticalProcessMB = 1200;
        private const long PanicProcessMB = 1600;

        // 系统内存占用率（%）阈值
        private const int WarningSystemLoad = 85;
        private const int CriticalSystemLoad = 90;
        private const int PanicSystemLoad = 95;

        private Timer? _timer;
        private int _level = (int)MemoryLevel.Normal;

        public event EventHandler<MemoryEventArgs>? OnMemoryWarning;
        public event EventHandler<MemoryEventArgs>? OnMemoryCritical;
        public event EventHandler<MemoryEventArgs>? OnMemoryPanic;

        /// <param name="llmService">App 传入的 LLM 服务；看门狗只报告，卸载由事件订阅者完成</param>
        public MemoryWatchdog(ILlmService? llmService)
        {
        }

        public void Start()
        {
            _timer ??= new Timer(_ => Check(), null, CheckIntervalMs, CheckIntervalMs);
        }

        /// <summary>
        /// 由进程内存（MB）与系统内存占用率（%）得出级别，取两者中较高的一级
        /// </summary>
        public static MemoryLevel GetLevel(long processMemoryMB, int systemMemoryLoadPercent)
        {
            if (processMemoryMB >= PanicProcessMB || systemMemoryLoadPercent >= PanicSystemLoad) return MemoryLevel.Panic;
            if (processMemoryMB >= CriticalProcessMB || systemMemoryLoadPercent >= CriticalSystemLoad) return MemoryLevel.Critical;
            if (processMemoryMB >= WarningProcessMB || systemMemoryLoadPercent >= WarningSystemLoad) return MemoryLevel.Warning;
            return MemoryLevel.Normal;
        }

        private void Check()
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref status);

            var processMB = Environment.WorkingSet / (1024 * 1024);
            var level = GetLevel(processMB, (int)status.dwMemoryLoad);
            var previous = (MemoryLevel)Interlocked.Exchange(ref _level, (int)level);
            if (level <= previous) return;

            var args = new MemoryEventArgs { ProcessMemoryMB = processMB };
            var handler = level switch
            {
                MemoryLevel.Panic => OnMemoryPanic,
                MemoryLevel.Critical => OnMemoryCritical,
                _ => OnMemoryWarning
            };
            handler?.Invoke(this, args);
        }

        /// <summary>
        /// 强制完整回收（含大对象堆压缩）
        /// </summary>
        public static void ForceGarbageCollection()
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
