/*
 * Decides per recording session whether the speaker is the enrolled owner, using only the first
 * stretch of audio. StartSession resets state and then either allows the session at once, raising
 * OnGateResult synchronously, or marks it pending. AcceptAudioSamples buffers samples until the
 * gate duration is reached and passes a copy to a background voiceprint check, whose verdict is
 * raised once. A session counter discards verdicts that finish after a newer session has started.
 */
using System.Linq;

namespace SpeakWise.Services;

/// <summary>
/// 声纹验证门禁服务：取录音开始后的前段音频进行声纹验证，通过后整段直通。
/// 验证未通过则整段作废不输出。
/// 设置 IsShiftBypass 可旁路本次验证。
/// </summary>
public class VoiceGateService : IVoiceGateService, IDisposable
{
    private readonly IVoiceprintService _voiceprintService;
    private bool _isEnabled = false;
    private bool _isInSession = false;
    private bool _isPendingVerification = false;  // 等待前 N 秒音频验证
    private bool _isCurrentSessionVerified = false;  // 本次会话已验证通过
    private bool _isShiftBypass = false;  // Shift 绕过标志
    private bool _hasTriggeredGate = false; // 是否已触发门禁验证
    private int _sessionId; // 每次会话递增，丢弃上一会话迟到的验证结果

    // 累积的音频缓冲区（仅用于门禁验证计算）
    private readonly List<float> _audioBuffer = new();
    /// <summary>
    /// Guards the buffer and the session fields touched by both the capture thread and the session
    /// calls.
    /// </summary>
    private readonly object _bufferLock = new();

    // 门禁音频时长（秒），默认 1.2s
    private float _gateAudioDuration = 1.2f;

    // 音频采样率
    private const int SampleRate = 16000;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public bool IsPendingVerification => _isPendingVerification;
    public bool IsCurrentSessionVerified => _isCurrentSessionVerified;
    public bool IsShiftBypass
    {
        get => _isShiftBypass;
        set => _isShiftBypass = value;
    }

    /// <summary>
    /// Values are clamped to 1.0–2.0 s, which is 16000 to 32000 samples at 16 kHz.
    /// </summary>
    public float GateAudioDuration
    {
        get => _gateAudioDuration;
        // 声纹提取至少需要 1 秒音频，更短的门禁音频会让每次验证都失败
        set => _gateAudioDuration = Math.Clamp(value, 1.0f, 2.0f);
    }

    /// <summary>
    /// 门禁验证结果（声纹通过 → 整段直通）
    /// </summary>
    public event EventHandler<VoiceGateResult>? OnGateResult;

    public VoiceGateService(IVoiceprintService voiceprintService)
    {
        _voiceprintService = voiceprintService;
    }

    public void StartSession()
    {
        lock (_bufferLock)
        {
            _audioBuffer.Clear();
            // Incrementing the id makes any verification still running for the previous session
            // stale.
            _sessionId++;
            _isInSession = true;
            _isPendingVerification = false;
            _isCurrentSessionVerified = false;
            _hasTriggeredGate = false;
        }

        // The allow checks run in order: disabled, then bypass, then no enrolled voiceprint. Each
        // leaves _isPendingVerification false, so AcceptAudioSamples ignores all audio for that
        // session.
        if (!_isEnabled)
        {
            // 门禁未启用，直接放行
            _isCurrentSessionVerified = true;
            OnGateResult?.Invoke(this, new VoiceGateResult
            {
                IsAllowed = true
            });
            return;
        }

        if (_isShiftBypass)
        {
            // Shift 绕过
            _isCurrentSessionVerified = true;
            OnGateResult?.Invoke(this, new VoiceGateResult
            {
                IsAllowed = true,
                IsBypass = true
            });
            return;
        }

        if (!_voiceprintService.HasOwnerVoiceprint)
        {
            // 未注册声纹，放行
            _isCurrentSessionVerified = true;
            OnGateResult?.Invoke(this, new VoiceGateResult
            {
                IsAllowed = true
            });
            return;
        }

        // 等待前 N 秒音频验证
        _isPendingVerification = true;
    }

    public void EndSession()
    {
        lock (_bufferLock)
        {
            // Ending does not reset the pending or verified flags or the session id, so a
            // verification already running still raises its result unless a new session has begun.
            _isInSession = false;
            _audioBuffer.Clear();
        }
    }

    public void AcceptAudioSamples(float[] samples)
    {
        // Checked without the lock; once the gate has fired, later buffers are dropped, so at most
        // one verification runs per session.
        if (!_isInSession || !_isPendingVerification || _hasTriggeredGate)
            return;

        lock (_bufferLock)
        {
            _audioBuffer.AddRange(samples);

            // 检查是否已累积门禁时长的音频
            var gateSamples = (int)(_gateAudioDuration * SampleRate);
            // With the default 1.2 s, gateSamples is 19200; with 1600-sample buffers the check
            // fires on the twelfth buffer, and only the first 19200 samples are sent even if a
            // buffer overshoots.
            if (_audioBuffer.Count >= gateSamples)
            {
                _hasTriggeredGate = true;
                var gateAudio = _audioBuffer.Take(gateSamples).ToArray();

                // 在后台线程执行声纹验证
                var sessionId = _sessionId;
                // The session id is captured under the lock so the background check can tell
                // whether it has gone stale.
                Task.Run(async () => await PerformVerificationAsync(gateAudio, sessionId));
            }
        }
    }

    /// <summary>
    /// 执行声纹验证（仅用于门禁判定，不拼接存储音频）
    /// </summary>
    private async Task PerformVerificationAsync(float[] audioSamples, int sessionId)
    {
        try
        {
            var (isOwner, score) = _voiceprintService.VerifySpeakerWithScore(audioSamples);
            // A stale result changes no state and raises nothing.
            if (sessionId != _sessionId) return;

            _isPendingVerification = false;

            if (isOwner)
            {
                // 门禁通过，整段直通（不拼接门禁段音频）
                _isCurrentSessionVerified = true;
                OnGateResult?.Invoke(this, new VoiceGateResult
                {
                    IsAllowed = true,
                    Score = score,
                    RejectReason = null
                });
            }
            else
            {
                // 门禁未通过，整段作废
                _isCurrentSessionVerified = false;
                OnGateResult?.Invoke(this, new VoiceGateResult
                {
                    IsAllowed = false,
                    Score = score,
                    RejectReason = "声纹不匹配，非机主声音"
                });
            }
        }
        catch (Exception ex)
        {
            if (sessionId != _sessionId) return;
            _isPendingVerification = false;
            _isCurrentSessionVerified = false;  // 异常时不放行，整段作废
            OnGateResult?.Invoke(this, new VoiceGateResult
            {
                IsAllowed = false,
                Score = 0f,
                RejectReason = "验证异常: " + ex.Message
            });
        }
    }

    public void Dispose()
    {
        lock (_bufferLock)
        {
            _audioBuffer.Clear();
        }
        GC.SuppressFinalize(this);
    }
}
