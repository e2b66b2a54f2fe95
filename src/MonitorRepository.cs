using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RensaVel.Server;

/// <summary>
/// Streams and the monitor log, in SQLite at <c>Storage:DatabaseFile</c>. Each row keeps the entry as JSON
/// beside the columns it is looked up by (stream id, UTC time).
/// </summary>
public sealed class MonitorRepository
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string connectionString;

    public MonitorRepository(IConfiguration config)
    {
        var dbSetting = config["Storage:DatabaseFile"] ?? "data/fingerprints.db";
        var dbFile = Path.IsPathRooted(dbSetting)
            ? dbSetting
            : Path.Combine(AppContext.BaseDirectory, dbSetting);
        Directory.CreateDirectory(Path.GetDirectoryName(dbFile)!);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbFile,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
        }.ToString();

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS streams (
                id   TEXT PRIMARY KEY,
                json TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS monitor_log (
                id        INTEGER PRIMARY KEY AUTOINCREMENT,
                time_utc  TEXT NOT NULL,
                stream_id TEXT,
                json      TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_monitor_log_time ON monitor_log(time_utc);
            CREATE INDEX IF NOT EXISTS idx_monitor_log_stream ON monitor_log(stream_id, time_utc);
            """;
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(connectionString);
        conn.Open();
        return conn;
    }

    public List<StreamEntry> ListStreams()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT json FROM streams ORDER BY rowid";
        using var r = cmd.ExecuteReader();
        var list = new List<StreamEntry>();
        while (r.Read())
            list.Add(JsonSerializer.Deserialize<StreamEntry>(r.GetString(0), Json)!);
        return list;
    }

    public StreamEntry? GetStream(string id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT json FROM streams WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<StreamEntry>(json, Json) : null;
    }

    /// <summary>Insert or update; a stream without an id gets a new one.</summary>
    public StreamEntry SaveStream(StreamEntry stream)
    {
        if (string.IsNullOrWhiteSpace(stream.Id))
            stream.Id = Guid.NewGuid().ToString("N");
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO streams (id, json) VALUES ($id, $json) ON CONFLICT(id) DO UPDATE SET json = excluded.json";
        cmd.Parameters.AddWithValue("$id", stream.Id);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(stream, Json));
        cmd.ExecuteNonQuery();
        return stream;
    }

    public bool DeleteStream(string id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM streams WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    public long InsertLog(MonitorLogEntry entry)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO monitor_log (time_utc, stream_id, json) VALUES ($t, $sid, $json);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$t", NormalizeUtc(entry.TimeUtc));
        cmd.Parameters.AddWithValue("$sid", (object?)entry.StreamId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(entry, Json));
        entry.Id = (long)cmd.ExecuteScalar()!;
        return entry.Id;
    }

    public DateTime? GetLatestLogTimeUtcForStream(string streamId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(time_utc) FROM monitor_log WHERE stream_id = $sid";
        cmd.Parameters.AddWithValue("$sid", streamId);
        return cmd.ExecuteScalar() is string t ? ParseUtc(t) : null;
    }

    /// <summary>Log rows of a UTC window (either end open), optionally of one stream, in time order.</summary>
    public List<MonitorLogEntry> QueryLog(DateTime? fromUtc, DateTime? toUtc, string? streamId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, json FROM monitor_log
            WHERE ($from IS NULL OR time_utc >= $from) AND ($to IS NULL OR time_utc <= $to)
              AND ($sid IS NULL OR stream_id = $sid)
            ORDER BY time_utc, id
            """;
        cmd.Parameters.AddWithValue("$from", fromUtc is { } f ? FormatUtc(f) : DBNull.Value);
        cmd.Parameters.AddWithValue("$to", toUtc is { } t ? FormatUtc(t) : DBNull.Value);
        cmd.Parameters.AddWithValue("$sid", string.IsNullOrWhiteSpace(streamId) ? DBNull.Value : streamId);
        using var r = cmd.ExecuteReader();
        var list = new List<MonitorLogEntry>();
        while (r.Read())
        {
            var e = JsonSerializer.Deserialize<MonitorLogEntry>(r.GetString(1), Json)!;
            e.Id = r.GetInt64(0);
            list.Add(e);
        }
        return list;
    }

    private static DateTime ParseUtc(string iso) =>
        DateTime.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string FormatUtc(DateTime utc) =>
        DateTime.SpecifyKind(utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc, DateTimeKind.Utc)
            .ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

    private static string NormalizeUtc(string iso) => FormatUtc(ParseUtc(iso));
}
