/*
 * Tests storage through HistoryService, HotkeyConfigService and ConfigService against the SQLite
 * file at TestDb.Path, which is reset before each test. Exec runs raw SQL over its own
 * Microsoft.Data.Sqlite connection to build older schemas. Record makes history entries whose
 * polished text is the original plus 。, and SplitCsv parses exported CSV lines for comparison.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SpeakWise.Services;
using SpeakWise.ViewModels;
using Xunit;

namespace SpeakWise.Tests;

public class DataTests
{
    public DataTests() => TestDb.Reset();

    private static void Exec(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={TestDb.Path}");
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static HistoryRecord Record(string text, string mode, DateTime at, string targetApp = "") =>
        new() { OriginalText = text, PolishedText = text + "。", Mode = mode, CreatedAt = at, TargetApp = targetApp };

    /// <summary>RFC 4180 split of one line: quoted fields, "" inside quotes is one quote.</summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            // Example: the line "x""y",z gives the fields x"y and z. The first quote opens the
            // field, the doubled quote inside adds one quote, the next quote closes it, and the
            // comma then separates.
            if (quoted && line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(line[i]);
        }
        // The last field is added after the loop, so an empty line yields one empty field and a
        // trailing comma yields a final empty field.
        fields.Add(field.ToString());
        return fields;
    }

    [Fact]
    public async Task OlderDatabase_IsUpgraded_AndItsRowsComeBackThroughHistoryService()
    {
        // Builds a history table in an older layout (raw_text and timestamp, no target app),
        // including one row whose polished text and mode are NULL.
        Exec(@"CREATE TABLE history (id INTEGER PRIMARY KEY AUTOINCREMENT, raw_text TEXT NOT NULL, polished_text TEXT, mode TEXT, timestamp TEXT);
               INSERT INTO history (raw_text, polished_text, mode, timestamp) VALUES ('旧的一条', '旧的一条。', 'Chat', '2023-05-01 09:00:00');
               INSERT INTO history (raw_text, polished_text, mode, timestamp) VALUES ('没有润色', NULL, NULL, '2023-05-02 09:00:00');");
        // Clears the connection pool so no connection from Exec stays open on the file while
        // HistoryService upgrades it.
        SqliteConnection.ClearAllPools();

        var history = new HistoryService();
        var rows = await history.GetRecentRecordsAsync();

        // Rows come back newest first by their old timestamp column.
        Assert.Equal(new[] { "没有润色", "旧的一条" }, rows.Select(r => r.OriginalText));
        // NULL polished text and mode come back as empty strings.
        Assert.Equal(("", ""), (rows[0].PolishedText, rows[0].Mode));
        Assert.Equal(("旧的一条。", "Chat", new DateTime(2023, 5, 1, 9, 0, 0)), (rows[1].PolishedText, rows[1].Mode, rows[1].CreatedAt));

        // A row added after the upgrade keeps its TargetApp, a column the old table lacked.
        await history.AddRecordAsync(Record("新的", "Formal", DateTime.Now, "记事本"));
        Assert.Equal(3, await history.GetRecordCountAsync());
        Assert.Equal("记事本", (await history.SearchRecordsAsync("新的")).Single().TargetApp);
    }

    [Fact]
    public async Task History_StoresQueriesDeletesExportsAndClears()
    {
        var history = new HistoryService();
        var day = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Local);
        await history.AddRecordAsync(Record("第一天", "Chat", day));
        // This target app holds a double quote and a comma, so the CSV and JSON exports must quote
        // and escape it.
        await history.AddRecordAsync(Record("第二天", "Formal", day.AddDays(1), "标题 \"引号\", 逗号"));
        await history.AddRecordAsync(Record("第三天", "Raw", day.AddDays(2)));

        var recent = await history.GetRecentRecordsAsync(2);
        Assert.Equal(new[] { "第三天", "第二天" }, recent.Select(r => r.OriginalText));
        Assert.Equal("第二天", (await history.SearchRecordsAsync("二")).Single().OriginalText);
        // The range runs from one hour after the first record to one hour after the second, so
        // only the second falls inside.
        var range = await history.GetRecordsByDateRangeAsync(day.AddHours(1), day.AddDays(1).AddHours(1));
        Assert.Equal("第二天", range.Single().OriginalText);

        var first = (await history.SearchRecordsAsync("第一天")).Single();
        Assert.True(await history.DeleteRecordAsync(first.Id));
        Assert.False(await history.DeleteRecordAsync(first.Id));
        Assert.Equal(2, await history.GetRecordCountAsync());

        Assert.Contains("原文: 第二天", await history.ExportRecordsAsync(ExportFormat.Text));

        var csvLines = (await history.ExportRecordsAsync(ExportFormat.Csv)).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // One header line plus the two remaining records; RemoveEmptyEntries drops a trailing
        // blank line. Index 2 is the older record because the export lists newest first.
        Assert.Equal(3, csvLines.Length);
        // The fields are the time as yyyy-MM-dd HH:mm:ss, the mode, the original, the polished
        // text, the target app with its quote and comma restored, and a final 否.
        Assert.Equal(new List<string> { "2024-03-02 12:00:00", "Formal", "第二天", "第二天。", "标题 \"引号\", 逗号", "否" }, SplitCsv(csvLines[2]));

        var json = JsonSerializer.Deserialize<List<HistoryRecord>>(await history.ExportRecordsAsync(ExportFormat.Json))!;
        Assert.Equal("标题 \"引号\", 逗号", json.Single(r => r.OriginalText == "第二天").TargetApp);

        await history.ClearAllRecordsAsync();
        Assert.Equal(0, await history.GetRecordCountAsync());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HotkeyBindings_SavedComeBackAfterLoad_AndConflictIsRefused(bool databaseMadeWithoutDisplayName)
    {
        if (databaseMadeWithoutDisplayName)
        {
            // Lets the app create the current schema, then drops display_name to get a database
            // without it, and releases the file before HotkeyConfigService opens it.
            AppDatabase.Instance.InitializeAsync().GetAwaiter().GetResult();
            Exec("ALTER TABLE hotkey_bindings DROP COLUMN display_name");
            AppDatabase.Instance.Dispose();
            SqliteConnection.ClearAllPools();
        }

        var config = new HotkeyConfigService();
        config.Load();
        Assert.True(config.SetBinding(HotkeyAction.RefineSelection, new HotkeyBinding(0x72, HotkeyService.MOD_CONTROL, "Ctrl+F3")));
        // Refused, so after the reload Cancel still has its earlier key.
        Assert.False(config.SetBinding(HotkeyAction.Cancel, new HotkeyBinding(0x70, HotkeyService.MOD_NONE, "F1")));
        config.Save();

        var reloaded = new HotkeyConfigService();
        reloaded.Load();
        var refine = reloaded.GetBinding(HotkeyAction.RefineSelection)!;
        Assert.Equal((0x72u, HotkeyService.MOD_CONTROL, "Ctrl+F3"), (refine.Key, refine.Modifiers, refine.DisplayName));
        Assert.Equal(0x1Bu, reloaded.GetBinding(HotkeyAction.Cancel)!.Key);
    }

    [Fact]
    public void UserPreferences_FromAppSettings_ApplyOnFirstRun_AndSavedSettingsWinAfter()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        // The file sits in the test's base directory and is deleted in finally so it cannot leak
        // into other tests.
        File.WriteAllText(path, """{ "UserPreferences": { "DefaultMode": "Formal", "EnableSound": false } }""");
        try
        {
            var config = TestDb.LoadedConfig();
            Assert.Equal(SpeakMode.Formal, config.GetDefaultMode());
            Assert.False(config.IsSoundEnabled());

            // After a saved change, the stored EnableSound wins over appsettings.json, while
            // DefaultMode, never saved here, still comes from the file.
            config.SetSoundEnabled(true);
            var again = TestDb.LoadedConfig();
            Assert.Equal(SpeakMode.Formal, again.GetDefaultMode());
            Assert.True(again.IsSoundEnabled());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
