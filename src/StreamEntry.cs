namespace RensaVel.Server;

/// <summary>One configured stream (live URL) with its monitor and recording settings.</summary>
public sealed class StreamEntry
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>"audio" or "video".</summary>
    public string Category { get; set; } = "audio";
    public string? LibraryName { get; set; }
    public string? Quality { get; set; }
    public double? MinConfidence { get; set; }
    public int? IntervalSeconds { get; set; }
    public int? CaptureSeconds { get; set; }
    public int? ThresholdVotes { get; set; }
    public string? RecordingDirectory { get; set; }

    /// <summary>False until the stream is saved with a Min confidence; unset values fall back to <see cref="MonitorDefaults"/>.</summary>
    public bool TryGetMonitorSettings(out int intervalSeconds, out int captureSeconds, out double minConfidence, out int thresholdVotes)
    {
        captureSeconds = CaptureSeconds is > 0 ? CaptureSeconds.Value : MonitorDefaults.DefaultCaptureSeconds;
        intervalSeconds = IntervalSeconds is > 0 ? IntervalSeconds.Value : captureSeconds;
        thresholdVotes = ThresholdVotes is > 0 ? ThresholdVotes.Value : MonitorDefaults.DefaultThresholdVotes;
        minConfidence = MinConfidence ?? 0;
        return MinConfidence.HasValue;
    }
}
