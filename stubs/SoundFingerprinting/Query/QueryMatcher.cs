// Stand-in for the SoundFingerprinting library (not served here): turning query candidates into per-track results.
using SoundFingerprinting.Configuration;
using SoundFingerprinting.DAO.Data;
using SoundFingerprinting.Data;
using SoundFingerprinting.LCS;

namespace SoundFingerprinting.Query;

public sealed class ResultEntry
{
    public ResultEntry(TrackData track, double confidence, double score, double trackCoverageSeconds,
        double queryLengthSeconds, double trackMatchStartsAt)
    {
        Track = track;
        Confidence = confidence;
        Score = score;
        TrackCoverageSeconds = trackCoverageSeconds;
        QueryLengthSeconds = queryLengthSeconds;
        TrackMatchStartsAt = trackMatchStartsAt;
    }

    public TrackData Track { get; }

    /// <summary>0..1: share of the query's sub-fingerprints that matched at the best time offset.</summary>
    public double Confidence { get; }

    public double Score { get; }
    public double TrackCoverageSeconds { get; }
    public double QueryLengthSeconds { get; }

    /// <summary>Seconds into the track where the query begins.</summary>
    public double TrackMatchStartsAt { get; }
}

public static class QueryMatcher
{
    private const double OffsetToleranceSeconds = 0.3;

    public static IReadOnlyList<ResultEntry> Query(Hashes query, IQueryService service, QueryConfiguration config)
    {
        if (query.Count == 0)
        {
            return [];
        }

        var candidates = service.QueryEfficiently(query, config);
        var refs = candidates.GetTrackReferences();
        if (refs.Count == 0)
        {
            return [];
        }

        var tracks = new Dictionary<uint, TrackData>();
        foreach (var track in service.ReadTracksByReferences(refs))
        {
            tracks.TryAdd(track.TrackReference.Get<uint>(), track);
        }

        var results = new List<ResultEntry>();
        foreach (var trackRef in refs)
        {
            var matches = candidates.GetMatchesForTrack(trackRef);
            if (matches.Count > 0 && tracks.TryGetValue(trackRef.Get<uint>(), out var track))
            {
                results.Add(Evaluate(track, matches, query));
            }
        }

        return results
            .OrderByDescending(r => r.Confidence)
            .ThenByDescending(r => r.Score)
            .ThenBy(r => r.Track.Id, StringComparer.Ordinal)
            .ToList();
    }

    private static ResultEntry Evaluate(TrackData track, IReadOnlyList<MatchedWith> matches, Hashes query)
    {
        var sorted = matches
            .OrderBy(m => (double)m.TrackAt - m.QueryAt)
            .ThenBy(m => m.QuerySequence)
            .ThenBy(m => m.TrackSequence)
            .ToList();

        // Slide a window of offsets; keep the one covering the most distinct query sub-fingerprints.
        var perQuery = new Dictionary<uint, int>();
        double scoreSum = 0;
        int bestLo = 0, bestHi = 0, bestDistinct = -1;
        double bestScore = double.MinValue;
        var lo = 0;
        for (var hi = 0; hi < sorted.Count; hi++)
        {
            var m = sorted[hi];
            perQuery[m.QuerySequence] = perQuery.GetValueOrDefault(m.QuerySequence) + 1;
            scoreSum += m.Score;
            while (Offset(sorted[hi]) - Offset(sorted[lo]) > OffsetToleranceSeconds)
            {
                var old = sorted[lo++];
                scoreSum -= old.Score;
                if (--perQuery[old.QuerySequence] == 0)
                {
                    perQuery.Remove(old.QuerySequence);
                }
            }

            if (perQuery.Count > bestDistinct || (perQuery.Count == bestDistinct && scoreSum > bestScore + 1e-9))
            {
                (bestLo, bestHi, bestDistinct, bestScore) = (lo, hi + 1, perQuery.Count, scoreSum);
            }
        }

        var best = sorted.Skip(bestLo).Take(bestHi - bestLo)
            .GroupBy(m => m.QuerySequence)
            .Select(g => g.OrderByDescending(m => m.Score).ThenBy(m => m.TrackSequence).First())
            .ToList();
        var offsets = best.Select(Offset).Order().ToList();
        var median = offsets[(offsets.Count - 1) / 2];

        // Refine below the sub-fingerprint stride: score-weighted mean of the offsets next to the median.
        double weighted = 0, weights = 0;
        foreach (var m in sorted.Skip(bestLo).Take(bestHi - bestLo))
        {
            if (System.Math.Abs(Offset(m) - median) <= 1.5 * AudioFingerprinter.StrideSeconds)
            {
                weighted += m.Score * m.Score * Offset(m);
                weights += m.Score * m.Score;
            }
        }

        var startsAt = weights > 0 ? weighted / weights : median;
        var span = best.Max(m => m.QueryAt) - best.Min(m => m.QueryAt) + AudioFingerprinter.WindowSeconds;
        var coverage = System.Math.Min(span, query.DurationInSeconds);
        var confidence = System.Math.Clamp(best.Count / (double)query.Count, 0, 1);
        return new ResultEntry(track, confidence, best.Sum(m => m.Score), coverage, query.DurationInSeconds, startsAt);
    }

    private static double Offset(MatchedWith m) => (double)m.TrackAt - m.QueryAt;
}
