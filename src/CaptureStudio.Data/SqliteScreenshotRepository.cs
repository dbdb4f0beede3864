using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Projects;

namespace CaptureStudio.Data;

/// <summary>SQLite implementation of <see cref="IScreenshotRepository"/>, on the <c>screenshots</c> table.</summary>
public sealed class SqliteScreenshotRepository : IScreenshotRepository
{
    private readonly LibraryDatabase _db;

    public SqliteScreenshotRepository(LibraryDatabase db) => _db = db;

    public async Task AddAsync(ScreenshotRecord record, CancellationToken ct = default)
    {
        await using var connection = await _db.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // A plain INSERT, so a repeated id breaks the primary key and throws instead of
        // overwriting.
        cmd.CommandText = @"INSERT INTO screenshots (id, file_path, thumbnail_path, width, height, format, size_bytes,
                      created_utc, source_description)
VALUES ($id, $file, $thumb, $width, $height, $format, $size, $created, $source);";
        cmd.Parameters.AddWithValue("$id", record.Id.ToString());
        cmd.Parameters.AddWithValue("$file", record.FilePath);
        cmd.Parameters.AddWithValue("$thumb", (object?)record.ThumbnailPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$width", record.Width);
        cmd.Parameters.AddWithValue("$height", record.Height);
        // Stored by enum name, so text that no longer parses reads back as Png.
        cmd.Parameters.AddWithValue("$format", record.Format.ToString());
        cmd.Parameters.AddWithValue("$size", record.SizeBytes);
        cmd.Parameters.AddWithValue("$created", Db.ToText(record.CreatedUtc));
        // The column's '' default applies only when the column is left out of an INSERT, which it
        // never is here.
        cmd.Parameters.AddWithValue("$source", record.SourceDescription);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Newest first: ORDER BY runs on the text written by Db.ToText, which sorts in time order.
    /// </summary>
    public async Task<IReadOnlyList<ScreenshotRecord>> GetRecentAsync(int limit, CancellationToken ct = default)
    {
        await using var connection = await _db.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM screenshots ORDER BY created_utc DESC LIMIT $limit;";
        // SQLite treats a negative LIMIT as no limit, so -1 returns every row and 0 returns none.
        cmd.Parameters.AddWithValue("$limit", limit);

        var list = new List<ScreenshotRecord>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Columns are read by name. A malformed id or date throws, but unknown format text
            // falls back to Png.
            list.Add(new ScreenshotRecord
            {
                Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
                FilePath = reader.GetString(reader.GetOrdinal("file_path")),
                ThumbnailPath = Db.NullableString(reader, "thumbnail_path"),
                Width = reader.GetInt32(reader.GetOrdinal("width")),
                Height = reader.GetInt32(reader.GetOrdinal("height")),
                Format = Enum.TryParse<ImageFormat>(reader.GetString(reader.GetOrdinal("format")), out var format)
                    ? format : ImageFormat.Png,
                SizeBytes = reader.GetInt64(reader.GetOrdinal("size_bytes")),
                CreatedUtc = Db.FromText(reader.GetString(reader.GetOrdinal("created_utc"))),
                SourceDescription = reader.GetString(reader.GetOrdinal("source_description")),
            });
        }
        return list;
    }

    /// <summary>
    /// Removing an id that is not present changes nothing and does not throw.
    /// </summary>
    public async Task RemoveAsync(Guid id, CancellationToken ct = default)
    {
        await using var connection = await _db.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM screenshots WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
