namespace RensaVel.Server;

/// <summary>One library match for a query clip, best first.</summary>
public sealed record MatchDto(
    string TrackId,
    string Title,
    string Artist,
    double Confidence,
    double Score,
    double TrackCoverageSeconds,
    double QueryLengthSeconds,
    double TrackMatchStartsAt);

public sealed record IdentifyResponse(IReadOnlyList<MatchDto> Matches);

public sealed record ChunkIdentifyResult(double StartSecond, double EndSecond, IReadOnlyList<MatchDto> Matches, string? Error = null)
{
    public bool ContainsMatches => Matches.Count > 0;
}

public sealed record ChunkedIdentifyResponse(double DurationSeconds, IReadOnlyList<ChunkIdentifyResult> Chunks);

public sealed record IdentifyPhaseProgress(string Phase, double Percent, string? Detail);

/// <summary>One server-sent event of a fingerprint or identify job.</summary>
public sealed record JobEvent(string Event, object Payload);

public sealed record FingerprintJobOptions
{
    public string[] Extensions { get; init; } = Array.Empty<string>();
    public bool Overwrite { get; init; }
    public string? IdPrefix { get; init; }
    public int ChunkSeconds { get; init; }
    public int OverlapSeconds { get; init; }
    public int Concurrency { get; init; } = 1;
}

public sealed record IdentifyJobOptions
{
    public string? LibraryName { get; init; }
    public int? TopN { get; init; }
    public double? MinConfidence { get; init; }
    public int? ThresholdVotes { get; init; }
    public int? Concurrency { get; init; }
    public int? ChunkSeconds { get; init; }
    public int? OverlapSeconds { get; init; }
    public string[] Extensions { get; init; } = Array.Empty<string>();
}

/// <summary>Body of a folder identify request: the folder to scan, its file extensions and the identify settings.</summary>
public sealed record FolderIdentifyRequest
{
    public string Folder { get; init; } = string.Empty;
    public string[]? Extensions { get; init; }
    public string? LibraryName { get; init; }
    public int? TopN { get; init; }
    public double? MinConfidence { get; init; }
    public int? ThresholdVotes { get; init; }
    public int? Concurrency { get; init; }
    public int? ChunkSeconds { get; init; }
    public int? OverlapSeconds { get; init; }
}

public sealed record OfflineScanRootRow(string ScanRoot, long Count, string? LastUtc);

public sealed record FingerprintExportRow
{
    public string Status { get; init; } = string.Empty;
    public string? TrackId { get; init; }
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? File { get; init; }
    public string? Error { get; init; }
    public string? TimestampIso { get; init; }
}

public sealed record ReportSummary(
    long ScansTotal,
    int Matched,
    int NoMatch,
    int Errors,
    double AvgConfidence,
    long DistinctTracks,
    long MatchSeconds,
    long NoMatchSeconds,
    long ErrorSeconds,
    long TotalSeconds);

public sealed record TopSongRow(
    string TrackId,
    string Title,
    string Artist,
    long Count,
    double AvgConfidence,
    double MaxConfidence,
    long AirtimeSeconds);

public sealed record StreamReportCard(
    string? StreamId,
    string? StreamName,
    long Scans,
    int Matches,
    int NoMatches,
    int Errors,
    double AvgConfidence,
    long DistinctTracks);

public sealed record DailyPoint(string Date, long MatchSeconds, long NoMatchSeconds, long Scans);

public sealed record ReportResult(
    ReportSummary Summary,
    IReadOnlyList<TopSongRow> TopSongs,
    IReadOnlyList<StreamReportCard> Streams,
    IReadOnlyList<DailyPoint> Daily,
    long[] HourlyMatchSeconds,
    long[] HourlyNoMatchSeconds,
    long[] WeekdayMatchSeconds,
    long[] WeekdayNoMatchSeconds,
    long[] ConfidenceBuckets,
    long[][] HourByWeekdayMatchSeconds);
