/*
 * Keeps one workspace folder with a fixed set of subfolders and an SQLite database that stores
 * accounts, upload history and key/value settings. On construction the workspace root is read from
 * a small config file kept under LocalApplicationData, then folders and schema are created before
 * any query runs. Every data method opens its own short-lived connection from the current
 * connection string, so switching the root redirects all later calls without reopening anything.
 * Switching can copy the old subfolders first, persists the new root, rebuilds the schema there
 * and raises both change events so listeners reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SelreVia.Models;
using SelreVia.Services.Security;

namespace SelreVia.Services.Storage
{
    public class DatabaseService
    {
        /// <summary>
        /// Created on first access, which reads the config, creates folders and opens the database
        /// once.
        /// </summary>
        private static DatabaseService? _instance;
        public static DatabaseService Instance => _instance ??= new DatabaseService();

        /// <summary>
        /// Always under LocalApplicationData, independent of the workspace, so the chosen root can
        /// be found again after a restart even when it points elsewhere.
        /// </summary>
        private static readonly string WorkspaceConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelreVia", "workspace_path.txt");

        /// <summary>
        /// Raised after any history write or status update, and after a workspace switch, because
        /// history then comes from a different database file.
        /// </summary>
        public event Action? HistoryChanged;
        public event Action? WorkspaceChanged;

        /// <summary>
        /// Both paths are set only by ApplyWorkspaceRoot; every query builds a new connection from
        /// _connectionString, so the last applied root is the one used.
        /// </summary>
        private string _dbPath = string.Empty;
        private string _connectionString = string.Empty;

        /// <summary>Absolute path to the active workspace folder (contains database, projects, cache, downloads, exports).</summary>
        public string WorkspaceRoot { get; private set; } = string.Empty;

        public DatabaseService()
        {
            // Folders and schema must exist before any other method runs, since every query
            // assumes the tables are there.
            string root = LoadConfiguredWorkspaceRoot();
            ApplyWorkspaceRoot(root);
        }

        public static string GetDefaultWorkspaceRoot()
        {
            // This fixed folder is used only when it already exists; it is never created here, so
            // on other machines the LocalApplicationData folder is used.
            string defaultRoot = @"F:\ASSET ROBLOX\SelreVia";
            if (!Directory.Exists(defaultRoot))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreVia");
            }
            return defaultRoot;
        }

        /// <summary>
        /// Returns the saved root only when the file has non-blank, rooted content; a relative
        /// path, a blank file or any read error falls back to the default root.
        /// </summary>
        private static string LoadConfiguredWorkspaceRoot()
        {
            try
            {
                if (File.Exists(WorkspaceConfigPath))
                {
                    // Trim drops surrounding whitespace and the trailing newline a text editor may
                    // add, so the rooted check sees the bare path.
                    string content = File.ReadAllText(WorkspaceConfigPath).Trim();
                    if (!string.IsNullOrWhiteSpace(content) && Path.IsPathRooted(content))
                    {
                        return content;
                    }
                }
            }
            catch { }
            return GetDefaultWorkspaceRoot();
        }

        /// <summary>
        /// Order matters: SQLite creates the database file but not its parent folder, so the
        /// folders are created before InitializeDatabase opens the connection.
        /// </summary>
        private void ApplyWorkspaceRoot(string rootPath)
        {
            WorkspaceRoot = rootPath;
            EnsureWorkspaceDirectories(WorkspaceRoot);
            _dbPath = Path.Combine(WorkspaceRoot, "database", "selrevia.sqlite");
            _connectionString = $"Data Source={_dbPath}";
            InitializeDatabase();
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist, so this is safe to repeat
        /// on every start and every switch.
        /// </summary>
        private static void EnsureWorkspaceDirectories(string root)
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.Combine(root, "database"));
            Directory.CreateDirectory(Path.Combine(root, "projects"));
            Directory.CreateDirectory(Path.Combine(root, "cache"));
            Directory.CreateDirectory(Path.Combine(root, "downloads"));
            Directory.CreateDirectory(Path.Combine(root, "exports"));
        }

        /// <summary>
        /// Validates and normalizes the target, optionally copies the current data into it, saves
        /// it to the config file, then reapplies the root and notifies listeners; throws
        /// ArgumentException for a null or blank path.
        /// </summary>
        public void SwitchWorkspaceRoot(string newRoot, bool copyExistingData)
        {
            if (string.IsNullOrWhiteSpace(newRoot))
            {
                throw new ArgumentException("Path folder storage tidak valid.");
            }

            // GetFullPath resolves relative parts before comparing, so "D:\Data\..\Ws" and "D:\Ws"
            // count as the same folder.
            string normalized = Path.GetFullPath(newRoot.Trim());
            string currentRoot = Path.GetFullPath(WorkspaceRoot);

            // Comparison ignores case like Windows paths; returning here means no config write and
            // no events when nothing changes.
            if (string.Equals(normalized, currentRoot, StringComparison.OrdinalIgnoreCase))
            {
                return; // Same directory, no change needed
            }

            // The target folders are created even when nothing is copied, so the new database and
            // subfolders always have a place to live.
            EnsureWorkspaceDirectories(normalized);

            if (copyExistingData && Directory.Exists(currentRoot))
            {
                // Pooled connections keep the database file open; clearing them releases it so the
                // copy below can read the file.
                SqliteConnection.ClearAllPools();
                // Only these five subfolders are copied; anything else in the old root stays
                // behind, and the old data is left in place, not moved.
                string[] subDirs = { "database", "projects", "cache", "downloads", "exports" };
                foreach (string sub in subDirs)
                {
                    string sourceSub = Path.Combine(currentRoot, sub);
                    string targetSub = Path.Combine(normalized, sub);
                    if (Directory.Exists(sourceSub))
                    {
                        // Existing files in the target with the same names are overwritten by the
                        // copied ones.
                        CopyDirectoryRecursive(sourceSub, targetSub);
                    }
                }
            }

            // Persist workspace path in local appdata config
            string configDir = Path.GetDirectoryName(WorkspaceConfigPath) ?? "";
            if (!string.IsNullOrEmpty(configDir)) Directory.CreateDirectory(configDir);
            // Written before the database is opened at the new root, so the next start uses the
            // new root even if the initialization below throws.
            File.WriteAllText(WorkspaceConfigPath, normalized);

            // Apply and reinitialize database connection string
            ApplyWorkspaceRoot(normalized);
            // Both events fire after the new connection string is active, so handlers that reload
            // data already read from the new database.
            HistoryChanged?.Invoke();
            WorkspaceChanged?.Invoke();
        }

        /// <summary>
        /// Switches to the default root and then deletes the config file, so later starts fall back
        /// to GetDefaultWorkspaceRoot instead of a stored path.
        /// </summary>
        public void ResetWorkspaceRoot(bool copyExistingData)
        {
            string defaultRoot = GetDefaultWorkspaceRoot();
            // If the current root already equals the default, this returns early without copying,
            // but the config file is still deleted below.
            SwitchWorkspaceRoot(defaultRoot, copyExistingData);

            try
            {
                if (File.Exists(WorkspaceConfigPath))
                {
                    File.Delete(WorkspaceConfigPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the target, overwrites files of the same name, then recurses into each
        /// subfolder; target files with no source counterpart are kept.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(targetDir, fileName);
                File.Copy(file, destFile, true);
            }
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(dir);
                string destDir = Path.Combine(targetDir, dirName);
                CopyDirectoryRecursive(dir, destDir);
            }
        }

        /// <summary>
        /// Every statement is idempotent, so this runs on each start and on each workspace switch
        /// without harming existing data.
        /// </summary>
        private void InitializeDatabase()
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();

            string sql = @"
            CREATE TABLE IF NOT EXISTS accounts (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                encrypted_api_key TEXT NOT NULL,
                creator_id TEXT,
                default_target_type INTEGER,
                default_target_id TEXT,
                default_target_name TEXT,
                is_active INTEGER,
                created_at TEXT,
                last_used TEXT,
                status_message TEXT,
                community_id TEXT,
                community_name TEXT
            );

            CREATE TABLE IF NOT EXISTS projects (
                id TEXT PRIMARY KEY,
                song_name TEXT,
                source_file_path TEXT,
                source_url TEXT,
                processed_file_path TEXT,
                original_duration REAL,
                processed_duration REAL,
                speed_multiplier REAL,
                gain_db REAL,
                quality INTEGER,
                max_duration REAL,
                speed_preset INTEGER,
                sanitized_name TEXT,
                description TEXT,
                account_id TEXT,
                account_name TEXT,
                target_type INTEGER,
                target_id TEXT,
                target_name TEXT,
                status INTEGER,
                version_number INTEGER,
                rejection_reason TEXT,
                roblox_asset_id TEXT,
                is_multipart INTEGER,
                parts_json TEXT,
                original_peaks_json TEXT,
                processed_peaks_json TEXT,
                created_at TEXT,
                updated_at TEXT
            );

            CREATE TABLE IF NOT EXISTS history (
                id TEXT PRIMARY KEY,
                project_id TEXT,
                song_name TEXT,
                roblox_asset_id TEXT,
                speed REAL,
                volume_db REAL,
                quality TEXT,
                duration_original REAL,
                duration_processed REAL,
                account_name TEXT,
                target_name TEXT,
                status INTEGER,
                rejection_reason TEXT,
                version_number INTEGER,
                created_at TEXT,
                source_file_path TEXT,
                processed_file_path TEXT,
                config_json TEXT
            );

            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT
            );

            CREATE INDEX IF NOT EXISTS idx_history_created_at ON history(created_at DESC);
            CREATE INDEX IF NOT EXISTS idx_history_asset_id ON history(roblox_asset_id);
        ";

            using var command = conn.CreateCommand();
            command.CommandText = sql;
            // Microsoft.Data.Sqlite runs each statement in the command text in turn, so all tables
            // and indexes are created by this one call.
            command.ExecuteNonQuery();

            // Migration for community columns
            try
            {
                // Adding a column that already exists fails; the error is swallowed so only older
                // databases gain the column and newer ones are left unchanged.
                using var cmdCommunityId = conn.CreateCommand();
                cmdCommunityId.CommandText = "ALTER TABLE accounts ADD COLUMN community_id TEXT;";
                // For databases created by the statement above this column already exists, so this
                // ALTER fails and is ignored; only older files gain the column.
                cmdCommunityId.ExecuteNonQuery();
            }
            catch { }

            try
            {
                using var cmdCommunityName = conn.CreateCommand();
                cmdCommunityName.CommandText = "ALTER TABLE accounts ADD COLUMN community_name TEXT;";
                cmdCommunityName.ExecuteNonQuery();
            }
            catch { }

            try
            {
                using var cmdCookie = conn.CreateCommand();
                // This column exists only through this ALTER, so it must run after CREATE TABLE
                // for the account reads and writes below to find it.
                cmdCookie.CommandText = "ALTER TABLE accounts ADD COLUMN roblosecurity_cookie TEXT;";
                cmdCookie.ExecuteNonQuery();
            }
            catch { }
        }

        // --- Account Operations ---

        public async Task<List<RobloxAccount>> GetAccountsAsync()
        {
            // Newest account first, by created_at, which is stored as round-trip text so text
            // order matches time order for values written in the same offset.
            var accounts = new List<RobloxAccount>();
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, name, encrypted_api_key, creator_id, default_target_type, default_target_id, default_target_name, is_active, created_at, last_used, status_message, community_id, community_name, roblosecurity_cookie FROM accounts ORDER BY created_at DESC";

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Column positions follow the SELECT list; optional text columns map NULL to an
                // empty string, a NULL status shows as Not Tested, while type, active flag and
                // created_at are read without null checks and need values, which SaveAccountAsync
                // always writes.
                accounts.Add(new RobloxAccount
                {
                    Id = reader.GetString(0),
                    Name = reader.GetString(1),
                    EncryptedApiKey = reader.GetString(2),
                    CreatorId = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    DefaultTargetType = (TargetType)reader.GetInt32(4),
                    DefaultTargetId = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    DefaultTargetName = reader.IsDBNull(6) ? "" : reader.GetString(6),
                    IsActive = reader.GetInt32(7) == 1,
                    CreatedAt = DateTime.Parse(reader.GetString(8)),
                    LastUsed = reader.IsDBNull(9) ? null : DateTime.Parse(reader.GetString(9)),
                    StatusMessage = reader.IsDBNull(10) ? "Not Tested" : reader.GetString(10),
                    CommunityId = reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : "",
                    CommunityName = reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : "",
                    RoblosecurityCookie = reader.FieldCount > 13 && !reader.IsDBNull(13) ? DecryptCookie(reader.GetString(13)) : ""
                });
            }
            return accounts;
        }

        /// <summary>
        /// Upserts by id: a new id inserts a row and an existing id replaces the whole row, so
        /// every field of acc overwrites what was stored.
        /// </summary>
        public async Task SaveAccountAsync(RobloxAccount acc)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            INSERT OR REPLACE INTO accounts (id, name, encrypted_api_key, creator_id, default_target_type, default_target_id, default_target_name, is_active, created_at, last_used, status_message, community_id, community_name, roblosecurity_cookie)
            VALUES ($id, $name, $key, $creator, $type, $tid, $tname, $active, $created, $used, $msg, $cid, $cname, $cookie);
        ";
            cmd.Parameters.AddWithValue("$id", acc.Id);
            cmd.Parameters.AddWithValue("$name", acc.Name);
            // Stored exactly as given; this method does not protect the key itself, so callers
            // pass the already protected text.
            cmd.Parameters.AddWithValue("$key", acc.EncryptedApiKey);
            cmd.Parameters.AddWithValue("$creator", acc.CreatorId);
            cmd.Parameters.AddWithValue("$type", (int)acc.DefaultTargetType);
            cmd.Parameters.AddWithValue("$tid", acc.DefaultTargetId);
            cmd.Parameters.AddWithValue("$tname", acc.DefaultTargetName);
            cmd.Parameters.AddWithValue("$active", acc.IsActive ? 1 : 0);
            // The "o" format keeps full precision and the offset, which DateTime.Parse reads back
            // in GetAccountsAsync.
            cmd.Parameters.AddWithValue("$created", acc.CreatedAt.ToString("o"));
            // A null LastUsed is stored as SQL NULL, which the reader turns back into null.
            cmd.Parameters.AddWithValue("$used", acc.LastUsed?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$msg", acc.StatusMessage);
            // Null community and cookie values are stored as empty strings, matching what the
            // reader returns for them. The cookie is a session credential, so it is protected
            // like the API key.
            cmd.Parameters.AddWithValue("$cid", acc.CommunityId ?? "");
            cmd.Parameters.AddWithValue("$cname", acc.CommunityName ?? "");
            cmd.Parameters.AddWithValue("$cookie", EncryptionService.Encrypt(acc.RoblosecurityCookie ?? ""));

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A cookie saved before it was protected is stored plain; it does not decrypt and is
        /// returned as stored.
        /// </summary>
        private static string DecryptCookie(string stored)
        {
            string cookie = EncryptionService.Decrypt(stored);
            return cookie.Length > 0 ? cookie : stored;
        }

        public async Task DeleteAccountAsync(string id)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM accounts WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A single UPDATE sets the given id to 1 and every other row to 0, so at most one account
        /// stays active; an unknown id leaves none active.
        /// </summary>
        public async Task SetActiveAccountAsync(string id)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE accounts SET is_active = CASE WHEN id = $id THEN 1 ELSE 0 END";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        // --- History Operations ---

        public Task<List<HistoryRecord>> GetHistoryAsync()
        {
            // The synchronous reader runs on the thread pool, so the calling UI thread is not
            // blocked while rows load.
            return Task.Run(() =>
            {
                var history = new List<HistoryRecord>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT id, project_id, song_name, roblox_asset_id, speed, volume_db, quality, duration_original, duration_processed, account_name, target_name, status, rejection_reason, version_number, created_at, source_file_path, processed_file_path, config_json FROM history ORDER BY created_at DESC";

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Speed, volume, quality, durations, status, version and created_at are read
                    // without null checks, so SaveHistoryAsync must be the writer that fills them.
                    history.Add(new HistoryRecord
                    {
                        Id = reader.GetString(0),
                        ProjectId = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        SongName = reader.GetString(2),
                        RobloxAssetId = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        Speed = reader.GetDouble(4),
                        VolumeDb = reader.GetDouble(5),
                        Quality = reader.GetString(6),
                        DurationOriginal = reader.GetDouble(7),
                        DurationProcessed = reader.GetDouble(8),
                        AccountName = reader.IsDBNull(9) ? "" : reader.GetString(9),
                        TargetName = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        Status = (JobStatus)reader.GetInt32(11),
                        RejectionReason = reader.IsDBNull(12) ? "" : reader.GetString(12),
                        VersionNumber = reader.GetInt32(13),
                        CreatedAt = DateTime.Parse(reader.GetString(14)),
                        SourceFilePath = reader.IsDBNull(15) ? "" : reader.GetString(15),
                        ProcessedFilePath = reader.IsDBNull(16) ? "" : reader.GetString(16),
                        ConfigurationJson = reader.IsDBNull(17) ? "" : reader.GetString(17)
                    });
                }
                return history;
            });
        }

        /// <summary>
        /// Upserts by id on the thread pool, then raises HistoryChanged after the write finishes;
        /// with await the event runs on the caller's captured context, such as the UI thread.
        /// </summary>
        public async Task SaveHistoryAsync(HistoryRecord rec)
        {
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                INSERT OR REPLACE INTO history (id, project_id, song_name, roblox_asset_id, speed, volume_db, quality, duration_original, duration_processed, account_name, target_name, status, rejection_reason, version_number, created_at, source_file_path, processed_file_path, config_json)
                VALUES ($id, $pid, $name, $aid, $spd, $vol, $qual, $dorig, $dproc, $acc, $tgt, $st, $reason, $ver, $created, $src, $proc, $cfg);
            ";
                cmd.Parameters.AddWithValue("$id", rec.Id);
                cmd.Parameters.AddWithValue("$pid", rec.ProjectId);
                cmd.Parameters.AddWithValue("$name", rec.SongName);
                cmd.Parameters.AddWithValue("$aid", rec.RobloxAssetId);
                cmd.Parameters.AddWithValue("$spd", rec.Speed);
                cmd.Parameters.AddWithValue("$vol", rec.VolumeDb);
                cmd.Parameters.AddWithValue("$qual", rec.Quality);
                cmd.Parameters.AddWithValue("$dorig", rec.DurationOriginal);
                cmd.Parameters.AddWithValue("$dproc", rec.DurationProcessed);
                cmd.Parameters.AddWithValue("$acc", rec.AccountName);
                cmd.Parameters.AddWithValue("$tgt", rec.TargetName);
                cmd.Parameters.AddWithValue("$st", (int)rec.Status);
                cmd.Parameters.AddWithValue("$reason", rec.RejectionReason);
                cmd.Parameters.AddWithValue("$ver", rec.VersionNumber);
                // Same round-trip format as accounts, so GetHistoryAsync parses it back and
                // ordering by created_at stays chronological.
                cmd.Parameters.AddWithValue("$created", rec.CreatedAt.ToString("o"));
                cmd.Parameters.AddWithValue("$src", rec.SourceFilePath);
                cmd.Parameters.AddWithValue("$proc", rec.ProcessedFilePath);
                cmd.Parameters.AddWithValue("$cfg", rec.ConfigurationJson);

                cmd.ExecuteNonQuery();
            });
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Updates every history row with that asset id, not just one; the event fires even when no
        /// row matches.
        /// </summary>
        public async Task UpdateHistoryStatusByAssetIdAsync(string assetId, JobStatus status, string reason = "")
        {
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The reason always replaces the stored one, so the default empty string clears
                // any earlier rejection reason.
                cmd.CommandText = "UPDATE history SET status = $status, rejection_reason = $reason WHERE roblox_asset_id = $aid";
                cmd.Parameters.AddWithValue("$status", (int)status);
                cmd.Parameters.AddWithValue("$reason", reason);
                cmd.Parameters.AddWithValue("$aid", assetId);
                cmd.ExecuteNonQuery();
            });
            HistoryChanged?.Invoke();
        }

        /// <summary>
        /// Same update as the asset variant but keyed on the unique row id, so at most one row
        /// changes.
        /// </summary>
        public async Task UpdateHistoryStatusByIdAsync(string id, JobStatus status, string reason = "")
        {
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE history SET status = $status, rejection_reason = $reason WHERE id = $id";
                cmd.Parameters.AddWithValue("$status", (int)status);
                cmd.Parameters.AddWithValue("$reason", reason);
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            });
            HistoryChanged?.Invoke();
        }

        // --- Settings ---

        public async Task<string?> GetSettingAsync(string key)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Settings are plain key/value text with key as primary key, so there is at most one
            // row per key.
            cmd.CommandText = "SELECT value FROM settings WHERE key = $key";
            cmd.Parameters.AddWithValue("$key", key);
            var res = await cmd.ExecuteScalarAsync();
            // Returns null when the key is missing; a stored NULL value comes back as DBNull,
            // whose ToString gives an empty string.
            return res?.ToString();
        }

        /// <summary>
        /// Upsert: an existing key has its value replaced, a new key is inserted.
        /// </summary>
        public async Task SetSettingAsync(string key, string value)
        {
            using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO settings (key, value) VALUES ($key, $val)";
            cmd.Parameters.AddWithValue("$key", key);
            cmd.Parameters.AddWithValue("$val", value);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
