/*
 * Works out the local wall-clock start of a recording from the timestamp in its file name, then
 * turns chunk offsets into UTC ISO-8601 strings. TryParseFileNameStartLocal tries three kinds of
 * name in a fixed order: year-month-day with time, day-month-year with time, then a time on its
 * own. ResolveWallTimes adds the chunk offsets to that base time. WithResolvedTimes applies this
 * to a log entry. IsInUtcWindow filters those results by time range.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace RensaVel.Server;

/// <summary>
/// Parses start times encoded in identify file names (<c>root_YYYY-MM-DD_HH-MM-SS_*</c>, <c>dd-MM-yyyy hh-mm-ss</c>,
/// time-only suffixes) and resolves log entry wall times from the file name.
/// </summary>
internal static class IdentifyFileNameTime
{
    // Embedded clock first, then DMY to avoid dd-MM-yyyy matching inside YMD_HMS filenames.
    // Embedded Y-M-D + 6-digit time: root_YYYY-MM-DD_HH-MM-SS or …_YYYY-MM-DD_HH-MM-SS_hits.*; optional collision index after HMS
    private static readonly Regex PatYmdHmsPrefix = new(
        @"^[^_]*_(\d{4}-\d{2}-\d{2})_(\d{2})-(\d{2})-(\d{2})(?:_\d+)?\.",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the date and time anywhere after an underscore, followed by an underscore or a dot,
    /// so root_2026-06-13_20-54-28_hits.txt matches here after failing the prefix pattern, which
    /// only allows digits before the dot.
    /// </summary>
    private static readonly Regex PatYmdHmsEmbed = new(@"_(\d{4}-\d{2}-\d{2})_(\d{2})-(\d{2})-(\d{2})(?:_|\.)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Needs a single space between date and time and a dot straight after the seconds.
    /// </summary>
    private static readonly Regex PatDmyHms = new(@"(\d{2})-(\d{2})-(\d{4}) (\d{2})-(\d{2})-(\d{2})\.", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only matches a time placed just before the last extension, such as x_20-54-28.wav.
    /// </summary>
    private static readonly Regex PatTimeOnly = new(@"_(\d{2})-(\d{2})-(\d{2})\.[^.]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string ResolveIdentifiedAtUtc(
        string? sourceFileOrRelative,
        double? chunkStartSeconds,
        double? chunkEndSeconds,
        double? queryLengthSeconds,
        string? fallbackUtcIso = null) =>
        ResolveWallTimes(sourceFileOrRelative, chunkStartSeconds, chunkEndSeconds, queryLengthSeconds, fallbackUtcIso).identified;

    /// <summary>
    /// Wall span: <c>identified</c> = filename-based segment start; <c>identifiedEnd</c> = exclusive segment end when
    /// chunk bounds or query length are known (trace / hover UI).
    /// </summary>
    public static (string identified, string? identifiedEnd) ResolveWallTimes(
        string? sourceFileOrRelative,
        double? chunkStartSeconds,
        double? chunkEndSeconds,
        double? queryLengthSeconds,
        string? fallbackUtcIso = null)
    {
        // When the name carries no time, the caller's fallback (or the current UTC time) becomes
        // the start and no end is given.
        var fallback = fallbackUtcIso ?? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        if (!TryParseFileNameStartLocal(sourceFileOrRelative, out var baseLocal))
            return (fallback, null);

        // A null or negative chunk start counts as zero seconds from the file's base time.
        var segStart = Math.Max(0, chunkStartSeconds ?? 0);
        var segStartLocal = baseLocal.AddSeconds(segStart);

        DateTime? segEndLocal = null;
        // The chunk end is an offset from the base time, not from the segment start, and is used
        // only if it lies after the start; otherwise the query length is added to the start. For a
        // base of 20:54:28 with start 30 and end 45, the span is 20:54:58 to 20:55:13; with end 20
        // and query length 10, the end is 20:55:08.
        if (chunkEndSeconds is { } ce && ce > segStart)
            segEndLocal = baseLocal.AddSeconds(ce);
        else if (queryLengthSeconds is { } ql && ql > 0)
            segEndLocal = segStartLocal.AddSeconds(ql);

        // Conversion uses the server's time zone, so the same name gives different UTC values on
        // machines in different zones.
        var idUtc = DateTime.SpecifyKind(segStartLocal, DateTimeKind.Local).ToUniversalTime();
        string? endUtc = null;
        if (segEndLocal is { } endL)
            endUtc = DateTime.SpecifyKind(endL, DateTimeKind.Local).ToUniversalTime()
                .ToString("o", CultureInfo.InvariantCulture);

        return (idUtc.ToString("o", CultureInfo.InvariantCulture), endUtc);
    }

    /// <summary>Basename or file path: E.g. <c>root_2026-06-13_20-54-28_hits.txt</c>, <c>dd-MM-yyyy hh-mm-ss</c>, or a time-only suffix dated today.</summary>
    public static bool TryParseFileNameStartLocal(string? filePath, out DateTime localStart)
    {
        localStart = default;
        // Only the basename is matched, so directory names never supply a time.
        var name = Path.GetFileName(filePath ?? string.Empty);
        if (string.IsNullOrEmpty(name))
            return false;

        var m = PatYmdHmsPrefix.Match(name);
        if (!m.Success)
            m = PatYmdHmsEmbed.Match(name);
        if (m.Success)
        {
            // Builds 2026-06-13T20:54:28. If it does not parse, for example with hour 25, the next
            // pattern is tried.
            var local = $"{m.Groups[1].Value}T{m.Groups[2].Value}:{m.Groups[3].Value}:{m.Groups[4].Value}";
            if (TryParseLocal(local, out localStart))
                return true;
        }

        m = PatDmyHms.Match(name);
        if (m.Success)
        {
            // Reorders day-month-year into year-month-day before parsing.
            var local = $"{m.Groups[3].Value}-{m.Groups[2].Value}-{m.Groups[1].Value}T{m.Groups[4].Value}:{m.Groups[5].Value}:{m.Groups[6].Value}";
            if (TryParseLocal(local, out localStart))
                return true;
        }

        m = PatTimeOnly.Match(name);
        if (m.Success)
        {
            // The date comes from the clock at call time, so results change after midnight.
            var d = DateTime.Now.Date;
            var dpart = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var local = $"{dpart}T{m.Groups[1].Value}:{m.Groups[2].Value}:{m.Groups[3].Value}";
            if (TryParseLocal(local, out localStart))
                return true;
        }

        return false;
    }

    private static bool TryParseLocal(string localIso, out DateTime dt) =>
        DateTime.TryParse(localIso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt);

    /// <summary>Recompute <c>identifiedAtUtc</c> from the source file name and chunk start.</summary>
    public static OfflineLogEntry WithResolvedTimes(OfflineLogEntry e)
    {
        // A null or whitespace relative path falls back to the full source file.
        var rel = !string.IsNullOrWhiteSpace(e.SourceRelative) ? e.SourceRelative : e.SourceFile;
        // The entry's current timestamp is the fallback, so names that cannot be parsed keep it.
        // The end time is discarded.
        var (ident, _) = ResolveWallTimes(rel, e.ChunkStartSeconds, e.ChunkEndSeconds, e.QueryLengthSeconds, e.IdentifiedAtUtc);
        e.IdentifiedAtUtc = ident;
        return e;
    }

    public static bool IsInUtcWindow(string identifiedAtUtcIso, DateTime? fromUtc, DateTime? toUtc)
    {
        // Without bounds every string passes, even one that cannot be parsed.
        if (fromUtc is null && toUtc is null)
            return true;
        if (!DateTime.TryParse(
                identifiedAtUtcIso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var dt))
            return false;
        // Both bounds are inclusive.
        if (fromUtc is { } f && dt < f)
            return false;
        if (toUtc is { } t && dt > t)
            return false;
        return true;
    }
}
