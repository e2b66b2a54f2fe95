/*
 * Converts offline identification log rows into monitor-log entries and aggregates a list of those
 * entries into one report. The report holds summary totals, top tracks by airtime, per-stream
 * cards, a daily series, hourly and weekday airtime, confidence buckets and a weekday-by-hour
 * grid. ToMonitorLogEntry maps rows one at a time, and BuildReport then takes the converted list
 * plus a timezone offset in minutes. Every time-based bucket goes through ToLocal, which reads
 * TimeUtc as UTC, shifts it by the offset and drops rows with empty or unparseable times. Airtime
 * is MonitorDefaults.TrackMatchDurationSeconds for matches and MonitorDefaults.SliceSeconds for
 * the other types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RensaVel.Server;

/// <summary>Turns offline_log rows into Reports-view shape (summary, top tracks, per-stream cards, daily, weekday, hourly buckets).</summary>
internal static class OfflineReportBuilder
{
    public static MonitorLogEntry ToMonitorLogEntry(OfflineLogEntry e)
    {
        var baseName = Path.GetFileName(e.SourceFile);
        // The display name is the relative path with backslashes turned into forward slashes, or
        // the bare file name when no relative path is set.
        var streamName = string.IsNullOrWhiteSpace(e.SourceRelative)
            ? baseName
            : e.SourceRelative.Replace('\\', '/');

        double? queryLen = e.QueryLengthSeconds;
        // A missing or non-positive query length falls back to the chunk span, but only when both
        // bounds exist and end is after start. For example, a chunk from 30 to 45 gives 15.
        if (queryLen is null or <= 0 &&
            e.ChunkStartSeconds is { } cs &&
            e.ChunkEndSeconds is { } ce &&
            ce > cs)
            queryLen = ce - cs;

        var relForLabel = !string.IsNullOrWhiteSpace(e.SourceRelative)
            ? e.SourceRelative
            : e.SourceFile;
        // The label is resolved from the relative path when present, else from the full source
        // file. Only the start wall time is kept.
        var (timeUtc, _) = IdentifyFileNameTime.ResolveWallTimes(
            relForLabel,
            e.ChunkStartSeconds,
            e.ChunkEndSeconds,
            e.QueryLengthSeconds,
            e.IdentifiedAtUtc);

        return new MonitorLogEntry
        {
            Id = e.Id,
            TimeUtc = timeUtc,
            Type = e.Type,
            StreamId = e.SourceFile,
            StreamName = streamName,
            TrackId = e.TrackId,
            Title = e.Title,
            Artist = e.Artist,
            Confidence = e.Confidence,
            Score = e.Score,
            CoverageSeconds = e.CoverageSeconds,
            QueryLengthSeconds = queryLen,
            TrackMatchAtSeconds = e.TrackMatchAtSeconds,
            Message = e.Message,
            PlayKind = e.PlayKind,
            EpgShowName = e.EpgShowName,
            PlayKindUpdatedBy = e.PlayKindUpdatedBy,
            PlayKindUpdatedAtUtc = e.PlayKindUpdatedAtUtc,
            EpgUpdatedBy = e.EpgUpdatedBy,
            EpgUpdatedAtUtc = e.EpgUpdatedAtUtc
        };
    }

    public static ReportResult BuildReport(IReadOnlyList<MonitorLogEntry> rows, int tzOffsetMinutes)
    {
        var list = rows.ToList();
        var scansTotal = (long)list.Count;
        // Type is compared exactly here and in the other summary, top-track, stream and daily
        // counts. The hourly, weekday and grid builders compare it ignoring case.
        var matched = list.Count(x => x.Type == "match");
        var noMatch = list.Count(x => x.Type == "nomatch");
        var errors = list.Count(x => x.Type == "error");
        // DefaultIfEmpty(0) makes the average 0 when no row has a confidence, instead of Average
        // throwing on an empty sequence.
        var avgConf = list.Where(x => x.Confidence.HasValue).Select(x => x.Confidence!.Value)
            .DefaultIfEmpty(0).Average();
        var distinct = list.Where(x => x.Type == "match" && !string.IsNullOrWhiteSpace(x.TrackId))
            .Select(x => x.TrackId).Distinct(StringComparer.OrdinalIgnoreCase).LongCount();
        // Each total is rounded once after summing, so it can differ slightly from the sum of the
        // per-hour or per-day values, which are rounded per row or per group.
        var matchSec = (long)Math.Round(list.Where(x => x.Type == "match").Sum(MonitorDefaults.TrackMatchDurationSeconds));
        var noMatchSec = (long)Math.Round(list.Where(x => x.Type == "nomatch").Sum(MonitorDefaults.SliceSeconds));
        var errSec = (long)Math.Round(list.Where(x => x.Type == "error").Sum(MonitorDefaults.SliceSeconds));
        var totalSec = matchSec + noMatchSec + errSec;

        var top = list
            .Where(x => x.Type == "match" && !string.IsNullOrWhiteSpace(x.TrackId))
            .GroupBy(x => x.TrackId!, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Title and artist come from the first row of the group in input order. A missing
                // title falls back to the track id, and a missing artist becomes empty.
                var first = g.First();
                return new TopSongRow(
                    g.Key,
                    first.Title ?? g.Key,
                    first.Artist ?? string.Empty,
                    g.LongCount(),
                    g.Where(x => x.Confidence.HasValue).Select(x => x.Confidence!.Value).DefaultIfEmpty(0).Average(),
                    g.Where(x => x.Confidence.HasValue).Select(x => x.Confidence!.Value).DefaultIfEmpty(0).Max(),
                    (long)Math.Round(g.Sum(MonitorDefaults.TrackMatchDurationSeconds)));
            })
            .OrderByDescending(x => x.AirtimeSeconds)
            .ThenByDescending(x => x.Count)
            .Take(50)
            .ToList();

        var byStream = list
            .GroupBy(x => x.StreamId, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // The card's name is taken from the group's first row. Cards are then sorted by
                // that name, ignoring case.
                var first = g.First();
                return new StreamReportCard(
                    g.Key,
                    first.StreamName,
                    g.LongCount(),
                    g.Count(x => x.Type == "match"),
                    g.Count(x => x.Type == "nomatch"),
                    g.Count(x => x.Type == "error"),
                    g.Where(x => x.Confidence.HasValue).Select(x => x.Confidence!.Value).DefaultIfEmpty(0).Average(),
                    g.Where(x => x.Type == "match" && !string.IsNullOrWhiteSpace(x.TrackId))
                        .Select(x => x.TrackId!).Distinct(StringComparer.OrdinalIgnoreCase).LongCount());
            })
            .OrderBy(x => x.StreamName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Rows are grouped by local calendar date. The yyyy-MM-dd key sorts chronologically as a
        // string, and rows whose time could not be read get an empty key and are dropped.
        var daily = list
            .GroupBy(x => LocalDateKey(x.TimeUtc, tzOffsetMinutes))
            .Where(g => !string.IsNullOrEmpty(g.Key))
            .OrderBy(g => g.Key)
            .Select(g => new DailyPoint(
                g.Key,
                (long)Math.Round(g.Where(x => x.Type == "match").Sum(MonitorDefaults.TrackMatchDurationSeconds)),
                (long)Math.Round(g.Where(x => x.Type == "nomatch").Sum(MonitorDefaults.SliceSeconds)),
                g.LongCount()))
            .ToList();

        var hourMatch = BuildHourly(list, "match", tzOffsetMinutes);
        var hourNomatch = BuildHourly(list, "nomatch", tzOffsetMinutes);
        var dowMatch = BuildDayOfWeek(list, "match", tzOffsetMinutes);
        var dowNomatch = BuildDayOfWeek(list, "nomatch", tzOffsetMinutes);
        var conf = BuildConfidenceBuckets(list);
        // The weekday-by-hour grid is built for matches only.
        var grid = BuildHourByDow(list, "match", tzOffsetMinutes);

        var summary = new ReportSummary(
            scansTotal,
            matched,
            noMatch,
            errors,
            avgConf,
            distinct,
            matchSec,
            noMatchSec,
            errSec,
            totalSec);

        return new ReportResult(summary, top, byStream, daily, hourMatch, hourNomatch, dowMatch, dowNomatch, conf, grid);
    }

    private static string LocalDateKey(string? utcIso, int tzOffsetMinutes)
    {
        var dt = ToLocal(utcIso, tzOffsetMinutes);
        // DateTime.MinValue is the shared "no usable time" sentinel from ToLocal, and it becomes
        // an empty key here.
        return dt == DateTime.MinValue ? string.Empty : dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static DateTime ToLocal(string? utcIso, int tzOffsetMinutes)
    {
        if (string.IsNullOrEmpty(utcIso))
            return DateTime.MinValue;
        // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal converts
        // one that has an offset to UTC. Adding the offset then gives local time. For example,
        // 23:30 UTC with +120 becomes 01:30 on the next day, so the row lands in that day's date
        // key and in hour 1.
        if (!DateTime.TryParse(utcIso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d))
            return DateTime.MinValue;
        return d.AddMinutes(tzOffsetMinutes);
    }

    private static long[] BuildHourly(IReadOnlyList<MonitorLogEntry> rows, string type, int tzOffsetMinutes)
    {
        var b = new long[24];
        foreach (var e in rows.Where(x => string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase)))
        {
            var local = ToLocal(e.TimeUtc, tzOffsetMinutes);
            if (local == DateTime.MinValue)
                continue;
            var h = local.Hour;
            if (h is < 0 or > 23)
                continue;
            // Non-match rows, such as nomatch, are weighted by slice length rather than track
            // duration.
            var sec = type == "match"
                ? (long)Math.Round(MonitorDefaults.TrackMatchDurationSeconds(e))
                : (long)Math.Round(MonitorDefaults.SliceSeconds(e));
            b[h] += sec;
        }

        return b;
    }

    private static long[] BuildDayOfWeek(IReadOnlyList<MonitorLogEntry> rows, string type, int tzOffsetMinutes)
    {
        var b = new long[7];
        foreach (var e in rows.Where(x => string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase)))
        {
            var local = ToLocal(e.TimeUtc, tzOffsetMinutes);
            if (local == DateTime.MinValue)
                continue;
            // DayOfWeek runs from Sunday as 0 to Saturday as 6, and that value is used directly as
            // the array index.
            var dow = (int)local.DayOfWeek;
            var sec = type == "match"
                ? (long)Math.Round(MonitorDefaults.TrackMatchDurationSeconds(e))
                : (long)Math.Round(MonitorDefaults.SliceSeconds(e));
            b[dow] += sec;
        }

        return b;
    }

    private static long[] BuildConfidenceBuckets(IReadOnlyList<MonitorLogEntry> rows)
    {
        // Ten buckets of width 0.1 count rows of every type, not seconds.
        var b = new long[10];
        foreach (var c in rows.Where(x => x.Confidence.HasValue))
        {
            var v = c.Confidence!.Value;
            // For example, 0.87 floors to bucket 8. A confidence of 1.0 gives 10, which is clamped
            // into bucket 9, and negative values clamp to bucket 0.
            var idx = Math.Clamp((int)Math.Floor(v * 10), 0, 9);
            b[idx]++;
        }

        return b;
    }

    private static long[][] BuildHourByDow(IReadOnlyList<MonitorLogEntry> rows, string type, int tzOffsetMinutes)
    {
        // The grid is jagged with seven rows by weekday, Sunday first, each holding 24 hour slots
        // of summed seconds.
        var grid = new long[7][];
        for (var r = 0; r < 7; r++)
            grid[r] = new long[24];

        foreach (var e in rows.Where(x => string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase)))
        {
            var local = ToLocal(e.TimeUtc, tzOffsetMinutes);
            if (local == DateTime.MinValue)
                continue;
            var dow = (int)local.DayOfWeek;
            var hour = local.Hour;
            if (hour is < 0 or > 23)
                continue;
            var sec = type == "match"
                ? (long)Math.Round(MonitorDefaults.TrackMatchDurationSeconds(e))
                : (long)Math.Round(MonitorDefaults.SliceSeconds(e));
            grid[dow][hour] += sec;
        }

        return grid;
    }
}
