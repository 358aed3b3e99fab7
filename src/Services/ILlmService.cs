using System;
using System.Threading.Tasks;
using SpeakWise.ViewModels;

namespace SpeakWise.Services
{
    /// <summary>
    /// LLM网关渠道类型
    /// </summary>
    public enum LlmChannel
    {
        /// <summary>
        /// 原文输出（跳过润色）
        /// </summary>
        Raw,

        /// <summary>
        /// CLI网关
        /// </summary>
        Gateway,

        /// <summary>
        /// BYOK OpenAI兼容API
        /// </summary>
        Byok
    }

    /// <summary>
    /// LLM润色服务接口
    /// </summary>
    public interface ILlmService : IDisposable
    {
        /// <summary>
        /// 润色文本
        /// </summary>
        Task<string> PolishTextAsync(string rawText, SpeakMode mode, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// 模型是否已加载
        /// </summary>
        bool IsModelLoaded { get; }

        /// <summary>
        /// 加载模型
        /// </summary>
        Task LoadModelAsync();

        /// <summary>
        /// 释放模型资源
        /// </summary>
        Task UnloadModelAsync();

        /// <summary>
        /// 模型内存占用（MB）
        /// </summary>
        long MemoryUsageMB { get; }

        /// <summary>
        /// 流式输出event
        /// </summary>
        event EventHandler<string> OnTokenGenerated;

        /// <summary>
        /// 润色完成event
        /// </summary>
        event EventHandler<string> OnGenerationComplete;
    }
}
