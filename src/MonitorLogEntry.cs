namespace RensaVel.Server;

/// <summary>One monitor result row (match / nomatch / error, or a synthetic gap) for a stream slot.</summary>
public sealed class MonitorLogEntry
{
    public long Id { get; set; }
    public string TimeUtc { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? StreamId { get; set; }
    public string? StreamName { get; set; }
    public string? TrackId { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public double? Confidence { get; set; }
    public double? Score { get; set; }
    public double? CoverageSeconds { get; set; }
    public double? QueryLengthSeconds { get; set; }
    public double? TrackMatchAtSeconds { get; set; }
    public int? CaptureSeconds { get; set; }
    public string? Message { get; set; }
    public string? PlayKind { get; set; }
    public string? EpgChannelId { get; set; }
    public string? EpgShowName { get; set; }
    public string? EpgEpisode { get; set; }
    public string? EpgGenre { get; set; }
    public string? EpgStartUtc { get; set; }
    public string? EpgEndUtc { get; set; }
    public string? PlayKindUpdatedBy { get; set; }
    public string? PlayKindUpdatedAtUtc { get; set; }
    public string? EpgUpdatedBy { get; set; }
    public string? EpgUpdatedAtUtc { get; set; }
}

public sealed record MonitorStatus(
    string Id,
    string Name,
    string Url,
    bool Running,
    int IntervalSeconds,
    int CaptureSeconds,
    long Checks,
    long Matches,
    long NoMatches,
    long Errors,
    string? LastCheckUtc,
    string? LastMatchUtc,
    string? LastMatchTitle,
    double? LastMatchConfidence,
    int ActiveIdentifications,
    int PendingIdentifications,
    string? LastResultType,
    string? LastResultMessage,
    string? LastResultUtc,
    double MinConfidence,
    int ThresholdVotes,
    string? LibraryName);

/// <summary>Monitor defaults and the capture-grid / slice-length rules shared by the monitor, reports and gap fill.</summary>
public static class MonitorDefaults
{
    /// <summary>Slots align to whole minutes.</summary>
    public const int DefaultCaptureSeconds = 60;

    public const int DefaultThresholdVotes = 4;

    /// <summary>The setting as a number, else <paramref name="fallback"/>, rounded to a whole vote (at least 1).</summary>
    public static int RoundThresholdVotes(string? text, double fallback)
    {
        var value = double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        return Math.Max(1, (int)Math.Round(value, MidpointRounding.AwayFromZero));
    }

    /// <summary>Floor <paramref name="utc"/> to a multiple of <paramref name="stepSeconds"/> (e.g. 21:03:11 → 21:03:00 for 60 s).</summary>
    public static DateTime AlignUtcToCaptureGrid(DateTime utc, int stepSeconds)
    {
        var step = TimeSpan.TicksPerSecond * Math.Max(1, stepSeconds);
        return new DateTime(utc.Ticks - utc.Ticks % step, DateTimeKind.Utc);
    }

    /// <summary>Length of the audio a row stands for: its query length, else its capture length, else the default.</summary>
    public static double SliceSeconds(MonitorLogEntry entry)
    {
        if (entry.QueryLengthSeconds is > 0)
            return entry.QueryLengthSeconds.Value;
        if (entry.CaptureSeconds is > 0)
            return entry.CaptureSeconds.Value;
        return DefaultCaptureSeconds;
    }

    /// <summary>Airtime of a match: the matched coverage when known, else the slice.</summary>
    public static double TrackMatchDurationSeconds(MonitorLogEntry entry) =>
        entry.CoverageSeconds is > 0 ? entry.CoverageSeconds.Value : SliceSeconds(entry);
}
