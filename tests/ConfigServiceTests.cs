/*
 * xUnit tests for ConfigService that write through one TestDb.LoadedConfig() result and assert
 * through another, so each value must come back from storage. Every test starts from a database
 * cleared by TestDb.Reset.
 */
using SpeakWise.Services;
using SpeakWise.ViewModels;
using Xunit;

namespace SpeakWise.Tests;

public class ConfigServiceTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so the reset runs before every test.
    /// </summary>
    public ConfigServiceTests() => TestDb.Reset();

    [Fact]
    public void ChosenMode_ComesBackAsDefaultMode()
    {
        TestDb.LoadedConfig().SetDefaultMode(SpeakMode.Translate);

        Assert.Equal(SpeakMode.Translate, TestDb.LoadedConfig().GetDefaultMode());
    }

    [Fact]
    public void ByokKey_IsStoredEncrypted_AndComesBackAsGiven()
    {
        TestDb.LoadedConfig().SetByokConfig(true, "sk-secret", "http://127.0.0.1:9/v1", "m1");

        // Reads the raw stored value from AppDatabase to check that the plain key does not appear
        // in it.
        var stored = AppDatabase.Instance.GetSettingAsync("ByokApiKey").GetAwaiter().GetResult();
        Assert.DoesNotContain("sk-secret", stored);

        var channel = TestDb.LoadedConfig().GetLlmChannelConfig();
        Assert.Equal(LlmChannel.Byok, channel.Channel);
        Assert.Equal("sk-secret", channel.ApiKey);
        Assert.Equal("http://127.0.0.1:9/v1", channel.Endpoint);
        Assert.Equal("m1", channel.Model);
    }

    [Fact]
    public void CustomPrompt_SurvivesReload_AndResetRestoresBuiltIn()
    {
        TestDb.LoadedConfig().SetCustomPrompt("Formal", "我的提示词");
        var config = TestDb.LoadedConfig();
        Assert.Equal("我的提示词", config.GetCustomPrompt("Formal"));

        config.ResetPromptToDefault("Formal");

        // After a reset, GetCustomPrompt returns the built-in prompt.
        Assert.Equal(ConfigService.GetDefaultPrompt("Formal"), TestDb.LoadedConfig().GetCustomPrompt("Formal"));
    }
}
