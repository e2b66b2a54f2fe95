/*
 * Inserts synthetic "gap" rows into a monitor log listing wherever a stream's capture grid has a
 * slot with no row, within a requested UTC window. Rows are grouped by stream id, ignoring case.
 * Each stream's step comes from its repository entry. The span from its earliest to latest real
 * grid slot, clipped to the window, is then walked slot by slot. The combined list is re-sorted by
 * timestamp string only when at least one gap was added.
 */
using System.Globalization;

namespace RensaVel.Server;

internal static class ComplianceGridGapFill
{
    public static List<MonitorLogEntry> Fill(
        List<MonitorLogEntry> rows,
        DateTime? fromUtc,
        DateTime? toUtc,
        MonitorRepository repo,
        string? streamIdFilter)
    {
        if (!fromUtc.HasValue || !toUtc.HasValue)
            return rows;
        // Windows longer than 72 hours, or open-ended ones, come back unchanged, which bounds the
        // work.
        if (toUtc.Value - fromUtc.Value > TimeSpan.FromHours(72))
            return rows;

        var list = rows.ToList();
        var byStream = list.Where(r => !string.IsNullOrWhiteSpace(r.StreamId))
            .GroupBy(r => r.StreamId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        var synthetic = new List<MonitorLogEntry>();
        foreach (var (sid, streamRows) in byStream)
        {
            if (!string.IsNullOrWhiteSpace(streamIdFilter) &&
                !string.Equals(sid, streamIdFilter, StringComparison.OrdinalIgnoreCase))
                continue;
            var stream = repo.GetStream(sid);
            if (stream == null)
                continue;
            var step = StreamStepSeconds(stream);
            if (step <= 0)
                continue;

            // Only rows with a nonzero Id set the span, but every row with a parseable time still
            // marks its slot as present below.
            var grid = streamRows.Where(r => r.Id != 0).ToList();
            if (grid.Count == 0)
                continue;

            DateTime? minA = null, maxB = null;
            foreach (var r in grid)
            {
                if (!TryParseUtc(r.TimeUtc, out var t0))
                    continue;
                var t1 = MonitorDefaults.AlignUtcToCaptureGrid(t0, step);
                // Each row covers its slot plus one step, so with a step of 60 a row in the 10:05
                // slot stretches the span to 10:06.
                var segEnd = t1.AddSeconds(step);
                minA = minA == null || t1 < minA ? t1 : minA;
                maxB = maxB == null || segEnd > maxB ? segEnd : maxB;
            }

            if (minA == null || maxB == null)
                continue;

            var histA = minA.Value;
            if (histA < fromUtc.Value)
                histA = MonitorDefaults.AlignUtcToCaptureGrid(fromUtc.Value, step);
            var histB = maxB.Value;
            if (histB > toUtc.Value)
                histB = toUtc.Value;
            if (histB <= histA)
                continue;

            var present = new HashSet<long>();
            foreach (var r in streamRows)
            {
                if (!TryParseUtc(r.TimeUtc, out var t0))
                    continue;
                present.Add(MonitorDefaults.AlignUtcToCaptureGrid(t0, step).Ticks);
            }

            const int maxSynthetic = 50_000;
            var n = 0;
            // Only whole slots ending by histB are emitted, at most 50,000 per stream.
            for (var ct = histA; ct.AddSeconds(step) <= histB && n < maxSynthetic; ct = ct.AddSeconds(step))
            {
                if (present.Contains(ct.Ticks))
                    continue;
                synthetic.Add(new MonitorLogEntry
                {
                    Id = 0,
                    TimeUtc = ct.ToString("o", CultureInfo.InvariantCulture),
                    Type = "gap",
                    StreamId = stream.Id,
                    StreamName = stream.Name,
                    CaptureSeconds = step,
                    QueryLengthSeconds = step
                });
                present.Add(ct.Ticks);
                n++;
            }
        }

        if (synthetic.Count == 0)
            return list;

        list.AddRange(synthetic);
        return list
            .OrderBy(r => r.TimeUtc, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A positive capture length wins over a positive interval, and the default applies when
    /// neither is set.
    /// </summary>
    private static int StreamStepSeconds(StreamEntry stream)
    {
        if (stream.CaptureSeconds is > 0)
            return stream.CaptureSeconds.Value;
        if (stream.IntervalSeconds is > 0)
            return stream.IntervalSeconds.Value;
        return MonitorDefaults.DefaultCaptureSeconds;
    }

    private static bool TryParseUtc(string? iso, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(iso))
            return false;
        // Strings without an offset are read as UTC, and the result is converted to UTC.
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
    }
}
