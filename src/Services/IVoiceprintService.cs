using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// 声纹验证服务接口
    /// </summary>
    public interface IVoiceprintService : IDisposable
    {
        /// <summary>
        /// 是否已初始化（模型已加载）
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// 已注册的机主声纹是否存在
        /// </summary>
        bool HasOwnerVoiceprint { get; }

        /// <summary>
        /// 初始化 SpeakerEmbeddingExtractor 模型
        /// </summary>
        /// <param name="modelPath">声纹模型文件路径（.onnx）</param>
        /// <returns>是否成功</returns>
        Task<bool> InitializeAsync(string modelPath);

        /// <summary>
        /// 提取音频样本的声纹 embedding 向量
        /// </summary>
        /// <param name="audioSamples">采样率 16000Hz，单声道，float32 PCM</param>
        /// <returns>embedding 向量，失败返回 null</returns>
        float[] ExtractEmbedding(float[] audioSamples);

        /// <summary>
        /// 验证音频是否来自机主
        /// </summary>
        bool VerifySpeaker(float[] audioSamples);

        /// <summary>
        /// 验证音频并返回相似度分数（用于诊断/测试）
        /// </summary>
        (bool isMatch, float score) VerifySpeakerWithScore(float[] audioSamples);

        /// <summary>
        /// 注册机主声纹
        /// </summary>
        /// <param name="audioSamples">音频样本</param>
        /// <returns>是否注册成功</returns>
        Task<bool> RegisterOwnerAsync(float[] audioSamples);

        /// <summary>
        /// 从多段音频片段注册机主声纹
        /// </summary>
        /// <param name="audioSegments">多段音频样本数组</param>
        /// <returns>是否注册成功</returns>
        Task<bool> RegisterOwnerFromSegmentsAsync(IEnumerable<float[]> audioSegments);

        /// <summary>
        /// 清除已注册的机主声纹
        /// </summary>
        void ClearOwnerVoiceprint();

        /// <summary>
        /// 从文件加载已保存的机主声纹
        /// </summary>
        Task<bool> LoadOwnerVoiceprintAsync();

        /// <summary>
        /// 声纹验证阈值
        /// </summary>
        float Threshold { get; set; }

        /// <summary>
        /// 声纹验证结果事件
        /// </summary>
        event EventHandler<VoiceprintVerifyResult> OnVerificationResult;
    }
}
