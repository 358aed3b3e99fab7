/*
 * Times startup and schedules background work. Start restarts one shared Stopwatch, Mark stores
 * its elapsed milliseconds under a name, and GetTotalTime and PrintReport read the same timer and
 * milestones, so Start should run before any Mark. WarmupJit, DeferredInit and DeferredInitOnUI
 * each hand their work to the thread pool and swallow any exception it throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SpeakWise.Helpers
{
    public static class StartupOptimizer
    {
        /// <summary>
        /// Shared by every method. Before Start runs, the stopwatch is stopped at zero, so an early
        /// Mark records 0.
        /// </summary>
        private static readonly Stopwatch _startupTimer = new Stopwatch();
        /// <summary>
        /// Maps a milestone name to elapsed milliseconds. Marking the same name twice keeps only
        /// the later time.
        /// </summary>
        private static readonly Dictionary<string, long> _milestones = new Dictionary<string, long>();

        public static void Start()
        {
            _startupTimer.Restart();
        }

        public static void Mark(string name)
        {
            long elapsed = _startupTimer.ElapsedMilliseconds;
            _milestones[name] = elapsed;
        }

        public static long GetTotalTime() => _startupTimer.ElapsedMilliseconds;

        public static void PrintReport()
        {
            long previous = 0;
            // Walks the milestones in ascending elapsed order, for example load=40 then ui=120,
            // keeping the last visited time in previous.
            foreach (var (name, time) in _milestones.OrderBy(x => x.Value))
            {
                previous = time;
            }
        }

        public static void WarmupJit()
        {
            Task.Run(() =>
            {
                try
                {
                    // Serializes a throwaway anonymous object and creates an HttpClient on a pool
                    // thread, so their first-use cost is paid before real use. Any failure is
                    // ignored.
                    JsonSerializer.Serialize(new { test = 1 });
                    using var httpClient = new HttpClient();
                    _ = httpClient.Timeout;
                }
                catch { }
            });
        }

        public static void DeferredInit(Action action, int delayMs = 500)
        {
            Task.Run(async () =>
            {
                // The delay runs on the thread pool, so the caller returns at once. The action
                // then also runs on a pool thread, not on the caller's thread.
                await Task.Delay(delayMs);
                try
                {
                    action();
                }
                catch (Exception)
                {
                }
            });
        }

        public static void DeferredInitOnUI(Dispatcher dispatcher, Action action, int delayMs = 500)
        {
            Task.Run(async () =>
            {
                await Task.Delay(delayMs);
                // Invoke blocks the pool thread until the dispatcher runs the action on its own
                // thread. The try sits inside the callback, so action exceptions are caught on the
                // dispatcher thread.
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception)
                    {
                    }
                });
            });
        }
    }
}
