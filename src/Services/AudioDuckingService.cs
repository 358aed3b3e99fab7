using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace SpeakWise.Services
{
    /// <summary>
    /// Implementation of audio ducking service using Windows Core Audio API
    /// </summary>
    public class AudioDuckingService : IAudioDuckingService, IDisposable
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by process ID; entries are captured only while ducking starts and are cleared
        /// before the restore runs.
        /// </summary>
        private readonly Dictionary<int, float> _originalVolumes = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> _originalMuteStates = new Dictionary<int, bool>();
        private MMDeviceEnumerator? _deviceEnumerator;
        private bool _isDucking;
        private int _currentProcessId;

        /// <summary>
        /// Enable or disable ducking functionality
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        
        /// <summary>
        /// Ducking mode (volume reduction or mute)
        /// </summary>
        public DuckingMode Mode { get; set; }
        
        /// <summary>
        /// Volume reduction percentage (0-100) when Mode is VolumeReduction
        /// </summary>
        public int VolumeReductionPercent { get; set; } = 80;

        /// <summary>
        /// Check if ducking is currently active
        /// </summary>
        public bool IsDucking => _isDucking;

        /// <summary>
        /// Any failure to create the enumerator leaves it null, and ducking then becomes a silent
        /// no-op for the life of the instance.
        /// </summary>
        public AudioDuckingService()
        {
            _currentProcessId = Process.GetCurrentProcess().Id;
            
            try
            {
                _deviceEnumerator = new MMDeviceEnumerator();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Start audio ducking - reduce or mute other application volumes
        /// </summary>
        public void StartDucking()
        {
            if (!IsEnabled || _isDucking || _deviceEnumerator == null)
                return;

            lock (_lock)
            {
                // Checked again under the lock: a concurrent caller may have started ducking, and
                // capturing again would save the ducked volumes as the originals.
                if (_isDucking)
                    return;

                try
                {
                    // Clear previous state
                    _originalVolumes.Clear();
                    _originalMuteStates.Clear();
                    
                    // Get default audio device
                    using var device = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    var sessionManager = device.AudioSessionManager;
                    var sessions = sessionManager.Sessions;
                    
                    // Iterate through all audio sessions
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        using var session = sessions[i];
                        // Process ID 0 is skipped below, since it cannot be tied to an application
                        // that was ducked.
                        var processId = (int)session.GetProcessID;
                        
                        // Skip our own process
                        if (processId == _currentProcessId || processId == 0)
                            continue;
                        
                        var volumeControl = session.SimpleAudioVolume;
                        
                        // Store original volume and mute state
                        _originalVolumes[processId] = volumeControl.Volume;
                        // The captured values are what StopDucking puts back, so a second
                        // StartDucking while already ducking would overwrite the originals with
                        // ducked values; the _isDucking guard prevents that.
                        _originalMuteStates[processId] = volumeControl.Mute;
                        
                        // Apply ducking based on mode
                        if (Mode == DuckingMode.Mute)
                        {
                            // Full mute
                            volumeControl.Mute = true;
                        }
                        else
                        {
                            // Volume reduction
                            var newVolume = volumeControl.Volume * (1 - VolumeReductionPercent / 100f);
                            // With VolumeReductionPercent at 80 and a volume of 0.5, the result is
                            // 0.5 * 0.2 = 0.1. Values above 100 would go negative, and this clamps
                            // them to 0. Nothing clamps values below 0, so those raise the volume.
                            volumeControl.Volume = Math.Max(0, newVolume);
                        }
                    }
                    
                    _isDucking = true;
                }
                catch (Exception)
                {
                    // A session that throws stops the loop with the sessions before it already
                    // lowered; ducking is marked active so StopDucking restores what was captured.
                    _isDucking = _originalVolumes.Count > 0;
                }
            }
        }

        /// <summary>
        /// Stop audio ducking - restore original volumes and mute states
        /// </summary>
        public void StopDucking()
        {
            // This returns at once. The restore continues in the background and is not awaited by
            // callers, including Dispose.
            if (!_isDucking || _deviceEnumerator == null)
                return;

            // Start the restoration process asynchronously without blocking
            _ = StopDuckingAsync();
        }

        /// <summary>
        /// Async method to stop ducking and restore audio sessions
        /// </summary>
        private async Task StopDuckingAsync()
        {
            Dictionary<int, float> volumesToRestore;
            Dictionary<int, bool> mutesToRestore;
            
            lock (_lock)
            {
                // The state is checked again under the lock so that overlapping StopDucking calls
                // restore the captured state only once.
                if (!_isDucking || _deviceEnumerator == null)
                    return;

                // Capture current state to restore
                volumesToRestore = new Dictionary<int, float>(_originalVolumes);
                mutesToRestore = new Dictionary<int, bool>(_originalMuteStates);
                
                // Clear immediately
                _originalVolumes.Clear();
                _originalMuteStates.Clear();
                // The state is cleared before restoring, so a new StartDucking can begin at once
                // without mixing its captures into this restore.
                _isDucking = false;
            }

            if (volumesToRestore.Count == 0 && mutesToRestore.Count == 0)
            {
                return;
            }

            await RestoreAudioSessionsAsync(volumesToRestore, mutesToRestore);
        }

        /// <summary>
        /// Restore audio sessions to their original state with retry logic
        /// </summary>
        private async Task RestoreAudioSessionsAsync(Dictionary<int, float> volumesToRestore, Dictionary<int, bool> mutesToRestore)
        {
            // This is the union of both maps, so a process with only a mute entry or only a volume
            // entry is still restored.
            var processIdsToRestore = new HashSet<int>(volumesToRestore.Keys);
            processIdsToRestore.UnionWith(mutesToRestore.Keys);
            var restoredProcessIds = new HashSet<int>();
            
            // Retry logic for audio session restoration
            int retry = 0;
            const int maxRetries = 3;
            
            while (retry < maxRetries)
            {
                try
                {
                    // A fresh enumerator is used on each attempt so that a default device that
                    // changed or reset between attempts is picked up.
                    using var deviceEnumerator = new MMDeviceEnumerator();
                    using var device = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    var sessionManager = device.AudioSessionManager;
                    var sessions = sessionManager.Sessions;
                    
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        try
                        {
                            using var session = sessions[i];
                            var processId = (int)session.GetProcessID;
                            
                            // Skip if this process wasn't in our original state
                            if (!processIdsToRestore.Contains(processId))
                                continue;
                            
                            // Skip if already restored
                            if (restoredProcessIds.Contains(processId))
                                continue;
                            
                            var volumeControl = session.SimpleAudioVolume;
                            
                            // Restore mute state if we have it
                            // This MUST be done first, especially after forceful exits
                            if (mutesToRestore.TryGetValue(processId, out var originalMute))
                            {
                                // The mute state is restored before the volume on purpose, as the
                                // comment above notes; keep that order.
                                if (volumeControl.Mute != originalMute)
                                {
                                    volumeControl.Mute = originalMute;
                                }
                            }
                            
                            // Restore volume if we have it
                            if (volumesToRestore.TryGetValue(processId, out var originalVolume))
                            {
                                volumeControl.Volume = originalVolume;
                            }
                            
                            // This is marked only after both values are applied, so a session that
                            // throws partway is retried on the next pass.
                            restoredProcessIds.Add(processId);
                        }
                        catch (Exception)
                        {
                            // Don't remove from tracking - we'll retry on next attempt
                            try
                            {
                                // Try to access GetProcessID to see if session still exists
                                _ = sessions[i].GetProcessID;
                            }
                            catch
                            {
                                // Session no longer exists, skip
                            }
                        }
                    }
                    
                    // Check if we've restored all
                    var remainingToRestore = processIdsToRestore.Except(restoredProcessIds).ToList();
                    // The loop makes at most 3 passes with 500 ms between them, about 1 s of
                    // waiting, before falling back to matching by name.
                    if (remainingToRestore.Count == 0)
                    {
                        return; // Success!
                    }
                    
                    // If we still have sessions to restore and haven't hit max retries, wait and retry
                    if (retry < maxRetries - 1)
                    {
                        await Task.Delay(500); // Wait 500ms before retry
                        retry++;
                        continue;
                    }
                    else
                    {
                        // Max retries reached
                        break;
                    }
                }
                catch (Exception)
                {
                    // Wait before retry
                    if (retry < maxRetries - 1)
                    {
                        // If a whole pass fails, for example when getting the device, it counts as
                        // a retry just as a partial pass does.
                        await Task.Delay(500);
                        retry++;
                    }
                    else
                    {
                        // Final fallback: try to restore by process name lookup
                        break;
                    }
                }
            }
            
            // Final attempt: If some sessions still couldn't be restored, try by process name
            // This is especially important after forceful exits
            var finalMissing = processIdsToRestore.Except(restoredProcessIds).ToList();
            if (finalMissing.Count > 0)
            {
                await ForceRestoreByProcessAsync(finalMissing, volumesToRestore, mutesToRestore);
            }
        }

        /// <summary>
        /// Force restore audio sessions by process name as a last resort
        /// This is called when process ID based restoration fails, especially after forceful exits
        /// </summary>
        private async Task ForceRestoreByProcessAsync(List<int> processIds, Dictionary<int, float> volumesToRestore, Dictionary<int, bool> mutesToRestore)
        {
            try
            {
                // Build a dictionary of process names to their original audio state
                var processNames = new Dictionary<string, (float Volume, bool Mute)>();
                
                foreach (var pid in processIds)
                {
                    try
                    {
                        // A process that has exited gives the name "Unknown(pid)", which no live
                        // session can match, so it is in effect dropped.
                        var processName = GetProcessName(pid).ToLowerInvariant();
                        // A missing entry falls back to full volume (1.0) and unmuted.
                        var volume = volumesToRestore.GetValueOrDefault(pid, 1.0f);
                        var mute = mutesToRestore.GetValueOrDefault(pid, false);
                        
                        // Processes with the same name fall into one key, and the last one written
                        // wins. Every live session with that name, including new instances, then
                        // gets that state.
                        processNames[processName] = (volume, mute);
                    }
                    catch
                    {
                        // Process may be gone, skip
                    }
                }
                
                if (processNames.Count == 0)
                    return;
                
                // Give Windows a bit more time to clean up after forceful exit
                await Task.Delay(300);
                
                // Try one more time to restore audio sessions
                using var deviceEnumerator = new MMDeviceEnumerator();
                var device = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessionManager = device.AudioSessionManager;
                var sessions = sessionManager.Sessions;
                
                for (int i = 0; i < sessions.Count; i++)
                {
                    try
                    {
                        var session = sessions[i];
                        var processId = (int)session.GetProcessID;
                        
                        // Skip our own process
                        if (processId == 0 || processId == _currentProcessId)
                            continue;
                        
                        var processName = GetProcessName(processId).ToLowerInvariant();
                        
                        // Check if this is one of our processes
                        if (processNames.TryGetValue(processName, out var original))
                        {
                            var volumeControl = session.SimpleAudioVolume;
                            volumeControl.Mute = original.Mute;      // Restore mute first
                            volumeControl.Volume = original.Volume;  // Then restore volume
                        }
                    }
                    catch
                    {
                        // Session may not be available, skip
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get process name by process ID
        /// </summary>
        private static string GetProcessName(int processId)
        {
            try
            {
                var process = Process.GetProcessById(processId);
                return process.ProcessName;
            }
            catch
            {
                return $"Unknown({processId})";
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            // StopDucking only starts the restore. The enumerator is disposed straight after, but
            // the restore makes its own enumerators, so it does not depend on this one.
            if (_isDucking)
            {
                StopDucking();
            }
            
            _deviceEnumerator?.Dispose();
            _deviceEnumerator = null;
        }
    }
}
