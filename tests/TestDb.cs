using Microsoft.Data.Sqlite;
using SpeakWise.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SpeakWise.Tests;

/// <summary>
/// The app keeps one database file under ConfigService.UserDataPath; each test starts it afresh.
/// </summary>
public static class TestDb
{
    public static string Path => System.IO.Path.Combine(ConfigService.UserDataPath, "speakwise.db");

    public static void Reset()
    {
        AppDatabase.Instance.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(Path);
    }

    /// <summary>
    /// A ConfigService loaded as App loads it at start.
    /// </summary>
    public static ConfigService LoadedConfig()
    {
        var config = new ConfigService();
        config.Load();
        return config;
    }
}
