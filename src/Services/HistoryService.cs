/*
 * Stores, queries, deletes and exports transcription history records (original and polished text,
 * mode, target app, audio and timing data) in the SQLite history table reached through
 * AppDatabase.Instance. Each method that touches the database first awaits EnsureInitializedAsync;
 * ExportRecordsAsync does so through GetRecentRecordsAsync. Each of those methods then opens its
 * own connection and command and disposes both before returning. Writes bind every field as a
 * parameter, and reads turn each row into a HistoryRecord through ReadRecord.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SpeakWise.Services;

/// <summary>
/// 历史记录服务实现
/// </summary>
public class HistoryService : IHistoryService, IDisposable
{
    /// <summary>
    /// Set only after the AppDatabase initialization finishes, so an initialization that throws
    /// leaves it false and the next call tries again.
    /// </summary>
    private bool _isInitialized = false;

    public HistoryService()
    {
    }

    /// <summary>
    /// Repeat calls on the same instance return at once; the real setup is delegated to the shared
    /// AppDatabase instance.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_isInitialized) return;
        await AppDatabase.Instance.InitializeAsync();
        _isInitialized = true;
    }

    public async Task AddRecordAsync(HistoryRecord record)
    {
        await EnsureInitializedAsync();

        // Every call gets and disposes its own connection, so no connection is held between calls.
        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        await using var command = new SqliteCommand(
            @"
            INSERT INTO history (original_text, polished_text, mode, created_at, target_app, audio_duration, used_cloud, audio_path, processing_time)
            VALUES (@originalText, @polishedText, @mode, @createdAt, @targetApp, @audioDuration, @usedCloud, @audioPath, @processingTime)
        ", connection);

        command.Parameters.AddWithValue("@originalText", record.OriginalText);
        command.Parameters.AddWithValue("@polishedText", record.PolishedText);
        command.Parameters.AddWithValue("@mode", record.Mode);
        // Stored as round-trip "O" text. GetRecordsByDateRangeAsync binds its bounds in the same
        // format, and ReadRecord parses it back with DateTime.Parse.
        command.Parameters.AddWithValue("@createdAt", record.CreatedAt.ToString("O"));
        // A null TargetApp or AudioPath is stored as an empty string, matching ReadRecord, which
        // also maps NULL in these columns to "".
        command.Parameters.AddWithValue("@targetApp", record.TargetApp ?? "");
        command.Parameters.AddWithValue("@audioDuration", record.AudioDuration);
        // Stored as 1 or 0, and ReadRecord treats only 1 as true.
        command.Parameters.AddWithValue("@usedCloud", record.UsedCloud ? 1 : 0);
        command.Parameters.AddWithValue("@audioPath", record.AudioPath ?? "");
        command.Parameters.AddWithValue("@processingTime", record.ProcessingTime);

        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<HistoryRecord>> GetRecentRecordsAsync(int count = 50)
    {
        await EnsureInitializedAsync();

        var records = new List<HistoryRecord>();

        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        await using var command = new SqliteCommand(
            "SELECT * FROM history ORDER BY created_at DESC LIMIT @count", connection);
        command.Parameters.AddWithValue("@count", count);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            records.Add(ReadRecord(reader));
        }

        return records;
    }

    public async Task<IReadOnlyList<HistoryRecord>> SearchRecordsAsync(string keyword, int limit = 50)
    {
        await EnsureInitializedAsync();

        var records = new List<HistoryRecord>();

        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        await using var command = new SqliteCommand(
            @"
            SELECT * FROM history 
            WHERE original_text LIKE @keyword OR polished_text LIKE @keyword
            ORDER BY created_at DESC 
            LIMIT @limit
        ", connection);
        // The keyword is wrapped in % so it matches anywhere in either text column: "meet" becomes
        // "%meet%" and matches "team meeting".
        command.Parameters.AddWithValue("@keyword", $"%{keyword}%");
        command.Parameters.AddWithValue("@limit", limit);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            records.Add(ReadRecord(reader));
        }

        return records;
    }

    public async Task<IReadOnlyList<HistoryRecord>> GetRecordsByDateRangeAsync(DateTime startDate, DateTime endDate)
    {
        await EnsureInitializedAsync();

        var records = new List<HistoryRecord>();

        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        await using var command = new SqliteCommand(
            @"
            SELECT * FROM history 
            WHERE created_at >= @startDate AND created_at <= @endDate
            ORDER BY created_at DESC
        ", connection);
        // Both bounds are inclusive and compared as text, so string order equals time order only
        // when both sides use the same format and DateTimeKind. An end bound at midnight excludes
        // anything later that same day.
        command.Parameters.AddWithValue("@startDate", startDate.ToString("O"));
        command.Parameters.AddWithValue("@endDate", endDate.ToString("O"));

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            records.Add(ReadRecord(reader));
        }

        return records;
    }

    public async Task<bool> DeleteRecordAsync(long id)
    {
        await EnsureInitializedAsync();

        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        await using var command = new SqliteCommand("DELETE FROM history WHERE id = @id", connection);
        command.Parameters.AddWithValue("@id", id);

        // Reports how many rows went, so an unknown id gives 0 and the method returns false.
        var affected = await command.ExecuteNonQueryAsync();
        return affected > 0;
    }

    public async Task ClearAllRecordsAsync()
    {
        await EnsureInitializedAsync();

        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        // Removes every row in one statement and reports nothing back.
        await using var command = new SqliteCommand("DELETE FROM history", connection);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<int> GetRecordCountAsync()
    {
        await EnsureInitializedAsync();

        await using var connection = await AppDatabase.Instance.GetConnectionAsync();
        await using var command = new SqliteCommand("SELECT COUNT(*) FROM history", connection);
        // SQLite returns COUNT(*) as a 64-bit integer, so it is converted rather than cast.
        var count = await command.ExecuteScalarAsync();
        return Convert.ToInt32(count);
    }

    public async Task<string> ExportRecordsAsync(ExportFormat format = ExportFormat.Text)
    {
        // Exports at most the 1000 newest records, newest first; anything older is not included in
        // any format.
        var records = await GetRecentRecordsAsync(1000);

        // An unrecognized enum value falls back to the text layout.
        return format switch
        {
            ExportFormat.Text => ExportAsText(records),
            ExportFormat.Csv => ExportAsCsv(records),
            ExportFormat.Json => ExportAsJson(records),
            _ => ExportAsText(records)
        };
    }

    private static string ExportAsText(IReadOnlyList<HistoryRecord> records)
    {
        var sb = new StringBuilder();
        sb.AppendLine("言之 - 识别历史记录");
        // Stamped with the local time of the export, not taken from any record.
        sb.AppendLine($"导出时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"记录总数: {records.Count}");
        sb.AppendLine(new string('=', 50));
        sb.AppendLine();

        foreach (var record in records)
        {
            sb.AppendLine($"[{record.CreatedAt:yyyy-MM-dd HH:mm:ss}] ({record.Mode})");
            sb.AppendLine($"原文: {record.OriginalText}");
            sb.AppendLine($"润色: {record.PolishedText}");
            sb.AppendLine($"应用: {record.TargetApp}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string ExportAsCsv(IReadOnlyList<HistoryRecord> records)
    {
        var sb = new StringBuilder();
        // Six columns, in the same order every row writes them: time, mode, original, polished,
        // app and cloud flag.
        sb.AppendLine("时间,模式,原文,润色,应用,云端");

        foreach (var record in records)
        {
            // Every text field goes through EscapeCsv; window titles in target app can hold quotes.
            sb.AppendLine($"\"{record.CreatedAt:yyyy-MM-dd HH:mm:ss}\",\"{EscapeCsv(record.Mode)}\",\"{EscapeCsv(record.OriginalText)}\",\"{EscapeCsv(record.PolishedText)}\",\"{EscapeCsv(record.TargetApp)}\",{(record.UsedCloud ? "是" : "否")}");
        }

        // The cloud column is the only unquoted one, holding "是" or "否".
        return sb.ToString();
    }

    private static string ExportAsJson(IReadOnlyList<HistoryRecord> records)
    {
        return JsonSerializer.Serialize(records, new JsonSerializerOptions 
        { 
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    private static string EscapeCsv(string value)
    {
        // Doubles quotes and flattens line breaks so a value stays in one quoted cell: say "hi"
        // followed by CRLF becomes say ""hi"" with one trailing space.
        return value.Replace("\"", "\"\"").Replace("\n", " ").Replace("\r", "");
    }

    /// <summary>
    /// Reads by position, so the history table must keep id first, followed by the nine insert
    /// columns in insert order. OriginalText, created_at and used_cloud are read without a NULL
    /// check and must hold values in every row.
    /// </summary>
    private static HistoryRecord ReadRecord(SqliteDataReader reader)
    {
        // Nullable numeric columns fall back to 0 and nullable text columns to "".
        return new HistoryRecord
        {
            Id = reader.GetInt64(0),
            OriginalText = reader.GetString(1),
            // Both are nullable columns, and rows migrated from the old table can hold NULL.
            PolishedText = reader.IsDBNull(2) ? "" : reader.GetString(2),
            Mode = reader.IsDBNull(3) ? "" : reader.GetString(3),
            CreatedAt = DateTime.Parse(reader.GetString(4)),
            TargetApp = reader.IsDBNull(5) ? "" : reader.GetString(5),
            AudioDuration = reader.IsDBNull(6) ? 0 : reader.GetDouble(6),
            UsedCloud = reader.GetInt32(7) == 1,
            AudioPath = reader.IsDBNull(8) ? "" : reader.GetString(8),
            ProcessingTime = reader.IsDBNull(9) ? 0 : reader.GetInt32(9)
        };
    }

    private async Task EnsureInitializedAsync()
    {
        if (!_isInitialized)
        {
            await InitializeAsync();
        }
    }

    /// <summary>
    /// Holds nothing to release, since every method disposes its own connection and command.
    /// </summary>
    public void Dispose()
    {
    }
}
