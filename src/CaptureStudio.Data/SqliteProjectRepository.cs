/*
 * Stores project summaries in a SQLite projects table and reads them back. Each public method
 * opens its own connection through LibraryDatabase, so no connection or transaction is shared
 * between calls. Writes go through UpsertAsync, which in one transaction first deletes any other
 * row holding the same folder path and then inserts or updates by id. Reads go through QueryAsync,
 * which maps each row back to a ProjectSummary, with timestamps converted by Db.ToText and
 * Db.FromText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaptureStudio.Core.Projects;
using Microsoft.Data.Sqlite;

namespace CaptureStudio.Data;

/// <summary>SQLite implementation of <see cref="IProjectRepository"/>.</summary>
public sealed class SqliteProjectRepository : IProjectRepository
{
    private readonly LibraryDatabase _db;

    public SqliteProjectRepository(LibraryDatabase db) => _db = db;

    public async Task UpsertAsync(ProjectSummary summary, CancellationToken ct = default)
    {
        await using var connection = await _db.OpenAsync(ct);
        // The delete and the upsert share this transaction so they land together. If either
        // command throws, disposal without a commit discards the delete as well.
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

        // If another row already tracks this exact folder under a different id,
        // the rescan is recording a *new* session in a reused directory (typically
        // moving media initially landed outside the library). Drop the stale row
        // first so the UNIQUE(folder_path) constraint doesn't reject the upsert
        // and the new project actually appears in the library UI.
        await using (var clear = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite requires each command on a connection with an open transaction
            // to be enlisted in it explicitly, or execution fails.
            clear.Transaction = tx;
            clear.CommandText = @"DELETE FROM projects WHERE folder_path = $folder AND id <> $id;";
            clear.Parameters.AddWithValue("$folder", summary.FolderPath);
            clear.Parameters.AddWithValue("$id", summary.Id.ToString());
            await clear.ExecuteNonQueryAsync(ct);
        }

        await using (var cmd = connection.CreateCommand())
        {
            cmd.Transaction = tx;
            // On a matching id, every column except id is overwritten, including folder_path. A
            // project found in a moved folder therefore updates its existing row instead of adding
            // one.
            cmd.CommandText = @"INSERT INTO projects (id, name, folder_path, status, created_utc, modified_utc, duration_ms,
                      thumbnail_path, primary_media_path, size_bytes, missing_media_count)
VALUES ($id, $name, $folder, $status, $created, $modified, $duration, $thumb, $media, $size, $missing)
ON CONFLICT(id) DO UPDATE SET
    name = excluded.name, folder_path = excluded.folder_path, status = excluded.status,
    created_utc = excluded.created_utc, modified_utc = excluded.modified_utc,
    duration_ms = excluded.duration_ms, thumbnail_path = excluded.thumbnail_path,
    primary_media_path = excluded.primary_media_path, size_bytes = excluded.size_bytes,
    missing_media_count = excluded.missing_media_count;";
            cmd.Parameters.AddWithValue("$id", summary.Id.ToString());
            cmd.Parameters.AddWithValue("$name", summary.Name);
            cmd.Parameters.AddWithValue("$folder", summary.FolderPath);
            cmd.Parameters.AddWithValue("$status", summary.Status.ToString());
            cmd.Parameters.AddWithValue("$created", Db.ToText(summary.CreatedUtc));
            cmd.Parameters.AddWithValue("$modified", Db.ToText(summary.ModifiedUtc));
            // The cast truncates any fraction, so a duration of 1500.7 ms is stored as 1500.
            cmd.Parameters.AddWithValue("$duration", (long)summary.Duration.TotalMilliseconds);
            // Null paths are bound as DBNull so they are stored as SQL NULL, which
            // Db.NullableString reads back as null.
            cmd.Parameters.AddWithValue("$thumb", (object?)summary.ThumbnailPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$media", (object?)summary.PrimaryMediaPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$size", summary.SizeBytes);
            cmd.Parameters.AddWithValue("$missing", summary.MissingMediaCount);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Without this commit, disposing the transaction rolls back both the delete and the
        // upsert.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Yields null when no row has this id.
    /// </summary>
    public async Task<ProjectSummary?> GetAsync(Guid id, CancellationToken ct = default)
        => (await QueryAsync("SELECT * FROM projects WHERE id = $id;", ct, ("$id", id.ToString()))).FirstOrDefault();

    /// <summary>
    /// Most recently modified projects come first.
    /// </summary>
    public Task<IReadOnlyList<ProjectSummary>> GetAllAsync(CancellationToken ct = default)
        => QueryAsync("SELECT * FROM projects ORDER BY modified_utc DESC;", ct);

    public async Task RemoveAsync(Guid id, CancellationToken ct = default)
    {
        // Removing an id that has no row is not an error; the affected-row count is ignored.
        await using var connection = await _db.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM projects WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Binds each name/value pair as a parameter and reads every row into a list before the
    /// connection is disposed, so callers never hold an open reader.
    /// </summary>
    private async Task<IReadOnlyList<ProjectSummary>> QueryAsync(
        string sql, CancellationToken ct, params (string, object)[] args)
    {
        await using var connection = await _db.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);

        var list = new List<ProjectSummary>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            list.Add(new ProjectSummary
            {
                Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
                Name = reader.GetString(reader.GetOrdinal("name")),
                FolderPath = reader.GetString(reader.GetOrdinal("folder_path")),
                Status = Enum.TryParse<ProjectStatus>(reader.GetString(reader.GetOrdinal("status")), out var st)
                    ? st : ProjectStatus.Ready,
                CreatedUtc = Db.FromText(reader.GetString(reader.GetOrdinal("created_utc"))),
                ModifiedUtc = Db.FromText(reader.GetString(reader.GetOrdinal("modified_utc"))),
                Duration = TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("duration_ms"))),
                ThumbnailPath = Db.NullableString(reader, "thumbnail_path"),
                PrimaryMediaPath = Db.NullableString(reader, "primary_media_path"),
                SizeBytes = reader.GetInt64(reader.GetOrdinal("size_bytes")),
                MissingMediaCount = reader.GetInt32(reader.GetOrdinal("missing_media_count")),
            });
        }
        // An empty table or no match yields an empty list, not null.
        return list;
    }
}
