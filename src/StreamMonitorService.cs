/*
 * Runs continuous audio identification for configured streams. Each started stream gets one
 * MonitorWorker. Its capture loop walks a UTC grid, cuts each slot's audio into a WAV and writes a
 * CaptureJob to a bounded per-worker channel; the WAV comes from the active recording segment or
 * from a live ffmpeg capture. Identify loops drain that channel, take a server-wide identify slot
 * and query the fingerprint store under a timeout. Each result becomes a match, nomatch or error
 * MonitorLogEntry, which is stored through MonitorRepository and pushed to every subscriber
 * channel. Starts, stops and watchdog restarts take a per-stream semaphore, and stoppedStreamIds
 * keeps the watchdog from reviving streams stopped through the API. Queued WAVs sit in an
 * in-flight set, so backpressure can count them and purges skip them.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

namespace RensaVel.Server;

/// <summary>
/// Stream monitor: a per-stream DOWNLOAD worker cuts grid-aligned audio windows (recording slice or ffmpeg) into WAVs
/// on a bounded queue; per-stream IDENTIFY workers drain the queue, identify and publish a log row. Capture starts
/// on the UTC grid; identify may continue briefly after capture ends. WAVs are written under
/// <see cref="StreamMonitorService.CaptureDirectoryForStream"/>. Timeout kills ffmpeg and deletes partial WAV.
/// <para>
/// ffmpeg writes with <c>-f wav</c>; WAV is read from disk for identification (mono, fingerprint sample rate).
/// </para>
/// Lifecycle: worker start/stop is serialized per stream id (<see cref="StreamMonitorService.LifecycleLockFor"/>) so
/// ensure always resumes after delete and cannot race with a stop.
/// </summary>
public sealed class StreamMonitorService : IAsyncDisposable
{
    private readonly FingerprintStore store;
    private readonly MonitorRepository repo;
    private readonly RecordingService recordings;
    private readonly ILogger<StreamMonitorService> logger;
    /// <summary>
    /// One entry per stream id. A worker stays in the map after its tasks finish, until StartAsync,
    /// RestartDeadWorkers, StopAsync or StopAllAsync removes or replaces it, so status calls can
    /// still report a dead worker.
    /// </summary>
    private readonly ConcurrentDictionary<string, MonitorWorker> workers = new();
    /// <summary>
    /// One binary semaphore per stream id, created on first use by LifecycleLockFor and never
    /// removed; every start, stop and watchdog restart for that id runs under it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> streamLifecycleLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Live-feed subscribers keyed by the caller's Guid; each value is the bounded channel created
    /// in Subscribe.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Channel<MonitorLogEntry>> subscribers = new();
    private readonly ChildProcessReaper reaper;
    internal readonly JioTvEpgService epg;
    private readonly string ffmpegPath;
    private readonly string tempDir;
    internal readonly IConfiguration config;
    /// <summary>
    /// Paths of capture WAVs that are queued or being identified, compared case-insensitively; only
    /// the keys matter. Paths are added just before a job is queued and removed in
    /// ReleaseCaptureJobResources.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> inFlightWavs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Streams stopped via API — watchdog must not resurrect these.</summary>
    private readonly ConcurrentDictionary<string, byte> stoppedStreamIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Server-wide cap on concurrent identify calls, sized to MaxGlobalParallelIdentifications.
    /// Every acquire in RunIdentificationAsync or RunIdentificationFromSamplesAsync is paired with
    /// ReleaseIdentifySlot in a finally block.
    /// </summary>
    private readonly SemaphoreSlim globalIdentifySlots;
    /// <summary>
    /// Limits read once in the constructor; the defaults and clamping ranges are applied there, and
    /// workers read them when they are built.
    /// </summary>
    internal readonly int IdentifyTimeoutSeconds;
    internal readonly int CaptureGraceSeconds;
    internal readonly int MinIntervalHeadroomSeconds;
    internal readonly int IdentifyQueueWriteSeconds;
    internal readonly int DefaultThresholdVotes;
    internal readonly int ParallelIdentificationsPerStream;
    internal readonly int MaxPendingPerStream;
    /// <summary>Max concurrent identify() calls server-wide in advanced mode; simple mode forces 1 per stream.</summary>
    internal readonly int MaxGlobalParallelIdentifications;
    /// <summary>True: simple one-podcast-at-a-time pipeline (grid check → ffmpeg → identify → log).</summary>
    internal readonly bool SimpleMonitorMode;
    /// <summary>
    /// When true, a slot is first cut from the stream's active recording segment, with live ffmpeg
    /// capture as the fallback.
    /// </summary>
    internal readonly bool PreferRecordingCapture;
    /// <summary>
    /// Hours a resumed worker may reach back behind the live grid; 0 in simple mode.
    /// </summary>
    internal readonly int MaxScheduleBackfillHours;
    /// <summary>
    /// Upper bound on grid slots queued by one ProcessReadyScheduleSlotsAsync pass.
    /// </summary>
    internal readonly int MaxCatchUpSlotsPerPass;
    /// <summary>
    /// True for every Storage:Backend value other than the in-memory names; it changes how identify
    /// parallelism is shared in GetGlobalIdentifyLimit and ResolveIdentifyParallelForStream.
    /// </summary>
    private readonly bool rocksDbBackend;
    /// <summary>
    /// Caps concurrent live ffmpeg captures across all streams at twice the core count, kept within
    /// 2..16. For example, 1 core gives 2 slots, 4 cores give 8 and 12 cores give 16, not 24.
    /// Recording-slice extraction does not take these slots.
    /// </summary>
    private readonly SemaphoreSlim captureSlots = new(
        Math.Max(2, Math.Min(16, Environment.ProcessorCount * 2)),
        Math.Max(2, Math.Min(16, Environment.ProcessorCount * 2)));
    /// <summary>
    /// Null when no service instance is supplied, in which case JioTvPort reports 0.
    /// </summary>
    private readonly JioTvService? jiotv;

    /// <summary>
    /// The in-flight set is consulted by the backpressure count and by PurgeCaptureTempFiles, so a
    /// queued WAV is neither overlooked nor deleted while a job still points at it.
    /// </summary>
    internal bool IsInFlight(string path) => inFlightWavs.ContainsKey(path);

    internal void MarkInFlight(string path) => inFlightWavs[path] = 1;

    internal void ClearInFlight(string path) => inFlightWavs.TryRemove(path, out _);

    /// <summary>
    /// Creates the per-stream folder on every call, so callers can write into it at once. The
    /// stream id is used as the folder name unchanged.
    /// </summary>
    internal string CaptureDirectoryForStream(string streamId)
    {
        var dir = Path.Combine(tempDir, streamId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The name starts with the slot start in invariant format, then "Z_" and a 32-digit Guid. Two
    /// captures of the same slot, such as a retry that builds a fresh path, therefore never share a
    /// file.
    /// </summary>
    internal string NewCaptureWavPath(string streamId, DateTime cycleStartUtc)
    {
        var stamp = cycleStartUtc.ToString("yyyyMMddTHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        return Path.Combine(CaptureDirectoryForStream(streamId), $"{stamp}Z_{Guid.NewGuid():N}.wav");
    }

    /// <summary>
    /// Counts WAVs in the stream's folder that are still marked in flight. Leftover files from
    /// earlier runs or failed captures are ignored. The paths returned by EnumerateFiles are built
    /// with the same Path.Combine as NewCaptureWavPath, so they match the keys in the set.
    /// </summary>
    internal int CountInFlightCapturesForStream(string streamId)
    {
        var dir = CaptureDirectoryForStream(streamId);
        if (!Directory.Exists(dir))
            return 0;
        var n = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*.wav", SearchOption.TopDirectoryOnly))
        {
            if (IsInFlight(f))
                n++;
        }
        return n;
    }

    /// <summary>
    /// 0 when no service instance exists; the value is passed on to URL building and header
    /// helpers.
    /// </summary>
    internal int JioTvPort => jiotv?.Port ?? 0;

    /// <summary>
    /// Preflight run before every live capture. A false result carries a detail string that becomes
    /// the slot's error message, and ffmpeg is not started.
    /// </summary>
    internal Task<(bool Ok, string Detail)> EnsureJioTvForCaptureAsync(StreamEntry stream, CancellationToken ct) =>
        JioTvCapturePreflight.EnsureAsync(stream, jiotv, JioTvPort, config, logger, ct);

    public StreamMonitorService(
        FingerprintStore store,
        MonitorRepository repo,
        IConfiguration cfg,
        ILogger<StreamMonitorService> logger,
        ChildProcessReaper reaper,
        JioTvEpgService epg,
        JioTvService jiotv,
        RecordingService recordings)
    {
        this.store = store;
        this.repo = repo;
        this.recordings = recordings;
        this.logger = logger;
        this.reaper = reaper;
        this.epg = epg;
        this.jiotv = jiotv;
        config = cfg;
        // Defaults to `ffmpeg` on PATH.
        ffmpegPath = cfg["Monitor:FfmpegPath"] ?? "ffmpeg";
        // All capture WAVs live under one folder in the system temp directory, which
        // TryDeleteCaptureWav and PurgeCaptureTempFiles treat as the only place they may delete
        // from.
        tempDir = Path.Combine(Path.GetTempPath(), "sfp-server-monitor");
        Directory.CreateDirectory(tempDir);
        // ReadMonitorInt maps missing, unparsable and non-positive values to the default. So a
        // configured 0 gives 600, not the lower bound of 30, and the result always lies within
        // 30..1800 seconds.
        IdentifyTimeoutSeconds = Math.Clamp(ReadMonitorInt(cfg, "IdentifyTimeoutSeconds", 600), 30, 1800);
        // Not clamped; it is added to the capture length to form the ffmpeg kill deadline. With
        // the default 60 and 30 s captures, ffmpeg is killed after 90 s.
        CaptureGraceSeconds = ReadMonitorInt(cfg, "CaptureGraceSeconds", 60);
        MinIntervalHeadroomSeconds = Math.Clamp(ReadMonitorInt(cfg, "MinIntervalHeadroomSeconds", 0), 0, 30);
        IdentifyQueueWriteSeconds = Math.Clamp(ReadMonitorInt(cfg, "IdentifyQueueWriteSeconds", 120), 5, 600);
        // The default global cap follows the core count within 4..16. For example, 2 cores give 4
        // and 32 cores give 16; a configured value is then clamped to 2..64.
        var coreCap = Math.Clamp(Environment.ProcessorCount, 4, 16);
        MaxGlobalParallelIdentifications = Math.Clamp(ReadMonitorInt(cfg, "MaxGlobalParallelIdentifications", coreCap), 2, 64);
        globalIdentifySlots = new SemaphoreSlim(MaxGlobalParallelIdentifications, MaxGlobalParallelIdentifications);
        // Parsed by MonitorDefaults.RoundThresholdVotes, with 3.5 passed as the fallback; workers
        // use this when a stream's own vote threshold is not positive.
        DefaultThresholdVotes = MonitorDefaults.RoundThresholdVotes(cfg["Monitor:DefaultThresholdVotes"], 3.5);
        MaxPendingPerStream = Math.Clamp(ReadMonitorInt(cfg, "MaxPendingPerStream", 12), 4, 64);
        // The per-stream key wins. Only when it is missing or non-positive is the older
        // MaxParallelIdentifications key read (default 2); the result is clamped to 1..12.
        var identifyParallel = ReadMonitorInt(cfg, "MaxParallelIdentificationsPerStream", 0);
        if (identifyParallel <= 0)
            identifyParallel = ReadMonitorInt(cfg, "MaxParallelIdentifications", 2);
        ParallelIdentificationsPerStream = Math.Clamp(identifyParallel, 1, 12);
        // Anything not spelled as one of the three in-memory names, including typos, is treated as
        // RocksDB.
        var storageBackend = (cfg["Storage:Backend"] ?? "rocksdb").Trim().ToLowerInvariant();
        rocksDbBackend = storageBackend is not ("inmemory" or "memory" or "ram");
        SimpleMonitorMode = cfg.GetValue("Monitor:SimpleMode", true);
        // Simple mode replaces the per-stream parallelism and queue-depth defaults with smaller
        // ones, 2 (clamped 1..4) and 6. It also disables backfill and limits catch-up to one slot
        // per pass. Workers still get one identify loop each, because
        // ResolveIdentifyParallelForStream returns 1 in this mode.
        if (SimpleMonitorMode)
        {
            PreferRecordingCapture = cfg.GetValue("Monitor:PreferRecordingCapture", true);
            ParallelIdentificationsPerStream = Math.Clamp(ReadMonitorInt(cfg, "MaxParallelIdentificationsPerStream", 2), 1, 4);
            MaxPendingPerStream = Math.Clamp(ReadMonitorInt(cfg, "MaxPendingPerStream", 6), 4, 64);
            MaxScheduleBackfillHours = 0;
            MaxCatchUpSlotsPerPass = 1;
        }
        else
        {
            // Advanced mode allows resuming up to 48 hours back (1..168) and queuing up to 250
            // slots per pass (20..5000).
            PreferRecordingCapture = cfg.GetValue("Monitor:PreferRecordingCapture", true);
            MaxScheduleBackfillHours = Math.Clamp(ReadMonitorInt(cfg, "MaxScheduleBackfillHours", 48), 1, 168);
            MaxCatchUpSlotsPerPass = Math.Clamp(ReadMonitorInt(cfg, "MaxCatchUpSlotsPerPass", 250), 20, 5000);
        }
        this.logger.LogInformation(
            SimpleMonitorMode
                ? "Monitor mode: SIMPLE — one interval at a time per stream (live URL capture → identify → log). Set Monitor:SimpleMode=false for recording-slice backlog mode."
                : "Monitor mode: advanced — recording slices, catch-up grid, parallel identify workers.");
        this.logger.LogInformation(
            "Monitor limits: identify {Timeout}s, capture grace +{Grace}s, headroom {Headroom}s, {PerStream} parallel/stream, global identify slots {GlobalCap}, queue depth {QueueDepth}, default threshold votes={Votes}, capture={CaptureMode}, storage={Backend}, capture-dir={CaptureDir}",
            IdentifyTimeoutSeconds, CaptureGraceSeconds, MinIntervalHeadroomSeconds, ParallelIdentificationsPerStream,
            MaxGlobalParallelIdentifications,
            MaxPendingPerStream, DefaultThresholdVotes,
            PreferRecordingCapture ? "recording segment when available" : "stream ffmpeg only",
            rocksDbBackend ? "rocksdb" : "inmemory",
            tempDir);
    }

    /// <summary>
    /// Cap concurrent identify() calls. In-memory can use many workers; RocksDB benefits from a modest cap
    /// (⌈cores ÷ active monitor streams⌉) so one logger does not starve the rest. Single RocksDB podcast uses the full cap.
    /// </summary>
    internal int GetGlobalIdentifyLimit()
    {
        // Only workers with unfinished tasks count. With no active worker the result is 0, and
        // IdentifyQueueHighWater raises that to 1.
        var n = workers.Values.Count(w => w.IsActive);
        if (n <= 0)
            return 0;
        // Example on RocksDB with a global cap of 8 and 2 per stream: 3 active streams give min(6,
        // 8) = 6, and a single stream gives min(2, 8) = 2, which is then raised to 8. In memory
        // the same 3 streams give 6, clamped to 1..64.
        var raw = n * ParallelIdentificationsPerStream;
        if (rocksDbBackend)
        {
            raw = Math.Min(raw, MaxGlobalParallelIdentifications);
            if (n == 1)
                raw = Math.Max(raw, MaxGlobalParallelIdentifications);
        }
        // The global semaphore keeps its fixed size. Within this class the value only sizes the
        // per-stream backlog in IdentifyQueueHighWater.
        return Math.Clamp(raw, 1, 64);
    }

    internal int ActiveMonitorStreamCount() => workers.Values.Count(w => w.IsActive);

    internal DateTime ResolveNextCycleDueUtc(StreamEntry stream, int captureSeconds)
    {
        // A non-positive capture length is treated as a 1-second step, so the grid arithmetic
        // cannot stall on a zero step.
        var step = Math.Max(1, captureSeconds);
        var nowAligned = MonitorDefaults.AlignUtcToCaptureGrid(DateTime.UtcNow, step);
        var floor = nowAligned.AddHours(-MaxScheduleBackfillHours);
        // No log row → start at the live grid only (no backfill).
        var last = repo.GetLatestLogTimeUtcForStream(stream.Id);
        // Called by Start only in advanced mode.
        if (last is null)
            return nowAligned;
        // Resumes at the grid slot after the newest logged slot. Example with a 60 s step and 48 h
        // backfill: if the newest row is 3 hours old, the worker restarts there and
        // ProcessReadyScheduleSlotsAsync catches up roughly 180 slots. A row older than 48 hours
        // is replaced by the floor, and a row at or ahead of the live grid is pulled back to it.
        var next = MonitorDefaults.AlignUtcToCaptureGrid(last.Value, step).AddSeconds(step);
        if (next < floor)
            next = floor;
        if (next > nowAligned)
            next = nowAligned;
        return next;
    }

    /// <summary>
    /// Decides how many identify loops a new worker gets. It runs once, in the worker constructor,
    /// so later starts or stops of other streams do not resize existing pools.
    /// </summary>
    internal int ResolveIdentifyParallelForStream(string streamId)
    {
        // Simple mode: one interval at a time per stream — no follower widening.
        if (SimpleMonitorMode)
            return 1;
        // Counts the other active workers, excluding this stream id; the new worker is not in the
        // map yet when this runs.
        var followers = workers.Values.Count(w => w.IsActive && w.Stream.Id != streamId);
        var activeLoggers = followers + 1;
        var raw = ParallelIdentificationsPerStream;
        // Example on RocksDB with a global cap of 8 and 2 per stream: a lone stream gets 8 loops.
        // With 3 other active streams, activeLoggers is 4, the share is 8 / 4 = 2, and min(2, 2)
        // gives 2. With 7 others the share is 1. In memory the per-stream value is used as is,
        // within 1..12.
        if (rocksDbBackend && activeLoggers <= 1)
            return Math.Clamp(MaxGlobalParallelIdentifications, 1, 12);
        if (rocksDbBackend && activeLoggers > 1)
        {
            var share = Math.Max(1, MaxGlobalParallelIdentifications / activeLoggers);
            return Math.Clamp(Math.Min(raw, share), 1, 12);
        }
        return Math.Clamp(raw, 1, 12);
    }

    /// <summary>
    /// Waits on the server-wide semaphore with the worker's token, so a stopping worker stops
    /// waiting instead of queuing for a slot.
    /// </summary>
    internal async Task AcquireIdentifySlotAsync(CancellationToken ct) =>
        await globalIdentifySlots.WaitAsync(ct).ConfigureAwait(false);

    /// <summary>
    /// A release beyond the semaphore's maximum is logged rather than thrown. That keeps a finally
    /// block in the identify path from replacing the exception already in flight.
    /// </summary>
    internal void ReleaseIdentifySlot()
    {
        try
        {
            globalIdentifySlots.Release();
        }
        catch (SemaphoreFullException ex)
        {
            logger.LogWarning(ex, "Identify slot release mismatch (too many Release calls)");
        }
    }

    private static int ReadMonitorInt(IConfiguration cfg, string key, int defaultValue)
    {
        // Missing, unparsable, zero and negative values all yield the default, so this helper
        // cannot express 0.
        var raw = cfg["Monitor:" + key];
        return int.TryParse(raw, out var n) && n > 0 ? n : defaultValue;
    }

    // ------------------------------------------------------------------
    // Public API for the HTTP endpoints
    // ------------------------------------------------------------------

    private SemaphoreSlim LifecycleLockFor(string streamId) =>
        streamLifecycleLocks.GetOrAdd(streamId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Includes workers whose tasks have ended; their snapshot reports Running as false.
    /// </summary>
    public IEnumerable<MonitorStatus> GetStatuses() => workers.Values.Select(w => w.Snapshot());

    public MonitorStatus? GetStatus(string streamId) =>
        workers.TryGetValue(streamId, out var w) ? w.Snapshot() : null;

    /// <summary>Sync wrapper for tests and internal callers — delegates to <see cref="StartAsync"/> with lifecycle gate.</summary>
    public MonitorStatus Start(StreamEntry stream, int intervalSeconds, int captureSeconds, double minConfidence, int thresholdVotes)
        => StartAsync(stream, intervalSeconds, captureSeconds, minConfidence, thresholdVotes).GetAwaiter().GetResult();

    public async Task<MonitorStatus> StartAsync(StreamEntry stream, int intervalSeconds, int captureSeconds, double minConfidence, int thresholdVotes)
    {
        // Taken before any check so that a concurrent stop or watchdog restart of the same stream
        // cannot interleave with this start.
        var gate = LifecycleLockFor(stream.Id);
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            // Starting clears the stopped mark, so later watchdog passes may resume the stream.
            stoppedStreamIds.TryRemove(stream.Id, out _);
            // An active worker is returned untouched, and any new interval, capture, confidence or
            // vote values are ignored. Changing settings needs StopAsync first.
            if (workers.TryGetValue(stream.Id, out var existing) && existing.IsActive)
                return existing.Snapshot();
            // A finished leftover worker is stopped and removed before its replacement is built,
            // so each id maps to at most one worker.
            if (workers.TryRemove(stream.Id, out var stale))
                await stale.StopAsync().ConfigureAwait(false);
            var worker = new MonitorWorker(stream, intervalSeconds, captureSeconds, minConfidence, thresholdVotes, this);
            // The worker is stored in the map before Start launches its tasks, and Start then
            // reads the schedule for its first slot.
            workers[stream.Id] = worker;
            worker.Start();
            logger.LogInformation("Monitor worker started for '{Name}' ({Id})", stream.Name, stream.Id);
            return worker.Snapshot();
        }
        finally { gate.Release(); }
    }

    public async Task<bool> StopAsync(string streamId)
    {
        var gate = LifecycleLockFor(streamId);
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            // The stopped mark is set even when no worker exists. EnsureWorkersForStreams and
            // RestartDeadWorkers then skip this id until the next StartAsync.
            stoppedStreamIds[streamId] = 1;
            // Returns false when no worker is registered; the mark above still applies.
            if (!workers.TryRemove(streamId, out var w)) return false;
            await w.StopAsync().ConfigureAwait(false);
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task StopAllAsync()
    {
        // Every current id is marked stopped before any await, so a watchdog pass that runs during
        // shutdown does not restart a worker this loop is stopping.
        foreach (var id in workers.Keys.ToArray())
            stoppedStreamIds[id] = 1;
        foreach (var w in workers.Values.ToArray())
            await w.StopAsync().ConfigureAwait(false);
        // Cleared only after every worker has been stopped.
        workers.Clear();
    }

    internal string TempDir => tempDir;

    /// <summary>Delete a completed/failed/timed-out capture WAV (temp files; not a permanent archive).</summary>
    internal void TryDeleteCaptureWav(string? path)
    {
        // Blank values and "pipe:" pseudo-paths name no file on disk, so there is nothing to
        // delete.
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith("pipe:", StringComparison.OrdinalIgnoreCase))
            return;
        // Only paths under the monitor temp folder are deleted; a recording segment or any other
        // path passed here is left alone. The prefix test is case-insensitive.
        if (!path.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
            return;
        TempFileCleanup.TryDeleteFile(path);
    }

    /// <summary>
    /// Purge stranded monitor WAVs. <paramref name="maxAgeSeconds"/> = 0 removes every file
    /// still present that is not in flight; positive values keep recent files.
    /// </summary>
    internal int PurgeCaptureTempFiles(int maxAgeSeconds)
    {
        // A negative age is treated as 0, so the cutoff is now and every file not in flight
        // qualifies. IsInFlight is passed as the skip test, so queued WAVs survive even at age 0.
        var cutoff = DateTime.UtcNow.AddSeconds(-Math.Max(0, maxAgeSeconds));
        return TempFileCleanup.PurgeDirectory(
            tempDir,
            "*.wav",
            cutoff,
            IsInFlight);
    }

    /// <summary>
    /// Watchdog pass that replaces workers whose tasks ended without cancellation. It runs
    /// synchronously, blocking the caller on each stream's gate and on the dead worker's StopAsync.
    /// </summary>
    public int RestartDeadWorkers()
    {
        var restarted = 0;
        // Works from a copy of the map, so starts and stops may change it during the pass.
        foreach (var kv in workers.ToArray())
        {
            // Streams stopped through the API are never revived here.
            if (stoppedStreamIds.ContainsKey(kv.Key)) continue;
            var w = kv.Value;
            // Checked before taking the gate to avoid locking healthy streams; the remove below
            // settles races.
            if (!w.NeedsRestart) continue;

            var gate = LifecycleLockFor(kv.Key);
            gate.Wait();
            try
            {
                if (!workers.TryRemove(kv)) continue;  // under the lock: a stop or start that came first wins
                // Stopping a dead worker only collects its finished tasks. A failure is logged,
                // and the restart goes ahead regardless.
                try { w.StopAsync().GetAwaiter().GetResult(); }
                catch (Exception ex) { logger.LogWarning(ex, "Failed to stop dead monitor worker for '{Name}' before restart.", w.Stream.Name); }

                // The replacement reuses the dead worker's effective settings. Those are already
                // clamped, and the constructor clamps them again to the same values.
                var replacement = new MonitorWorker(w.Stream, w.IntervalSeconds, w.CaptureSeconds, w.MinConfidence, w.ThresholdVotes, this);
                // The add fails only if another registration for the id appeared in the meantime.
                // The replacement is then dropped without being started.
                if (!workers.TryAdd(kv.Key, replacement))
                {
                    logger.LogWarning("[WATCHDOG] Could not register restarted worker for '{Name}' (concurrent start).", w.Stream.Name);
                    continue;
                }
                replacement.Start();
                logger.LogWarning("[WATCHDOG] Monitor thread died for '{Name}' — auto-restarted.", w.Stream.Name);
                restarted++;
            }
            finally { gate.Release(); }
        }
        return restarted;
    }

    /// <summary>Ensure every active monitor config has a running worker (called from watchdog).</summary>
    public int EnsureWorkersForStreams(IEnumerable<StreamEntry> streams)
    {
        // Synchronous counterpart of EnsureWorkersForStreamsAsync. Each start blocks on
        // StartAsync, and a failure on one stream is logged without stopping the others.
        var started = 0;
        foreach (var s in streams)
        {
            if (stoppedStreamIds.ContainsKey(s.Id))
                continue;
            if (workers.TryGetValue(s.Id, out var w) && w.IsActive)
                continue;
            // Streams without complete monitor settings are skipped at debug level; they are not
            // counted as failures.
            if (!s.TryGetMonitorSettings(out var interval, out var capture, out var minConf, out var threshold))
            {
                logger.LogDebug("Skipping monitor ensure for '{Name}' ({Id}) — save the stream with Min confidence on the Streams tab.", s.Name, s.Id);
                continue;
            }
            try
            {
                // Start runs under the stream's gate and returns the existing snapshot if a worker
                // became active in the meantime; the counter still increments in that case.
                Start(s, interval, capture, minConf, threshold);
                started++;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Ensure monitor worker failed for '{Name}' ({Id})", s.Name, s.Id);
            }
        }
        return started;
    }

    /// <summary>Ensure workers for streams with async lifecycle lock; staggers each spawn.</summary>
    public async Task<int> EnsureWorkersForStreamsAsync(IEnumerable<StreamEntry> streams, TimeSpan? stagger = null)
    {
        // The pause is 2 seconds unless another is given.
        var gap = stagger ?? TimeSpan.FromSeconds(2);
        var started = 0;
        var first = true;
        foreach (var s in streams)
        {
            if (stoppedStreamIds.ContainsKey(s.Id))
                continue;
            if (workers.TryGetValue(s.Id, out var w) && w.IsActive)
                continue;
            if (!s.TryGetMonitorSettings(out var interval, out var capture, out var minConf, out var threshold))
            {
                logger.LogDebug("Skipping monitor ensure for '{Name}' ({Id}) — save the stream with Min confidence on the Streams tab.", s.Name, s.Id);
                continue;
            }
            // The delay falls only between actual start attempts, never before the first or for
            // skipped streams. Example: 4 eligible streams out of 10 produce 3 gaps, about 6
            // seconds with the default.
            if (!first)
                await Task.Delay(gap).ConfigureAwait(false);
            first = false;
            try
            {
                await StartAsync(s, interval, capture, minConf, threshold).ConfigureAwait(false);
                started++;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Ensure monitor worker failed for '{Name}' ({Id})", s.Name, s.Id);
            }
        }
        return started;
    }

    /// <summary>One status row per configured stream (running=false for idle streams).</summary>
    public IEnumerable<MonitorStatus> GetStatusesForAllStreams(IEnumerable<StreamEntry> configured)
    {
        // Evaluated lazily, one row per configured stream in input order. A stream with a worker
        // reports that worker's snapshot even if its tasks have ended. Workers for streams missing
        // from the list are not reported.
        foreach (var s in configured)
        {
            if (workers.TryGetValue(s.Id, out var w))
                yield return w.Snapshot();
            else
                yield return IdleStatus(s);
        }
    }

    /// <summary>
    /// Counters are zero and Running is false. An unset MinConfidence shows as 0, and an unset vote
    /// threshold shows MonitorDefaults.DefaultThresholdVotes.
    /// </summary>
    private static MonitorStatus IdleStatus(StreamEntry stream) => new(
        Id: stream.Id,
        Name: stream.Name,
        Url: stream.Url,
        Running: false,
        IntervalSeconds: 0,
        CaptureSeconds: 0,
        Checks: 0,
        Matches: 0,
        NoMatches: 0,
        Errors: 0,
        LastCheckUtc: null,
        LastMatchUtc: null,
        LastMatchTitle: null,
        LastMatchConfidence: null,
        ActiveIdentifications: 0,
        PendingIdentifications: 0,
        LastResultType: null,
        LastResultMessage: null,
        LastResultUtc: null,
        MinConfidence: stream.MinConfidence ?? 0,
        ThresholdVotes: stream.ThresholdVotes ?? MonitorDefaults.DefaultThresholdVotes,
        LibraryName: stream.LibraryName);

    // ------------------------------------------------------------------
    // Pub/sub
    // ------------------------------------------------------------------

    public ChannelReader<MonitorLogEntry> Subscribe(Guid id)
    {
        // Each subscriber holds at most 100 unread rows; when full, the oldest row is discarded so
        // the newest always fits.
        var channel = Channel.CreateBounded<MonitorLogEntry>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            // Single reader (the SSE writer) and potentially many writers/broadcasters.
            SingleReader = true,
            SingleWriter = false
        });
        // Assigned by key, so subscribing again with the same Guid replaces the entry.
        subscribers[id] = channel;
        return channel.Reader;
    }

    public void Unsubscribe(Guid id)
    {
        // Completing the writer lets the reader's enumeration end instead of waiting forever for
        // rows.
        if (subscribers.TryRemove(id, out var ch)) ch.Writer.TryComplete();
    }

    private void Broadcast(MonitorLogEntry entry)
    {
        // Non-blocking: with bounded channels + DropOldest, slow readers never back-pressure the monitor loop.
        foreach (var ch in subscribers.Values)
            ch.Writer.TryWrite(entry);
    }

    // ------------------------------------------------------------------
    public async ValueTask DisposeAsync()
    {
        // Workers are stopped first, so no loop creates new WAVs or holds identify slots during
        // the steps below.
        await StopAllAsync();
        // Age 0 deletes every remaining capture WAV that is not still marked in flight.
        var purged = PurgeCaptureTempFiles(maxAgeSeconds: 0);
        if (purged > 0)
            logger.LogInformation("Monitor shutdown: purged {N} capture temp file(s).", purged);
        foreach (var ch in subscribers.Values) ch.Writer.TryComplete();
        subscribers.Clear();
        // Disposed last, after every worker has stopped and released its slots.
        globalIdentifySlots.Dispose();
    }

    // ------------------------------------------------------------------
    // Per-stream worker loop
    // ------------------------------------------------------------------
    private sealed class MonitorWorker
    {
        private readonly StreamEntry stream;
        private readonly int intervalSeconds;
        private readonly int captureSeconds;
        private readonly double minConfidence;
        private readonly int thresholdVotes;
        private readonly StreamMonitorService parent;
        /// <summary>
        /// Cancelled only by StopAsync. A cancelled worker is never restarted; the service builds a
        /// new instance instead.
        /// </summary>
        private readonly CancellationTokenSource cts = new();
        private Task? downloadTask;
        private Task[] identifyTasks = Array.Empty<Task>();
        /// <summary>
        /// Start of the next grid slot to capture. Start sets it, and afterwards only the capture
        /// loop writes it.
        /// </summary>
        private DateTime _nextCycleDueUtc = DateTime.UtcNow;
        private readonly int identifyParallel;
        /// <summary>
        /// Bounded queue between the capture loop, its only writer, and the identify loops.
        /// </summary>
        private readonly Channel<CaptureJob> identifyQueue;
        /// <summary>
        /// Counts identify calls currently inside the fingerprint store.
        /// </summary>
        private int activeIdentifications;
        /// <summary>
        /// Counts jobs written to the channel and not yet read. It is incremented after the write
        /// and decremented on read, so it is approximate.
        /// </summary>
        private int queuedCaptureJobs;
        /// <summary>
        /// Start of the slot being processed by the advanced loop, or null between slots; the
        /// loop's exception row uses it as its timestamp.
        /// </summary>
        private DateTime? _activeSlotStart;

        /// <summary>Seconds after a slot's end before its recording slice is treated as ready.</summary>
        private const int RecordingSliceReadySeconds = 3;

        /// <summary>
        /// How long a resolved non-YouTube fetch URL is reused before it is resolved again.
        /// </summary>
        private static readonly TimeSpan FetchUrlCacheTtl = TimeSpan.FromMinutes(2);

        /// <summary>
        /// One queued unit of work. The identify loop checks PrefabError first, then Samples, then
        /// WavPath; a job with none of them becomes an error row.
        /// </summary>
        private sealed record CaptureJob(
            DateTime CycleStart,
            string? WavPath,
            float[]? Samples,
            int SampleRate,
            MonitorLogEntry? PrefabError);

        // Sampled counters guarded with Interlocked.
        private long checks, matches, nomatches, errors;
        /// <summary>
        /// Last-result fields written by the loops and read without locking by Snapshot; they hold
        /// ISO-8601 "o" strings or display text.
        /// </summary>
        private string? lastCheckUtc, lastMatchTitle, lastMatchUtc, lastResultType, lastResultMessage, lastResultUtc;
        private double? lastMatchConfidence;
        private int pendingIdentifications;
        /// <summary>
        /// Last fetch URL produced by ResolveFetchUrlAsync and its resolve time, reused within the
        /// TTL by live captures and the prewarm.
        /// </summary>
        private string? cachedFetchUrl;
        private DateTime cachedFetchUrlUtc;

        /// <summary>
        /// Effective timing is derived here. An interval below 5 s becomes 5, and capture is
        /// clamped to 3..120 and then to the interval. Example: interval 300 with capture 200 gives
        /// capture 120, and interval 60 with capture 90 gives 60.
        /// </summary>
        public MonitorWorker(StreamEntry stream, int interval, int capture, double minConfidence, int thresholdVotes, StreamMonitorService parent)
        {
            this.stream = stream;
            intervalSeconds = Math.Max(5, interval);
            var requestedCapture = Math.Clamp(capture, 3, 120);
            captureSeconds = Math.Min(requestedCapture, intervalSeconds);
            // With headroom, capture must leave that many seconds of the interval free. Example:
            // interval 60, capture 60 and headroom 10 give max(5, 50) = 50. With interval 10 and
            // headroom 10, the result is 5.
            if (parent.MinIntervalHeadroomSeconds > 0 && captureSeconds > intervalSeconds - parent.MinIntervalHeadroomSeconds)
            {
                var capped = Math.Max(5, intervalSeconds - parent.MinIntervalHeadroomSeconds);
                // The warning is logged only when the user's request exceeded the cap; a capture
                // already shortened by the interval clamp is capped silently.
                if (requestedCapture > capped)
                    parent.logger.LogWarning(
                        "Stream {Name}: capture {Requested}s clamped to {Effective}s (interval {Interval}s, headroom {Headroom}s).",
                        stream.Name, requestedCapture, capped, intervalSeconds, parent.MinIntervalHeadroomSeconds);
                captureSeconds = capped;
            }
            this.minConfidence = minConfidence;
            // A non-positive vote threshold falls back to the service default.
            this.thresholdVotes = thresholdVotes > 0 ? thresholdVotes : parent.DefaultThresholdVotes;
            this.parent = parent;
            // Fixed for the worker's lifetime; see ResolveIdentifyParallelForStream.
            identifyParallel = parent.ResolveIdentifyParallelForStream(stream.Id);
            // Extra depth on RocksDB helps catch-up; many streams share the global identify cap.
            identifyQueue = Channel.CreateBounded<CaptureJob>(new BoundedChannelOptions(parent.MaxPendingPerStream)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = identifyParallel <= 1,
                SingleWriter = true
            });
            this.parent.logger.LogInformation(
                "Monitor identify pool for {Name}: {Workers} worker(s), queue depth {Depth}",
                stream.Name,
                identifyParallel,
                parent.MaxPendingPerStream);
        }

        public bool IsActive
        {
            get
            {
                // False before Start, because there is no download task and the identify array is
                // empty. True while the capture loop or any identify loop is still running.
                if (downloadTask is { IsCompleted: false })
                    return true;
                return identifyTasks.Any(static t => t is { IsCompleted: false });
            }
        }

        internal StreamEntry Stream => stream;
        internal int IntervalSeconds => intervalSeconds;
        internal int CaptureSeconds => captureSeconds;
        internal double MinConfidence => minConfidence;
        internal int ThresholdVotes => thresholdVotes;

        /// <summary>True when the worker finished unexpectedly (not cancelled but its tasks are done).</summary>
        internal bool NeedsRestart =>
            !cts.IsCancellationRequested
            && downloadTask is { IsCompleted: true }
            && (identifyTasks.Length == 0
                || identifyTasks.All(static t => t.IsCompleted));

        /// <summary>Align capture slots to real UTC boundaries (e.g. 20:00:00, 20:01:00).</summary>
        private static DateTime AlignUtcToCaptureGrid(DateTime utc, int stepSeconds) =>
            MonitorDefaults.AlignUtcToCaptureGrid(utc, stepSeconds);

        /// <summary>
        /// The store may set a per-library timeout; otherwise the service-wide
        /// IdentifyTimeoutSeconds applies.
        /// </summary>
        private int IdentifyTimeoutSecondsForLibrary() =>
            parent.store.ResolveIdentifyTimeoutSeconds(stream.LibraryName, parent.IdentifyTimeoutSeconds);

        private string FormatIdentifyTimeoutMessage(int timeoutSec)
        {
            var est = parent.store.EstimateLibraryTrackCount(stream.LibraryName);
            // A count of zero or less is shown as "large library".
            var scope = est > 0 ? $"{est:N0} tracks in library" : "large library";
            return $"Identification timed out after {timeoutSec}s ({scope}). " +
                   "Try Monitor:IdentifyTimeoutSeconds=900, Storage:RocksDb:BlockCacheBytes=12GB, or lower MaxParallelIdentificationsPerStream to 2–3 on RocksDB.";
        }

        /// <summary>Shared threshold used by both candidate-sample and full-library identify paths.</summary>
        private static bool IsMonitorMatch(MatchDto? top, double minConfidence, out string nomatchMessage)
        {
            if (top is null)
            {
                nomatchMessage = "No matches";
                return false;
            }
            // The comparison is strict, so a confidence equal to the stream's minimum counts as a
            // match. Example: min 0.60 with a top result of 0.55 gives the below-threshold
            // message.
            if (top.Confidence < minConfidence)
            {
                nomatchMessage =
                    $"Below threshold ({top.Confidence:P1} < {minConfidence:P1} min) — " +
                    "lower Min confidence on the stream if this is the expected song";
                return false;
            }
            nomatchMessage = string.Empty;
            return true;
        }

        public void Start()
        {
            // Simple mode starts at the current grid slot with no backfill; advanced mode resumes
            // after the last logged slot through ResolveNextCycleDueUtc.
            _nextCycleDueUtc = parent.SimpleMonitorMode
                ? AlignUtcToCaptureGrid(DateTime.UtcNow, captureSeconds)
                : parent.ResolveNextCycleDueUtc(stream, captureSeconds);
            parent.logger.LogInformation(
                "Monitor schedule for '{Name}': next grid slot {Due:o} (capture every {C}s, mode={Mode})",
                stream.Name, _nextCycleDueUtc, captureSeconds, parent.SimpleMonitorMode ? "simple" : "advanced");
            if (parent.SimpleMonitorMode)
            {
                downloadTask = Task.Run(SimpleMonitorLoopAsync);
                // Both modes start identifyParallel readers on the same channel. With more than
                // one reader, results can be published out of slot order.
                identifyTasks = Enumerable.Range(0, identifyParallel)
                    .Select(i => Task.Run(() => IdentifyLoopAsync(i)))
                    .ToArray();
                // Not awaited. Resolving the fetch URL early lets the first live capture reuse the
                // cached URL; failures are only debug-logged.
                _ = Task.Run(PrewarmFetchUrlAsync);
                return;
            }
            downloadTask = Task.Run(DownloadLoopAsync);
            identifyTasks = Enumerable.Range(0, identifyParallel)
                .Select(i => Task.Run(() => IdentifyLoopAsync(i)))
                .ToArray();
        }

        public async Task StopAsync()
        {
            // Cancelling first ends delays, captures and identify waits. Completing the writer
            // then makes any later write fail, and TryEnqueueCaptureAsync releases that job's WAV.
            try { cts.Cancel(); }
            catch { }
            identifyQueue.Writer.TryComplete();
            // Exceptions from the loops are logged, never rethrown, so StopAsync always completes
            // for its callers.
            if (downloadTask is not null)
            {
                try { await downloadTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    parent.logger.LogWarning(ex, "Monitor download worker for {Id} ended with error.", stream.Id);
                }
            }
            if (identifyTasks.Length > 0)
            {
                try { await Task.WhenAll(identifyTasks).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    parent.logger.LogWarning(ex, "Monitor identify worker for {Id} ended with error.", stream.Id);
                }
            }
        }

        /// <summary>
        /// Counters are read without Interlocked, so a snapshot may lag a concurrent update
        /// slightly.
        /// </summary>
        public MonitorStatus Snapshot() => new(
            stream.Id, stream.Name, stream.Url, IsActive, intervalSeconds, captureSeconds,
            checks, matches, nomatches, errors,
            lastCheckUtc, lastMatchUtc, lastMatchTitle, lastMatchConfidence,
            activeIdentifications, pendingIdentifications,
            lastResultType, lastResultMessage, lastResultUtc,
            minConfidence, thresholdVotes, stream.LibraryName);

        /// <summary>Simple monitor: next grid slot → ffmpeg current minute → identify → order-preserved log row.</summary>
        private async Task SimpleMonitorLoopAsync()
        {
            parent.logger.LogInformation(
                "Monitor (simple) started: {Name} — {C}s capture every {I}s from stream URL",
                stream.Name, captureSeconds, intervalSeconds);
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    // Waits longer than 250 ms are slept in one delay; shorter gaps loop straight
                    // back and re-check the clock.
                    if (now < _nextCycleDueUtc)
                    {
                        var wait = _nextCycleDueUtc - now;
                        if (wait > TimeSpan.FromMilliseconds(250))
                            await Task.Delay(wait, cts.Token).ConfigureAwait(false);
                        continue;
                    }
                    // The grid advances by captureSeconds, not intervalSeconds. Example: capture
                    // 60 with interval 300 still produces a slot every 60 s. If a cycle overruns,
                    // the next slot is already due and runs immediately.
                    var slotStart = _nextCycleDueUtc;
                    _nextCycleDueUtc = slotStart.AddSeconds(captureSeconds);
                    Interlocked.Increment(ref checks);
                    lastCheckUtc = slotStart.ToString("o");

                    // Backpressure happens before any file is created, so a stalled identify pool
                    // pauses capture instead of filling the disk.
                    await WaitForIdentifyQueueCapacityAsync(cts.Token).ConfigureAwait(false);

                    var wavPath = parent.NewCaptureWavPath(stream.Id, slotStart);
                    var sampleRate = parent.store.FingerprintSampleRate;
                    var captured = false;
                    string? captureErr = null;

                    // Checked first so the slot can be cut from the recording;
                    // TryCaptureIntervalFromRecordingAsync waits until the recording holds the
                    // whole window.
                    if (parent.PreferRecordingCapture &&
                        parent.recordings.TryGetActiveSegmentForMonitor(stream.Id, out _, out _))
                    {
                        captured = await TryCaptureIntervalFromRecordingAsync(wavPath, slotStart, cts.Token).ConfigureAwait(false);
                    }

                    // Live capture shares captureSlots with every other stream. A failed preflight
                    // turns into the error message without starting ffmpeg.
                    if (!captured)
                    {
                        await parent.captureSlots.WaitAsync(cts.Token).ConfigureAwait(false);
                        try
                        {
                            var (jtvOk, jtvDetail) = await parent.EnsureJioTvForCaptureAsync(stream, cts.Token).ConfigureAwait(false);
                            if (!jtvOk)
                            {
                                captureErr = FormatFfmpegCaptureError(stream.Url, jtvDetail);
                            }
                            else
                            {
                                (captured, captureErr) = await CaptureAsync(wavPath, cts.Token).ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            parent.captureSlots.Release();
                        }
                    }

                    // A failed capture deletes any partial WAV. When the worker is stopping, the
                    // loop exits without a row. Otherwise the error travels through the identify
                    // queue as a prefab job, so it is published in turn with the results of
                    // earlier slots.
                    if (!captured)
                    {
                        parent.TryDeleteCaptureWav(wavPath);
                        if (cts.IsCancellationRequested) break;
                        Interlocked.Increment(ref errors);
                        await TryEnqueueCaptureAsync(new CaptureJob(
                            slotStart, null, null, sampleRate,
                            new MonitorLogEntry
                            {
                                TimeUtc = slotStart.ToString("o"),
                                Type = "error",
                                StreamId = stream.Id,
                                StreamName = stream.Name,
                                Message = captureErr ?? "Capture failed"
                            }), cts.Token).ConfigureAwait(false);
                        continue;
                    }

                    // Marked before queuing so the disk count and purges see the file. If the
                    // write fails, TryEnqueueCaptureAsync clears the mark and deletes the file.
                    parent.MarkInFlight(wavPath);
                    await TryEnqueueCaptureAsync(new CaptureJob(slotStart, wavPath, null, sampleRate, null), cts.Token).ConfigureAwait(false);
                    captureErr = null;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (cts.IsCancellationRequested) break;
                    Interlocked.Increment(ref errors);
                    parent.logger.LogWarning(ex, "Monitor (simple) cycle fault for '{Name}' ({Id}); retrying in 5s", stream.Name, stream.Id);
                    try { await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
            parent.logger.LogInformation("Monitor (simple) stopped: {Name}", stream.Name);
        }

        private async Task DownloadLoopAsync()
        {
            parent.logger.LogInformation(
                "Monitor download worker: {Name} ({Url}) capture {C}s every {C}s (interval cap {I}s, prefer recording={Rec})",
                stream.Name, stream.Url, captureSeconds, captureSeconds, intervalSeconds, parent.PreferRecordingCapture);

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Grid slots (align schedule to clock; e.g. 21:03:11 → 21:04:00); recording-preferred with ffmpeg fallback.
                    var processed = await ProcessReadyScheduleSlotsAsync(cts.Token).ConfigureAwait(false);
                    if (processed > 0)
                        parent.logger.LogDebug("[CYCLE] {Name}: processed {N} grid slot(s), next due {Due:HH:mm:ss}", stream.Name, processed, _nextCycleDueUtc);
                    // Sleeps until the next slot's recording should be complete: its start plus
                    // capture plus 3 s. Example: capture 60 with the next slot at 10:05:00 wakes
                    // at 10:06:03. The wait never drops below 250 ms.
                    var dueWait = _nextCycleDueUtc.AddSeconds(captureSeconds + RecordingSliceReadySeconds) - DateTime.UtcNow;
                    if (dueWait < TimeSpan.FromMilliseconds(250))
                        dueWait = TimeSpan.FromMilliseconds(250);
                    try
                    {
                        // Only a cancellation of the worker's own token stops the loop; any other
                        // cancellation from the delay is ignored by the catch below.
                        await Task.Delay(dueWait, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        // Spurious cancel — keep running.
                    }
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Counts an error and then writes a row, not through the identify queue, using
                    // the slot being processed or else the slot just before the next due one. The
                    // loop then pauses 5 s and resumes at the next slot.
                    if (cts.IsCancellationRequested) break;
                    Interlocked.Increment(ref errors);
                    var slot = _activeSlotStart ?? _nextCycleDueUtc.AddSeconds(-captureSeconds);
                    parent.logger.LogWarning(ex, "Monitor download cycle fault for '{Name}' ({Id}) at slot {Slot:o}; retrying in 5s",
                        stream.Name, stream.Id, slot);
                    try
                    {
                        // Published directly, so this row can appear before rows for earlier slots
                        // that are still queued.
                        await PublishOutOfBandAsync(new MonitorLogEntry
                        {
                            TimeUtc = slot.ToString("o"),
                            Type = "error",
                            StreamId = stream.Id,
                            StreamName = stream.Name,
                            Message = "Scheduled interval not analyzed (download loop fault: " + ex.Message + ")"
                        }).ConfigureAwait(false);
                    }
                    catch
                    {
                        /* best-effort row marker */
                    }
                    try { await Task.Delay(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
            parent.logger.LogInformation("Monitor download worker stopped: {Name}", stream.Name);
        }

        private async Task<int> ProcessReadyScheduleSlotsAsync(CancellationToken ct)
        {
            // Kept for the catch-up log line, which reports the range queued in this pass.
            var batchStart = _nextCycleDueUtc;
            var processed = 0;
            // A slot is ready once its end plus 3 s has passed. Example: capture 60 at 10:07:10
            // gives a limit of 10:06:07. With the next slot at 10:04:00, slots 10:04, 10:05 and
            // 10:06 are queued, and 10:07 waits. The limit is fixed for the pass.
            var maxSlotStart = DateTime.UtcNow.AddSeconds(-(captureSeconds + RecordingSliceReadySeconds));
            while (!ct.IsCancellationRequested
                   && _nextCycleDueUtc <= maxSlotStart
                   && processed < parent.MaxCatchUpSlotsPerPass)
            {
                // Backpressure is applied before every slot, so a long catch-up never overruns the
                // identify queue.
                await WaitForIdentifyQueueCapacityAsync(ct).ConfigureAwait(false);
                var slotStart = _nextCycleDueUtc;
                // Always step at capture grid, even when ffmpeg was skipped — never reset next slot to "now".
                _nextCycleDueUtc = slotStart.AddSeconds(captureSeconds);
                Interlocked.Increment(ref checks);
                lastCheckUtc = slotStart.ToString("o");
                // Set only while this slot is being queued; the finally block clears it whatever
                // the outcome.
                _activeSlotStart = slotStart;
                try
                {
                    await TryEnqueueScheduledSlotAsync(slotStart, ct).ConfigureAwait(false);
                }
                finally
                {
                    _activeSlotStart = null;
                }
                processed++;
            }
            if (processed > 0)
            {
                // True only when the per-pass cap stopped the loop while ready slots remained.
                var moreAvailable = _nextCycleDueUtc <= maxSlotStart;
                parent.logger.LogInformation(
                    moreAvailable
                        ? "[MONITOR] {Name}: schedule catch-up — {Count} grid interval(s) queued ({From:o} → {To:o}), more pending"
                        : "[MONITOR] {Name}: schedule catch-up — {Count} grid interval(s) queued ({From:o} → {To:o})",
                    stream.Name, processed, batchStart, _nextCycleDueUtc);
            }
            return processed;
        }

        private async Task TryEnqueueScheduledSlotAsync(DateTime slotStart, CancellationToken ct)
        {
            try
            {
                const int slotAttempts = 3;
                // Each attempt tries the recording (when preferred) and then a live capture, with
                // 2 s between attempts. TryEnqueueStreamIntervalAsync returns true even when it
                // queues an error row, so a further attempt follows only when that method caught
                // an exception.
                for (var attempt = 1; attempt <= slotAttempts && !ct.IsCancellationRequested; attempt++)
                {
                    var fromRecording = parent.PreferRecordingCapture
                        ? await TryEnqueueRecordingIntervalAsync(slotStart, ct).ConfigureAwait(false)
                        : false;
                    if (fromRecording)
                        return;

                    // Fallback for any slot whose recording isn't ready yet or whose slice failed: pull a fresh
                    // stream window aligned to the grid. Do NOT silently skip.
                    var fromStream = await TryEnqueueStreamIntervalAsync(slotStart, ct).ConfigureAwait(false);
                    if (fromStream)
                        return;

                    if (attempt < slotAttempts)
                    {
                        parent.logger.LogDebug(
                            "[MONITOR] {Name}: slot {Slot:o} capture attempt {Attempt}/3 failed — retrying",
                            stream.Name, slotStart, attempt);
                        try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                    }
                }
                // Cancellation during the attempts is rethrown, so no skipped-slot row is written
                // for a worker being stopped.
                if (cts.IsCancellationRequested)
                    throw new OperationCanceledException(cts.Token);
                // Reached only after every attempt returned false; the slot is then recorded as a
                // nomatch row with an explanatory message.
                await LogSkippedSlotAsync(
                    slotStart,
                    "Scheduled interval not fingerprinted (recording slice and stream capture unavailable after retries)").ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                parent.logger.LogWarning(ex, "[MONITOR] {Name}: slot {Slot:o} fault — logging error row", stream.Name, slotStart);
                await PublishOutOfBandAsync(new MonitorLogEntry
                {
                    TimeUtc = slotStart.ToString("o"),
                    Type = "error",
                    StreamId = stream.Id,
                    StreamName = stream.Name,
                    Message = "Scheduled interval not analyzed (monitor fault: " + ex.Message + ")"
                }).ConfigureAwait(false);
            }
        }

        private async Task LogSkippedSlotAsync(DateTime slotStart, string message)
        {
            // A skipped slot counts as a nomatch, not an error, and the row is published directly.
            Interlocked.Increment(ref nomatches);
            await PublishOutOfBandAsync(new MonitorLogEntry
            {
                TimeUtc = slotStart.ToString("o"),
                Type = "nomatch",
                StreamId = stream.Id,
                StreamName = stream.Name,
                Message = message
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Captures the live stream now and labels the audio with slotStart, the grid slot it
        /// stands for. It returns true when a job was queued, including an error job, and false
        /// only when an unexpected exception was caught, so the caller retries.
        /// </summary>
        private async Task<bool> TryEnqueueStreamIntervalAsync(DateTime slotStart, CancellationToken ct)
        {
            var sampleRate = parent.store.FingerprintSampleRate;
            var wavPath = parent.NewCaptureWavPath(stream.Id, slotStart);
            var (jtvOk, jtvDetail) = await parent.EnsureJioTvForCaptureAsync(stream, ct).ConfigureAwait(false);
            // A failed preflight queues an error job and reports the slot as handled without
            // starting ffmpeg.
            if (!jtvOk)
            {
                Interlocked.Increment(ref errors);
                await TryEnqueueCaptureAsync(new CaptureJob(
                    slotStart, null, null, sampleRate,
                    new MonitorLogEntry
                    {
                        TimeUtc = slotStart.ToString("o"),
                        Type = "error",
                        StreamId = stream.Id,
                        StreamName = stream.Name,
                        Message = FormatFfmpegCaptureError(stream.Url, jtvDetail)
                    }), ct).ConfigureAwait(false);
                return true;
            }
            // Taken after the preflight so a failing preflight does not hold one of the shared
            // capture slots.
            await parent.captureSlots.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var captureOk = false;
                string? captureErr = null;
                // Two ffmpeg runs 2 s apart into the same path; ffmpeg's -y overwrites the first
                // attempt's partial output.
                const int attempts = 2;
                for (var attempt = 1; attempt <= attempts && !captureOk && !ct.IsCancellationRequested; attempt++)
                {
                    (captureOk, captureErr) = await CaptureAsync(wavPath, ct).ConfigureAwait(false);
                    if (!captureOk && attempt == 1 && !ct.IsCancellationRequested)
                    {
                        try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                        catch (OperationCanceledException) { }
                    }
                }

                // Both runs failed. The WAV is deleted; when stopping, cancellation propagates;
                // otherwise an error job carries ffmpeg's message through the queue.
                if (!captureOk)
                {
                    parent.TryDeleteCaptureWav(wavPath);
                    if (cts.IsCancellationRequested)
                        throw new OperationCanceledException(cts.Token);
                    Interlocked.Increment(ref errors);
                    await TryEnqueueCaptureAsync(new CaptureJob(
                        slotStart, null, null, sampleRate,
                        new MonitorLogEntry
                        {
                            TimeUtc = slotStart.ToString("o"),
                            Type = "error",
                            StreamId = stream.Id,
                            StreamName = stream.Name,
                            Message = FormatFfmpegCaptureError(stream.Url, captureErr)
                        }), ct).ConfigureAwait(false);
                    return true;
                }

                parent.MarkInFlight(wavPath);
                await TryEnqueueCaptureAsync(new CaptureJob(slotStart, wavPath, null, sampleRate, null), ct).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                parent.logger.LogWarning(ex, "Monitor stream capture failed for {Id}", stream.Id);
                parent.TryDeleteCaptureWav(wavPath);
                return false;
            }
            finally
            {
                // Released on every path, including cancellation, so the server-wide capture
                // capacity is restored.
                parent.captureSlots.Release();
            }
        }

        /// <summary>
        /// Derive a monitor window from the active recording segment. Only when the grid
        /// slot falls inside the active segment — not "latest slice", which causes 20:05-at-20:02 duplicates
        /// and orphan 20:07 rows when a new segment starts.
        /// </summary>
        private async Task<bool> TryEnqueueRecordingIntervalAsync(DateTime slotStart, CancellationToken ct)
        {
            if (!parent.PreferRecordingCapture)
                return false;
            if (!parent.recordings.TryGetActiveSegmentForMonitor(stream.Id, out var segPath, out var segStartUtc))
                return false;
            // Together with the offset test below, this requires the slot to start at or after the
            // segment start. Example: a segment started at 10:00:30 rejects the 10:00:00 slot
            // (offset −30) and cuts the 10:01:00 slot at offset 30 s.
            if (slotStart < segStartUtc.AddSeconds(-5))
                return false;

            var offset = (slotStart - segStartUtc).TotalSeconds;
            if (offset < 0)
                return false;
            var sampleRate = parent.store.FingerprintSampleRate;
            var wavPath = parent.NewCaptureWavPath(stream.Id, slotStart);
            var ok = false;
            string? err = null;
            // Up to three extractions, 1 s apart, into the same path; a slice near the live end of
            // the segment may not be readable yet.
            const int sliceAttempts = 3;
            for (var attempt = 1; attempt <= sliceAttempts && !ok && !ct.IsCancellationRequested; attempt++)
            {
                (ok, err) = await RecordingSegmentAudioReader.ExtractIntervalToWavAsync(
                    segPath, wavPath, offset, captureSeconds, sampleRate, parent.ffmpegPath, parent.reaper, parent.logger, ct).ConfigureAwait(false);
                if (!ok && attempt < sliceAttempts)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                }
            }
            // After the last failure the WAV is deleted and false returned, so the caller falls
            // back to live capture; cancellation is rethrown instead.
            if (!ok)
            {
                parent.TryDeleteCaptureWav(wavPath);
                if (cts.IsCancellationRequested)
                    throw new OperationCanceledException(cts.Token);
                parent.logger.LogDebug("[MONITOR] {Name}: recording slice @ {Offset:F0}s failed: {Err}",
                    stream.Name, offset, err);
                return false;
            }
            parent.MarkInFlight(wavPath);
            parent.logger.LogDebug("[MONITOR] {Name}: queued identify from recording slice {File} (offset {Offset:F0}s, {Sec}s)",
                stream.Name, Path.GetFileName(wavPath), offset, captureSeconds);
            await TryEnqueueCaptureAsync(new CaptureJob(slotStart, wavPath, null, sampleRate, null), ct).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Per-stream backlog limit. Example: 3 active streams, a global limit of 6,
        /// identifyParallel 2 and MaxPendingPerStream 12 give max(4, 6 / 3 + 2) = 4. A lone RocksDB
        /// stream with limit 8 and 8 loops gives min(12, 16) = 12. The division is integer
        /// division.
        /// </summary>
        private int IdentifyQueueHighWater()
        {
            var simultaneous = Math.Max(1, parent.ActiveMonitorStreamCount());
            var cap = Math.Max(parent.GetGlobalIdentifyLimit(), 1);
            var fairShare = Math.Max(identifyParallel + 2, cap / simultaneous + identifyParallel);
            return Math.Min(parent.MaxPendingPerStream, fairShare);
        }

        /// <summary>Backpressure: stop cutting new grid slots once identify workers are this deep behind.</summary>
        private async Task WaitForIdentifyQueueCapacityAsync(CancellationToken ct)
        {
            // The limit is computed once per call, not on each poll.
            var highWater = IdentifyQueueHighWater();
            var waited = 0;
            while (!ct.IsCancellationRequested)
            {
                // Backlog is jobs waiting in the channel plus jobs being identified.
                var depth = Volatile.Read(ref queuedCaptureJobs) + Volatile.Read(ref pendingIdentifications);
                var diskInFlight = parent.CountInFlightCapturesForStream(stream.Id);
                // The on-disk in-flight count can run ahead of the counters, since files are
                // marked before they are queued; the larger of the two is used.
                if (diskInFlight > depth)
                    depth = diskInFlight;
                if (depth < highWater)
                    return;
                // The pause is logged once per wait; the loop then polls every 500 ms until the
                // backlog falls below the limit.
                if (waited == 0)
                    parent.logger.LogInformation(
                        "[MONITOR] {Name}: identify backlog ({Depth} in-flight on disk, limit {Max}) — pausing capture until queue drains ({Dir})",
                        stream.Name, depth, parent.MaxPendingPerStream, parent.CaptureDirectoryForStream(stream.Id));
                waited++;
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }

        private async Task TryEnqueueCaptureAsync(CaptureJob job, CancellationToken ct)
        {
            // In Wait mode the write waits while the channel is full. A cancelled or closed
            // channel releases the job's WAV and rethrows, so no file is left marked in flight.
            try { await identifyQueue.Writer.WriteAsync(job, ct).ConfigureAwait(false); }
            catch { ReleaseCaptureJobResources(job); throw; }
            // Incremented after the write, so a fast reader may briefly drive the counter below
            // its true value.
            Interlocked.Increment(ref queuedCaptureJobs);
        }

        private void ReleaseCaptureJobResources(CaptureJob job)
        {
            // Only WAV jobs own disk state; the mark is cleared first, so the file is no longer
            // treated as in flight when it is deleted.
            if (!string.IsNullOrEmpty(job.WavPath))
            {
                parent.ClearInFlight(job.WavPath);
                parent.TryDeleteCaptureWav(job.WavPath);
            }
        }

        private async Task IdentifyLoopAsync(int workerIndex)
        {
            parent.logger.LogInformation(
                "Monitor identify worker {Index}/{Total} started: {Name}",
                workerIndex + 1, identifyParallel, stream.Name);
            try
            {
                // The readers share one channel, so each job is handled by exactly one loop.
                // Enumeration ends when the writer completes and the queue is empty; cancellation
                // ends it with an exception.
                await foreach (var job in identifyQueue.Reader.ReadAllAsync(cts.Token).ConfigureAwait(false))
                {
                    // Moves the job from the queued count to the pending count, which together
                    // make up the backlog that WaitForIdentifyQueueCapacityAsync measures.
                    Interlocked.Decrement(ref queuedCaptureJobs);
                    Interlocked.Increment(ref pendingIdentifications);
                    try
                    {
                        // Capture failures arrive here already written as error rows, so they are
                        // published in the order they were queued. The continue still runs the
                        // finally block below.
                        if (job.PrefabError is not null)
                        {
                            // Guard publish on cts: a queued result must not broadcast / log rows once the worker
                            // is being stopped. Only suppress when cts is actually cancelled.
                            if (!cts.IsCancellationRequested)
                                await PublishResultAsync(job.PrefabError).ConfigureAwait(false);
                            continue;
                        }
                        MonitorLogEntry? entry = null;
                        if (job.Samples is { Length: > 0 })
                        {
                            entry = await RunIdentificationFromSamplesAsync(job.Samples, job.SampleRate, job.CycleStart).ConfigureAwait(false);
                        }
                        else if (!string.IsNullOrEmpty(job.WavPath))
                        {
                            entry = await RunIdentificationAsync(job.WavPath, job.CycleStart).ConfigureAwait(false);
                        }
                        else
                        {
                            Interlocked.Increment(ref errors);
                            entry = new MonitorLogEntry
                            {
                                TimeUtc = job.CycleStart.ToString("o"),
                                Type = "error",
                                StreamId = stream.Id,
                                StreamName = stream.Name,
                                Message = "Scheduled interval not analyzed (empty capture job — no audio queued)"
                            };
                        }

                        // A null entry comes from cancellation inside identify. It is dropped
                        // while stopping; otherwise it becomes an error row so the slot is not
                        // lost.
                        if (entry is null)
                        {
                            if (cts.IsCancellationRequested) continue;
                            Interlocked.Increment(ref errors);
                            entry = new MonitorLogEntry
                            {
                                TimeUtc = job.CycleStart.ToString("o"),
                                Type = "error",
                                StreamId = stream.Id,
                                StreamName = stream.Name,
                                Message = "Scheduled interval not analyzed (identify returned no result)"
                            };
                        }
                        await PublishResultAsync(entry).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex)
                    {
                        if (cts.IsCancellationRequested) continue;
                        parent.logger.LogWarning(ex, "Identify fault for {Name} slot {Slot:o}", stream.Name, job.CycleStart);
                        try
                        {
                            await PublishOutOfBandAsync(new MonitorLogEntry
                            {
                                TimeUtc = job.CycleStart.ToString("o"),
                                Type = "error",
                                StreamId = stream.Id,
                                StreamName = stream.Name,
                                Message = "Scheduled interval not analyzed (identify fault: " + ex.Message + ")"
                            }).ConfigureAwait(false);
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        ReleaseCaptureJobResources(job);
                        Interlocked.Decrement(ref pendingIdentifications);
                    }
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                parent.logger.LogWarning(ex, "Monitor identify worker fault for {Name}", stream.Name);
            }
            parent.logger.LogInformation("Monitor identify worker stopped: {Name}", stream.Name);
        }

        // ------------------------------------------------------------------
        // Identification
        // ------------------------------------------------------------------
        private async Task<MonitorLogEntry?> RunIdentificationAsync(string wavPath, DateTime cycleStart)
        {
            // The global slot is held for the whole call, including the not-ready check, and
            // released in the outer finally.
            await parent.AcquireIdentifySlotAsync(cts.Token).ConfigureAwait(false);
            try
            {
                // While the store is still loading, the slot is logged as an error without
                // querying. Progress shows done/total, such as 50/200, or the stage text when the
                // total is 0.
                if (!parent.store.IsReady)
                {
                    Interlocked.Increment(ref errors);
                    var total = parent.store.IndexLoadTotal;
                    var done = parent.store.IndexLoadDone;
                    var stage = parent.store.IndexLoadStage;
                    var progress = total > 0 ? $"{done}/{total}" : stage;
                    return new MonitorLogEntry
                    {
                        TimeUtc = cycleStart.ToString("o"),
                        Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                        Message = $"Fingerprint library still loading ({progress}) — identification paused"
                    };
                }
                // Counts only calls that reach the store; the value appears in snapshots and debug
                // logs.
                Interlocked.Increment(ref activeIdentifications);
                try
                {
                    var identifyTimeout = IdentifyTimeoutSecondsForLibrary();
                    // Linked to the worker token, so stopping or the library timeout cancels the
                    // query; ProduceLogEntryAsync tells the two apart by checking the worker
                    // token.
                    using var queryCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    queryCts.CancelAfter(TimeSpan.FromSeconds(identifyTimeout));
                    return await ProduceLogEntryAsync(wavPath, cycleStart, queryCts.Token, identifyTimeout).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref activeIdentifications);
                }
            }
            finally
            {
                parent.ReleaseIdentifySlot();
            }
        }

        private async Task<MonitorLogEntry?> RunIdentificationFromSamplesAsync(float[] samples, int sampleRate, DateTime cycleStart)
        {
            // Same slot, readiness and timeout handling as RunIdentificationAsync, for audio
            // already held in memory.
            await parent.AcquireIdentifySlotAsync(cts.Token).ConfigureAwait(false);
            try
            {
                if (!parent.store.IsReady)
                {
                    Interlocked.Increment(ref errors);
                    var total = parent.store.IndexLoadTotal;
                    var done = parent.store.IndexLoadDone;
                    var stage = parent.store.IndexLoadStage;
                    var progress = total > 0 ? $"{done}/{total}" : stage;
                    return new MonitorLogEntry
                    {
                        TimeUtc = cycleStart.ToString("o"),
                        Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                        Message = $"Fingerprint library still loading ({progress}) — identification paused"
                    };
                }
                Interlocked.Increment(ref activeIdentifications);
                try
                {
                    var identifyTimeout = IdentifyTimeoutSecondsForLibrary();
                    using var queryCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    queryCts.CancelAfter(TimeSpan.FromSeconds(identifyTimeout));
                    return await ProduceLogEntryFromSamplesAsync(samples, sampleRate, cycleStart, queryCts.Token, identifyTimeout).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref activeIdentifications);
                }
            }
            finally
            {
                parent.ReleaseIdentifySlot();
            }
        }

        private bool ShouldPublishEntry(MonitorLogEntry entry)
        {
            // While stopped, suppress error rows (capture/timeout transport noise) but still publish
            // matches and no-matches that complete just after stop.
            if (!cts.IsCancellationRequested)
                return true;
            // Compared case-insensitively; after stop only non-error rows get through.
            return !string.Equals(entry.Type, "error", StringComparison.OrdinalIgnoreCase);
        }

        private async Task PublishResultAsync(MonitorLogEntry entry)
        {
            if (!ShouldPublishEntry(entry))
                return;
            // The guide lookup uses the publish time, not the slot time, and changes the entry
            // before it is stored.
            await ApplyEpgAsync(entry, DateTime.UtcNow).ConfigureAwait(false);
            // A persist or broadcast failure is logged, and the status fields below are updated
            // regardless.
            try { await LogAndBroadcastAsync(entry).ConfigureAwait(false); }
            catch (Exception ex) { parent.logger.LogWarning(ex, "Failed to publish monitor log for {Id}", stream.Id); }
            lastResultType = entry.Type;
            lastResultUtc = entry.TimeUtc;
            // Builds the status line. Example: a match titled "Song" shows "✓ Song", and a nomatch
            // shows its reason.
            lastResultMessage = entry.Type switch
            {
                "match" => string.IsNullOrEmpty(entry.Title) ? "matched" : "✓ " + entry.Title,
                "nomatch" => entry.Message ?? "no match",
                "error" => entry.Message ?? "error",
                _ => entry.Type
            };
        }

        private async Task<MonitorLogEntry?> ProduceLogEntryFromSamplesAsync(float[] samples, int sampleRate, DateTime cycleStart, CancellationToken ct, int timeoutSec)
        {
            try
            {
                var idStart = DateTime.UtcNow;
                // Tag handed to the store together with the library name and samples.
                var prefixTag = "live:" + stream.Id;
                // IdentifyInLibraryFromSamplesAsync receives no token, so cancellation and the
                // timeout end the wait here through WaitAsync. A timeout surfaces as
                // TimeoutException, cancellation as OperationCanceledException.
                var response = await parent.store.IdentifyInLibraryFromSamplesAsync(
                    stream.LibraryName, samples, sampleRate, prefixTag, thresholdVotes).WaitAsync(TimeSpan.FromSeconds(timeoutSec), ct).ConfigureAwait(false);
                var top = response.Matches.FirstOrDefault();
                var idTook = DateTime.UtcNow - idStart;
                var tookMs = (long)idTook.TotalMilliseconds;
                // Calls over 120 s log a tuning hint, and calls over 30 s a plain warning; neither
                // changes the result.
                if (tookMs > 120_000)
                    parent.logger.LogWarning(
                        "Slow identification for '{Name}' (library={Lib}): {Ms}ms — reduce MaxParallelIdentificationsPerStream or MaxGlobalParallelIdentifications on RocksDB, or raise BlockCacheBytes",
                        stream.Name, stream.LibraryName ?? "(active)", tookMs);
                else if (tookMs > 30_000)
                    parent.logger.LogWarning(
                        "Slow identification for '{Name}' (library={Lib}): {Ms}ms",
                        stream.Name, stream.LibraryName ?? "(active)", tookMs);
                // The store's first match is judged against the stream's minimum confidence. Match
                // rows carry the slot start as their time along with the store's track details.
                if (IsMonitorMatch(top, minConfidence, out var reason))
                {
                    Interlocked.Increment(ref matches);
                    var matchTime = cycleStart.ToString("o");
                    lastMatchUtc = matchTime;
                    lastMatchTitle = top!.Title; lastMatchConfidence = top.Confidence;
                    parent.logger.LogDebug("[RESULT-PIPE] {Name}: MATCH '{Title}' conf={Conf:F3} (id-took={Ms}ms, parallel={P})",
                        stream.Name, top.Title, top.Confidence, tookMs, activeIdentifications);
                    return new MonitorLogEntry
                    {
                        TimeUtc = matchTime, Type = "match", StreamId = stream.Id, StreamName = stream.Name,
                        TrackId = top.TrackId, Title = top.Title, Artist = top.Artist,
                        Confidence = top.Confidence, Score = top.Score,
                        CoverageSeconds = top.TrackCoverageSeconds, QueryLengthSeconds = top.QueryLengthSeconds,
                        TrackMatchAtSeconds = top.TrackMatchStartsAt
                    };
                }
                // Nomatch rows keep the top candidate's title and confidence, when there is one,
                // so the log shows how close it came.
                Interlocked.Increment(ref nomatches);
                IsMonitorMatch(top, minConfidence, out reason);
                parent.logger.LogDebug("[RESULT-PIPE] {Name}: NOMATCH ({Msg}, id-took={Ms}ms, parallel={P})",
                    stream.Name, reason, tookMs, activeIdentifications);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "nomatch", StreamId = stream.Id, StreamName = stream.Name,
                    Confidence = top?.Confidence, Title = top?.Title, Message = reason
                };
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                Interlocked.Increment(ref errors);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                    Message = FormatIdentifyTimeoutMessage(timeoutSec)
                };
            }
            catch (TimeoutException)
            {
                Interlocked.Increment(ref errors);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                    Message = FormatIdentifyTimeoutMessage(timeoutSec)
                };
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref errors);
                parent.logger.LogWarning(ex, "Identification (pipe) failed for {Id}", stream.Id);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// WAV variant of the producer: it checks the file, then queries the library over the whole
        /// capture window from offset 0.
        /// </summary>
        private async Task<MonitorLogEntry?> ProduceLogEntryAsync(string wavPath, DateTime cycleStart, CancellationToken ct, int timeoutSec)
        {
            try
            {
                // The file can disappear between capture and identify, for example through a
                // purge. That case becomes an error row instead of a store exception.
                if (!File.Exists(wavPath))
                {
                    Interlocked.Increment(ref errors);
                    parent.logger.LogWarning("[MONITOR] Capture file vanished before identification: {Path}", wavPath);
                    return new MonitorLogEntry
                    {
                        TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                        Message = "capture file removed before identification: " + Path.GetFileName(wavPath)
                    };
                }
                var idStart = DateTime.UtcNow;
                // The token is passed to the store as well as to WaitAsync, so a timeout both ends
                // the wait and signals the query.
                var response = await parent.store.IdentifyInLibraryWindowAsync(stream.LibraryName, wavPath,
                    windowSec: captureSeconds, startSec: 0.0, thresholdVotes: thresholdVotes, ct: ct).WaitAsync(TimeSpan.FromSeconds(timeoutSec), ct).ConfigureAwait(false);
                var top = response.Matches.FirstOrDefault();
                var idTook = DateTime.UtcNow - idStart;
                var tookMs = (long)idTook.TotalMilliseconds;
                if (tookMs > 120_000)
                    parent.logger.LogWarning(
                        "Slow identification for '{Name}' (library={Lib}): {Ms}ms — reduce MaxParallelIdentificationsPerStream or MaxGlobalParallelIdentifications on RocksDB, or raise BlockCacheBytes",
                        stream.Name, stream.LibraryName ?? "(active)", tookMs);
                else if (tookMs > 30_000)
                    parent.logger.LogWarning(
                        "Slow identification for '{Name}' (library={Lib}): {Ms}ms",
                        stream.Name, stream.LibraryName ?? "(active)", tookMs);
                if (IsMonitorMatch(top, minConfidence, out var reason))
                {
                    Interlocked.Increment(ref matches);
                    var matchTime = cycleStart.ToString("o");
                    lastMatchUtc = matchTime;
                    lastMatchTitle = top!.Title; lastMatchConfidence = top.Confidence;
                    parent.logger.LogDebug("[RESULT] {Name}: MATCH '{Title}' conf={Conf:F3} (id-took={Ms}ms, parallel={P})",
                        stream.Name, top.Title, top.Confidence, tookMs, activeIdentifications);
                    return new MonitorLogEntry
                    {
                        TimeUtc = matchTime, Type = "match", StreamId = stream.Id, StreamName = stream.Name,
                        TrackId = top.TrackId, Title = top.Title, Artist = top.Artist,
                        Confidence = top.Confidence, Score = top.Score,
                        CoverageSeconds = top.TrackCoverageSeconds, QueryLengthSeconds = top.QueryLengthSeconds,
                        TrackMatchAtSeconds = top.TrackMatchStartsAt
                    };
                }
                Interlocked.Increment(ref nomatches);
                IsMonitorMatch(top, minConfidence, out reason);
                parent.logger.LogDebug("[RESULT] {Name}: NOMATCH ({Msg}, id-took={Ms}ms, parallel={P})",
                    stream.Name, reason, tookMs, activeIdentifications);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "nomatch", StreamId = stream.Id, StreamName = stream.Name,
                    Confidence = top?.Confidence, Title = top?.Title, Message = reason
                };
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                Interlocked.Increment(ref errors);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                    Message = FormatIdentifyTimeoutMessage(timeoutSec)
                };
            }
            catch (TimeoutException)
            {
                Interlocked.Increment(ref errors);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                    Message = FormatIdentifyTimeoutMessage(timeoutSec)
                };
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref errors);
                parent.logger.LogWarning(ex, "Identification failed for {Id}", stream.Id);
                return new MonitorLogEntry
                {
                    TimeUtc = cycleStart.ToString("o"), Type = "error", StreamId = stream.Id, StreamName = stream.Name,
                    Message = ex.Message
                };
            }
        }

        private async Task ApplyEpgAsync(MonitorLogEntry e, DateTime atUtc)
        {
            // Cap EPG at 3s — a cold guide must not stall publishing.
            try
            {
                // This local token source shadows the worker's field, so stopping the worker does
                // not cancel the lookup; only the 3 s limit does.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var program = await parent.epg.GetCurrentProgramAsync(stream.Url, atUtc, cts.Token).ConfigureAwait(false);
                // With no program found the entry is published without guide fields.
                if (program is null) return;
                e.EpgChannelId = program.ChannelId;
                e.EpgShowName = program.ShowName;
                // The episode description is preferred, with the episode number used when it is
                // null.
                e.EpgEpisode = program.EpisodeDescription ?? program.EpisodeNum;
                e.EpgGenre = program.Genre;
                // Start and end arrive as Unix epoch milliseconds and are stored as UTC "o"
                // strings.
                if (program.StartEpochMs is long s) e.EpgStartUtc = DateTimeOffset.FromUnixTimeMilliseconds(s).UtcDateTime.ToString("o");
                if (program.EndEpochMs   is long x) e.EpgEndUtc   = DateTimeOffset.FromUnixTimeMilliseconds(x).UtcDateTime.ToString("o");
            }
            catch { /* EPG is best-effort; never fail a cycle on EPG */ }
        }

        /// <summary>Emit a row that came outside the normal identify path (capture-loop faults, skipped slots).
        /// Persists and broadcasts without EPG annotation.</summary>
        private async Task PublishOutOfBandAsync(MonitorLogEntry entry)
        {
            // Same stop filter as queued results, so error rows from capture loops are suppressed
            // after stop.
            if (!ShouldPublishEntry(entry))
                return;
            try
            {
                await LogAndBroadcastAsync(entry).ConfigureAwait(false);
                // Status fields change only when publishing succeeded, and the raw message is
                // shown, unlike PublishResultAsync.
                lastResultType = entry.Type;
                lastResultUtc = entry.TimeUtc;
                lastResultMessage = entry.Message;
            }
            catch (Exception ex)
            {
                parent.logger.LogWarning(ex, "Out-of-band publish failed for {Id}", stream.Id);
            }
        }

        // ------------------------------------------------------------------
        // Log + per-stream sequential publish
        // ------------------------------------------------------------------
        private async Task LogAndBroadcastAsync(MonitorLogEntry e)
        {
            // Ensure Capture Seconds and Query Length Seconds are always filled — the UI and
            // stream-detail charts read these columns. Any path that didn't explicitly set them gets the
            // stream's configured capture window.
            e.CaptureSeconds ??= captureSeconds;
            // Zero or negative query lengths are replaced too, not only null.
            if (e.QueryLengthSeconds is null or <= 0) e.QueryLengthSeconds = captureSeconds;
            // 3x quick retry on transient persistence failures so a momentarily contended repo
            // doesn't silently drop a logged cycle.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                // Up to three inserts, 200 ms then 400 ms apart. After the third failure the error
                // is logged and the row is still broadcast, with Id left unset.
                try { e.Id = parent.repo.InsertLog(e); break; }
                catch (Exception ex)
                {
                    if (attempt >= 3)
                        parent.logger.LogError(ex, "Failed to persist monitor log for {Id} after {Attempts} attempts",
                            stream.Id, attempt);
                    else
                    {
                        parent.logger.LogWarning(ex, "Retry persist monitor log for {Id} (attempt {Attempt})", stream.Id, attempt);
                        await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt)).ConfigureAwait(false);
                    }
                }
            }
            // Broadcast happens after the persist attempts whatever their outcome, so live viewers
            // still see the row.
            parent.Broadcast(e);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Record a few seconds from the stream, resample to <paramref name="targetSampleRate"/>, and
        /// return mono PCM as float32 samples. ffmpeg decodes anything (mp3, aac, opus, ...) and emits
        /// raw signed 16-bit LE samples to stdout with <c>-f s16le</c>, converted here to float.
        /// Returns null samples on any failure; caller should fall back to <see cref="CaptureAsync"/>.
        /// </summary>
        internal async Task<(float[]? Samples, string? ErrorMessage)> CaptureToSamplesAsync(int targetSampleRate, CancellationToken ct)
        {
            // Cancellation and exceptions turn into a null-samples result with a message; nothing
            // is thrown to the caller.
            try
            {
                return await CaptureToSamplesCoreAsync(targetSampleRate, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (null, "capture cancelled");
            }
            catch (Exception ex)
            {
                parent.logger.LogWarning(ex, "Pipe capture threw for {Stream}; falling back to WAV path", stream.Name);
                return (null, "pipe capture error: " + ex.Message);
            }
        }

        private async Task<(bool Ok, string? FetchUrl, string? Error)> ResolveFetchUrlAsync(CancellationToken ct)
        {
            var now = DateTime.UtcNow;
            // A cached URL is reused only when it is still a direct media URL and within the
            // stream's TTL. For local proxy stream URLs it must also be the "/render.m3u8" form.
            if (cachedFetchUrl is not null &&
                YoutubeStreamResolver.IsDirectMediaUrl(cachedFetchUrl) &&
                now - cachedFetchUrlUtc < FetchCacheTtlForStream() &&
                (!StreamQualityRewriter.IsJioTvLocalUrl(stream.Url) || cachedFetchUrl.Contains("/render.m3u8", StringComparison.OrdinalIgnoreCase)))
                return (true, cachedFetchUrl, null);

            // Otherwise the URL is resolved afresh, in audio-only form for YouTube pages.
            var resolved = await StreamFetchUrlBuilder.ResolveAsync(
                stream, parent.JioTvPort, parent.config, parent.logger, ct,
                youtubeAudioOnly: YoutubeStreamResolver.IsYoutubePageUrl(stream.Url)).ConfigureAwait(false);
            // A result that is not direct media clears the cache and returns the resolver's
            // diagnostic, or a default hint, with an empty URL.
            if (!YoutubeStreamResolver.IsDirectMediaUrl(resolved.FetchUrl))
            {
                cachedFetchUrl = null;
                var diag = resolved.Diagnostic ?? (YoutubeStreamResolver.IsYoutubePageUrl(stream.Url)
                    ? "YouTube needs yt-dlp — restart the server so it can auto-install, or set Monitor:YtDlpPath."
                    : "Could not resolve a playable stream URL.");
                return (false, string.Empty, diag);
            }
            cachedFetchUrl = resolved.FetchUrl;
            // Stamped with the time taken before resolving, so the TTL counts from the start of
            // the resolve.
            cachedFetchUrlUtc = now;
            return (true, cachedFetchUrl, null);
        }

        /// <summary>
        /// YouTube page streams use the resolver's TTL for the cached URL; every other stream uses
        /// the fixed 2 minutes.
        /// </summary>
        private TimeSpan FetchCacheTtlForStream() =>
            YoutubeStreamResolver.IsYoutubePageUrl(stream.Url)
                ? YoutubeStreamResolver.ResolveCacheTtl(parent.config, cachedFetchUrl)
                : FetchUrlCacheTtl;

        private async Task PrewarmFetchUrlAsync()
        {
            try
            {
                await ResolveFetchUrlAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                parent.logger.LogDebug(ex, "Fetch URL prewarm failed for {Name}", stream.Name);
            }
        }

        private async Task<bool> TryCaptureIntervalFromRecordingAsync(
            string wavPath, DateTime slotStart, CancellationToken ct)
        {
            // Uses the same segment checks as TryEnqueueRecordingIntervalAsync: the slot must
            // start at or after the active segment's start.
            if (!parent.recordings.TryGetActiveSegmentForMonitor(stream.Id, out var segPath, out var segStartUtc))
                return false;
            if (slotStart < segStartUtc.AddSeconds(-5))
                return false;
            var offset = (slotStart - segStartUtc).TotalSeconds;
            if (offset < 0)
                return false;
            // Cut only once the recording holds the whole window (as ProcessReadyScheduleSlotsAsync waits for ready slots).
            var untilReady = slotStart.AddSeconds(captureSeconds + RecordingSliceReadySeconds) - DateTime.UtcNow;
            if (untilReady > TimeSpan.Zero)
                await Task.Delay(untilReady, ct).ConfigureAwait(false);
            var sampleRate = parent.store.FingerprintSampleRate;
            // Single attempt, without a captureSlots permit. On failure the caller deletes the WAV
            // and falls back to live capture.
            var (ok, err) = await RecordingSegmentAudioReader.ExtractIntervalToWavAsync(
                segPath, wavPath, offset, captureSeconds, sampleRate, parent.ffmpegPath, parent.reaper, parent.logger, ct).ConfigureAwait(false);
            if (!ok)
                parent.logger.LogDebug("[MONITOR] {Name}: recording slice @ {Offset:F0}s failed: {Err}", stream.Name, offset, err);
            return ok;
        }

        private async Task<(float[]? Samples, string? ErrorMessage)> CaptureToSamplesCoreAsync(int targetSampleRate, CancellationToken ct)
        {
            var psi = new ProcessStartInfo
            {
                FileName = parent.ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ffmpeg gets no standard input, and only errors are logged; the reconnect options let
            // it retry dropped connections and HTTP 4xx/5xx responses, waiting at most 4 s between
            // tries.
            psi.ArgumentList.Add("-nostdin");
            psi.ArgumentList.Add("-hide_banner");
            psi.ArgumentList.Add("-loglevel");
            psi.ArgumentList.Add("error");
            psi.ArgumentList.Add("-reconnect");           psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-reconnect_streamed");  psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-reconnect_on_network_error");  psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-reconnect_on_http_error"); psi.ArgumentList.Add("4xx,5xx");
            psi.ArgumentList.Add("-reconnect_delay_max"); psi.ArgumentList.Add("4");
            // Resolved after the base options because the headers depend on the final URL, and
            // ffmpeg input options must come before -i.
            var (ok, fetchUrl, err) = await ResolveFetchUrlAsync(ct).ConfigureAwait(false);
            if (!ok)
                return (null, err);
            StreamFetchUrlBuilder.ApplyFfmpegHeaders(psi.ArgumentList, fetchUrl, stream, parent.JioTvPort, parent.config);
            // rw_timeout is in microseconds, so each network read or write may block for at most
            // 30 s.
            psi.ArgumentList.Add("-rw_timeout"); psi.ArgumentList.Add("30000000");
            psi.ArgumentList.Add("-i");          psi.ArgumentList.Add(fetchUrl);
            // Reads captureSeconds of audio, drops video, downmixes to mono, resamples to the
            // target rate and writes raw 16-bit little-endian PCM to stdout.
            psi.ArgumentList.Add("-t");          psi.ArgumentList.Add(captureSeconds.ToString());
            psi.ArgumentList.Add("-vn");
            psi.ArgumentList.Add("-ac");         psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-ar");         psi.ArgumentList.Add(targetSampleRate.ToString());
            psi.ArgumentList.Add("-acodec");     psi.ArgumentList.Add("pcm_s16le");
            psi.ArgumentList.Add("-f");          psi.ArgumentList.Add("s16le");
            psi.ArgumentList.Add("pipe:1");

            using var proc = new Process { StartInfo = psi };
            try
            {
                proc.Start();
                // Registered with the reaper right after starting; a start failure is logged and
                // returned as the error message.
                parent.reaper.Assign(proc);
            }
            catch (Exception ex)
            {
                parent.logger.LogError(ex, "Failed to start ffmpeg at '{Path}'", parent.ffmpegPath);
                return (null, "failed to start ffmpeg: " + ex.Message);
            }

            // stderr is drained in parallel so a full error pipe cannot stall ffmpeg while stdout
            // is being read.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            // s16le: 2 bytes per frame (mono), so the worst-case buffer is targetSampleRate * seconds * 2.
            var ms = new MemoryStream(Math.Max(64 * 1024, targetSampleRate * 2 * captureSeconds));
            // The kill deadline is capture plus grace. Example: 30 s with the default 60 s grace
            // gives 90 s, after which the read is cancelled and the process tree killed.
            var captureLimit = captureSeconds + parent.CaptureGraceSeconds;
            using var killTimer = new CancellationTokenSource(TimeSpan.FromSeconds(captureLimit));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, killTimer.Token);
            var linkedCancelled = false;
            try
            {
                // stdout is copied to the end and then the exit is awaited, both under the
                // combined cancel-or-deadline token.
                await proc.StandardOutput.BaseStream.CopyToAsync(ms, linked.Token).ConfigureAwait(false);
                await proc.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                linkedCancelled = true;
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
                catch { /* ignore */ }
            }
            catch (Exception readEx)
            {
                linkedCancelled = true;
                parent.logger.LogDebug(readEx, "Pipe read failed for {Stream}", stream.Name);
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
            }

            string? stderr = null;
            try { stderr = await stderrTask.ConfigureAwait(false); } catch { }
            // A cancelled or failed read returns ffmpeg's stderr when it has any, otherwise
            // "capture cancelled".
            if (linkedCancelled)
                return (null, string.IsNullOrWhiteSpace(stderr) ? "capture cancelled" : stderr);
            // Under 1024 bytes is fewer than 512 samples and is treated as failure.
            if (ms.Length < 1024)
            {
                // Pipe output being trivially small is almost always a non-audio error (bad URL,
                // 404, unsupported codec). Return as a failure so the WAV fallback still runs.
                parent.logger.LogWarning("ffmpeg pipe capture produced {Bytes} bytes for {Stream} (exit {Code}): {Err}",
                    ms.Length, stream.Name, proc.ExitCode, stderr?.Trim());
                return (null, string.IsNullOrWhiteSpace(stderr) ? "empty capture" : stderr);
            }

            // Convert s16le PCM → float32 [-1, 1]. One pass over the captured bytes, no extra
            // framework allocations (fingerprint engine accepts a float[] directly).
            var raw = ms.GetBuffer();
            var frames = (int)(ms.Length / 2);
            var samples = new float[frames];
            for (var i = 0; i < frames; i++)
            {
                // Little-endian signed int16.
                short v = (short)(raw[i * 2] | (raw[i * 2 + 1] << 8));
                samples[i] = v / 32768f;
            }
            return (samples, null);
        }

        /// <summary>Pulls <c>captureSeconds</c> of audio from the stream and writes it to a mono PCM WAV file at the fingerprint sample rate.</summary>
        private async Task<(bool Ok, string? ErrorMessage)> CaptureAsync(string outWav, CancellationToken ct)
        {
            // Argument-list style (no -i concatenation injection). -re would real-time throttle, which we
            // deliberately avoid; we WANT to read as fast as the origin serves so captures are tight.
            var psi = new ProcessStartInfo
            {
                FileName = parent.ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-nostdin");
            psi.ArgumentList.Add("-hide_banner");
            psi.ArgumentList.Add("-loglevel");   psi.ArgumentList.Add("error");
            // -y overwrites an existing file, so a retry can reuse the same output path.
            psi.ArgumentList.Add("-y");
            psi.ArgumentList.Add("-reconnect");           psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-reconnect_streamed");  psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-reconnect_on_network_error");  psi.ArgumentList.Add("1");
            psi.ArgumentList.Add("-reconnect_on_http_error"); psi.ArgumentList.Add("4xx,5xx");
            psi.ArgumentList.Add("-reconnect_delay_max"); psi.ArgumentList.Add("4");
            // Resolving can fail without starting ffmpeg; the resolver's message becomes the
            // capture error.
            var (ok, fetchUrl, err) = await ResolveFetchUrlAsync(ct).ConfigureAwait(false);
            if (!ok)
                return (false, err);
            StreamFetchUrlBuilder.ApplyFfmpegHeaders(psi.ArgumentList, fetchUrl, stream, parent.JioTvPort, parent.config);
            psi.ArgumentList.Add("-rw_timeout");          psi.ArgumentList.Add("30000000");
            psi.ArgumentList.Add("-i");          psi.ArgumentList.Add(fetchUrl);
            psi.ArgumentList.Add("-t");          psi.ArgumentList.Add(captureSeconds.ToString());
            psi.ArgumentList.Add("-vn");
            psi.ArgumentList.Add("-ac");         psi.ArgumentList.Add("1");
            // The rate comes from the store, not from a parameter, so WAVs always match the rate
            // identification reads.
            psi.ArgumentList.Add("-ar");         psi.ArgumentList.Add(parent.store.FingerprintSampleRate.ToString());
            psi.ArgumentList.Add("-acodec");     psi.ArgumentList.Add("pcm_s16le");
            // Writes a WAV file at outWav instead of raw PCM on stdout.
            psi.ArgumentList.Add("-f");          psi.ArgumentList.Add("wav");
            psi.ArgumentList.Add(outWav);

            using var proc = new Process { StartInfo = psi };
            try
            {
                proc.Start();
                parent.reaper.Assign(proc);
            }
            catch (Exception ex)
            {
                parent.logger.LogError(ex, "Failed to start ffmpeg at '{Path}'", parent.ffmpegPath);
                return (false, "failed to start ffmpeg: " + ex.Message);
            }

            // stderr is drained in parallel, and only the exit is awaited, because ffmpeg writes
            // the audio straight to the file.
            var stderrTask = proc.StandardError.ReadToEndAsync();
            var captureLimit = captureSeconds + parent.CaptureGraceSeconds;
            using var killTimer = new CancellationTokenSource(TimeSpan.FromSeconds(captureLimit));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, killTimer.Token);
            try
            {
                // Waits for exit under the combined token; past capture plus grace seconds the
                // catch below takes over.
                await proc.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // HLS handoffs can outlast the capture window — never leave a running ffmpeg behind.
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { /* process already gone */ }
                string? killStderr = null;
                try { killStderr = await stderrTask.ConfigureAwait(false); } catch { }
                parent.TryDeleteCaptureWav(outWav);
                var msg = $"capture timed out after {captureLimit}s (HLS/JioTV may need Monitor:CaptureGraceSeconds)";
                return (false, string.IsNullOrWhiteSpace(killStderr) ? msg : msg + ": " + killStderr);
            }

            string? stderr = null;
            try { stderr = await stderrTask.ConfigureAwait(false); } catch { }
            // Anything of 1024 bytes or less counts as failure and is deleted.
            var fileOk = File.Exists(outWav) && new FileInfo(outWav).Length > 1024;
            if (!fileOk) parent.TryDeleteCaptureWav(outWav);
            // A non-zero exit is logged, but a large enough file is still accepted, for example
            // when the stream ended early after writing audio.
            if (proc.ExitCode != 0)
            {
                parent.logger.LogWarning("ffmpeg non-zero exit {Code} for {Stream}: {Err}", proc.ExitCode, stream.Name, stderr?.Trim());
                return (fileOk, fileOk ? null : stderr);
            }
            return (fileOk, fileOk ? null : (string.IsNullOrWhiteSpace(stderr) ? "empty output file" : stderr));
        }

        /// <summary>Turn a capture failure into a user-facing message; non-ffmpeg details are passed through as-is.</summary>
        private static string FormatFfmpegCaptureError(string streamUrl, string? stderr)
        {
            // Details that do not start with "ffmpeg", such as preflight or resolver messages, are
            // returned as they are, cut to 400 characters.
            if (!string.IsNullOrWhiteSpace(stderr) &&
                !stderr.StartsWith("ffmpeg", StringComparison.OrdinalIgnoreCase))
                return stderr.Length > 400 ? stderr[..400] : stderr;
            // Otherwise only the last non-blank stderr line is kept; an empty result gives the
            // generic message with the stream URL.
            var tail = LastLine(stderr);
            if (string.IsNullOrWhiteSpace(tail))
                return "ffmpeg capture failed from " + streamUrl;
            var lower = tail.ToLowerInvariant();
            // YouTube page URLs with open or HTTP errors get a message saying the page must be
            // resolved to a direct stream first.
            if (YoutubeStreamResolver.IsYoutubePageUrl(streamUrl) &&
                (lower.Contains("invalid data") || lower.Contains("403") || lower.Contains("404") ||
                 lower.Contains("unable to open") || lower.Contains("http error") || lower.Contains("error opening input")))
            {
                return "YouTube capture failed — yt-dlp must resolve the live to a direct stream (not the page URL). " +
                       "Restart the server for auto-install, or set Monitor:YtDlpPath. " + tail;
            }
            // Hints are tried in order: 5xx first, then 401, 403 or forbidden, then refused,
            // unresolvable or unopenable connections. Example: a non-YouTube tail "Server returned
            // 403 Forbidden" gets the Referer/User-Agent hint.
            var hint = lower.Contains("5xx") || lower.Contains("server returned 5")
                ? " — JioTV Go error: start/restart JioTV in Streams tab; run jiotv_go login if token expired"
                : lower.Contains("403") || lower.Contains("401") || lower.Contains("forbidden")
                    ? " — CDN may need Referer/User-Agent (Http:JioTvReferer or |Referer= in stream URL)"
                    : lower.Contains("connection refused") || lower.Contains("failed to resolve") || lower.Contains("unable to open")
                        ? " — JioTV Go is not running or wrong port — start JioTV in Streams tab"
                        : "";
            return $"ffmpeg capture failed from {streamUrl}: {tail}{hint}";
        }

        private static string? LastLine(string? s)
        {
            // Blank or whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(s)) return s;
            // Walks lines from the end and returns the first non-blank one, trimmed and cut to 200
            // characters; Trim also removes a trailing carriage return.
            foreach (var line in s.Split('\n', StringSplitOptions.RemoveEmptyEntries).Reverse())
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0) return trimmed.Length > 200 ? trimmed[..200] : trimmed;
            }
            return s.Trim();
        }
    }
}
