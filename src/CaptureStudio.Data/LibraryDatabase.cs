using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.Data;

/// <summary>
/// The library catalogue database: a single SQLite file shared by every process.
/// <para>
/// Migrations are forward-only, applied in order and tracked by SQLite's <c>PRAGMA user_version</c>.
/// Every migration must be idempotent-safe against a fresh database and must never require
/// dropping user data. This file holds only schema; it does not migrate data.
/// </para>
/// </summary>
public sealed class LibraryDatabase
{
    /// <summary>
    /// Pooling is on, so disposing a connection returns it to the pool rather than closing the
    /// file.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<LibraryDatabase> _logger;
    /// <summary>
    /// Serialises first-time setup within this process only; other processes rely on SQLite's own
    /// locking.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);

    private bool _initialised;

    public LibraryDatabase(string databasePath, ILogger<LibraryDatabase> logger)
    {
        DatabasePath = databasePath;
        _logger = logger;

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        }.ToString();
    }

    /// <summary>The absolute path of the SQLite file.</summary>
    public string DatabasePath { get; }

    /// <summary>Highest schema version the current build understands.</summary>
    public static int LatestSchemaVersion => Migrations.Length;

    /// <summary>Opens a connection, creating and migrating the database on first use.</summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        await EnsureInitialisedAsync(ct);
        return await OpenRawAsync(ct);
    }

    /// <summary>The schema version recorded on disk.</summary>
    public async Task<int> GetSchemaVersionAsync(CancellationToken ct = default)
    {
        await using SqliteConnection connection = await OpenAsync(ct);
        return await ReadUserVersionAsync(connection, ct);
    }

    private async Task<SqliteConnection> OpenRawAsync(CancellationToken ct)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);

        await using SqliteCommand pragma = connection.CreateCommand();

        // Foreign keys are off by default in SQLite and must be enabled per connection,
        // including the initial one the pool reuses.
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
        // Busy timeout lets a connection wait up to five seconds for another process's write lock
        // instead of failing at once.
        await pragma.ExecuteNonQueryAsync(ct);

        return connection;
    }

    private async Task EnsureInitialisedAsync(CancellationToken ct)
    {
        // Fast path without the gate once initialisation has succeeded; a failed attempt leaves
        // the flag false so the next call tries again.
        if (_initialised)
        {
            return;
        }

        await _initGate.WaitAsync(ct);
        try
        {
            // Checked again under the gate because another caller may have finished initialising
            // while this one waited.
            if (_initialised)
            {
                return;
            }

            // Resolves relative paths first so a bare file name still yields its folder; an empty
            // result means there is no folder to create.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(DatabasePath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using SqliteConnection connection = await OpenRawAsync(ct);

            // WAL lets readers keep reading while another connection writes.
            await using (SqliteCommand journal = connection.CreateCommand())
            {
                // Journal mode is stored in the file itself, so setting it once here covers later
                // connections too.
                journal.CommandText = "PRAGMA journal_mode = WAL;";
                await journal.ExecuteNonQueryAsync(ct);
            }

            int version = await ReadUserVersionAsync(connection, ct);
            // A higher version means tables this build does not know; refusing here keeps an older
            // build from writing to them.
            if (version > Migrations.Length)
            {
                throw new InvalidOperationException(
                    $"The library database was created by a newer version of CaptureStudio " +
                    $"(schema {version}).");
            }

            // Starts at the recorded version, so each entry runs exactly once per file; a file at
            // version 1 with one entry skips the loop entirely.
            for (int index = version; index < Migrations.Length; index++)
            {
                await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

                await using (SqliteCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // The version bump runs inside the same transaction as the schema change, so a
                    // failed migration leaves neither applied and the next start retries from the
                    // same index.
                    cmd.CommandText = $"{Migrations[index]}\nPRAGMA user_version = {index + 1};";
                    await cmd.ExecuteNonQueryAsync(ct);

                    await transaction.CommitAsync(ct);
                    _logger.LogInformation("Library database migrated to schema {Version}", index + 1);
                }
            }

            // Set only after every migration commits, so an exception anywhere above means the
            // whole sequence runs again on the next open.
            _initialised = true;
        }
        finally
        {
            _initGate.Release();
        }
    }

    private static async Task<int> ReadUserVersionAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        object? result = await cmd.ExecuteScalarAsync(ct);
        // A missing result would convert to zero, which is treated as a fresh database needing
        // every migration.
        return Convert.ToInt32(result);
    }

    // -------------------------------------------------------------------------
    // Migrations
    // -------------------------------------------------------------------------

    /// <summary>
    /// Ordered, append-only migration list (schema version = index + 1).
    /// New schema versions append further entries rather than editing these.
    /// </summary>
    private static readonly string[] Migrations =
    [
        // Schema version 1: projects and screenshots
        """
        CREATE TABLE projects (
            id                  TEXT PRIMARY KEY,
            name                TEXT NOT NULL,
            folder_path         TEXT NOT NULL UNIQUE COLLATE NOCASE,
            status              TEXT NOT NULL,
            created_utc         TEXT NOT NULL,
            modified_utc        TEXT NOT NULL,
            duration_ms         INTEGER NOT NULL DEFAULT 0,
            thumbnail_path      TEXT NULL,
            primary_media_path  TEXT NULL,
            size_bytes          INTEGER NOT NULL DEFAULT 0,
            missing_media_count INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX ix_projects_modified ON projects (modified_utc DESC);

        CREATE TABLE screenshots (
            id                 TEXT PRIMARY KEY,
            file_path          TEXT NOT NULL,
            thumbnail_path     TEXT NULL,
            width              INTEGER NOT NULL,
            height             INTEGER NOT NULL,
            format             TEXT NOT NULL,
            size_bytes         INTEGER NOT NULL,
            created_utc        TEXT NOT NULL,
            source_description TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX ix_screenshots_created ON screenshots (created_utc DESC);
        """,
    ];
}
