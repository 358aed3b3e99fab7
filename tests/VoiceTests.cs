/*
 * Builds synthetic voices and runs them through the voiceprint lock and the whisper gain. The
 * constructor resets the test database, writes a model file and clears any owner voiceprint before
 * initializing, so every test starts with no owner. A pitch of 120 Hz with tilt 1.0 stands for the
 * owner, and 215 Hz with tilt 0.3 for another speaker. Dispose clears the owner again and removes
 * the model file.
 */
using SpeakWise.Services;
using Xunit;

namespace SpeakWise.Tests;

public class VoiceTests : IDisposable
{
    private readonly string _modelPath = Path.Combine(Path.GetTempPath(), "voiceprint-test.onnx");
    private readonly VoiceprintService _voiceprint = new();

    public VoiceTests()
    {
        TestDb.Reset();
        File.WriteAllText(_modelPath, "model");
        _voiceprint.ClearOwnerVoiceprint();
        Assert.True(_voiceprint.InitializeAsync(_modelPath).GetAwaiter().GetResult());
    }

    public void Dispose()
    {
        _voiceprint.ClearOwnerVoiceprint();
        File.Delete(_modelPath);
    }

    /// <summary>
    /// A synthetic voice: a harmonic series on pitch f0 with a falling spectral tilt and a little noise.
    /// </summary>
    private static float[] Voice(double f0, double tilt, int seed, double seconds = 1.5)
    {
        var random = new Random(seed);
        // At 16000 samples per second, the default 1.5 seconds gives 24000 samples.
        var samples = new float[(int)(16000 * seconds)];
        double phase = random.NextDouble();
        for (int i = 0; i < samples.Length; i++)
        {
            double t = (double)i / 16000, value = 0;
            // Only harmonics below 4000 Hz are summed. For f0 = 120 that is h = 1 to 33, since 33
            // × 120 = 3960.
            for (int h = 1; h * f0 < 4000; h++)
                value += Math.Pow(h, -tilt) * Math.Sin(2 * Math.PI * h * f0 * t + phase * h);
            // The fixed seed makes each voice reproducible. The noise stays within ±0.001 around a
            // signal scaled by 0.2.
            samples[i] = (float)(0.2 * value + 0.002 * (random.NextDouble() - 0.5));
        }
        return samples;
    }

    private static VoiceGateResult RunSession(VoiceGateService gate, float[] audio)
    {
        var result = new TaskCompletionSource<VoiceGateResult>();
        // Each call adds another handler to the same gate. Handlers from earlier calls hold
        // completed sources, so their TrySetResult does nothing.
        gate.OnGateResult += (s, r) => result.TrySetResult(r);
        gate.StartSession();
        gate.AcceptAudioSamples(audio);
        Assert.True(result.Task.Wait(5000), "no gate result");
        gate.EndSession();
        return result.Task.Result;
    }

    [Fact]
    public async Task VoiceLock_AllowsTheOwner_RefusesAnotherVoice()
    {
        // Three segments share pitch and tilt and differ only in seed, so they read as one
        // speaker.
        Assert.True(await _voiceprint.RegisterOwnerFromSegmentsAsync(new[] { Voice(120, 1.0, 1), Voice(120, 1.0, 2), Voice(120, 1.0, 3) }));

        // A fresh service loads the saved owner voiceprint, as the app does at start.
        using var voiceprint = new VoiceprintService();
        await voiceprint.InitializeAsync(_modelPath);
        var gate = new VoiceGateService(voiceprint) { IsEnabled = true };

        var owner = RunSession(gate, Voice(120, 1.0, 4));
        Assert.True(owner.IsAllowed);

        // The shortest gate length still gives the extractor the one second it needs.
        gate.GateAudioDuration = 0.5f;
        Assert.True(RunSession(gate, Voice(120, 1.0, 9)).IsAllowed);
        gate.GateAudioDuration = 1.2f;

        var stranger = RunSession(gate, Voice(215, 0.3, 5));
        Assert.False(stranger.IsAllowed);
        Assert.False(string.IsNullOrEmpty(stranger.RejectReason));

        gate.IsShiftBypass = true;
        var bypass = RunSession(gate, Voice(215, 0.3, 6));
        // Shift bypass lets the other voice through and marks the result as a bypass.
        Assert.True(bypass.IsAllowed && bypass.IsBypass);

        gate.IsShiftBypass = false;
        gate.IsEnabled = false;
        Assert.True(RunSession(gate, Voice(215, 0.3, 7)).IsAllowed);
    }

    [Fact]
    public void VoiceLock_WithoutOwner_AllowsEveryone()
    {
        // The constructor cleared the owner, so with the lock on and no owner, any voice passes.
        var gate = new VoiceGateService(_voiceprint) { IsEnabled = true };

        Assert.True(RunSession(gate, Voice(215, 0.3, 8)).IsAllowed);
    }

    [Fact]
    public void WhisperGain_AppliesOnlyWhileWhisperModeIsOn()
    {
        var config = TestDb.LoadedConfig();
        config.UserSettings.WhisperGain = 2.0;
        var whisper = new WhisperModeService(config);
        var samples = new[] { 0.1f, -0.2f, 0.6f };

        Assert.Equal(samples, whisper.ProcessAudioSamples(samples));

        whisper.IsEnabled = true;
        // The gain of 2 doubles each sample, but 0.6 becomes 1.0 rather than 1.2, so output is
        // clamped to full scale.
        Assert.Equal(new[] { 0.2f, -0.4f, 1.0f }, whisper.ProcessAudioSamples(samples));
        Assert.Contains("低语", whisper.GetPromptSuffix());
    }
}
