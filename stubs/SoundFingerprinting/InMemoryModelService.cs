// Stand-in for the SoundFingerprinting library (not served here): a thread-safe in-memory LSH index.
using SoundFingerprinting.Configuration;
using SoundFingerprinting.DAO;
using SoundFingerprinting.DAO.Data;
using SoundFingerprinting.Data;
using SoundFingerprinting.LCS;
using SoundFingerprinting.Math;
using SoundFingerprinting.Query;

namespace SoundFingerprinting;

public sealed class InMemoryModelService : IModelService, IQueryService
{
    private const int NumberOfLshTables = 25;

    private readonly ReaderWriterLockSlim gate = new();
    private readonly UIntModelReferenceTracker tracker = new(0, 0, int.MaxValue);
    private readonly IMetaFieldsFilter metaFilter = new MetaFieldsFilter();
    private readonly IGroupingCounter grouping = new StandardGroupingCounter();
    private readonly Dictionary<string, TrackData> tracks = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, TrackData> tracksByRef = new();
    private readonly Dictionary<uint, SubFingerprintData> subs = new();
    private readonly Dictionary<uint, List<uint>> subsByTrack = new();
    private readonly Dictionary<int, List<uint>>[] audioTables = NewTables();
    private readonly Dictionary<int, List<uint>>[] videoTables = NewTables();

    public IEnumerable<ModelServiceInfo> Info
    {
        get
        {
            gate.EnterReadLock();
            try
            {
                return new[] { MediaType.Audio, MediaType.Video }
                    .Select(media => new ModelServiceInfo(
                        "in-memory/" + media.ToString().ToLowerInvariant(),
                        tracks.Values.Count(t => t.MediaType == media),
                        tracks.Values.Where(t => t.MediaType == media)
                            .Sum(t => subsByTrack[t.TrackReference.Get<uint>()].Count),
                        Tables(media).Select(t => t.Count).ToArray()))
                    .ToList();
            }
            finally
            {
                gate.ExitReadLock();
            }
        }
    }

    public void Insert(TrackInfo track, AVHashes avHashes)
    {
        // Throws for a track flagged as both audio and video, unlike the library's
        // InMemoryModelService, which accepts such a track and stores its audio and video hashes
        // together.
        if (track.MediaType.HasFlag(MediaType.Audio | MediaType.Video))
        {
            throw new ArgumentException("Insert supports a single media type per call; split audio and video.", nameof(track));
        }

        var (audio, video) = avHashes;
        // When both audio and video hashes are given, only the audio ones are indexed and the
        // video ones are dropped without error, whereas the library stores both kinds.
        var hashes = audio ?? video ?? throw new ArgumentException("AVHashes contains no data.", nameof(avHashes));

        gate.EnterWriteLock();
        try
        {
            if (tracks.TryGetValue(track.Id, out var existing))
            {
                DeleteLocked(existing);
            }

            var (trackData, trackSubs) = tracker.AssignModelReferences(track, hashes);
            var trackRef = trackData.TrackReference.Get<uint>();
            var lsh = Tables(hashes.MediaType);
            var refs = new List<uint>();
            foreach (var sub in trackSubs)
            {
                var subRef = sub.SubFingerprintReference.Get<uint>();
                subs[subRef] = sub;
                refs.Add(subRef);
                var bins = sub.Hashes;
                for (var t = 0; t < bins.Length && t < NumberOfLshTables; t++)
                {
                    if (!lsh[t].TryGetValue(bins[t], out var bucket))
                    {
                        lsh[t][bins[t]] = bucket = [];
                    }

                    bucket.Add(subRef);
                }
            }

            tracks[track.Id] = trackData;
            tracksByRef[trackRef] = trackData;
            subsByTrack[trackRef] = refs;
        }
        finally
        {
            gate.ExitWriteLock();
        }
    }

    public void UpdateTrack(TrackInfo trackInfo)
    {
        gate.EnterWriteLock();
        try
        {
            if (!tracks.TryGetValue(trackInfo.Id, out var existing))
            {
                throw new ArgumentException($"Could not find track {trackInfo.Id}.", nameof(trackInfo));
            }

            if (trackInfo.MediaType != existing.MediaType)
            {
                throw new ArgumentException($"Can't change media type from {existing.MediaType} to {trackInfo.MediaType}.");
            }

            var updated = new TrackData(trackInfo.Id, trackInfo.Artist, trackInfo.Title, existing.Length,
                existing.TrackReference, trackInfo.MetaFields, existing.MediaType);
            tracks[trackInfo.Id] = updated;
            tracksByRef[existing.TrackReference.Get<uint>()] = updated;
        }
        finally
        {
            gate.ExitWriteLock();
        }
    }

    public void DeleteTrack(string trackId)
    {
        gate.EnterWriteLock();
        try
        {
            if (tracks.TryGetValue(trackId, out var existing))
            {
                DeleteLocked(existing);
            }
        }
        finally
        {
            gate.ExitWriteLock();
        }
    }

    public AVHashes ReadHashesByTrackId(string trackId)
    {
        gate.EnterReadLock();
        try
        {
            if (!tracks.TryGetValue(trackId, out var track))
            {
                return AVHashes.Empty;
            }

            var fingerprints = subsByTrack[track.TrackReference.Get<uint>()]
                .Select(r => subs[r])
                .Select(s => new HashedFingerprint(s.Hashes, s.SequenceNumber, s.SequenceAt, s.OriginalPoint ?? []))
                .ToList();
            var hashes = new Hashes(fingerprints, track.Length, track.MediaType);
            return track.MediaType == MediaType.Video ? new AVHashes(null, hashes) : new AVHashes(hashes, null);
        }
        finally
        {
            gate.ExitReadLock();
        }
    }

    public TrackInfo? ReadTrackById(string trackId)
    {
        gate.EnterReadLock();
        try
        {
            return tracks.TryGetValue(trackId, out var t)
                ? new TrackInfo(t.Id, t.Title, t.Artist, new Dictionary<string, string>(t.MetaFields), t.MediaType)
                : null;
        }
        finally
        {
            gate.ExitReadLock();
        }
    }

    public IEnumerable<string> GetTrackIds()
    {
        gate.EnterReadLock();
        try
        {
            return tracks.Keys.ToList();
        }
        finally
        {
            gate.ExitReadLock();
        }
    }

    public IEnumerable<TrackData> ReadTracksByReferences(IEnumerable<IModelReference> refs)
    {
        gate.EnterReadLock();
        try
        {
            return refs.Select(r => tracksByRef.GetValueOrDefault(r.Get<uint>())).OfType<TrackData>().ToList();
        }
        finally
        {
            gate.ExitReadLock();
        }
    }

    public Candidates QueryEfficiently(Hashes hashes, QueryConfiguration config)
    {
        var candidates = new Candidates();
        gate.EnterReadLock();
        try
        {
            var lsh = Tables(hashes.MediaType);
            foreach (var queried in hashes)
            {
                var bins = queried.HashBins;
                var hits = new List<uint>[System.Math.Min(bins.Length, NumberOfLshTables)];
                for (var t = 0; t < hits.Length; t++)
                {
                    hits[t] = lsh[t].GetValueOrDefault(bins[t]) ?? [];
                }

                foreach (var subRef in grouping.GroupByAndCount(hits, config.ThresholdVotes))
                {
                    var sub = subs[subRef];
                    var track = tracksByRef[sub.TrackReference.Get<uint>()];
                    if (!metaFilter.PassesFilters(track.MetaFields, config.YesMetaFieldsFilters, config.NoMetaFieldsFilters))
                    {
                        continue;
                    }

                    var score = config.ScoreAlgorithm.GetScore(queried, sub, config);
                    candidates.AddMatchesForTrack(sub.TrackReference,
                        [new MatchedWith(queried.SequenceNumber, queried.StartsAt, sub.SequenceNumber, sub.SequenceAt, score)]);
                }
            }
        }
        finally
        {
            gate.ExitReadLock();
        }

        return candidates;
    }

    private static Dictionary<int, List<uint>>[] NewTables() =>
        Enumerable.Range(0, NumberOfLshTables).Select(_ => new Dictionary<int, List<uint>>()).ToArray();

    private Dictionary<int, List<uint>>[] Tables(MediaType media) => media == MediaType.Video ? videoTables : audioTables;

    private void DeleteLocked(TrackData track)
    {
        var trackRef = track.TrackReference.Get<uint>();
        foreach (var subRef in subsByTrack[trackRef])
        {
            var bins = subs[subRef].Hashes;
            foreach (var lsh in new[] { audioTables, videoTables })
            {
                for (var t = 0; t < bins.Length && t < NumberOfLshTables; t++)
                {
                    if (lsh[t].TryGetValue(bins[t], out var bucket) && bucket.Remove(subRef) && bucket.Count == 0)
                    {
                        lsh[t].Remove(bins[t]);
                    }
                }
            }

            subs.Remove(subRef);
        }

        subsByTrack.Remove(trackRef);
        tracksByRef.Remove(trackRef);
        tracks.Remove(track.Id);
    }
}
