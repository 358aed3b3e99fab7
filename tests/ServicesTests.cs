/*
 * Checks four services by their observable results: IDE detection from process name and window
 * title, the hotword store with its save, reload, import and export, memory level classification,
 * and the recording timeout. The constructor runs before every test, so each test gets a fresh
 * instance. It makes sure the user data folder exists and deletes the saved hotwords file, so
 * every test starts with no saved hotwords. A list saved by one test therefore cannot show up in
 * another.
 */
using SpeakWise.Models;
using SpeakWise.Services;
using Xunit;

namespace SpeakWise.Tests;

public class ServicesTests
{
    public ServicesTests()
    {
        Directory.CreateDirectory(ConfigService.UserDataPath);
        File.Delete(new HotwordsService().GetHotwordsFilePath());
    }

    [Fact]
    public void Ide_DetectedWithFlags_LanguageFromTitle_LeftOnOtherProcess()
    {
        var ide = new IdeDetectionService { AutoSwitchEnabled = false, SmartHintEnabled = true };
        var detected = new List<IdeDetectedEventArgs>();
        var languages = new List<ProgrammingLanguage?>();
        var left = 0;
        ide.IdeDetected += (_, e) => detected.Add(e);
        ide.LanguageChanged += (_, e) => languages.Add(e.NewLanguage);
        ide.IdeLeft += (_, _) => left++;

        // Three VS Code titles in a row give a single detection, so detection fires on entering
        // the IDE, not once per title. The leading marker and plain title for main.py give one
        // python change, and App.xaml.cs gives the csharp change.
        ide.Evaluate("Code", "● main.py - project - Visual Studio Code");
        ide.Evaluate("Code", "main.py - project - Visual Studio Code");
        ide.Evaluate("Code", "App.xaml.cs - project - Visual Studio Code");
        // A window from a non-IDE process counts as leaving the IDE, so IdeLeft is raised once.
        ide.Evaluate("explorer", "Documents");

        var e = Assert.Single(detected);
        Assert.Equal("VS Code", e.IdeName);
        Assert.False(e.ShouldAutoSwitch);
        Assert.True(e.ShouldShowHint);
        Assert.Equal(new[] { "python", "csharp" }, languages.Select(l => l!.Id));
        Assert.Equal("csharp", ide.CurrentLanguage!.Id);
        Assert.Equal(1, left);

        ide.AutoSwitchEnabled = true;
        // Re-entering an IDE after leaving raises a second detection. With auto-switch now on, the
        // hint is expected to be suppressed.
        ide.Evaluate("pycharm64", "project – util.py");
        Assert.True(detected[1].ShouldAutoSwitch);
        Assert.False(detected[1].ShouldShowHint);
    }

    [Fact]
    public void Hotwords_AddRemoveSaveLoad_ImportExport()
    {
        var hotwords = new HotwordsService();
        Assert.True(hotwords.AddHotword("Kubernetes"));
        // Duplicates are matched without regard to case, so the lowercase form is refused.
        Assert.False(hotwords.AddHotword("kubernetes"));
        Assert.True(hotwords.AddHotword("gRPC"));
        Assert.True(hotwords.RemoveHotword("gRPC"));
        hotwords.Save();

        var reloaded = new HotwordsService();
        Assert.Equal(new[] { "Kubernetes" }, reloaded.GetAllHotwords().Select(h => h.Word));

        var file = Path.GetTempFileName();
        try
        {
            // Import reports 2 added. The blank line is skipped, "  Kafka " is trimmed, and
            // "kubernetes" duplicates the existing entry.
            File.WriteAllLines(file, new[] { "Redis", "", "  Kafka ", "kubernetes" });
            Assert.Equal(2, reloaded.ImportFromFile(file));

            reloaded.ExportToFile(file);
            // Export keeps insertion order: the reloaded entry comes first, then the imported
            // ones.
            Assert.Equal(new[] { "Kubernetes", "Redis", "Kafka" }, File.ReadAllLines(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Hotwords_SwitchLanguage_LoadsShippedList()
    {
        var hotwords = new HotwordsService();

        hotwords.SwitchLanguage(ProgrammingLanguages.GetById("python"));
        Assert.True(hotwords.LanguageHotwordsCount > 0);
        Assert.Contains(hotwords.GetAllHotwords(), h => h.Word == "def");

        hotwords.SwitchLanguage(ProgrammingLanguages.GetById("html"));
        // No shipped list is expected for html, and a null language clears the language list.
        Assert.Equal(0, hotwords.LanguageHotwordsCount);
        hotwords.SwitchLanguage(null);
        Assert.Equal(0, hotwords.LanguageHotwordsCount);
    }

    [Fact]
    public void MemoryLevel_FromProcessAndSystemFigures()
    {
        // The first figure alone raises the level at 900 (Warning) and 2000 (Panic). The second
        // alone does so at 92 (Critical) and 97 (Panic). The higher level of the two wins.
        Assert.Equal(MemoryLevel.Normal, MemoryWatchdog.GetLevel(300, 60));
        Assert.Equal(MemoryLevel.Warning, MemoryWatchdog.GetLevel(900, 60));
        Assert.Equal(MemoryLevel.Critical, MemoryWatchdog.GetLevel(300, 92));
        Assert.Equal(MemoryLevel.Panic, MemoryWatchdog.GetLevel(2000, 60));
        Assert.Equal(MemoryLevel.Panic, MemoryWatchdog.GetLevel(900, 97));
    }

    [Fact]
    public void RecordingTimeout_WarnsThenTimesOutOnce_StopHalts()
    {
        var running = new RecordingTimeoutService { MaxDurationSeconds = 1 };
        var stopped = new RecordingTimeoutService { MaxDurationSeconds = 1 };
        var warnings = new List<int>();
        var timedOut = new ManualResetEventSlim();
        int timeouts = 0, stoppedTimeouts = 0;
        running.OnTimeoutWarning += (_, s) => warnings.Add(s);
        running.OnTimeout += (_, _) => { timeouts++; timedOut.Set(); };
        stopped.OnTimeout += (_, _) => stoppedTimeouts++;

        running.Start();
        stopped.Start();
        // Stopping straight after starting must keep this instance from ever raising OnTimeout.
        stopped.Stop();
        Assert.True(timedOut.Wait(5000));
        // The extra pause leaves time for a second timeout or warning to fire, so the single-count
        // assertions below are meaningful.
        Thread.Sleep(300);

        Assert.Equal(new[] { 1 }, warnings);
        Assert.Equal(1, timeouts);
        Assert.False(running.IsRunning);
        Assert.Equal(0, stoppedTimeouts);
    }
}
