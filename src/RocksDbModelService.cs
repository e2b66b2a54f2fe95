/*
 * Persists SoundFingerprinting tracks and sub-fingerprints in a single RocksDB database, using
 * ordered byte keys so that per-track sub-fingerprints and per-table hash buckets can be read back
 * with prefix scans. Insert, update and delete run under one lock and commit each change as one
 * WriteBatch, which also rewrites the per-media counters and maximum references. The constructor
 * reads those stored values back, and the model-reference trackers continue numbering from them.
 * QueryEfficiently scans hash buckets in parallel to collect candidate sub-fingerprint IDs, loads
 * them with MultiGet, maps their track references to track IDs, applies meta-field filters and
 * scores every pair of query and stored fingerprints.
 */
namespace RensaVel.Server;

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

using Microsoft.Extensions.Logging;

using ProtoBuf;

using RocksDbSharp;

using SoundFingerprinting;
using SoundFingerprinting.Configuration;
using SoundFingerprinting.Data;
using SoundFingerprinting.DAO;
using SoundFingerprinting.DAO.Data;
using SoundFingerprinting.LCS;
using SoundFingerprinting.Math;
using SoundFingerprinting.Query;

/// <summary>
/// SoundFingerprinting <see cref="IModelService"/> backed by RocksDB.
///
/// Key layout (media: audio=1, video=2):
///   T<trackId>                  → protobuf TrackData (meta + id→reference)
///   R<media><uint32 trackRef>   → trackId
///   S<media><uint32 subRef>     → protobuf SubFingerprintData
///   X<media><uint32 trackRef><uint32 subRef> → empty  (per-track sub-fingerprint index)
///   H<media><table:1><hash:4 int32BE><uint32 subRef> → empty (LSH bucket index)
///   M<media><what>              → meta counters
///
/// Reads use per-key Get and native RocksDB iterators so writes remain visible immediately.
/// QueryEfficiently() candidate expansion uses prefix scans of the LSH bucket index
/// rather than whole-DB enumeration.
/// </summary>
public sealed class RocksDbModelService : IModelService, IQueryService, IDisposable
{
    private const byte PFX_T = (byte)'T';
    private const byte PFX_R = (byte)'R';
    private const byte PFX_S = (byte)'S';
    private const byte PFX_X = (byte)'X';
    private const byte PFX_H = (byte)'H';
    private const byte PFX_M = (byte)'M';

    /// <summary>
    /// Media bytes are the second byte of every non-T key, so audio and video references are
    /// numbered and stored separately and the same uint can exist in both.
    /// </summary>
    private const byte MEDIA_AUDIO = 1;
    private const byte MEDIA_VIDEO = 2;

    /// <summary>
    /// Third byte of M keys; the max-reference values are stored as 4-byte little-endian, the
    /// counts as 8-byte little-endian.
    /// </summary>
    private const byte META_MAX_TRACK_REF = (byte)'T';
    private const byte META_MAX_SUB_REF = (byte)'S';
    private const byte META_TRACK_COUNT = (byte)'#';
    private const byte META_SUB_COUNT = (byte)'$';

    private const int NumberOfLSHTables = 25;

    private readonly RocksDb db;
    private readonly string id;
    private readonly ILogger logger;
    private readonly int queryParallelism;

    private readonly IMetaFieldsFilter metaFilter = new MetaFieldsFilter();
    private readonly IGroupingCounter grouping = new StandardGroupingCounter();
    /// <summary>
    /// Serialises Insert, UpdateTrack and DeleteTrack, so the read-modify-write of the counters and
    /// trackers never interleaves.
    /// </summary>
    private readonly object writeLock = new();

    /// <summary>
    /// One tracker per media byte, filled in the constructor.
    /// </summary>
    private readonly Dictionary<byte, UIntModelReferenceTracker> trackers = new();

    /// <summary>
    /// In-memory copies of the M counters; every write path updates them and writes them into the
    /// same batch.
    /// </summary>
    private long audioTracks;
    private long audioSubs;
    private long videoTracks;
    private long videoSubs;

    public string DatabasePath { get; }

    public RocksDbModelService(string dir, ILoggerFactory? loggerFactory = null, string serviceId = "rocksdb",
        long? blockCacheBytes = null, int? queryParallelism = null)
    {
        id = serviceId;
        // Clamped to 1..64; with 8 processors and no argument this gives 16, with 40 processors 80
        // is cut to 64, and an explicit 0 becomes 1.
        this.queryParallelism = Math.Max(
            1,
            Math.Min(64, queryParallelism ?? Math.Max(1, Environment.ProcessorCount * 2)));
        logger = (loggerFactory ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance)
            .CreateLogger<RocksDbModelService>();

        Directory.CreateDirectory(dir);
        DatabasePath = dir;

        // Defaults to 2 GiB (2,147,483,648 bytes) of LRU block cache.
        var cacheSize = (ulong)(blockCacheBytes ?? 2L * 1024 * 1024 * 1024);
        var cache = Cache.CreateLru(cacheSize);
        var table = new BlockBasedTableOptions()
            .SetBlockSize(16 * 1024)
            .SetBlockCache(cache)
            .SetFilterPolicy(BloomFilterPolicy.Create(10, false))
            .SetWholeKeyFiltering(true)
            .SetCacheIndexAndFilterBlocks(true)
            .SetPinL0FilterAndIndexBlocksInCache(true);

        var dbOpts = new DbOptions().SetCreateIfMissing(true);
        var colOpts = dbOpts
            .SetCompression(Compression.Lz4)
            .SetBlockBasedTableFactory(table);

        db = RocksDb.Open(colOpts, dir);

        // Missing M keys read as zero, so a fresh directory starts with empty counters and
        // trackers numbering from zero.
        foreach (var media in new[] { MEDIA_AUDIO, MEDIA_VIDEO })
        {
            var maxT = ReadMetaU32(media, META_MAX_TRACK_REF);
            var maxS = ReadMetaU32(media, META_MAX_SUB_REF);
            var trackCount = ReadMetaU64(media, META_TRACK_COUNT);
            var subCount = ReadMetaU64(media, META_SUB_COUNT);

            trackers[media] = new UIntModelReferenceTracker(maxT, maxS, int.MaxValue);

            if (media == MEDIA_AUDIO)
            {
                audioTracks = (long)trackCount;
                audioSubs = (long)subCount;
            }
            else
            {
                videoTracks = (long)trackCount;
                videoSubs = (long)subCount;
            }
        }
    }

    public void Dispose() => db.Dispose();

    // ------------------------------------------------------------------ Info

    public IEnumerable<ModelServiceInfo> Info
    {
        get
        {
            // Counts are cast from long to int, and the per-table counts are reported as
            // zero-filled arrays of 25 entries.
            yield return new ModelServiceInfo(
                id + "/audio",
                (int)audioTracks,
                (int)audioSubs,
                new int[NumberOfLSHTables]);
            yield return new ModelServiceInfo(
                id + "/video",
                (int)videoTracks,
                (int)videoSubs,
                new int[NumberOfLSHTables]);
        }
    }

    // ------------------------------------------------------------------ Insert / Update / Delete

    public void Insert(TrackInfo track, AVHashes avHashes)
    {
        // HasFlag on the combined value is true only when both flags are set, so a track marked as
        // audio and video together is refused.
        if (track.MediaType.HasFlag(MediaType.Audio | MediaType.Video))
        {
            throw new ArgumentException(
                "Insert supports a single media type per call; split audio and video.",
                nameof(track));
        }

        var (audioHashes, videoHashes) = avHashes;
        // When both parts are present, the audio hashes are used and the video hashes are not
        // stored.
        var hashes = audioHashes ?? videoHashes;
        if (hashes is null)
        {
            throw new ArgumentException("AVHashes contains no data.", nameof(avHashes));
        }

        // Any media type other than Audio is stored under the video byte.
        var media = hashes.MediaType == MediaType.Audio ? MEDIA_AUDIO : MEDIA_VIDEO;

        lock (writeLock)
        {
            // Re-inserting an existing ID replaces it; the old track is removed in its own
            // committed batch before the new batch is built.
            if (TryReadTrackData(track.Id, out var existing) && existing != null)
            {
                DeleteTrackLocked(existing);
            }

            // References come from the tracker that the constructor seeded with the stored maxima,
            // so new references follow the ones already on disk.
            var (trackData, subs) = trackers[media].AssignModelReferences(track, hashes);
            var trackRef = trackData.TrackReference.Get<uint>();

            // Every key for the track, its sub-fingerprints, its hash-bucket entries and the
            // counters goes into one batch, so a failure before Write leaves the database
            // untouched.
            using var batch = new WriteBatch();
            batch.Put(KeyT(track.Id), SerializeTrack(trackData));
            batch.Put(KeyR(media, trackRef), Encoding.UTF8.GetBytes(track.Id));

            var subCount = 0;
            uint maxSubRef = 0;
            foreach (var s in subs)
            {
                var sRef = s.SubFingerprintReference.Get<uint>();
                if (sRef > maxSubRef)
                {
                    maxSubRef = sRef;
                }

                batch.Put(KeyS(media, sRef), SerializeSub(s));
                // The X entry lets the track's sub-fingerprints be found later by a prefix scan on
                // media and track reference.
                batch.Put(KeyX(media, trackRef, sRef), Array.Empty<byte>());

                var bins = s.Hashes;
                // One H key per hash table; with 25 bins a sub-fingerprint adds 25 bucket entries,
                // each holding its subRef at the end of the key.
                for (var table = 0; table < bins.Length; table++)
                {
                    batch.Put(KeyH(media, (byte)table, bins[table], sRef), Array.Empty<byte>());
                }

                subCount++;
            }

            // The constructor reads this value back to seed the tracker.
            batch.Put(KeyM(media, META_MAX_TRACK_REF), U32(trackRef));
            // A track with no sub-fingerprints leaves the stored maximum sub reference unchanged.
            if (maxSubRef > 0)
            {
                batch.Put(KeyM(media, META_MAX_SUB_REF), U32(maxSubRef));
            }

            if (media == MEDIA_AUDIO)
            {
                audioTracks++;
                audioSubs += subCount;
                batch.Put(KeyM(media, META_TRACK_COUNT), U64((ulong)audioTracks));
                batch.Put(KeyM(media, META_SUB_COUNT), U64((ulong)audioSubs));
            }
            else
            {
                videoTracks++;
                videoSubs += subCount;
                batch.Put(KeyM(media, META_TRACK_COUNT), U64((ulong)videoTracks));
                batch.Put(KeyM(media, META_SUB_COUNT), U64((ulong)videoSubs));
            }

            db.Write(batch);
        }
    }

    /// <summary>
    /// Only metadata changes; the reference, length and media type are kept, so the R, S, X and H
    /// keys need no rewrite.
    /// </summary>
    public void UpdateTrack(TrackInfo trackInfo)
    {
        lock (writeLock)
        {
            if (!TryReadTrackData(trackInfo.Id, out var existing) || existing == null)
            {
                throw new ArgumentException($"Could not find track {trackInfo.Id}.", nameof(trackInfo));
            }

            if (trackInfo.MediaType != existing.MediaType)
            {
                throw new ArgumentException(
                    $"Can't change media type from {existing.MediaType} to {trackInfo.MediaType}.");
            }

            // Null artist, title or meta fields become empty values rather than keeping the old
            // ones.
            var updated = new TrackData(
                trackInfo.Id,
                trackInfo.Artist ?? string.Empty,
                trackInfo.Title ?? string.Empty,
                existing.Length,
                existing.TrackReference,
                trackInfo.MetaFields ?? new Dictionary<string, string>(),
                existing.MediaType);

            db.Put(KeyT(trackInfo.Id), SerializeTrack(updated));
        }
    }

    /// <summary>
    /// An unknown ID is ignored rather than reported.
    /// </summary>
    public void DeleteTrack(string trackId)
    {
        lock (writeLock)
        {
            if (!TryReadTrackData(trackId, out var existing) || existing == null)
            {
                return;
            }

            DeleteTrackLocked(existing);
        }
    }

    /// <summary>
    /// Callers must hold writeLock; the counters are read and written without further locking.
    /// </summary>
    private void DeleteTrackLocked(TrackData existing)
    {
        var media = existing.MediaType == MediaType.Audio ? MEDIA_AUDIO : MEDIA_VIDEO;
        var trackRef = existing.TrackReference.Get<uint>();

        // Sub-fingerprints are loaded first because their stored hash bins are needed to build the
        // H keys to delete.
        var subs = EnumerateSubsForTrack(media, trackRef).ToList();

        using var batch = new WriteBatch();
        foreach (var sub in subs)
        {
            var subRef = sub.SubFingerprintReference.Get<uint>();
            batch.Delete(KeyS(media, subRef));
            batch.Delete(KeyX(media, trackRef, subRef));

            var bins = sub.Hashes;
            for (var table = 0; table < bins.Length; table++)
            {
                batch.Delete(KeyH(media, (byte)table, bins[table], subRef));
            }
        }

        batch.Delete(KeyT(existing.Id));
        batch.Delete(KeyR(media, trackRef));

        var removed = subs.Count;
        if (media == MEDIA_AUDIO)
        {
            // Counters are floored at zero, so a delete never writes a negative count.
            audioTracks = Math.Max(0, audioTracks - 1);
            audioSubs = Math.Max(0, audioSubs - removed);
            batch.Put(KeyM(media, META_TRACK_COUNT), U64((ulong)audioTracks));
            batch.Put(KeyM(media, META_SUB_COUNT), U64((ulong)audioSubs));
        }
        else
        {
            videoTracks = Math.Max(0, videoTracks - 1);
            videoSubs = Math.Max(0, videoSubs - removed);
            batch.Put(KeyM(media, META_TRACK_COUNT), U64((ulong)videoTracks));
            batch.Put(KeyM(media, META_SUB_COUNT), U64((ulong)videoSubs));
        }

        db.Write(batch);
    }

    // ------------------------------------------------------------------ Reads

    public AVHashes ReadHashesByTrackId(string trackId)
    {
        if (!TryReadTrackData(trackId, out var track) || track == null)
        {
            return AVHashes.Empty;
        }

        var media = track.MediaType == MediaType.Audio ? MEDIA_AUDIO : MEDIA_VIDEO;
        var trackRef = track.TrackReference.Get<uint>();

        // Sub-fingerprints arrive in X-key order, which is ascending subRef because the reference
        // is written big-endian.
        var hashedFps = EnumerateSubsForTrack(media, trackRef)
            .Select(s => new HashedFingerprint(s.Hashes, s.SequenceNumber, s.SequenceAt, s.OriginalPoint ?? []))
            .ToList();

        var hashes = new Hashes(hashedFps, track.Length, track.MediaType);

        // Media types other than Audio or Video give an empty result even though the track exists.
        return track.MediaType switch
        {
            MediaType.Audio => new AVHashes(hashes, null),
            MediaType.Video => new AVHashes(null, hashes),
            _ => AVHashes.Empty,
        };
    }

    public TrackInfo? ReadTrackById(string trackId)
    {
        if (!TryReadTrackData(trackId, out var track) || track == null)
        {
            return null;
        }

        return new TrackInfo(track.Id, track.Title, track.Artist, track.MetaFields, track.MediaType);
    }

    /// <summary>
    /// Seeks to the first key starting with 'T' and stops at the first key with another first byte;
    /// the remaining bytes of each key are the UTF-8 track ID.
    /// </summary>
    public IEnumerable<string> GetTrackIds()
    {
        var ids = new List<string>();
        using var it = db.NewIterator();
        var prefix = new[] { PFX_T };

        it.Seek(prefix);
        while (it.Valid())
        {
            var k = it.Key();
            if (k.Length == 0 || k[0] != PFX_T)
            {
                break;
            }

            ids.Add(Encoding.UTF8.GetString(k, 1, k.Length - 1));
            it.Next();
        }

        return ids;
    }

    /// <summary>
    /// Scan of T* keys only.
    /// Does not load sub-fingerprints or perform random track_ref lookups.
    /// </summary>
    public List<TrackInfo> ListAllTracksFast()
    {
        var list = new List<TrackInfo>();
        using var it = db.NewIterator();
        var prefix = new[] { PFX_T };

        it.Seek(prefix);
        while (it.Valid())
        {
            var k = it.Key();
            if (k.Length == 0 || k[0] != PFX_T)
            {
                break;
            }

            // Empty values and values that deserialize to null are skipped rather than failing the
            // scan.
            var val = it.Value();
            if (val != null && val.Length > 0)
            {
                var track = DeserializeTrack(val);
                if (track != null)
                {
                    list.Add(new TrackInfo(track.Id, track.Title, track.Artist, track.MetaFields, track.MediaType));
                }
            }

            it.Next();
        }

        return list;
    }

    public IEnumerable<TrackData> ReadTracksByReferences(IEnumerable<IModelReference> refs)
    {
        foreach (var r in refs)
        {
            var trackRef = r.Get<uint>();
            // A MediaTrackReference is looked up only in its own media; any other reference tries
            // audio first, then video.
            foreach (var media in r is MediaTrackReference m ? new[] { m.Media } : new[] { MEDIA_AUDIO, MEDIA_VIDEO })
            {
                var trackIdBytes = db.Get(KeyR(media, trackRef));
                if (trackIdBytes == null)
                {
                    continue;
                }

                var trackId = Encoding.UTF8.GetString(trackIdBytes);
                if (TryReadTrackData(trackId, out var track) && track != null)
                {
                    yield return track;
                }

                // The loop stops at the first media whose R key exists, even when the T record it
                // points to is missing.
                break;
            }
        }
    }

    /// <summary>A track reference found by a query, with the media it was counted in (audio and video count apart).</summary>
    private sealed record MediaTrackReference(byte Media, uint Id) : IModelReference
    {
        /// <summary>
        /// The boxed uint is cast to T, so asking for any type other than uint throws
        /// InvalidCastException.
        /// </summary>
        public T Get<T>() => (T)(object)Id;
    }

    // ------------------------------------------------------------------ Query

    public Candidates QueryEfficiently(Hashes hashes, QueryConfiguration config)
    {
        var media = hashes.MediaType == MediaType.Audio ? MEDIA_AUDIO : MEDIA_VIDEO;
        var thresholdVotes = config.ThresholdVotes;

        var allSubs = new ConcurrentDictionary<uint, List<HashedFingerprint>>();

        // Each worker collects subRef-to-fingerprints hits in its own dictionary; the final
        // delegate merges that dictionary into allSubs once the worker finishes.
        Parallel.ForEach(
            hashes,
            new ParallelOptions { MaxDegreeOfParallelism = queryParallelism },
            () => new Dictionary<uint, List<HashedFingerprint>>(),
            (hf, _loop, local) =>
            {
                // Yields the sub-fingerprint IDs from this fingerprint's bucket scans that pass
                // the thresholdVotes count.
                foreach (var b in QuerySubFingerprintIds(media, hf.HashBins, thresholdVotes))
                {
                    if (!local.TryGetValue(b, out var list))
                    {
                        list = [];
                        local[b] = list;
                    }

                    list.Add(hf);
                }

                return local;
            },
            local =>
            {
                if (local.Count == 0)
                {
                    return;
                }

                foreach (var kv in local)
                {
                    // The first worker's list becomes the shared entry; later workers append to it
                    // under a lock on that list, because several final delegates can merge into
                    // the same key at once.
                    allSubs.AddOrUpdate(
                        kv.Key,
                        _ => kv.Value,
                        (_, existing) =>
                        {
                            lock (existing)
                            {
                                existing.AddRange(kv.Value);
                            }

                            return existing;
                        });
                }
            });

        var candidates = new Candidates();
        if (allSubs.Count == 0)
        {
            return candidates;
        }

        // Sub-fingerprints missing from the database are dropped here, so their track never
        // becomes a candidate.
        var subData = BulkLoadSubs(media, allSubs.Keys).ToList();
        var groups = subData.GroupBy(s => s.TrackReference).ToList();
        var trackRefs = groups.Select(g => g.Key.Get<uint>()).ToArray();

        var trackKeys = new byte[trackRefs.Length][];
        for (var i = 0; i < trackRefs.Length; i++)
        {
            trackKeys[i] = KeyR(media, trackRefs[i]);
        }

        // R keys for all candidate tracks are read in one MultiGet; a missing reference is skipped
        // and has no T key requested.
        var pairs = db.MultiGet(trackKeys);
        var refToTrackId = new Dictionary<uint, string>(trackRefs.Length);
        var trackKeyList = new List<byte[]>(trackRefs.Length);
        for (var i = 0; i < trackRefs.Length; i++)
        {
            var v = pairs[i].Value;
            if (v == null)
            {
                continue;
            }

            var id = Encoding.UTF8.GetString(v);
            refToTrackId[trackRefs[i]] = id;
            trackKeyList.Add(KeyT(id));
        }

        var trackPairs = trackKeyList.Count == 0
            ? Array.Empty<KeyValuePair<byte[], byte[]>>()
            : db.MultiGet(trackKeyList.ToArray());

        var trackById = new Dictionary<string, TrackData?>(trackPairs.Length, StringComparer.Ordinal);
        foreach (var p in trackPairs)
        {
            if (p.Value != null)
            {
                // The track ID is recovered from the T key by dropping its first prefix byte.
                var id = Encoding.UTF8.GetString(p.Key, 1, p.Key.Length - 1);
                trackById[id] = DeserializeTrack(p.Value);
            }
        }

        foreach (var group in groups)
        {
            var trackRef = group.Key.Get<uint>();
            // Groups whose R or T record is missing are skipped without error.
            if (!refToTrackId.TryGetValue(trackRef, out var tid) || !trackById.TryGetValue(tid, out var td))
            {
                continue;
            }

            if (!metaFilter.PassesFilters(td!.MetaFields, config.YesMetaFieldsFilters, config.NoMetaFieldsFilters))
            {
                continue;
            }

            // Every stored sub is paired with each query fingerprint that hit it; if sub 17 was
            // hit by fingerprints 0 and 2, two MatchedWith entries are added for its track.
            foreach (var sub in group)
            {
                var subRef = sub.SubFingerprintReference.Get<uint>();
                if (!allSubs.TryGetValue(subRef, out var matchedFps))
                {
                    continue;
                }

                foreach (var queried in matchedFps)
                {
                    var score = config.ScoreAlgorithm.GetScore(queried, sub, config);
                    var match = new MatchedWith(
                        queried.SequenceNumber,
                        queried.StartsAt,
                        sub.SequenceNumber,
                        sub.SequenceAt,
                        score);

                    // The reference carries the media byte, so ReadTracksByReferences later looks
                    // only in that media.
                    candidates.AddMatchesForTrack(new MediaTrackReference(media, trackRef), new[] { match });
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// One bucket scan per hash table; the table index is the array position, cast to a byte.
    /// </summary>
    private IEnumerable<uint> QuerySubFingerprintIds(byte media, int[] hashBins, int thresholdVotes)
    {
        var hits = new List<uint>[hashBins.Length];
        for (var t = 0; t < hashBins.Length; t++)
        {
            hits[t] = PrefixScanHashBucket(media, (byte)t, hashBins[t]);
        }

        // The grouping counter counts how often each ID appears across the per-table lists and
        // filters them by thresholdVotes.
        return grouping.GroupByAndCount(hits, thresholdVotes);
    }

    private List<uint> PrefixScanHashBucket(byte media, byte table, int hashBin)
    {
        // Prefix is 'H', media, table and the 4-byte big-endian bin, matching the first seven
        // bytes of KeyH.
        var prefix = new byte[7];
        prefix[0] = PFX_H;
        prefix[1] = media;
        prefix[2] = table;
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(3), hashBin);

        var list = new List<uint>();
        // A new iterator is opened for every scan, so each scan sees writes committed before it
        // started.
        using var it = db.NewIterator();
        it.Seek(prefix);
        while (it.Valid())
        {
            var k = it.Key();
            if (!KeyStartsWith(k, prefix))
            {
                break;
            }

            // Keys shorter than prefix plus 4 bytes carry no subRef and are skipped.
            if (k.Length >= prefix.Length + 4)
            {
                var subRef = BinaryPrimitives.ReadUInt32BigEndian(k.AsSpan(prefix.Length, 4));
                list.Add(subRef);
            }

            it.Next();
        }

        return list;
    }

    private IEnumerable<SubFingerprintData> EnumerateSubsForTrack(byte media, uint trackRef)
    {
        var prefix = new byte[6];
        prefix[0] = PFX_X;
        prefix[1] = media;
        BinaryPrimitives.WriteUInt32BigEndian(prefix.AsSpan(2), trackRef);

        var subRefs = new List<uint>();

        // The iterator is disposed before the S lookups, which run lazily as the caller
        // enumerates.
        using (var it = db.NewIterator())
        {
            it.Seek(prefix);
            while (it.Valid())
            {
                var k = it.Key();
                if (!KeyStartsWith(k, prefix))
                {
                    break;
                }

                if (k.Length >= prefix.Length + 4)
                {
                    subRefs.Add(BinaryPrimitives.ReadUInt32BigEndian(k.AsSpan(prefix.Length, 4)));
                }

                it.Next();
            }
        }

        foreach (var subRef in subRefs)
        {
            var blob = db.Get(KeyS(media, subRef));
            // Sub references whose S record is missing are skipped.
            if (blob != null)
            {
                yield return DeserializeSub(blob);
            }
        }
    }

    private IEnumerable<SubFingerprintData> BulkLoadSubs(byte media, IEnumerable<uint> ids)
    {
        // An ICollection input is used without copying; other sequences are materialised once so
        // their count is known.
        var idList = ids as ICollection<uint> ?? ids.ToList();
        if (idList.Count == 0)
        {
            yield break;
        }

        var keys = new byte[idList.Count][];
        var i = 0;
        foreach (var id in idList)
        {
            keys[i++] = KeyS(media, id);
        }

        // Missing keys are dropped, so the output can be shorter than the input.
        var pairs = db.MultiGet(keys);
        foreach (var kv in pairs)
        {
            if (kv.Value != null)
            {
                yield return DeserializeSub(kv.Value);
            }
        }
    }

    /// <summary>
    /// Returns true whenever the key exists, even if deserialization gives null; callers therefore
    /// also check the result for null.
    /// </summary>
    private bool TryReadTrackData(string id, out TrackData? track)
    {
        var blob = db.Get(KeyT(id));
        if (blob == null)
        {
            track = null;
            return false;
        }

        track = DeserializeTrack(blob);
        return true;
    }

    // ------------------------------------------------------------------ Key encoding

    private static byte[] KeyT(string id)
    {
        // The ID bytes follow the prefix with no length or terminator, so T keys vary in length.
        var utf8 = Encoding.UTF8.GetBytes(id);
        var k = new byte[1 + utf8.Length];
        k[0] = PFX_T;
        Buffer.BlockCopy(utf8, 0, k, 1, utf8.Length);
        return k;
    }

    private static byte[] KeyR(byte media, uint r)
    {
        var k = new byte[6];
        k[0] = PFX_R;
        k[1] = media;
        // Fixed-width big-endian references make byte order match numeric order and keep all keys
        // under one prefix next to each other.
        BinaryPrimitives.WriteUInt32BigEndian(k.AsSpan(2), r);
        return k;
    }

    private static byte[] KeyS(byte media, uint sub)
    {
        var k = new byte[6];
        k[0] = PFX_S;
        k[1] = media;
        BinaryPrimitives.WriteUInt32BigEndian(k.AsSpan(2), sub);
        return k;
    }

    private static byte[] KeyX(byte media, uint trackRef, uint subRef)
    {
        var k = new byte[10];
        k[0] = PFX_X;
        k[1] = media;
        BinaryPrimitives.WriteUInt32BigEndian(k.AsSpan(2), trackRef);
        BinaryPrimitives.WriteUInt32BigEndian(k.AsSpan(6), subRef);
        return k;
    }

    private static byte[] KeyH(byte media, byte table, int hashBin, uint subRef)
    {
        var k = new byte[11];
        k[0] = PFX_H;
        k[1] = media;
        k[2] = table;
        // The bin is written as a signed big-endian int32; prefix scans only need an exact byte
        // match, not numeric order.
        BinaryPrimitives.WriteInt32BigEndian(k.AsSpan(3), hashBin);
        BinaryPrimitives.WriteUInt32BigEndian(k.AsSpan(7), subRef);
        return k;
    }

    private static byte[] KeyM(byte media, byte what) => [PFX_M, media, what];

    private uint ReadMetaU32(byte media, byte what)
    {
        var blob = db.Get(KeyM(media, what));
        // Missing values or values shorter than 4 bytes read as 0.
        return blob is { Length: >= 4 } ? BinaryPrimitives.ReadUInt32LittleEndian(blob) : 0;
    }

    private ulong ReadMetaU64(byte media, byte what)
    {
        var blob = db.Get(KeyM(media, what));
        // Missing values or values shorter than 8 bytes read as 0.
        return blob is { Length: >= 8 } ? BinaryPrimitives.ReadUInt64LittleEndian(blob) : 0;
    }

    private static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return b;
    }

    private static byte[] U64(ulong v)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(b, v);
        return b;
    }

    /// <summary>
    /// Returns false when the key is shorter than the prefix; otherwise it compares each byte of
    /// the prefix.
    /// </summary>
    private static bool KeyStartsWith(byte[] key, byte[] prefix)
    {
        if (key.Length < prefix.Length)
        {
            return false;
        }

        for (var i = 0; i < prefix.Length; i++)
        {
            if (key[i] != prefix[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses protobuf-net serialization; DeserializeTrack reverses it.
    /// </summary>
    private static byte[] SerializeTrack(TrackData t)
    {
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, t);
        return ms.ToArray();
    }

    private static TrackData? DeserializeTrack(byte[] b)
    {
        using var ms = new MemoryStream(b);
        return Serializer.Deserialize<TrackData>(ms);
    }

    private static byte[] SerializeSub(SubFingerprintData s)
    {
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, s);
        return ms.ToArray();
    }

    private static SubFingerprintData? DeserializeSub(byte[] b)
    {
        using var ms = new MemoryStream(b);
        return Serializer.Deserialize<SubFingerprintData>(ms);
    }
}
