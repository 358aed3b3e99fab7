/*
 * Drives LlmStrategyService end to end against an LlmStandInServer started with a given request
 * quota. Server starts it, Strategy builds and initializes the service from a ConfigService, and
 * Gateway points the gateway endpoint at the server first. The tests then check streamed tokens,
 * the prompts sent, quota and rate-limit reporting, the offline and Raw bypass, and cancellation.
 */
using System.Text.Json;
using LlmServer;
using SpeakWise.Models;
using SpeakWise.Services;
using SpeakWise.ViewModels;
using Xunit;

namespace SpeakWise.Tests;

public class LlmTests
{
    public LlmTests() => TestDb.Reset();

    private static LlmStandInServer Server(int quota)
    {
        var server = new LlmStandInServer(quota);
        server.Start();
        return server;
    }

    private static async Task<LlmStrategyService> Strategy(ConfigService config, QwenCloudService? qwen = null)
    {
        var llm = new LlmStrategyService(qwen ?? new QwenCloudService(), new GatewayLlmService(), config);
        await llm.InitializeAsync();
        return llm;
    }

    /// <summary>
    /// The endpoint is set before InitializeAsync so the strategy starts against this server.
    /// </summary>
    private static Task<LlmStrategyService> Gateway(LlmStandInServer server)
    {
        var config = TestDb.LoadedConfig();
        config.SetGatewayEndpoint(server.BaseUrl);
        return Strategy(config);
    }

    [Fact]
    public async Task Gateway_PolishesThroughServer_StreamsTokens_ReportsQuota_SendsFingerprint()
    {
        using var server = Server(5);
        using var llm = await Gateway(server);
        var tokens = new List<string>();
        int? remaining = null;
        llm.OnTokenGenerated += (_, t) => tokens.Add(t);
        llm.OnUsageUpdated += (_, r) => remaining = r;

        var result = await llm.PolishTextAsync("  今天   天气不错 ", SpeakMode.Chat);

        Assert.True(llm.IsModelLoaded);
        // The input is trimmed, inner runs of spaces are collapsed to one, and a full stop is
        // added.
        Assert.Equal("今天 天气不错。", result);
        Assert.Equal(result, string.Concat(tokens));
        // Quota 5 minus this one request leaves 4.
        Assert.Equal(4, remaining);
        Assert.Equal(new[] { DeviceFingerprintService.GetFingerprint() }, server.Fingerprints);
    }

    [Fact]
    public async Task Byok_StreamsReply_WithPromptsFromSettings_AndReportsServerError()
    {
        using var server = Server(5);
        var config = TestDb.LoadedConfig();
        config.SetByokConfig(true, LlmStandInServer.ApiKey, server.BaseUrl, "m1");
        config.SetCustomPrompt("Formal", "我的正式提示词");
        var qwen = new QwenCloudService();
        using var llm = await Strategy(config, qwen);
        var tokens = new List<string>();
        llm.OnTokenGenerated += (_, t) => tokens.Add(t);
        // Both helpers re-parse LastRequestBody on every call, so they always reflect the latest
        // request.
        JsonElement Sent() => JsonDocument.Parse(server.LastRequestBody).RootElement;
        string SystemPrompt() => Sent().GetProperty("messages")[0].GetProperty("content").GetString()!;

        var result = await llm.PolishTextAsync("please  send the report", SpeakMode.Formal);

        Assert.Equal("please send the report.", result);
        // More than one token shows the reply was streamed, not sent whole.
        Assert.True(tokens.Count > 1);
        Assert.Equal(result, string.Concat(tokens));
        Assert.Equal("m1", Sent().GetProperty("model").GetString());
        Assert.Equal("我的正式提示词", SystemPrompt());

        var python = ProgrammingLanguages.All.First(l => l.Id == "python");
        var whisper = new WhisperModeService(config) { IsEnabled = true };
        qwen.SetCurrentLanguage(python);
        qwen.SetWhisperModeService(whisper);
        // In Coding mode the system prompt gets the language hint and ends with the whisper
        // suffix.
        await llm.PolishTextAsync("x", SpeakMode.Coding);
        Assert.Contains(python.LlmHint, SystemPrompt());
        Assert.EndsWith(whisper.GetPromptSuffix(), SystemPrompt());
        await llm.PolishTextAsync("x", SpeakMode.Chat);
        // With whisper mode on, Chat sends exactly the built-in Whisper prompt.
        Assert.Equal(ConfigService.GetDefaultPrompt("Whisper"), SystemPrompt());

        config.SetByokConfig(true, "wrong-key", server.BaseUrl, "m1");
        // InitializeAsync is run again so the changed key is used.
        await llm.InitializeAsync();
        var error = await Assert.ThrowsAsync<Exception>(() => llm.PolishTextAsync("x", SpeakMode.Chat));
        Assert.Contains("invalid api key", error.Message);
    }

    [Fact]
    public async Task OfflineOrRaw_GiveTextBackUnchanged_WithoutRequest()
    {
        using var server = Server(5);
        using var llm = await Gateway(server);

        llm.SetOfflineMode(true);
        // Offline and Raw both return the input with its spacing untouched, and the server counts
        // no request.
        Assert.Equal("  raw  text ", await llm.PolishTextAsync("  raw  text ", SpeakMode.Chat));
        llm.SetOfflineMode(false);
        Assert.Equal("  raw  text ", await llm.PolishTextAsync("  raw  text ", SpeakMode.Raw));

        Assert.Equal(0, server.RequestCount);
    }

    [Fact]
    public async Task ExhaustedQuota_EndsInRateLimitException_AndOnRateLimited()
    {
        using var server = Server(1);
        using var llm = await Gateway(server);
        RateLimitInfo? info = null;
        llm.OnRateLimited += (_, i) => info = i;

        await llm.PolishTextAsync("one", SpeakMode.Chat);
        await Assert.ThrowsAsync<RateLimitException>(() => llm.PolishTextAsync("two", SpeakMode.Chat));

        Assert.NotNull(info);
        // Quota 1: the first request succeeds and the server refuses the second, so both reach it.
        Assert.Equal(2, server.RequestCount);
    }

    [Fact]
    public async Task Cancelling_EndsInOperationCanceled_CountsTowardHour_And21stIsRefusedLocally()
    {
        using var server = Server(100);
        using var llm = await Gateway(server);
        using var cts = new CancellationTokenSource();
        EventHandler<string> cancelOnFirstToken = (_, _) => cts.Cancel();

        llm.OnTokenGenerated += cancelOnFirstToken;
        // Cancelling on the first token ends the call with OperationCanceledException, and the
        // handler is removed before the next calls.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => llm.PolishTextAsync("first", SpeakMode.Chat, cts.Token));
        llm.OnTokenGenerated -= cancelOnFirstToken;
        for (var i = 0; i < 19; i++)
            await llm.PolishTextAsync("a", SpeakMode.Chat);

        await Assert.ThrowsAsync<RateLimitException>(() => llm.PolishTextAsync("a", SpeakMode.Chat));
        // The cancelled call plus 19 others make 20 requests. The 21st fails before reaching the
        // server, whose quota is 100, so this limit is applied on the client side.
        Assert.Equal(20, server.RequestCount);
    }
}
