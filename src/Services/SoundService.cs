/*
 * Plays short feedback sounds for recording start, stop, completion, errors and mode changes, each
 * on a thread-pool task so the caller never waits. WAV files from a Sounds folder beside the
 * executable are used when present. Otherwise tones come from the Win32 Beep call, which is also
 * always used for the stop and mode-change sounds. The mute flag is checked at the moment of each
 * call.
 */
using System.IO;
using System.Media;

namespace SpeakWise.Services;

/// <summary>
/// 音效服务
/// - PlayStartSound: 录音开始（柔和上滑音）
/// - PlayCompleteSound: 处理完成（清脆确认音）
/// - PlayErrorSound: 失败提示（短促提示音）
/// </summary>
public class SoundService : IDisposable
{
    private bool _isMuted;
    private readonly SoundPlayer? _startSound;
    private readonly SoundPlayer? _completeSound;
    private readonly SoundPlayer? _errorSound;

    public bool IsMuted
    {
        get => _isMuted;
        set => _isMuted = value;
    }

    public SoundService()
    {
        // Each player is created only if its file exists, so a missing file or folder leaves that
        // field null and selects the tone fallback.
        var soundsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sounds");
        if (Directory.Exists(soundsPath))
        {
            var startPath = Path.Combine(soundsPath, "start.wav");
            var completePath = Path.Combine(soundsPath, "complete.wav");
            var errorPath = Path.Combine(soundsPath, "error.wav");

            if (File.Exists(startPath))
                _startSound = new SoundPlayer(startPath);
            if (File.Exists(completePath))
                _completeSound = new SoundPlayer(completePath);
            if (File.Exists(errorPath))
                _errorSound = new SoundPlayer(errorPath);
        }
    }

    /// <summary>
    /// 录音开始音效（柔和上滑音，快捷键按下立即调用）
    /// </summary>
    public void PlayStartSound()
    {
        if (_isMuted) return;
        // Beep blocks for its full duration, so the work runs on a pool thread; any exception from
        // playback or from the tone is swallowed and never reaches the caller.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                if (_startSound != null) _startSound.Play();
                else Beep(880, 100); // 880Hz 100ms
            }
            catch { }
        });
    }

    /// <summary>
    /// 处理完成音效（清脆确认音，AI润色完成/粘贴成功）
    /// </summary>
    public void PlayCompleteSound()
    {
        if (_isMuted) return;
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The fallback plays two rising tones 30 ms apart, about 230 ms in total.
                if (_completeSound != null) _completeSound.Play();
                else { Beep(1047, 80); System.Threading.Thread.Sleep(30); Beep(1319, 120); } // C6→E6 完成音
            }
            catch { }
        });
    }

    /// <summary>
    /// 录音停止音效（快捷键松开时轻声提示）
    /// </summary>
    public void PlayStopSound()
    {
        if (_isMuted) return;
        System.Threading.Tasks.Task.Run(() =>
        {
            try { Beep(440, 80); } catch { } // 440Hz 80ms 轻声
        });
    }

    /// <summary>
    /// 错误音效（粘贴失败/识别失败/降级）
    /// </summary>
    public void PlayErrorSound()
    {
        if (_isMuted) return;
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The fallback steps down from 440 Hz to 330 Hz, about 280 ms including the gap.
                if (_errorSound != null) _errorSound.Play();
                else { Beep(440, 100); System.Threading.Thread.Sleep(30); Beep(330, 150); } // 两音警示
            }
            catch { }
        });
    }

    /// <summary>
    /// 模式切换音效（润色模式切换）
    /// </summary>
    public void PlayModeChangeSound()
    {
        if (_isMuted) return;
        System.Threading.Tasks.Task.Run(() =>
        {
            try { Beep(660, 50); } catch { } // 660Hz 50ms 短促清脆
        });
    }

    public void Dispose()
    {
        // Only the WAV players hold resources; the tone fallback needs nothing released.
        _startSound?.Dispose();
        _completeSound?.Dispose();
        _errorSound?.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool Beep(int frequency, int duration);
}
