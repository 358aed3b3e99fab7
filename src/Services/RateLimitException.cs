/*
 * RateLimitInfo pairs a message with a reset time; RateLimitException carries only a message.
 */
using System;

namespace SpeakWise.Services;

public class RateLimitInfo
{
    public string Message { get; set; } = "";
    public DateTime ResetTime { get; set; }
}

/// <summary>
/// 速率限制异常 - 当AI服务触发限流时抛出
/// </summary>
public class RateLimitException : Exception
{
    public RateLimitException(string message) : base(message) { }
}
