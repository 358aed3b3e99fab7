/*
 * Computes speaker embeddings with a sherpa-onnx extractor and compares them with a stored owner
 * embedding by cosine similarity. InitializeAsync loads the model and then any saved owner vector.
 * The register methods extract one or several embeddings, average and normalise them, keep the
 * result in memory and write it as raw floats under the user data folder. VerifySpeakerWithScore
 * extracts an embedding from new audio, accepts it when the similarity reaches the threshold and
 * raises OnVerificationResult. Most failures come back as false, an empty array or a zero score,
 * not as exceptions.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SherpaOnnx;

namespace SpeakWise.Services;

/// <summary>
/// 声纹识别服务实现
/// 提取说话人特征向量并与机主声纹做余弦相似度比对
/// </summary>
public class VoiceprintService : IVoiceprintService, IDisposable
{
    /// <summary>
    /// A saved owner file must hold exactly this many floats, 512 × 4 = 2048 bytes, or loading
    /// rejects it.
    /// </summary>
    private const int EmbeddingDimension = 512;
    private const string OwnerEmbeddingFileName = "owner_embedding.vec";

    private string _modelPath = "";
    private float _threshold = 0.55f; // 默认阈值
    private bool _isInitialized;
    private bool _disposed;
    /// <summary>
    /// Null means no owner is enrolled; verification then always fails with a score of 0.
    /// </summary>
    private float[]? _ownerEmbedding;

    private SpeakerEmbeddingExtractor? _extractor;

    public bool IsInitialized => _isInitialized;

    public bool HasOwnerVoiceprint => _ownerEmbedding != null;

    /// <summary>
    /// Values outside 0.3–0.9 are clamped, so 0.2 becomes 0.3 and 1.0 becomes 0.9.
    /// </summary>
    public float Threshold
    {
        get => _threshold;
        set => _threshold = Math.Clamp(value, 0.3f, 0.9f); // 允许 0.3~0.9
    }

    /// <summary>
    /// 验证结果事件
    /// </summary>
    public event EventHandler<VoiceprintVerifyResult>? OnVerificationResult;

    /// <summary>
    /// 初始化声纹识别引擎
    /// </summary>
    public async Task<bool> InitializeAsync(string modelPath)
    {
        // Once initialised, later calls return true without reloading the model or the owner file.
        if (_isInitialized) return true;

        try
        {
            _modelPath = modelPath;

            // 检查模型文件是否存在
            if (!File.Exists(modelPath))
            {
                // 模型不存在，返回 false
                // 上层调用方会处理降级逻辑
                return false;
            }

            // The model loads on a pool thread so the caller is not blocked while it is read.
            await Task.Run(() =>
            {
                _extractor = CreateSpeakerEmbeddingExtractor(modelPath);
            });

            // The service is marked initialised before the owner file loads, and the load result
            // is ignored, so a missing or malformed file still yields true with no owner enrolled.
            _isInitialized = true;

            // 加载已注册的声纹
            await LoadOwnerVoiceprintAsync();

            return true;
        }
        catch (Exception)
        {
            // 初始化失败，降级处理
            return false;
        }
    }

    /// <summary>
    /// 从音频提取声纹特征向量
    /// </summary>
    public float[] ExtractEmbedding(float[] audioSamples)
    {
        // Every failure returns an empty array: not initialised, too little audio, or an extractor
        // exception. Callers treat an empty array as no embedding.
        if (!_isInitialized || _extractor == null)
            return Array.Empty<float>();

        // 至少需要 1s 音频（16kHz）
        if (audioSamples.Length < 16000)
            return Array.Empty<float>();

        try
        {
            return ExtractEmbeddingInternal(audioSamples);
        }
        catch (Exception)
        {
            return Array.Empty<float>();
        }
    }

    /// <summary>
    /// 与机主声纹比对，判断是否是机主
    /// </summary>
    public bool VerifySpeaker(float[] audioSamples)
    {
        var (isOwner, _) = VerifySpeakerWithScore(audioSamples);
        return isOwner;
    }

    /// <summary>
    /// 与机主声纹比对，返回是否匹配和相似度分数
    /// </summary>
    public (bool isMatch, float score) VerifySpeakerWithScore(float[] audioSamples)
    {
        if (!HasOwnerVoiceprint)
            return (false, 0f);

        // The timing covers extraction and comparison and is reported in the event.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var embedding = ExtractEmbedding(audioSamples);
        if (embedding.Length == 0)
            return (false, 0f);

        // 计算余弦相似度
        float score = CosineSimilarity(embedding, _ownerEmbedding!);
        // Both vectors are unit length, so the score lies between -1 and 1; with the default
        // threshold of 0.55, a score of 0.6 is accepted and 0.5 is rejected.
        bool isOwner = score >= _threshold;

        sw.Stop();

        var result = new VoiceprintVerifyResult
        {
            IsOwner = isOwner,
            Score = score,
            Threshold = _threshold,
            ElapsedMs = sw.ElapsedMilliseconds
        };

        // Raised only when an embedding was produced; the early returns above raise nothing.
        OnVerificationResult?.Invoke(this, result);

        return (isOwner, score);
    }

    /// <summary>
    /// 注册机主声纹
    /// </summary>
    public async Task<bool> RegisterOwnerAsync(float[] audioSamples)
    {
        if (!_isInitialized)
            return false;

        try
        {
            var embedding = await Task.Run(() => ExtractEmbedding(audioSamples));

            if (embedding.Length == 0)
                return false;

            // The new owner replaces any previous one in memory before saving, so a save failure
            // returns false but leaves the new embedding active for this run.
            _ownerEmbedding = embedding;

            // 保存到本地
            await SaveOwnerEmbeddingAsync();

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 注册机主声纹（从多个录音片段中提取）
    /// </summary>
    public async Task<bool> RegisterOwnerFromSegmentsAsync(IEnumerable<float[]> audioSegments)
    {
        if (!_isInitialized)
            return false;

        try
        {
            // 对多个片段提取声纹并取平均（声纹质心）
            var embeddings = new List<float[]>();
            // Segments are extracted one after another; segments that are too short or that fail
            // are skipped, and registration fails only if none succeed.
            foreach (var segment in audioSegments)
            {
                var emb = await Task.Run(() => ExtractEmbedding(segment));
                if (emb.Length > 0)
                    embeddings.Add(emb);
            }

            if (embeddings.Count == 0)
                return false;

            // 平均声纹
            _ownerEmbedding = AverageEmbeddings(embeddings);
            // The mean of unit vectors is shorter than 1 unless they all agree; two orthogonal
            // vectors, for example, average to a length of about 0.707, so the mean is normalised
            // again.
            NormalizeVector(_ownerEmbedding);

            // 保存
            await SaveOwnerEmbeddingAsync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 清除已注册的机主声纹
    /// </summary>
    public void ClearOwnerVoiceprint()
    {
        // Memory is cleared first, so the owner is gone for this run even if deleting the file
        // fails.
        _ownerEmbedding = null;

        var path = GetOwnerEmbeddingPath();
        if (File.Exists(path))
        {
            try { File.Delete(path); }
            catch { /* 删除失败不影响功能 */ }
        }
    }

    /// <summary>
    /// 从本地文件加载已注册的机主声纹
    /// </summary>
    public async Task<bool> LoadOwnerVoiceprintAsync()
    {
        var path = GetOwnerEmbeddingPath();
        if (!File.Exists(path))
            return false;

        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            if (bytes.Length != EmbeddingDimension * sizeof(float))
                return false;

            _ownerEmbedding = new float[EmbeddingDimension];
            // The bytes are copied in the machine's native float layout, the same layout
            // SaveOwnerEmbeddingAsync writes.
            Buffer.BlockCopy(bytes, 0, _ownerEmbedding, 0, bytes.Length);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ===== 私有方法 =====

    private string GetOwnerEmbeddingPath()
    {
        var dir = ConfigService.UserDataPath;
        // Creates the folder on every call so that both save and load can rely on it existing.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, OwnerEmbeddingFileName);
    }

    private async Task SaveOwnerEmbeddingAsync()
    {
        if (_ownerEmbedding == null) return;

        var path = GetOwnerEmbeddingPath();
        var bytes = new byte[_ownerEmbedding.Length * sizeof(float)];
        Buffer.BlockCopy(_ownerEmbedding, 0, bytes, 0, bytes.Length);
        await File.WriteAllBytesAsync(path, bytes);
    }

    /// <summary>
    /// 计算余弦相似度
    /// </summary>
    private static float CosineSimilarity(float[] a, float[] b)
    {
        // Mismatched lengths score 0, which is below any allowed threshold.
        if (a.Length != b.Length) return 0f;

        float dot = 0f, normA = 0f, normB = 0f;
        for (int i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        // The norms are taken in double; a zero vector gives 0 instead of dividing by zero.
        var sqrt = Math.Sqrt(normA) * Math.Sqrt(normB);
        return sqrt == 0 ? 0f : (float)(dot / sqrt);
    }

    /// <summary>
    /// 多个声纹向量求均值
    /// </summary>
    private static float[] AverageEmbeddings(List<float[]> embeddings)
    {
        if (embeddings.Count == 0) return Array.Empty<float>();

        // The first vector's length sets the dimension used for all of them.
        int dim = embeddings[0].Length;
        var avg = new float[dim];

        foreach (var emb in embeddings)
        {
            for (int i = 0; i < dim; i++)
                avg[i] += emb[i];
        }

        for (int i = 0; i < dim; i++)
            avg[i] /= embeddings.Count;

        return avg;
    }

    /// <summary>
    /// L2 归一化向量
    /// </summary>
    private static void NormalizeVector(float[] vector)
    {
        float sum = 0f;
        for (int i = 0; i < vector.Length; i++)
            sum += vector[i] * vector[i];

        sum = (float)Math.Sqrt(sum);
        // An all-zero vector is left unchanged.
        if (sum > 0)
        {
            for (int i = 0; i < vector.Length; i++)
                vector[i] /= sum;
        }
    }

    // ===== 特征提取 =====

    /// <summary>
    /// 创建说话人特征提取器
    /// </summary>
    private static SpeakerEmbeddingExtractor CreateSpeakerEmbeddingExtractor(string modelPath)
    {
        return new SpeakerEmbeddingExtractor(new SpeakerEmbeddingExtractorConfig { Model = modelPath });
    }

    /// <summary>
    /// 内部方法：提取声纹向量
    /// </summary>
    private float[] ExtractEmbeddingInternal(float[] audioSamples)
    {
        using var stream = _extractor!.CreateStream();
        // The samples are fed at 16 kHz, the capture rate used by the recognizer and the gate, and
        // InputFinished marks the end so Compute uses the whole clip.
        stream.AcceptWaveform(16000, audioSamples);
        stream.InputFinished();
        var embedding = _extractor.Compute(stream);

        // Normalising here makes every stored and compared embedding unit length.
        NormalizeVector(embedding);
        return embedding;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing.
        if (_disposed) return;

        if (_extractor != null)
        {
            _extractor.Dispose();
            _extractor = null;
        }

        _disposed = true;
    }

    ~VoiceprintService()
    {
        Dispose(false);
    }
}
