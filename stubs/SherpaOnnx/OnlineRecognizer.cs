// STAND-IN: not the sherpa-onnx library (org.k2fsa.sherpa.onnx is not served here). It has no
// acoustic model: it checks the model files named in the config, buffers the samples it is
// given, applies the config's endpoint rules to the audio (trailing silence, utterance length)
// and reports no words. Only the members SpeakWise calls exist.
namespace SherpaOnnx;

public class OnlineParaformerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
}

public class OnlineModelConfig
{
    public OnlineParaformerModelConfig Paraformer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public int Debug { get; set; }
    public string Provider { get; set; } = "cpu";
}

public class OnlineRecognizerConfig
{
    public OnlineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public int MaxActivePaths { get; set; } = 4;
    public int EnableEndpoint { get; set; }
    public float Rule1MinTrailingSilence { get; set; } = 2.4f;
    public float Rule2MinTrailingSilence { get; set; } = 1.2f;
    public float Rule3MinUtteranceLength { get; set; } = 20.0f;
}

public class OnlineRecognizerResult
{
    public string Text { get; init; } = "";
}

/// <summary>
/// Audio handed to a recognizer or an embedding extractor; samples are kept until decoded.
/// </summary>
public class OnlineStream : IDisposable
{
    internal const int FrameSamples = 160; // 10 ms at 16 kHz
    private const float SilenceAmplitude = 0.01f;

    private readonly List<float> _samples = new();
    private readonly object _lock = new();

    internal int SampleRate { get; private set; } = 16000;
    internal int DecodedSamples { get; private set; }
    internal int TrailingSilenceSamples { get; private set; }
    internal bool IsInputFinished { get; private set; }

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        lock (_lock)
        {
            SampleRate = sampleRate;
            _samples.AddRange(samples);
        }
    }

    public void InputFinished() => IsInputFinished = true;

    internal float[] GetSamples()
    {
        lock (_lock) return _samples.ToArray();
    }

    internal int PendingSamples
    {
        get { lock (_lock) return _samples.Count - DecodedSamples; }
    }

    /// <summary>
    /// Consumes the buffered frames, tracking how long the audio has been silent at its end.
    /// </summary>
    internal void DecodePending()
    {
        lock (_lock)
        {
            int end = _samples.Count;
            for (int start = DecodedSamples; start < end; start += FrameSamples)
            {
                int stop = Math.Min(start + FrameSamples, end);
                float peak = 0;
                for (int i = start; i < stop; i++) peak = Math.Max(peak, Math.Abs(_samples[i]));
                TrailingSilenceSamples = peak < SilenceAmplitude ? TrailingSilenceSamples + (stop - start) : 0;
            }
            DecodedSamples = end;
        }
    }

    public void Dispose()
    {
        lock (_lock) _samples.Clear();
    }
}

public class OnlineRecognizer : IDisposable
{
    private readonly OnlineRecognizerConfig _config;

    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        foreach (var path in new[] { config.ModelConfig.Paraformer.Encoder, config.ModelConfig.Paraformer.Decoder, config.ModelConfig.Tokens })
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"Model file not found: {path}", path);
        }
        _config = config;
    }

    public OnlineStream CreateStream() => new();

    public bool IsReady(OnlineStream stream) =>
        stream.PendingSamples >= OnlineStream.FrameSamples || (stream.IsInputFinished && stream.PendingSamples > 0);

    public void Decode(OnlineStream stream) => stream.DecodePending();

    /// <summary>
    /// No acoustic model: no words are ever recognised.
    /// </summary>
    public OnlineRecognizerResult GetResult(OnlineStream stream) => new();

    /// <summary>
    /// Rule 1 (trailing silence with no words) and rule 3 (utterance length); rule 2 needs words,
    /// which this stand-in never has.
    /// </summary>
    public bool IsEndpoint(OnlineStream stream)
    {
        if (_config.EnableEndpoint == 0)
            return false;

        float trailingSilence = (float)stream.TrailingSilenceSamples / stream.SampleRate;
        float utterance = (float)stream.DecodedSamples / stream.SampleRate;
        return trailingSilence >= _config.Rule1MinTrailingSilence || utterance >= _config.Rule3MinUtteranceLength;
    }

    public void Dispose()
    {
    }
}
