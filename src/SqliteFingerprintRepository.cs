/*
 * stores fingerprint tracks in one sqlite table, one row per track id, with metadata in text
 * columns and the hashes as a protobuf blob. the constructor creates the folder, builds a pooled
 * shared-cache connection string and makes sure the table exists, so every later call can rely on
 * it. each public method opens its own connection through Open and disposes it when done. Upsert
 * writes rows, LoadAll and EnumerateIds stream rows lazily in creation order, and LoadOne fetches
 * a single id. a row whose hashes blob cannot be deserialised is skipped by LoadAll and returned
 * as null by LoadOne.
 */
using Microsoft.Data.Sqlite;
using ProtoBuf;
using SoundFingerprinting.Data;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RensaVel.Server;

//sqlite-backed fingerprint repository.
//stable file format that any sqlite client can open for debugging.
//hashes stored as a single protobuf blob per row.
internal sealed class SqliteFingerprintRepository
{
    /// <summary>
    /// built once in the constructor and reused by every Open call.
    /// </summary>
    private readonly string connectionString;

    public SqliteFingerprintRepository(string dbPath)
    {
        // a bare file name gives an empty directory, so nothing is created and the file lands in
        // the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // ReadWriteCreate creates the database file if it is missing; pooling lets the many
        // short-lived connections opened below reuse native handles.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true,
        };
        connectionString = builder.ToString();

        // runs before any other method, so the tracks table always exists once construction
        // returns.
        EnsureSchema();
    }

    public string ConnectionString => connectionString;

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // WAL mode is stored in the database file itself, so it persists for later connections and
        // lets readers run while a write commits.
        cmd.CommandText = @"
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;

CREATE TABLE IF NOT EXISTS tracks (
    id           TEXT PRIMARY KEY,
    title        TEXT NOT NULL DEFAULT '',
    artist       TEXT NOT NULL DEFAULT '',
    media_type   TEXT NOT NULL DEFAULT 'Audio',
    meta_json    TEXT NOT NULL DEFAULT '{}',
    duration_s   REAL NOT NULL DEFAULT 0,
    hashes_blob  BLOB NOT NULL,
    created_utc  TEXT NOT NULL,
    updated_utc  TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// the caller owns the returned connection and must dispose it.
    /// </summary>
    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>insert or replace the row for a fingerprint track.</summary>
    public void Upsert(TrackInfo track, AVHashes hashes)
    {
        var blob = SerializeHashes(hashes);
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // created_utc is left out of the update set, so a replaced row keeps its first insert time
        // and its place in the created_utc ordering used by the loaders.
        cmd.CommandText = @"INSERT INTO tracks (id, title, artist, media_type, meta_json, duration_s, hashes_blob, created_utc, updated_utc)
VALUES ($id, $title, $artist, $mt, $meta, $dur, $blob, $now, $now)
ON CONFLICT(id) DO UPDATE SET
    title       = excluded.title,
    artist      = excluded.artist,
    media_type  = excluded.media_type,
    meta_json   = excluded.meta_json,
    duration_s  = excluded.duration_s,
    hashes_blob = excluded.hashes_blob,
    updated_utc = excluded.updated_utc;";
        cmd.Parameters.AddWithValue("$id", track.Id);
        cmd.Parameters.AddWithValue("$title", track.Title ?? string.Empty);
        cmd.Parameters.AddWithValue("$artist", track.Artist ?? string.Empty);
        cmd.Parameters.AddWithValue("$mt", track.MediaType.ToString());
        // null metadata is stored as an empty json object.
        cmd.Parameters.AddWithValue("$meta", JsonSerializer.Serialize(track.MetaFields ?? new Dictionary<string, string>()));
        cmd.Parameters.AddWithValue("$dur", hashes.DurationInSeconds);
        cmd.Parameters.AddWithValue("$blob", blob);
        // the round-trip "O" format is fixed-width ISO 8601 in UTC, so text ordering of these
        // values matches time ordering; the same value fills both timestamps on insert.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public bool Delete(string trackId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM tracks WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", trackId);
        // true only when a row with that id existed and was removed.
        return cmd.ExecuteNonQuery() > 0;
    }

    public int Count()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tracks";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// stream rows one at a time. lazy enumeration keeps peak memory bounded by
    /// per-row size instead of the whole set. rows whose hashes fail to
    /// deserialise are skipped.
    /// </summary>
    public IEnumerable<(TrackInfo track, AVHashes hashes)> LoadAll()
    {
        // the enumerator is lazy: the query does not run until the first MoveNext, and the
        // connection stays open until enumeration ends or the enumerator is disposed.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, title, artist, media_type, meta_json, hashes_blob FROM tracks ORDER BY created_utc";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            var title = r.GetString(1);
            var artist = r.GetString(2);
            var mediaTypeStr = r.GetString(3);
            var metaJson = r.GetString(4);
            var blob = (byte[])r["hashes_blob"];

            // an unrecognised media_type string falls back to Audio instead of failing.
            var mt = Enum.TryParse<MediaType>(mediaTypeStr, out var parsed)
                ? parsed
                : MediaType.Audio;
            // blank meta_json, or json that deserialises to null, yields an empty dictionary.
            var meta = !string.IsNullOrWhiteSpace(metaJson)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(metaJson) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();

            var track = new TrackInfo(id, title, artist, meta, mt);
            AVHashes hashes;
            try
            {
                hashes = DeserializeHashes(blob);
            }
            catch
            {
                // only the hash deserialisation is guarded; the row is dropped and reading
                // continues with the next one.
                continue;
            }
            yield return (track, hashes);
        }
    }

    /// <summary>stream just the row ids.</summary>
    public IEnumerable<string> EnumerateIds()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM tracks ORDER BY created_utc";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            yield return r.GetString(0);
    }

    /// <summary>load one row on demand.</summary>
    public (TrackInfo track, AVHashes hashes)? LoadOne(string id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // the returned track takes its id from the argument rather than from column 0.
        cmd.CommandText = "SELECT id, title, artist, media_type, meta_json, hashes_blob FROM tracks WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var title = r.GetString(1);
        var artist = r.GetString(2);
        var mediaTypeStr = r.GetString(3);
        var metaJson = r.GetString(4);
        var blob = (byte[])r["hashes_blob"];
        var mt = Enum.TryParse<MediaType>(mediaTypeStr, out var parsed) ? parsed : MediaType.Audio;
        var meta = !string.IsNullOrWhiteSpace(metaJson)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(metaJson) ?? new Dictionary<string, string>()
            : new Dictionary<string, string>();
        var track = new TrackInfo(id, title, artist, meta, mt);
        try
        {
            var hashes = DeserializeHashes(blob);
            return (track, hashes);
        }
        catch
        {
            // a corrupt blob returns null, the same result as a missing id.
            return null;
        }
    }

    /// <summary>
    /// protobuf-net round trip with DeserializeHashes; the byte layout is whatever protobuf-net
    /// produces for AVHashes.
    /// </summary>
    private static byte[] SerializeHashes(AVHashes hashes)
    {
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, hashes);
        return ms.ToArray();
    }

    private static AVHashes DeserializeHashes(byte[] blob)
    {
        using var ms = new MemoryStream(blob);
        return Serializer.Deserialize<AVHashes>(ms);
    }
}
