/*
 * Keeps the app's settings, hotkey bindings and dictation history in one SQLite file in the user
 * data folder, reached through a single lazily created shared instance. InitializeAsync builds or
 * upgrades the schema: a missing file gets all three tables plus seeded defaults, while an
 * existing file gets any missing tables, a migrated history table and, in both cases, a
 * display_name column on hotkey_bindings. Every public data method goes through
 * GetConnectionAsync, which runs initialization first if needed and returns a newly opened
 * connection that the caller disposes. No connection is kept between calls; the shared state is
 * the instance and its initialized flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SpeakWise.Services
{
    /// <summary>
    /// SQLite 数据库管理器
    /// 提供应用数据的持久化存储
    /// </summary>
    public class AppDatabase : IDisposable
    {
        /// <summary>
        /// Guards creation of the shared instance so that concurrent first reads of Instance build
        /// only one object.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Set on the first read of Instance and cleared by Dispose. The next read then builds a
        /// fresh instance whose initialized flag starts false, so the schema checks run again.
        /// </summary>
        private static AppDatabase? _instance;

        /// <summary>
        /// 数据库文件路径
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// 连接字符串
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// 是否已初始化
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// 数据库路径（公开只读）
        /// </summary>
        public string DatabasePath => _dbPath;

        /// <summary>
        /// 连接字符串（公开只读）
        /// </summary>
        public string ConnectionString => _connectionString;

        /// <summary>
        /// 获取数据库单例实例
        /// </summary>
        public static AppDatabase Instance
        {
            // Double-checked creation: the unlocked null test skips the lock once an instance
            // exists, and the ??= inside the lock stops a second thread that also passed the first
            // test from building another one.
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new AppDatabase();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so only Instance constructs it. It makes sure the data folder exists, since
        /// CreateDirectory does nothing for an existing folder, but it creates no database file;
        /// that happens on first open.
        /// </summary>
        private AppDatabase()
        {
            var dataDir = ConfigService.UserDataPath;
            Directory.CreateDirectory(dataDir);

            _dbPath = Path.Combine(dataDir, "speakwise.db");
            // No Mode is given, so Microsoft.Data.Sqlite opens read-write and creates the file if
            // it is absent. That is why InitializeAsync tests for the file before opening any
            // connection.
            _connectionString = $"Data Source={_dbPath}";
        }

        /// <summary>
        /// 初始化数据库（创建表结构）
        /// </summary>
        public async Task InitializeAsync()
        {
            // The flag is set only after every step below has finished, so an exception anywhere
            // leaves it false and the next call to this method or GetConnectionAsync starts over.
            if (_isInitialized) return;

            // 数据库文件不存在时创建表，否则检查表结构
            if (!File.Exists(_dbPath))
            {
                // Opening any connection earlier would already have created an empty file, which
                // would send a new database down the existing-file branch.
                await CreateDatabaseAsync();
            }
            else
            {
                // 检查是否需要迁移（新版本表结构）
                await using var connection = new SqliteConnection(_connectionString);
                // This connection stays open through the migration below, while
                // CreateDatabaseAsync opens a second connection of its own on the same file.
                await connection.OpenAsync();

                // 检查是否为新版本数据库（通过检查 settings 表是否存在）
                await using var checkCommand = new SqliteCommand(@"
                SELECT COUNT(*) FROM sqlite_master 
                WHERE type='table' AND name IN ('settings', 'hotkey_bindings', 'history')", connection);
                // Counts how many of the three expected table names are present, giving 0 to 3;
                // the COUNT comes back as a long, hence the conversion.
                var tableCount = Convert.ToInt32(await checkCommand.ExecuteScalarAsync());

                // Any of the three tables missing sends the whole file through table creation
                // again. Every statement there uses IF NOT EXISTS or INSERT OR IGNORE, so existing
                // tables, settings and bindings are kept; an older database then still has its old
                // history table, which the migration below upgrades.
                if (tableCount < 3)
                {
                    // 需要创建新表结构
                    await CreateDatabaseAsync();
                }

                // 检查并迁移 history 表结构
                await MigrateHistoryTableAsync(connection);
            }

            // The given hotkey_bindings table names its text column description, but bindings are
            // written and read as display_name, so that column is added when missing.
            await using (var connection = new SqliteConnection(_connectionString))
            {
                // Runs for both new and existing files. A database just built by
                // CreateDatabaseAsync has no display_name column either, so it gets the column
                // here right after creation.
                await connection.OpenAsync();
                await using var hasColumn = new SqliteCommand(
                    "SELECT COUNT(*) FROM pragma_table_info(@table) WHERE name = @name", connection);
                hasColumn.Parameters.AddWithValue("@table", "hotkey_bindings");
                hasColumn.Parameters.AddWithValue("@name", "display_name");
                // A count of 0 means the column is absent. ADD COLUMN without a default leaves
                // existing rows, including the seeded defaults, with NULL there.
                if (Convert.ToInt32(await hasColumn.ExecuteScalarAsync()) == 0)
                {
                    await using var addColumn = new SqliteCommand("ALTER TABLE hotkey_bindings ADD COLUMN display_name TEXT", connection);
                    await addColumn.ExecuteNonQueryAsync();
                }
            }

            // Reached only when creation, migration and the column check have all completed
            // without throwing.
            _isInitialized = true;
        }

        /// <summary>
        /// 迁移 history 表以支持新字段
        /// </summary>
        private async Task MigrateHistoryTableAsync(SqliteConnection connection)
        {
            // Each added column, and this method as a whole, swallows its errors, so startup
            // continues on a table that was not upgraded.
            try
            {
                // 获取当前表的列信息
                await using var pragmaCommand = new SqliteCommand("PRAGMA table_info(history)", connection);
                await using var reader = await pragmaCommand.ExecuteReaderAsync();
                var columns = new HashSet<string>();
                while (await reader.ReadAsync())
                {
                    // If the history table does not exist the set stays empty, neither branch
                    // below matches, and the method returns without changes.
                    columns.Add(reader.GetString(1));
                }

                // 如果是旧表格式，执行迁移
                if (columns.Contains("raw_text") && !columns.Contains("original_text"))
                {
                    // 创建新表并迁移数据
                    var migrateCommands = @"
                    -- 创建新表
                    CREATE TABLE IF NOT EXISTS history_new (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        original_text TEXT NOT NULL,
                        polished_text TEXT,
                        mode TEXT,
                        created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                        target_app TEXT,
                        audio_duration REAL DEFAULT 0,
                        used_cloud INTEGER DEFAULT 0
                    );
                    
                    -- 迁移数据
                    INSERT INTO history_new (id, original_text, polished_text, mode, created_at)
                    SELECT id, raw_text, polished_text, mode, COALESCE(timestamp, CURRENT_TIMESTAMP)
                    FROM history;
                    
                    -- 删除旧表
                    DROP TABLE history;
                    
                    -- 重命名新表
                    ALTER TABLE history_new RENAME TO history;
                ".Split(';', StringSplitOptions.RemoveEmptyEntries);

                    // The script is split on ';' and each piece runs as its own command in the
                    // order written: create history_new, copy the rows, drop history, rename.
                    // Each piece starts with a "--" comment line, so comment lines are dropped
                    // before deciding whether anything is left to run. A failing step stops the
                    // rest, so the old table is never dropped before its rows were copied.
                    foreach (var cmd in migrateCommands)
                    {
                        // Example: the piece "\n  -- 迁移数据\n  INSERT INTO history_new ... FROM
                        // history" loses its comment line and becomes "INSERT INTO history_new ...
                        // FROM history". The text after the last ';' is only whitespace, so it
                        // trims to empty and is skipped.
                        var trimmed = string.Join('\n', cmd.Split('\n').Where(line => !line.TrimStart().StartsWith("--"))).Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            await using var migrateCmd = new SqliteCommand(trimmed, connection);
                            // Copied rows get only id, text, mode and timestamp. Their target_app
                            // is NULL and audio_duration and used_cloud take the defaults of
                            // history_new.
                            await migrateCmd.ExecuteNonQueryAsync();
                        }
                    }

                    // The new table lacks audio_path and processing_time; the second pass finds
                    // original_text (a failed step has thrown instead) and adds them.
                    await MigrateHistoryTableAsync(connection);
                }
                else if (columns.Contains("original_text"))
                {
                    // 检查并添加缺失的列
                    if (!columns.Contains("target_app"))
                    {
                        // Every ADD COLUMN below has its own try/catch, so one failing ALTER does
                        // not keep the later ones from running. Existing rows take each column's
                        // DEFAULT, or NULL where none is given, which the history reader handles.
                        await using var alterCmd = new SqliteCommand("ALTER TABLE history ADD COLUMN target_app TEXT", connection);
                        try { await alterCmd.ExecuteNonQueryAsync(); } catch { }
                    }
                    if (!columns.Contains("audio_duration"))
                    {
                        await using var alterCmd = new SqliteCommand("ALTER TABLE history ADD COLUMN audio_duration REAL DEFAULT 0", connection);
                        try { await alterCmd.ExecuteNonQueryAsync(); } catch { }
                    }
                    if (!columns.Contains("used_cloud"))
                    {
                        await using var alterCmd = new SqliteCommand("ALTER TABLE history ADD COLUMN used_cloud INTEGER DEFAULT 0", connection);
                        try { await alterCmd.ExecuteNonQueryAsync(); } catch { }
                    }
                    // audio_path has no default, so existing rows get NULL, which
                    // GetRecentHistoryAsync reads as an empty string.
                    if (!columns.Contains("audio_path"))
                    {
                        await using var alterCmd = new SqliteCommand("ALTER TABLE history ADD COLUMN audio_path TEXT", connection);
                        try { await alterCmd.ExecuteNonQueryAsync(); } catch { }
                    }
                    if (!columns.Contains("processing_time"))
                    {
                        await using var alterCmd = new SqliteCommand("ALTER TABLE history ADD COLUMN processing_time INTEGER DEFAULT 0", connection);
                        try { await alterCmd.ExecuteNonQueryAsync(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 创建数据库表结构
        /// </summary>
        private async Task CreateDatabaseAsync()
        {
            // Uses its own connection, so it can be called from InitializeAsync while that
            // method's check connection is still open.
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            // 设置表
            var settingsTable = @"
            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL,
                updated_at TEXT DEFAULT CURRENT_TIMESTAMP
            )";
            await using var settingsCmd = new SqliteCommand(settingsTable, connection);
            // Every statement in this method is wrapped on its own, so a failure is ignored and
            // the next table or row is still attempted. IF NOT EXISTS leaves a table that is
            // already present untouched, with its columns as they are.
            try { await settingsCmd.ExecuteNonQueryAsync(); } catch { }

            // 快捷键绑定表
            var hotkeyTable = @"
            CREATE TABLE IF NOT EXISTS hotkey_bindings (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                action TEXT NOT NULL UNIQUE,
                key_code INTEGER NOT NULL,
                modifiers INTEGER DEFAULT 0,
                is_enabled INTEGER DEFAULT 1,
                description TEXT
            )";
            await using var hotkeyCmd = new SqliteCommand(hotkeyTable, connection);
            try { await hotkeyCmd.ExecuteNonQueryAsync(); } catch { }

            // 历史记录表
            var historyTable = @"
            CREATE TABLE IF NOT EXISTS history (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                original_text TEXT NOT NULL,
                polished_text TEXT,
                mode TEXT,
                created_at TEXT DEFAULT CURRENT_TIMESTAMP,
                target_app TEXT,
                audio_duration REAL DEFAULT 0,
                used_cloud INTEGER DEFAULT 0,
                audio_path TEXT,
                processing_time INTEGER DEFAULT 0
            )";
            await using var historyCmd = new SqliteCommand(historyTable, connection);
            try { await historyCmd.ExecuteNonQueryAsync(); } catch { }

            // 插入默认设置
            var defaultSettings = new Dictionary<string, string>
            {
                ["default_mode"] = "Chat",
                ["enable_sound"] = "true",
                ["auto_start"] = "false",
                ["whisper_gain"] = "3.0",
                ["voice_lock_enabled"] = "false",
                ["voice_lock_threshold"] = "0.55",
                ["audio_ducking_enabled"] = "true"
            };

            // INSERT OR IGNORE skips any key that already exists. When this runs on an older
            // database, only the missing defaults are added and values the user saved are not
            // overwritten.
            foreach (var (key, value) in defaultSettings)
            {
                var insertCommand = @"INSERT OR IGNORE INTO settings (key, value) VALUES (@key, @value)";
                await using var cmd = new SqliteCommand(insertCommand, connection);
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@value", value);
                try { await cmd.ExecuteNonQueryAsync(); } catch { }
            }

            // 默认快捷键 - F1录音,Ctrl+1极速,Ctrl+2聊天,Ctrl+3写作,Ctrl+4翻译,Ctrl+5低语
            var defaultHotkeys = new[]
            {
                ("toggle_recording", 0x70, 0, "F1 - 开始/停止录音"),           // F1 VK_F1
                ("mode_raw", 0x31, 2, "Ctrl+1 - 极速模式"),                   // 1 Ctrl
                ("mode_chat", 0x32, 2, "Ctrl+2 - 日常聊天"),                   // 2 Ctrl
                ("mode_formal", 0x33, 2, "Ctrl+3 - 正式写作"),                // 3 Ctrl
                ("mode_translate", 0x34, 2, "Ctrl+4 - 翻译模式"),             // 4 Ctrl
                ("toggle_whisper", 0x35, 2, "Ctrl+5 - 低语模式开关")           // 5 Ctrl
            };

            // Each tuple holds the action, a virtual key code, a modifier value and a description.
            // Because action is UNIQUE, OR IGNORE leaves actions that are already bound unchanged.
            // Only the description column is filled here, not display_name.
            foreach (var (action, keyCode, modifiers, description) in defaultHotkeys)
            {
                var insertCommand = @"INSERT OR IGNORE INTO hotkey_bindings (action, key_code, modifiers, description)
                              VALUES (@action, @keyCode, @modifiers, @desc)";
                await using var cmd = new SqliteCommand(insertCommand, connection);
                cmd.Parameters.AddWithValue("@action", action);
                cmd.Parameters.AddWithValue("@keyCode", keyCode);
                cmd.Parameters.AddWithValue("@modifiers", modifiers);
                cmd.Parameters.AddWithValue("@desc", description);
                try { await cmd.ExecuteNonQueryAsync(); } catch { }
            }

        }

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        public async Task<SqliteConnection> GetConnectionAsync()
        {
            // The caller owns the returned open connection and must dispose it; every method below
            // does this with await using.
            if (!_isInitialized) await InitializeAsync();
            var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>
        /// 同步获取数据库连接（兼容性保留，应使用异步）
        /// </summary>
        public SqliteConnection GetConnection()
        {
            // Same contract as GetConnectionAsync, but it blocks the calling thread until
            // initialization finishes and opens synchronously.
            if (!_isInitialized) InitializeAsync().GetAwaiter().GetResult();
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        #region Settings CRUD

        /// <summary>
        /// 获取设置值
        /// </summary>
        public async Task<string?> GetSettingAsync(string key)
        {
            await using var connection = await GetConnectionAsync();
            var command = @"SELECT value FROM settings WHERE key = @key";
            await using var cmd = new SqliteCommand(command, connection);
            cmd.Parameters.AddWithValue("@key", key);
            var result = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync yields null when no row has the key, so a missing setting returns
            // null. Because value is NOT NULL, a stored row always gives a string.
            return result as string;
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public async Task SetSettingAsync(string key, string value)
        {
            // Upsert on the key primary key: a new key inserts a row, and an existing key has its
            // value and timestamp replaced.
            await using var connection = await GetConnectionAsync();
            var command = @"
            INSERT INTO settings (key, value, updated_at) VALUES (@key, @value, @updatedAt)
            ON CONFLICT(key) DO UPDATE SET value = @value, updated_at = @updatedAt
        ";
            await using var cmd = new SqliteCommand(command, connection);
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@value", value);
            // Stored as round-trip "O" text in local time with its offset. The default rows
            // instead hold SQLite's CURRENT_TIMESTAMP text.
            cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 获取所有设置
        /// </summary>
        public async Task<Dictionary<string, string>> GetAllSettingsAsync()
        {
            // key is the primary key, so each key is read once; the indexer assignment would let a
            // later row win if one ever repeated.
            var settings = new Dictionary<string, string>();
            await using var connection = await GetConnectionAsync();

            var command = @"SELECT key, value FROM settings";
            await using var cmd = new SqliteCommand(command, connection);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                settings[reader.GetString(0)] = reader.GetString(1);
            }

            return settings;
        }

        #endregion

        #region Hotkey CRUD

        /// <summary>
        /// 获取所有快捷键绑定
        /// </summary>
        public async Task<Dictionary<string, HotkeyBindingData>> GetAllHotkeyBindingsAsync()
        {
            // Keyed by action, which the table holds as UNIQUE, so every row maps to its own
            // entry.
            var bindings = new Dictionary<string, HotkeyBindingData>();
            await using var connection = await GetConnectionAsync();

            var command = @"SELECT action, key_code, modifiers, display_name, is_enabled FROM hotkey_bindings";
            await using var cmd = new SqliteCommand(command, connection);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // key_code and modifiers are read as 64-bit integers and cast to uint. is_enabled
                // counts as enabled only when it is exactly 1.
                bindings[reader.GetString(0)] = new HotkeyBindingData
                {
                    KeyCode = (uint)reader.GetInt64(1),
                    Modifiers = (uint)reader.GetInt64(2),
                    // The seeded default rows fill description only, so their display_name is NULL.
                    DisplayName = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    IsEnabled = reader.GetInt32(4) == 1
                };
            }

            return bindings;
        }

        /// <summary>
        /// 保存快捷键绑定
        /// </summary>
        public async Task SaveHotkeyBindingAsync(string action, HotkeyBindingData binding)
        {
            // ON CONFLICT(action) relies on the UNIQUE constraint on action: a known action has
            // its key, modifiers, display name and enabled flag overwritten, and the description
            // column is left as it is.
            await using var connection = await GetConnectionAsync();
            var command = @"
            INSERT INTO hotkey_bindings (action, key_code, modifiers, display_name, is_enabled)
            VALUES (@action, @keyCode, @modifiers, @displayName, @isEnabled)
            ON CONFLICT(action) DO UPDATE SET 
                key_code = @keyCode, 
                modifiers = @modifiers, 
                display_name = @displayName,
                is_enabled = @isEnabled
        ";

            await using var cmd = new SqliteCommand(command, connection);
            cmd.Parameters.AddWithValue("@action", action);
            cmd.Parameters.AddWithValue("@keyCode", binding.KeyCode);
            cmd.Parameters.AddWithValue("@modifiers", binding.Modifiers);
            cmd.Parameters.AddWithValue("@displayName", binding.DisplayName);
            cmd.Parameters.AddWithValue("@isEnabled", binding.IsEnabled ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 批量保存快捷键绑定
        /// </summary>
        public async Task SaveAllHotkeyBindingsAsync(Dictionary<string, HotkeyBindingData> bindings)
        {
            await using var connection = await GetConnectionAsync();
            // The delete and all inserts commit together. If any insert throws, the rollback
            // restores the previous bindings. An empty dictionary commits an empty table.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync();

            try
            {
                // 先清除所有旧绑定
                {
                    // Microsoft.Data.Sqlite requires each command on a connection with a pending
                    // transaction to carry that transaction, so it is passed to every command
                    // here.
                    await using var clearCmd = new SqliteCommand("DELETE FROM hotkey_bindings", connection, transaction);
                    await clearCmd.ExecuteNonQueryAsync();
                }

                // 插入新绑定
                var sql = @"
                INSERT INTO hotkey_bindings (action, key_code, modifiers, display_name, is_enabled)
                VALUES (@action, @keyCode, @modifiers, @displayName, @isEnabled)
            ";

                foreach (var kvp in bindings)
                {
                    var binding = kvp.Value;
                    // 创建另一个命令用于插入
                    await using var insertCmd = new SqliteCommand(sql, connection, transaction);
                    insertCmd.Parameters.AddWithValue("@action", kvp.Key);
                    insertCmd.Parameters.AddWithValue("@keyCode", binding.KeyCode);
                    insertCmd.Parameters.AddWithValue("@modifiers", binding.Modifiers);
                    insertCmd.Parameters.AddWithValue("@displayName", binding.DisplayName);
                    insertCmd.Parameters.AddWithValue("@isEnabled", binding.IsEnabled ? 1 : 0);
                    await insertCmd.ExecuteNonQueryAsync();
                }

                await transaction.CommitAsync();
            }
            catch
            {
                // The exception is rethrown after the rollback, so callers still see the failure.
                await transaction.RollbackAsync();
                throw;
            }
        }

        #endregion

        #region History CRUD

        /// <summary>
        /// 添加历史记录
        /// </summary>
        public async Task AddHistoryAsync(HistoryRecord record)
        {
            // Only four columns are written. The rest take their table defaults: NULL for
            // target_app and audio_path, 0 for audio_duration, used_cloud and processing_time. The
            // @rawText and @timestamp parameters fill original_text and created_at.
            await using var connection = await GetConnectionAsync();
            var command = @"
            INSERT INTO history (original_text, polished_text, mode, created_at)
            VALUES (@rawText, @polishedText, @mode, @timestamp)
        ";

            await using var cmd = new SqliteCommand(command, connection);
            cmd.Parameters.AddWithValue("@rawText", record.OriginalText);
            cmd.Parameters.AddWithValue("@polishedText", record.PolishedText);
            cmd.Parameters.AddWithValue("@mode", record.Mode);
            // Stored as "O" text. ORDER BY created_at in GetRecentHistoryAsync compares these
            // strings as text, not as parsed dates.
            cmd.Parameters.AddWithValue("@timestamp", record.CreatedAt.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 获取最近的历史记录
        /// </summary>
        public async Task<List<HistoryRecord>> GetRecentHistoryAsync(int limit = 100)
        {
            var history = new List<HistoryRecord>();
            await using var connection = await GetConnectionAsync();

            var command = @"
            SELECT id, original_text, polished_text, mode, created_at, 
                   target_app, audio_duration, used_cloud, audio_path, processing_time 
            FROM history 
            ORDER BY created_at DESC 
            LIMIT @limit
        ";

            await using var cmd = new SqliteCommand(command, connection);
            // In SQLite a negative LIMIT means no limit, and 0 returns no rows; the default is
            // 100, newest first by created_at text.
            cmd.Parameters.AddWithValue("@limit", limit);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // original_text is NOT NULL and read directly. Other NULL columns become "" or 0,
                // used_cloud is true only for exactly 1, and created_at text that
                // DateTime.TryParse cannot read becomes the current local time.
                history.Add(new HistoryRecord
                {
                    Id = reader.GetInt64(0),
                    OriginalText = reader.GetString(1),
                    PolishedText = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Mode = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    CreatedAt = DateTime.TryParse(reader.GetString(4), out var dt) ? dt : DateTime.Now,
                    TargetApp = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    AudioDuration = reader.IsDBNull(6) ? 0 : reader.GetDouble(6),
                    UsedCloud = !reader.IsDBNull(7) && reader.GetInt32(7) == 1,
                    AudioPath = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    ProcessingTime = reader.IsDBNull(9) ? 0 : reader.GetInt32(9)
                });
            }

            return history;
        }

        /// <summary>
        /// 清空历史记录
        /// </summary>
        public async Task ClearHistoryAsync()
        {
            // Removes every row. Because the table uses AUTOINCREMENT, SQLite keeps its id
            // counter, so later records continue numbering from where earlier ones stopped.
            await using var connection = await GetConnectionAsync();
            var command = @"DELETE FROM history";
            await using var cmd = new SqliteCommand(command, connection);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 获取历史记录总数
        /// </summary>
        public async Task<int> GetHistoryCountAsync()
        {
            await using var connection = await GetConnectionAsync();
            var command = @"SELECT COUNT(*) FROM history";
            await using var cmd = new SqliteCommand(command, connection);
            var result = await cmd.ExecuteScalarAsync();
            // COUNT(*) comes back as a long, so the conversion throws OverflowException if it
            // exceeds int range.
            return Convert.ToInt32(result);
        }

        #endregion

        /// <summary>
        /// Closes nothing, because each method opens and disposes its own connection. It only
        /// clears the shared reference, so the next read of Instance builds and re-initializes a
        /// new object.
        /// </summary>
        public void Dispose()
        {
            _instance = null;
        }
    }
}
