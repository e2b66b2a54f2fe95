using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RensaVel.Server;

/// <summary>
/// Coordinates the <see cref="StreamMonitorService"/> +
/// <see cref="RecordingService"/> lifecycle after an edit to a stream's
/// monitoring-relevant fields.
///
/// The coordinator does no queries and no file I/O -- the caller pre-loads
/// the "before" snapshot, captures isNew, passes the monitor settings as
/// plain values, and then calls QueueRestart which spawns an async
/// background task that stops and restarts the workers.
/// </summary>
public static class StreamWorkerCoordinator
{
    /// <summary>
    /// Diff helper -- true when the edit changed any field the workers read
    /// (URL / category / library / quality / confidence / interval / capture /
    /// votes / recording directory), which is the threshold for bouncing both
    /// Monitor + Record. Edits that touch none of these keep the workers
    /// running uninterrupted.
    ///
    /// URLs are compared with StreamDuplicateChecker.UrlMatches; category,
    /// library name, quality and recording directory case-insensitively.
    /// </summary>
    public static bool NeedsWorkerRestart(StreamEntry? before, StreamEntry after)
    {
        // When the "before" snapshot is missing, the workers are always restarted.
        if (before == null) return true; // load-failed, erring on the safe side

        // URL equality goes through the duplicate checker's matching, not plain string comparison.
        if (!StreamDuplicateChecker.UrlMatches(before.Url, after.Url)) return true;
        if (!string.Equals(before.Category, after.Category, StringComparison.OrdinalIgnoreCase)) return true;
        // Null and empty are treated as equal, so clearing an unset field does not cause a
        // restart.
        if (!string.Equals(before.LibraryName ?? "", after.LibraryName ?? "", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.Equals(before.Quality ?? "", after.Quality ?? "", StringComparison.OrdinalIgnoreCase)) return true;
        if (before.MinConfidence != after.MinConfidence) return true;
        if (before.IntervalSeconds != after.IntervalSeconds) return true;
        if (before.CaptureSeconds != after.CaptureSeconds) return true;
        if (before.ThresholdVotes != after.ThresholdVotes) return true;
        if (!string.Equals(before.RecordingDirectory ?? "", after.RecordingDirectory ?? "", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Fire-and-forget background job: for an existing entry that needs a
    /// restart, stops the monitor and the recording first, then starts both
    /// again. Nothing happens when the entry is neither new nor in need of a
    /// restart. Failures are logged as warnings.
    /// </summary>
    public static void QueueRestart(
        IServiceScopeFactory scopeFactory,
        StreamEntry entry,
        int intervalSeconds,
        int captureSeconds,
        double minConfidence,
        int thresholdVotes,
        bool isNew,
        bool needsRestart,
        ILoggerFactory loggerFactory)
    {
        // Nothing is queued unless the entry is new or a worker-relevant field changed.
        if (!isNew && !needsRestart) return;

        _ = Task.Run(async () =>
        {
            // The task opens its own scope, so the services it resolves do not depend on the
            // caller's scope, which may end before the task runs.
            await using var scope = scopeFactory.CreateAsyncScope();
            var mon = scope.ServiceProvider.GetRequiredService<StreamMonitorService>();
            var rec = scope.ServiceProvider.GetRequiredService<RecordingService>();
            var log = loggerFactory.CreateLogger("StreamAutoStart");

            // Stops are issued only for existing entries. Each stop has its own try, so a failed
            // monitor stop still lets the recording stop and both starts run.
            if (!isNew && needsRestart)
            {
                try { await mon.StopAsync(entry.Id).ConfigureAwait(false); }
                catch (Exception ex) { log.LogWarning(ex, "Stop-before-restart (monitor) failed for stream {Id}", entry.Id); }
                try { await rec.StopAsync(entry.Id).ConfigureAwait(false); }
                catch (Exception ex) { log.LogWarning(ex, "Stop-before-restart (recording) failed for stream {Id}", entry.Id); }
            }

            try
            {
                // The settings come from the explicit arguments, not from the fields on the entry.
                await mon.StartAsync(entry, intervalSeconds, captureSeconds, minConfidence, thresholdVotes).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Auto-start monitor failed for stream {Id}", entry.Id);
            }
            // The recording start is tried even when the monitor start failed.
            try
            {
                rec.Start(entry, 3600);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Auto-start recording failed for stream {Id}", entry.Id);
            }
        });
    }
}
