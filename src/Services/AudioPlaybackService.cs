using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NAudio.Wave;

namespace SpeakWise.Services
{
    /// <summary>
    /// Service class for audio playback functionality
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AudioPlaybackService : IDisposable
    {
        private WaveOutEvent? _waveOut;
        private AudioFileReader? _audioReader;
        private string? _currentFilePath;
        private bool _isPlaying;
        private bool _isPaused;
        private int _progressLoopId;

        /// <summary>
        /// Event raised when playback state changes
        /// </summary>
        public event EventHandler<PlaybackState>? OnPlaybackStateChanged;

        /// <summary>
        /// Event raised when playback progress changes
        /// </summary>
        public event EventHandler<double>? OnProgressChanged;

        /// <summary>
        /// Event raised when playback is completed
        /// </summary>
        public event EventHandler? OnPlaybackCompleted;

        /// <summary>
        /// Gets whether audio is currently playing
        /// </summary>
        public bool IsPlaying => _isPlaying && !_isPaused;

        /// <summary>
        /// Gets whether audio is currently paused
        /// </summary>
        public bool IsPaused => _isPaused;

        /// <summary>
        /// Gets the currently loaded file path
        /// </summary>
        public string? CurrentFilePath => _currentFilePath;

        /// <summary>
        /// Gets the playback progress (0.0 to 1.0)
        /// </summary>
        public double Progress
        {
            get
            {
                // An empty or unloaded stream reports 0 instead of dividing by zero.
                if (_audioReader == null || _audioReader.Length == 0)
                    return 0.0;
                
                return (double)_audioReader.Position / _audioReader.Length;
            }
        }

        /// <summary>
        /// Gets the current playback position in seconds
        /// </summary>
        public double CurrentPosition
        {
            get
            {
                if (_audioReader == null)
                    return 0.0;
                
                return _audioReader.CurrentTime.TotalSeconds;
            }
        }

        /// <summary>
        /// Gets the total duration of the current file in seconds
        /// </summary>
        public double TotalDuration
        {
            get
            {
                if (_audioReader == null)
                    return 0.0;
                
                return _audioReader.TotalTime.TotalSeconds;
            }
        }

        /// <summary>
        /// Play audio from the specified file path
        /// </summary>
        /// <param name="filePath">Path to the audio file</param>
        public void Play(string filePath)
        {
            // A missing path or file is ignored silently, with no state change or event.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            // If same file and paused, resume
            if (_currentFilePath == filePath && _isPaused)
            {
                // Only the same path while paused resumes. Playing the same path while it is
                // playing starts again from the beginning.
                Resume();
                return;
            }

            // Stop current playback
            Stop();

            try
            {
                _currentFilePath = filePath;
                _audioReader = new AudioFileReader(filePath);
                _waveOut = new WaveOutEvent();
                // PlaybackStopped is subscribed after Init; Stop unsubscribes it before stopping
                // so that a manual stop does not raise completion or a duplicate stop event.
                _waveOut.Init(_audioReader);
                _waveOut.PlaybackStopped += OnPlaybackStopped;

                _waveOut.Play();
                _isPlaying = true;
                _isPaused = false;

                OnPlaybackStateChanged?.Invoke(this, PlaybackState.Playing);
                
                // Start progress monitoring
                _ = UpdateProgressAsync();
            }
            catch (Exception)
            {
                // A failed load leaves no reader or device behind and raises Stopped.
                Stop();
            }
        }

        /// <summary>
        /// Pause current playback
        /// </summary>
        public void Pause()
        {
            if (_waveOut != null && _isPlaying && !_isPaused)
            {
                _waveOut.Pause();
                _isPaused = true;
                OnPlaybackStateChanged?.Invoke(this, PlaybackState.Paused);
            }
        }

        /// <summary>
        /// Resume paused playback
        /// </summary>
        public void Resume()
        {
            if (_waveOut != null && _isPaused)
            {
                _waveOut.Play();
                _isPaused = false;
                OnPlaybackStateChanged?.Invoke(this, PlaybackState.Playing);

                // Restart progress monitoring
                _ = UpdateProgressAsync();
            }
        }

        /// <summary>
        /// Stop playback and release resources
        /// </summary>
        public void Stop()
        {
            if (_waveOut != null)
            {
                _waveOut.PlaybackStopped -= OnPlaybackStopped;
                _waveOut.Stop();
                _waveOut.Dispose();
                _waveOut = null;
            }

            if (_audioReader != null)
            {
                _audioReader.Dispose();
                _audioReader = null;
            }

            _isPlaying = false;
            _isPaused = false;
            _currentFilePath = null;

            // Stopped is raised on every call, even when nothing was playing, including the Stop
            // inside Play before a new file starts.
            OnPlaybackStateChanged?.Invoke(this, PlaybackState.Stopped);
        }

        /// <summary>
        /// Seek to specific position (0.0 to 1.0)
        /// </summary>
        /// <param name="progress">Progress position</param>
        public void Seek(double progress)
        {
            if (_audioReader == null)
                return;

            progress = Math.Max(0, Math.Min(1, progress));
            // Position is in bytes. For example, progress 0.5 on a 1,000,000-byte stream seeks to
            // byte 500,000.
            var newPosition = (long)(progress * _audioReader.Length);
            _audioReader.Position = newPosition;
            
            OnProgressChanged?.Invoke(this, progress);
        }

        /// <summary>
        /// Seek to specific time position in seconds
        /// </summary>
        /// <param name="seconds">Time position in seconds</param>
        public void SeekToTime(double seconds)
        {
            if (_audioReader == null)
                return;

            var totalSeconds = _audioReader.TotalTime.TotalSeconds;
            // If the total time is zero, this gives Infinity or NaN. Seek clamps Infinity to 1,
            // but NaN passes through Math.Max/Min unchanged.
            var progress = seconds / totalSeconds;
            Seek(progress);
        }

        /// <summary>
        /// Handle playback stopped event
        /// </summary>
        private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
        {
            // Check if playback completed naturally
            if (e.Exception == null && _audioReader != null && _audioReader.Position >= _audioReader.Length)
            {
                OnPlaybackCompleted?.Invoke(this, EventArgs.Empty);
            }

            _isPlaying = false;
            _isPaused = false;
            OnPlaybackStateChanged?.Invoke(this, PlaybackState.Stopped);
        }

        /// <summary>
        /// Update progress periodically during playback
        /// </summary>
        private async Task UpdateProgressAsync()
        {
            // These fields are not synchronised; the loop just rereads them every 100 ms. A newer
            // loop, started by the next Play or Resume, ends this one.
            int loopId = ++_progressLoopId;
            while (loopId == _progressLoopId && _isPlaying && !_isPaused && _audioReader != null)
            {
                OnProgressChanged?.Invoke(this, Progress);
                await Task.Delay(100); // Update every 100ms
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
