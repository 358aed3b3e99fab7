// STAND-IN: not the sherpa-onnx speaker-embedding model. It checks that the model file exists and
// computes a deterministic embedding from the audio's spectrum (the mean magnitude spectrum of
// Hann-windowed frames), so one voice gives close vectors and a different pitch or timbre does not.
namespace SherpaOnnx;

public class SpeakerEmbeddingExtractorConfig
{
    public string Model { get; set; } = "";
}

public class SpeakerEmbeddingExtractor : IDisposable
{
    private const int FrameLength = 1024;
    private const int Hop = 512;

    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config)
    {
        if (!File.Exists(config.Model))
            throw new FileNotFoundException($"Model file not found: {config.Model}", config.Model);
    }

    /// <summary>
    /// Length of every embedding: one value per frequency bin below Nyquist.
    /// </summary>
    private const int Dim = FrameLength / 2;

    public OnlineStream CreateStream() => new();

    public float[] Compute(OnlineStream stream)
    {
        var samples = stream.GetSamples();
        var embedding = new float[Dim];
        var re = new double[FrameLength];
        var im = new double[FrameLength];
        int frames = 0;

        for (int start = 0; start + FrameLength <= samples.Length; start += Hop)
        {
            for (int i = 0; i < FrameLength; i++)
            {
                re[i] = samples[start + i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameLength - 1)));
                im[i] = 0;
            }
            Fft(re, im);
            for (int k = 0; k < Dim; k++)
                embedding[k] += (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
            frames++;
        }

        double norm = Math.Sqrt(embedding.Sum(v => (double)v * v));
        if (frames == 0 || norm == 0)
            return embedding;
        for (int k = 0; k < Dim; k++)
            embedding[k] = (float)(embedding[k] / norm);
        return embedding;
    }

    /// <summary>
    /// In-place iterative radix-2 FFT.
    /// </summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2 * Math.PI / len;
            for (int i = 0; i < n; i += len)
            {
                for (int k = 0; k < len / 2; k++)
                {
                    double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                    int a = i + k, b = i + k + len / 2;
                    double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - xr; im[b] = im[a] - xi;
                    re[a] += xr; im[a] += xi;
                }
            }
        }
    }

    public void Dispose()
    {
    }
}
