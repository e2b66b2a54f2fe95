/*
 * Stores offline identification results in a SQLite table called offline_log, one row per result,
 * and reads them back for reports, scan-root summaries and mapping. The constructor works out the
 * database path from configuration and creates its folder. It then runs EnsureSchema, which
 * creates the table and indexes and adds newer columns that an existing file lacks.
 * InsertFromIdentify turns an identify outcome into an OfflineLogEntry and passes it to Insert,
 * and UpdatePlayDetails later edits the play kind and show name, recording who made the change and
 * when. Each method opens its own pooled connection and disposes it before returning, so calls
 * share no connection object.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace RensaVel.Server;

public sealed class OfflineResultsRepository
{
    /// <summary>
    /// Built once in the constructor and reused by Open for every connection, so every method works
    /// against the same database file.
    /// </summary>
    private readonly string                     connectionString;

    public OfflineResultsRepository(IConfiguration config)
    {
        // A relative setting is resolved against AppContext.BaseDirectory, not the process working
        // directory, so the file location does not depend on where the server was started.
        var dbSetting = config["Storage:DatabaseFile"] ?? "data/fingerprints.db";
        var dbFile   = Path.IsPathRooted(dbSetting)
            ? dbSetting
            : Path.Combine(AppContext.BaseDirectory, dbSetting);
        // GetDirectoryName returns null for a bare root path; in that case the folder falls back
        // to a data folder under the base directory.
        var dbDir    = Path.GetDirectoryName(dbFile) ?? Path.Combine(AppContext.BaseDirectory, "data");
        Directory.CreateDirectory(dbDir);

        // By default the results database sits beside the fingerprint database. For example, the
        // default "data/fingerprints.db" gives BaseDirectory/data/fingerprints.db, so the log
        // becomes BaseDirectory/data/offline_results.db. That default is already rooted, so the
        // next step keeps it as it is.
        var logSetting = config["Storage:OfflineResultsDatabaseFile"]
            ?? Path.Combine(dbDir, "offline_results.db");
        var logFile  = Path.IsPathRooted(logSetting)
            ? logSetting
            : Path.Combine(AppContext.BaseDirectory, logSetting);
        Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);

        // ReadWriteCreate creates the file on first use. Pooling lets the many short-lived
        // connections opened by each method reuse underlying handles.
        var builder  = new SqliteConnectionStringBuilder
        {
            DataSource  = logFile,
            Mode        = SqliteOpenMode.ReadWriteCreate,
            Cache       = SqliteCacheMode.Shared,
            Pooling     = true,
        };
        connectionString = builder.ToString();
        // Runs during construction so that every later method can rely on the table and all added
        // columns existing.
        EnsureSchema();
    }

    /// <summary>
    /// Returns an already opened connection; the caller owns it and disposes it with a using
    /// declaration.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(connectionString);
        conn.Open();
        return conn;
    }

    private void EnsureSchema()
    {
        using var conn    = Open();
        using var command = conn.CreateCommand();
        // The WAL journal mode is stored in the database file, so it stays in effect after this
        // connection closes. CREATE ... IF NOT EXISTS leaves an existing table and its indexes
        // untouched, which is why missing columns are added separately afterwards.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;

            CREATE TABLE IF NOT EXISTS offline_log (
                id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                identified_at_utc    TEXT NOT NULL,
                type                 TEXT NOT NULL,
                scan_root            TEXT NOT NULL,
                source_file          TEXT NOT NULL,
                source_relative      TEXT NOT NULL DEFAULT '',
                chunk_start_s        REAL,
                chunk_end_s          REAL,
                track_id             TEXT,
                title                TEXT,
                artist               TEXT,
                confidence           REAL,
                score                REAL,
                coverage_s           REAL,
                query_length_s       REAL,
                track_match_at_s     REAL,
                message              TEXT,
                play_kind            TEXT,
                library_name         TEXT
            );

            CREATE INDEX IF NOT EXISTS idx_offline_log_time ON offline_log(identified_at_utc);
            CREATE INDEX IF NOT EXISTS idx_offline_log_scan ON offline_log(scan_root);
            CREATE INDEX IF NOT EXISTS idx_offline_log_type ON offline_log(type);
            """;
        // All statements in the text run as one batch on this connection.
        command.ExecuteNonQuery();

        // These columns are added one at a time because CREATE TABLE IF NOT EXISTS does not change
        // a table made by an older schema. The columns are nullable with no default, so older rows
        // read them as NULL.
        EnsureOfflineLogColumn(conn, "epg_show_name", "TEXT");
        EnsureOfflineLogColumn(conn, "play_kind_updated_by", "TEXT");
        EnsureOfflineLogColumn(conn, "play_kind_updated_at_utc", "TEXT");
        EnsureOfflineLogColumn(conn, "epg_updated_by", "TEXT");
        EnsureOfflineLogColumn(conn, "epg_updated_at_utc", "TEXT");
    }

    /// <summary>
    /// The column name and type are written straight into the SQL text because DDL cannot take
    /// parameters. The only callers pass constant names from EnsureSchema.
    /// </summary>
    private static void EnsureOfflineLogColumn(
        SqliteConnection conn,
        string column,
        string sqlType)
    {
        // Checking first makes repeat runs add nothing; SQLite would reject ADD COLUMN for a name
        // that already exists.
        if (ColumnExists(conn, "offline_log", column))
        {
            return;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"ALTER TABLE offline_log ADD COLUMN {column} {sqlType}";
        cmd.ExecuteNonQuery();
    }

    private static bool ColumnExists(
        SqliteConnection conn,
        string table,
        string column)
    {
        using var cmd = conn.CreateCommand();
        // table_info returns one row per column, with the column name at ordinal 1. The comparison
        // ignores case, as SQLite identifiers do.
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(
                    reader.GetString(1),
                    column,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs the insert and last_insert_rowid() in one batch on one connection, so the scalar result
    /// is the id of this row. Null optional fields are sent as DBNull. The updated-by and
    /// updated-at columns are not set here and stay NULL until UpdatePlayDetails runs.
    /// </summary>
    public long Insert(OfflineLogEntry entry)
    {
        using var conn    = Open();
        using var command = conn.CreateCommand();
        command.CommandText =
            """
            INSERT INTO offline_log
              (identified_at_utc, type, scan_root, source_file, source_relative,
               chunk_start_s, chunk_end_s, track_id, title, artist,
               confidence, score, coverage_s, query_length_s, track_match_at_s,
               message, play_kind, epg_show_name, library_name)
            VALUES
              ($t, $typ, $root, $file, $rel,
               $cs, $ce, $tid, $title, $artist,
               $conf, $score, $cov, $ql, $tma,
               $msg, $pk, $epg, $lib);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$t",    entry.IdentifiedAtUtc);
        command.Parameters.AddWithValue("$typ",  entry.Type);
        command.Parameters.AddWithValue("$root", entry.ScanRoot);
        command.Parameters.AddWithValue("$file", entry.SourceFile);
        // source_relative is NOT NULL, so a null value is stored as an empty string instead of
        // failing the insert.
        command.Parameters.AddWithValue("$rel",  entry.SourceRelative ?? string.Empty);
        command.Parameters.AddWithValue("$cs",   (object?)entry.ChunkStartSeconds ?? DBNull.Value);
        command.Parameters.AddWithValue("$ce",   (object?)entry.ChunkEndSeconds   ?? DBNull.Value);
        command.Parameters.AddWithValue("$tid",  (object?)entry.TrackId           ?? DBNull.Value);
        command.Parameters.AddWithValue("$title",  (object?)entry.Title             ?? DBNull.Value);
        command.Parameters.AddWithValue("$artist", (object?)entry.Artist            ?? DBNull.Value);
        command.Parameters.AddWithValue("$conf", (object?)entry.Confidence           ?? DBNull.Value);
        command.Parameters.AddWithValue("$score",(object?)entry.Score                ?? DBNull.Value);
        command.Parameters.AddWithValue("$cov",  (object?)entry.CoverageSeconds      ?? DBNull.Value);
        command.Parameters.AddWithValue("$ql",   (object?)entry.QueryLengthSeconds   ?? DBNull.Value);
        command.Parameters.AddWithValue("$tma",  (object?)entry.TrackMatchAtSeconds  ?? DBNull.Value);
        command.Parameters.AddWithValue("$msg",  (object?)entry.Message              ?? DBNull.Value);
        command.Parameters.AddWithValue("$pk",   (object?)entry.PlayKind            ?? DBNull.Value);
        command.Parameters.AddWithValue("$epg",  (object?)entry.EpgShowName         ?? DBNull.Value);
        command.Parameters.AddWithValue("$lib",  (object?)entry.LibraryName          ?? DBNull.Value);

        var insertedId = command.ExecuteScalar();
        // SQLite returns integers as Int64, so the value unboxes directly to long; a null result
        // becomes 0.
        return (long)(insertedId ?? 0L);
    }

    public long InsertFromIdentify(
        string        scanRoot,
        string        relativePath,
        string        status,
        MatchDto?     match,
        double?       chunkStart,
        double?       chunkEnd,
        string?       error,
        string?       libraryName)
    {
        // The scan root is stored as a full path, so the same folder given relatively or
        // absolutely groups under one scan_root. The query methods normalise their scanRoot filter
        // the same way so that lookups match.
        var fullRoot    = Path.GetFullPath(scanRoot);
        // The stored relative path always uses forward slashes, while fullFile is built from the
        // path exactly as given.
        var relative    = relativePath.Replace('\\', '/');
        var fullFile    = Path.GetFullPath(Path.Combine(fullRoot, relativePath));

        // Only "matched" and "unmatched" map to their own types; any other status, including an
        // empty one, is logged as "error".
        var type     = status switch
        {
            "matched"   => "match",
            "unmatched" => "nomatch",
            _           => "error",
        };

        // Uses the chunk length when no match supplies a query length. For example, a chunk from
        // 30 to 45 gives 15. If either bound is missing, or the end is not after the start, the
        // value stays null.
        double? queryFallback = null;
        if (chunkStart is double cs && chunkEnd is double ce && ce > cs)
        {
            queryFallback = ce - cs;
        }

        // The match's query length takes priority over the chunk fallback, and the resolver
        // receives the normalised forward-slash path.
        var identifiedAt = IdentifyFileNameTime.ResolveIdentifiedAtUtc(
            relative,
            chunkStart,
            chunkEnd,
            match?.QueryLengthSeconds ?? queryFallback,
            null);

        // PlayKind and EpgShowName are left unset, so new rows start with NULL in both and are
        // filled later by UpdatePlayDetails.
        var entry = new OfflineLogEntry
        {
            IdentifiedAtUtc  = identifiedAt,
            Type             = type,
            ScanRoot         = fullRoot,
            SourceFile       = fullFile,
            SourceRelative   = relative,
            ChunkStartSeconds= chunkStart,
            ChunkEndSeconds  = chunkEnd,
            TrackId          = match?.TrackId,
            Title            = match?.Title,
            Artist           = match?.Artist,
            Confidence       = match?.Confidence,
            Score            = match?.Score,
            CoverageSeconds  = match?.TrackCoverageSeconds,
            QueryLengthSeconds    = match?.QueryLengthSeconds ?? queryFallback,
            TrackMatchAtSeconds  = match?.TrackMatchStartsAt,
            Message          = error,
            LibraryName      = libraryName,
        };
        return Insert(entry);
    }

    /// <summary>
    /// Changes only the play-kind columns; the EPG columns keep their values because updateEpg is
    /// false.
    /// </summary>
    public int UpdatePlayKind(long id, string? playKind, string? updatedBy)
        => UpdatePlayDetails(id, playKind, null, updatedBy, updatePlayKind: true, updateEpg: false);

    /// <summary>
    /// Builds the SET list from the two flags, so one statement can update either group of columns
    /// or both. Every group that is written also gets the who and when stamps, even when its value
    /// is being cleared.
    /// </summary>
    public int UpdatePlayDetails(
        long id,
        string? playKind,
        string? epgProgram,
        string? updatedBy,
        bool updatePlayKind = true,
        bool updateEpg = true)
    {
        using var conn    = Open();
        using var command = conn.CreateCommand();
        var setClauses = new List<string>();
        // The "o" round-trip format gives an ISO 8601 UTC timestamp that includes the Z suffix.
        var now        = DateTime.UtcNow.ToString("o");
        // A blank or missing updatedBy is recorded as "unknown", so the updated-by column is never
        // left empty when a change is made.
        var by         = string.IsNullOrWhiteSpace(updatedBy)
            ? "unknown"
            : updatedBy.Trim();

        if (updatePlayKind)
        {
            setClauses.Add("play_kind = $pk");
            // A blank play kind is stored as NULL, which clears the value while still recording
            // who cleared it and when.
            command.Parameters.AddWithValue(
                "$pk",
                string.IsNullOrWhiteSpace(playKind)
                    ? DBNull.Value
                    : playKind.Trim());
            setClauses.Add("play_kind_updated_by = $pkby");
            setClauses.Add("play_kind_updated_at_utc = $pkat");
            command.Parameters.AddWithValue("$pkby", by);
            command.Parameters.AddWithValue("$pkat", now);
        }

        if (updateEpg)
        {
            setClauses.Add("epg_show_name = $epg");
            command.Parameters.AddWithValue(
                "$epg",
                string.IsNullOrWhiteSpace(epgProgram)
                    ? DBNull.Value
                    : epgProgram.Trim());
            setClauses.Add("epg_updated_by = $epgby");
            setClauses.Add("epg_updated_at_utc = $epgat");
            command.Parameters.AddWithValue("$epgby", by);
            command.Parameters.AddWithValue("$epgat", now);
        }

        // When both flags are false, nothing is written and no UPDATE runs.
        if (setClauses.Count == 0)
        {
            return 0;
        }

        command.CommandText =
            "UPDATE offline_log SET " + string.Join(", ", setClauses)
            + " WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // Returns the number of rows changed: 0 when no row has this id, otherwise 1, because id
        // is the primary key.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row exists. IdentifiedAtUtc comes back exactly as stored, without the
    /// time resolution that the list queries apply.
    /// </summary>
    public OfflineLogEntry? GetById(long id)
    {
        using var conn    = Open();
        using var command = conn.CreateCommand();
        command.CommandText =
            """
            SELECT id, identified_at_utc, type, scan_root, source_file, source_relative,
                   chunk_start_s, chunk_end_s, track_id, title, artist,
                   confidence, score, coverage_s, query_length_s, track_match_at_s,
                   message, play_kind, epg_show_name, library_name,
                   play_kind_updated_by, play_kind_updated_at_utc, epg_updated_by, epg_updated_at_utc
            FROM offline_log WHERE id = $id LIMIT 1;
            """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadEntry(reader) : null;
    }

    /// <summary>
    /// Returns false, with fullPath set to an empty string, when the row is missing, has a blank
    /// SourceFile, or the file is no longer on disk.
    /// </summary>
    public bool TryResolveSourcePath(long id, out string fullPath)
    {
        fullPath = string.Empty;
        var entry = GetById(id);
        if (entry is null || string.IsNullOrWhiteSpace(entry.SourceFile))
        {
            return false;
        }

        if (!File.Exists(entry.SourceFile))
        {
            return false;
        }

        fullPath = Path.GetFullPath(entry.SourceFile);
        return true;
    }

    /// <summary>
    /// Returns one row per distinct scan_root, with its entry count and its latest
    /// identified_at_utc. MAX and the ORDER BY both compare the stored text values.
    /// </summary>
    public IReadOnlyList<OfflineScanRootRow> ListScanRoots()
    {
        using var conn    = Open();
        using var command = conn.CreateCommand();
        command.CommandText =
            """
            SELECT scan_root, COUNT(*) AS cnt, MAX(identified_at_utc) AS last_utc
            FROM offline_log
            GROUP BY scan_root
            ORDER BY last_utc DESC;
            """;
        using var reader = command.ExecuteReader();
        var rows = new List<OfflineScanRootRow>();
        while (reader.Read())
        {
            rows.Add(new OfflineScanRootRow(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.IsDBNull(2) ? null : reader.GetString(2)));
        }
        return rows;
    }

    /// <summary>
    /// The limit is clamped to between 1 and 100000. The database first returns the newest rows by
    /// id up to that limit; only those rows get resolved times and are filtered to the window. They
    /// are then sorted oldest first by ordinal text, with ties broken by id. For example, a limit
    /// of 500 takes the 500 highest ids, keeps those inside the window and orders them by time.
    /// </summary>
    public IReadOnlyList<OfflineLogEntry> QueryForReport(
        DateTime? fromUtc,
        DateTime? toUtc,
        string?   scanRoot,
        int       limit = 100000)
    {
        var rowLimit = Math.Clamp(limit, 1, 100000);
        return QueryFiltered(scanRoot, null, rowLimit)
            .Select(IdentifyFileNameTime.WithResolvedTimes)
            .Where(e => IdentifyFileNameTime.IsInUtcWindow(e.IdentifiedAtUtc, fromUtc, toUtc))
            .OrderBy(e => e.IdentifiedAtUtc, StringComparer.Ordinal)
            .ThenBy(e => e.Id)
            .Take(rowLimit)
            .ToList();
    }

    /// <summary>
    /// Returns rows newest id first, optionally filtered by scan root and type. Callers do any time
    /// filtering afterwards in memory.
    /// </summary>
    private IReadOnlyList<OfflineLogEntry> QueryFiltered(
        string? scanRoot,
        string? type,
        int     limit)
    {
        using var conn    = Open();
        using var command = conn.CreateCommand();
        // "1=1" gives the WHERE clause a valid body even when neither filter is added.
        var clauses       = new List<string> { "1=1" };

        if (!string.IsNullOrWhiteSpace(scanRoot))
        {
            clauses.Add("scan_root = $root");
            // Normalised with GetFullPath to match the full-path form written by
            // InsertFromIdentify.
            command.Parameters.AddWithValue("$root", Path.GetFullPath(scanRoot));
        }

        if (!string.IsNullOrWhiteSpace(type))
        {
            clauses.Add("type = $typ");
            command.Parameters.AddWithValue("$typ", type);
        }

        var rowLimit = Math.Clamp(limit, 1, 100000);
        command.Parameters.AddWithValue("$lim", rowLimit);

        // Only the fixed clause strings are interpolated here; all values travel as parameters.
        command.CommandText =
            $"""
            SELECT id, identified_at_utc, type, scan_root, source_file, source_relative,
                   chunk_start_s, chunk_end_s, track_id, title, artist,
                   confidence, score, coverage_s, query_length_s, track_match_at_s,
                   message, play_kind, epg_show_name, library_name,
                   play_kind_updated_by, play_kind_updated_at_utc, epg_updated_by, epg_updated_at_utc
            FROM offline_log
            WHERE {string.Join(" AND ", clauses)}
            ORDER BY id DESC
            LIMIT $lim;
            """;

        using var reader = command.ExecuteReader();
        var entries = new List<OfflineLogEntry>();
        while (reader.Read())
        {
            entries.Add(ReadEntry(reader));
        }
        return entries;
    }

    /// <summary>
    /// SQL orders the rows by the stored identified_at_utc. Times are resolved after reading, so
    /// the returned order follows the stored values, not the resolved ones.
    /// </summary>
    public IReadOnlyList<OfflineLogEntry> QueryByScanRoot(
        string scanRoot,
        int    limit = 100000)
    {
        var fullRoot = Path.GetFullPath(scanRoot);
        using var conn    = Open();
        using var command = conn.CreateCommand();
        command.CommandText =
            """
            SELECT id, identified_at_utc, type, scan_root, source_file, source_relative,
                   chunk_start_s, chunk_end_s, track_id, title, artist,
                   confidence, score, coverage_s, query_length_s, track_match_at_s,
                   message, play_kind, epg_show_name, library_name,
                   play_kind_updated_by, play_kind_updated_at_utc, epg_updated_by, epg_updated_at_utc
            FROM offline_log
            WHERE scan_root = $root
            ORDER BY identified_at_utc ASC, id ASC
            LIMIT $lim;
            """;
        command.Parameters.AddWithValue("$root", fullRoot);
        command.Parameters.AddWithValue("$lim", Math.Clamp(limit, 1, 100000));
        using var reader = command.ExecuteReader();
        var entries = new List<OfflineLogEntry>();
        while (reader.Read())
        {
            var e = ReadEntry(reader);
            entries.Add(IdentifyFileNameTime.WithResolvedTimes(e));
        }
        return entries;
    }

    /// <summary>
    /// Reads up to 100000 of the newest rows matching root and type, then applies the window to the
    /// resolved times and sorts by time, then id. Unlike QueryForReport, no further limit is
    /// applied.
    /// </summary>
    public IReadOnlyList<OfflineLogEntry> QueryForMapping(
        DateTime fromUtc,
        DateTime toUtc,
        string?  scanRoot,
        string?  type)
    {
        var candidates = QueryFiltered(scanRoot, type, 100000);
        return candidates
            .Select(IdentifyFileNameTime.WithResolvedTimes)
            .Where(e => IdentifyFileNameTime.IsInUtcWindow(e.IdentifiedAtUtc, fromUtc, toUtc))
            .OrderBy(e => e.IdentifiedAtUtc, StringComparer.Ordinal)
            .ThenBy(e => e.Id)
            .ToList();
    }

    /// <summary>
    /// The ordinals depend on the column order of the shared SELECT list in GetById, QueryFiltered
    /// and QueryByScanRoot. The FieldCount checks let a reader that returns only the first 20
    /// columns leave the audit fields null.
    /// </summary>
    private static OfflineLogEntry ReadEntry(SqliteDataReader r) => new()
    {
        Id                = r.GetInt64(0),
        IdentifiedAtUtc   = r.GetString(1),
        Type              = r.GetString(2),
        ScanRoot          = r.GetString(3),
        SourceFile        = r.GetString(4),
        SourceRelative    = r.GetString(5),
        ChunkStartSeconds = r.IsDBNull(6) ? null : r.GetDouble(6),
        ChunkEndSeconds   = r.IsDBNull(7) ? null : r.GetDouble(7),
        TrackId           = r.IsDBNull(8)  ? null : r.GetString(8),
        Title             = r.IsDBNull(9)  ? null : r.GetString(9),
        Artist            = r.IsDBNull(10) ? null : r.GetString(10),
        Confidence        = r.IsDBNull(11) ? null : r.GetDouble(11),
        Score             = r.IsDBNull(12) ? null : r.GetDouble(12),
        CoverageSeconds   = r.IsDBNull(13) ? null : r.GetDouble(13),
        QueryLengthSeconds= r.IsDBNull(14) ? null : r.GetDouble(14),
        TrackMatchAtSeconds=r.IsDBNull(15) ? null : r.GetDouble(15),
        Message           = r.IsDBNull(16) ? null : r.GetString(16),
        PlayKind         = r.IsDBNull(17) ? null : r.GetString(17),
        EpgShowName       = r.IsDBNull(18) ? null : r.GetString(18),
        LibraryName       = r.IsDBNull(19) ? null : r.GetString(19),
        PlayKindUpdatedBy   = r.FieldCount > 20 && !r.IsDBNull(20)
            ? r.GetString(20)
            : null,
        PlayKindUpdatedAtUtc = r.FieldCount > 21 && !r.IsDBNull(21)
            ? r.GetString(21)
            : null,
        EpgUpdatedBy         = r.FieldCount > 22 && !r.IsDBNull(22)
            ? r.GetString(22)
            : null,
        EpgUpdatedAtUtc      = r.FieldCount > 23 && !r.IsDBNull(23)
            ? r.GetString(23)
            : null,
    };
}

/// <summary>
/// Holds one offline_log row in memory. IdentifiedAtUtc stays a string, and the queries sort it by
/// ordinal text comparison.
/// </summary>
public sealed class OfflineLogEntry
{
    public long     Id                 { get; set; }
    public string   IdentifiedAtUtc    { get; set; } = string.Empty;
    public string   Type               { get; set; } = string.Empty;
    public string   ScanRoot           { get; set; } = string.Empty;
    public string   SourceFile         { get; set; } = string.Empty;
    public string   SourceRelative     { get; set; } = string.Empty;
    public double?  ChunkStartSeconds  { get; set; }
    public double?  ChunkEndSeconds    { get; set; }
    public string?  TrackId            { get; set; }
    public string?  Title              { get; set; }
    public string?  Artist             { get; set; }
    public double?  Confidence         { get; set; }
    public double?  Score              { get; set; }
    public double?  CoverageSeconds    { get; set; }
    public double?  QueryLengthSeconds { get; set; }
    public double?  TrackMatchAtSeconds{ get; set; }
    public string?  Message            { get; set; }
    public string?  PlayKind         { get; set; }
    public string?  EpgShowName      { get; set; }
    public string?  LibraryName        { get; set; }
    public string?  PlayKindUpdatedBy   { get; set; }
    public string?  PlayKindUpdatedAtUtc { get; set; }
    public string?  EpgUpdatedBy        { get; set; }
    public string?  EpgUpdatedAtUtc     { get; set; }
}
