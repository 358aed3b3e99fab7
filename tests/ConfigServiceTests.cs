using SpeakWise.Services;
using SpeakWise.ViewModels;
using Xunit;

namespace SpeakWise.Tests;

public class ConfigServiceTests
{
    public ConfigServiceTests() => TestDb.Reset();

    private static ConfigService Fresh()
    {
        var config = new ConfigService();
        config.Load();
        return config;
    }

    [Fact]
    public void ChosenMode_ComesBackAsDefaultMode()
    {
        Fresh().SetDefaultMode(SpeakMode.Translate);

        Assert.Equal(SpeakMode.Translate, Fresh().GetDefaultMode());
    }

    [Fact]
    public void ByokKey_IsStoredEncrypted_AndComesBackAsGiven()
    {
        Fresh().SetByokConfig(true, "sk-secret", "http://127.0.0.1:9/v1", "m1");

        var stored = AppDatabase.Instance.GetSettingAsync("ByokApiKey").GetAwaiter().GetResult();
        Assert.DoesNotContain("sk-secret", stored);

        var channel = Fresh().GetLlmChannelConfig();
        Assert.Equal(LlmChannel.Byok, channel.Channel);
        Assert.Equal("sk-secret", channel.ApiKey);
        Assert.Equal("http://127.0.0.1:9/v1", channel.Endpoint);
        Assert.Equal("m1", channel.Model);
    }

    [Fact]
    public void CustomPrompt_SurvivesReload_AndResetRestoresBuiltIn()
    {
        Fresh().SetCustomPrompt("Formal", "我的提示词");
        var config = Fresh();
        Assert.Equal("我的提示词", config.GetCustomPrompt("Formal"));

        config.ResetPromptToDefault("Formal");

        Assert.Equal(ConfigService.GetDefaultPrompt("Formal"), Fresh().GetCustomPrompt("Formal"));
    }
}
