/*
 * Streams microphone audio through a sherpa-onnx Paraformer recognizer and raises partial, final,
 * volume and end-of-speech events. StartRecognitionAsync builds a fresh stream, starts the
 * optional gate and timeout services, and opens a 16 kHz mono 16-bit capture. OnAudioDataAvailable
 * converts each capture buffer to floats and feeds them to both the gate and the recognizer. A
 * background loop decodes every 50 ms, pushes changed text as partial results, and ends the
 * session itself when the recognizer reports an endpoint. A session can also end through
 * StopRecognitionAsync, the timeout or a capture error; whichever path first clears _isRecording
 * emits the final result, and a gate rejection suppresses text emitted after it arrives.
 */
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using SherpaOnnx;

namespace SpeakWise.Services;

/// <summary>
/// Paraformer 中文流式识别服务 (sherpa-onnx C# API)
/// 使用 sherpa-onnx-streaming-paraformer-bilingual-zh-en 模型
/// </summary>
public class SherpaAsrService : IAsrService, IDisposable
{
    /// <summary>
    /// Created once by Initialize and reused across sessions; only Dispose releases it.
    /// </summary>
    private OnlineRecognizer? _recognizer;
    /// <summary>
    /// Replaced with a new stream at every start, so no decoded state from the previous utterance
    /// carries over.
    /// </summary>
    private OnlineStream? _stream;
    private WaveInEvent? _waveIn;
    private readonly string _modelDir;
    /// <summary>
    /// Shared by the capture callback, the decode loop and the stop paths; clearing it ends the
    /// loop and makes the capture callback drop audio.
    /// </summary>
    private bool _isRecording;
    private IVoiceGateService? _voiceGateService;
    private IRecordingTimeoutService? _timeoutService;
    private IWhisperModeService? _whisperModeService;
    private bool _isGateBlocked; // 声纹验证未通过，不推送文本
    /// <summary>
    /// Held so StopRecognitionAsync can wait for the decode loop to exit before it decodes the
    /// stream itself.
    /// </summary>
    private Task? _recognitionTask;

    // 音频参数
    private const int SampleRate = 16000;
    private const int Channels = 1;
    private const int BitsPerSample = 16;

    public event EventHandler<string>? OnPartialResult;
    public event EventHandler<string>? OnFinalResult;
    public event EventHandler? OnSpeechEnd;
    public event EventHandler<float>? OnVolumeChanged;
    public event EventHandler<VoiceGateResult>? OnVoiceGateResult;

    public bool IsRecording => _isRecording;

    /// <summary>
    /// Last non-empty trimmed text seen by the loop; it suppresses repeated partial results and
    /// becomes the final text when an endpoint is detected.
    /// </summary>
    private string _currentText = string.Empty;

    public SherpaAsrService(string modelDir)
    {
        _modelDir = modelDir;
    }

    public void Initialize()
    {
        // Repeated calls do nothing, so StartRecognitionAsync can call this every time; a missing
        // file throws before any recognizer exists, so a later call can try again.
        if (_recognizer != null) return;

        // Paraformer 模型文件路径
        var encoderPath = Path.Combine(_modelDir, "encoder.int8.onnx");
        var decoderPath = Path.Combine(_modelDir, "decoder.int8.onnx");
        var tokensPath = Path.Combine(_modelDir, "tokens.txt");

        if (!File.Exists(encoderPath))
            throw new FileNotFoundException($"找不到编码器模型: {encoderPath}");
        if (!File.Exists(decoderPath))
            throw new FileNotFoundException($"找不到解码器模型: {decoderPath}");
        if (!File.Exists(tokensPath))
            throw new FileNotFoundException($"找不到字表文件: {tokensPath}");

        var config = new OnlineRecognizerConfig();
        config.ModelConfig.Paraformer.Encoder = encoderPath;
        config.ModelConfig.Paraformer.Decoder = decoderPath;
        config.ModelConfig.Tokens = tokensPath;
        config.ModelConfig.NumThreads = 2;
        config.ModelConfig.Debug = 0;
        config.ModelConfig.Provider = "cpu";

        // 解码配置
        config.DecodingMethod = "greedy_search";
        config.MaxActivePaths = 4;

        // 端点检测配置
        config.EnableEndpoint = 1;  // 开启端点检测
        config.Rule1MinTrailingSilence = 3.0f;  // 静音超过 3 秒，即使没有文本
        config.Rule2MinTrailingSilence = 2.0f;  // 有文本后，静音 2 秒触发
        config.Rule3MinUtteranceLength = 30.0f;  // 最大 30 秒

        _recognizer = new OnlineRecognizer(config);
    }

    public async Task StartRecognitionAsync()
    {
        // A second start while recording is ignored, so only one capture and one decode loop run
        // at a time.
        if (_isRecording) return;

        Initialize();

        _stream?.Dispose();
        _stream = _recognizer!.CreateStream();
        _currentText = string.Empty;
        _isRecording = true;
        _isGateBlocked = false;

        // 启动声纹验证门禁（整段直通）
        if (_voiceGateService != null)
        {
            // Subscribing before StartSession matters: when the gate is disabled, bypassed or has
            // no enrolled voiceprint, StartSession raises its allow result synchronously, and that
            // result would be missed otherwise.
            _voiceGateService.OnGateResult += OnVoiceGateResultReceived;
            _voiceGateService.StartSession();
        }

        // 启动录音超时检测
        if (_timeoutService != null)
        {
            // Subscribed per session and removed on every stop path, so handlers do not pile up
            // across sessions.
            _timeoutService.OnTimeout += OnRecordingTimeout;
            _timeoutService.Start();
        }

        _waveIn?.Dispose();
        // At 16000 Hz mono 16-bit, each 100 ms buffer holds 1600 samples in 3200 bytes.
        _waveIn = new WaveInEvent
        {
            WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels),
            BufferMilliseconds = 100
        };

        _waveIn.DataAvailable += OnAudioDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;

        _waveIn.StartRecording();

        // 后台线程处理识别
        _recognitionTask = Task.Run(ProcessRecognitionAsync);

        await Task.CompletedTask;
    }

    /// <summary>
    /// 设置声纹验证门禁服务（由外部注入）
    /// </summary>
    public void SetVoiceGateService(IVoiceGateService gateService)
    {
        _voiceGateService = gateService;
    }

    /// <summary>
    /// 设置录音超时服务（由外部注入）
    /// </summary>
    public void SetTimeoutService(IRecordingTimeoutService timeoutService)
    {
        _timeoutService = timeoutService;
    }

    /// <summary>
    /// 设置耳语模式服务（开启时对麦克风采样加增益）
    /// </summary>
    public void SetWhisperModeService(IWhisperModeService whisperModeService)
    {
        _whisperModeService = whisperModeService;
    }

    private void OnVoiceGateResultReceived(object? sender, VoiceGateResult result)
    {
        // Only a rejection changes state; an allow result leaves the flag as StartRecognitionAsync
        // reset it, and every result is forwarded to listeners.
        if (!result.IsAllowed)
        {
            // 门禁未通过：本轮录音作废，不推送任何文本
            _isGateBlocked = true;
        }
        OnVoiceGateResult?.Invoke(this, result);
    }

    /// <summary>
    /// 录音超时回调
    /// </summary>
    private async void OnRecordingTimeout(object? sender, EventArgs e)
    {
        // 超时后自动停止录音，并像语音结束一样交给上层处理
        await StopRecognitionAsync();
        // When the stop runs fully it raises OnFinalResult before returning, so listeners see the
        // final text before this event.
        OnSpeechEnd?.Invoke(this, EventArgs.Empty);
    }

    private void OnAudioDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Buffers that arrive after a stop, or after Dispose has nulled the stream, are discarded.
        if (_stream == null || !_isRecording) return;

        // 转换为 float 采样
        var samples = new float[e.BytesRecorded / 2];
        float maxAmp = 0;
        
        for (int i = 0; i < samples.Length; i++)
        {
            var rawSample = BitConverter.ToInt16(e.Buffer, i * 2);
            // Dividing by 32768 maps the Int16 range -32768..32767 to -1.0 up to just under 1.0.
            samples[i] = rawSample / 32768.0f;
            
            var absAmp = Math.Abs(samples[i]);
            if (absAmp > maxAmp) maxAmp = absAmp;
        }
        
        // The peak amplitude is doubled and capped at 1: a peak of 0.3 reports 0.6, and any peak
        // of 0.5 or more reports full scale.
        var volume = Math.Min(maxAmp * 2.0f, 1.0f);
        OnVolumeChanged?.Invoke(this, volume);

        // Gain is applied after the volume is measured, so the meter shows the raw microphone
        // level while the gate and recognizer receive the processed samples.
        if (_whisperModeService != null)
            samples = _whisperModeService.ProcessAudioSamples(samples);

        // 推送音频样本到门禁服务（门禁内部自动检测是否有活跃会话）
        _voiceGateService?.AcceptAudioSamples(samples);

        // 送入识别器
        _stream.AcceptWaveform(SampleRate, samples);
    }

    private async Task ProcessRecognitionAsync()
    {
        // The loop also exits when a stop clears _isRecording; the stream and recognizer checks
        // cover the case where Dispose has nulled them.
        while (_isRecording && _stream != null && _recognizer != null)
        {
            // 解码
            while (_recognizer.IsReady(_stream))
            {
                _recognizer.Decode(_stream);
            }

            // 获取结果
            var result = _recognizer.GetResult(_stream);
            var text = result.Text.Trim();

            // Empty text, or text identical to the previous pass, raises nothing, so listeners get
            // one event per change.
            if (!string.IsNullOrEmpty(text) && text != _currentText)
            {
                _currentText = text;
                // 门禁未通过时不推送文本
                if (!_isGateBlocked)
                {
                    OnPartialResult?.Invoke(this, text);
                }
            }

            // 检查端点；与停止识别争用，先把 _isRecording 置 false 的一方负责最终结果
            if (_recognizer.IsEndpoint(_stream) && Interlocked.Exchange(ref _isRecording, false))
            {
                // The endpoint path reports the last partial text as final instead of decoding the
                // stream again.
                var finalText = _currentText;

                if (!string.IsNullOrEmpty(finalText) && !_isGateBlocked)
                {
                    OnFinalResult?.Invoke(this, finalText);
                }

                _isRecording = false;
                // The loop owns this ending, so it stops capture and tears down the gate and
                // timeout the same way StopRecognitionAsync does.
                _waveIn?.StopRecording();

                // 取消门禁事件订阅
                if (_voiceGateService != null)
                {
                    _voiceGateService.OnGateResult -= OnVoiceGateResultReceived;
                    _voiceGateService.EndSession();
                }

                // 停止超时检测
                if (_timeoutService != null)
                {
                    _timeoutService.OnTimeout -= OnRecordingTimeout;
                    _timeoutService.Stop();
                }

                // Raised last, after the final text and the teardown.
                OnSpeechEnd?.Invoke(this, EventArgs.Empty);
                break;
            }

            // Pauses 50 ms between passes, which bounds how often the recognizer is polled; at 16
            // kHz about 800 new samples arrive per pause.
            await Task.Delay(50);
        }
    }

    public async Task StopRecognitionAsync()
    {
        // Returns at once when nothing is recording, including after the loop has already handled
        // an endpoint.
        if (!_isRecording) return;

        // 先停止门禁会话（结束音频推送）
        if (_voiceGateService != null)
        {
            _voiceGateService.OnGateResult -= OnVoiceGateResultReceived;
            _voiceGateService.EndSession();
        }

        // 停止超时检测
        if (_timeoutService != null)
        {
            _timeoutService.OnTimeout -= OnRecordingTimeout;
            _timeoutService.Stop();
        }

        _waveIn?.StopRecording();

        // The 150 ms wait lets the decode loop make about three more passes, so an endpoint
        // already in the audio can still be reported there; the exchange below then tells which
        // path owns the ending.
        await Task.Delay(150);

        // 等待期间已检测到端点：最终结果已由后台循环发出
        if (!Interlocked.Exchange(ref _isRecording, false)) return;
        // 等后台循环退出，避免两个线程同时解码同一个流
        if (_recognitionTask != null) await _recognitionTask;

        // 送入剩余的帧并解码最后一批
        if (_stream != null && _recognizer != null)
        {
            // InputFinished tells the recognizer no more audio is coming, so it can decode the
            // trailing frames that would otherwise stay buffered.
            _stream.InputFinished();
            
            // 继续解码，直到没有更多帧
            while (_recognizer.IsReady(_stream))
            {
                _recognizer.Decode(_stream);
            }
            
            // Unlike the endpoint path, the final text here comes from a fresh decode of the whole
            // stream, not from _currentText.
            var result = _recognizer.GetResult(_stream);
            var finalText = result.Text.Trim();

            if (!string.IsNullOrEmpty(finalText) && !_isGateBlocked)
            {
                OnFinalResult?.Invoke(this, finalText);
            }
        }
    }

    private async void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A normal stop carries no exception and needs nothing here; only a capture failure starts
        // the stop sequence.
        if (e.Exception != null)
        {
            // 录音错误（如麦克风拔出）：像语音结束一样交出已识别的文本
            await StopRecognitionAsync();
            OnSpeechEnd?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // The flag is cleared first so the capture callback and the decode loop see the session as
        // over before the stream is disposed.
        _isRecording = false;
        _waveIn?.StopRecording();
        _waveIn?.Dispose();
        _waveIn = null;

        _stream?.Dispose();
        _stream = null;

        _recognizer?.Dispose();
        _recognizer = null;
    }
}
