/*
 * Records each configured stream to disk by running ffmpeg in a per-stream background worker, and
 * also lists, locates, serves and deletes the files those workers leave behind. RecordingService
 * keeps one RecordingWorker per stream id in a concurrent dictionary, and a per-stream one-slot
 * semaphore keeps start, stop and watchdog restart for the same id from interleaving. Each worker
 * loops: it resolves a fetch URL behind a six-slot gate shared by all workers, builds an ffmpeg
 * segment-muxer command capped at local midnight, waits for ffmpeg to exit, then starts again in a
 * fresh date folder until cancelled. The folder for a stream is either its custom directory or a
 * unique channel-name folder under the base directory. Listing and lookups also look in the older
 * stream-id folder and in a folder named after the raw stream name, and file lookups are accepted
 * only inside the known recording roots.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RensaVel.Server;

/// <summary>
/// Records streams to disk via ffmpeg, with crash-resilient, day-isolated, progressive output.
/// <para>
/// <b>Resilience</b> — every stream runs in its own worker loop. If ffmpeg exits for any reason
/// (network drop, flaky upstream, crash) the loop starts it again, so a recording survives
/// arbitrarily many interruptions as long as it isn't explicitly stopped.
/// </para>
/// <para>
/// <b>Progressive 24-hour structure</b> — each loop iteration records into a <i>date-named</i>
/// subfolder (<c>&lt;channel&gt;/dd-MM-yyyy/</c>) and caps the ffmpeg run at the local midnight via
/// <c>-t</c>. When the day rolls over the ffmpeg process exits cleanly and the loop starts a
/// fresh one under a new date folder, so output is organised into one folder per day.
/// </para>
/// </summary>
public sealed class RecordingService : IAsyncDisposable
{
    /// <summary>
    /// Source of stream entries; ListStreams is read again on every folder-name, root and listing
    /// call, so results follow the repository's current contents.
    /// </summary>
    private readonly MonitorRepository repo;
    private readonly ILogger<RecordingService> logger;
    private readonly ChildProcessReaper reaper;
    private readonly JioTvService jiotv;
    /// <summary>
    /// Keyed by stream id, one worker per id. Finished workers stay here, still reported by
    /// GetStatuses, until ClearFinished, a later StartAsync, the watchdog or DeleteAllAsync removes
    /// them.
    /// </summary>
    private readonly ConcurrentDictionary<string, RecordingWorker> workers = new();
    /// <summary>
    /// Created on demand by GetOrAdd, one SemaphoreSlim(1,1) per stream id. StartAsync, StopAsync
    /// and RestartDeadWorkers each hold it while they change that id's entry in workers.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> streamLifecycleLocks = new();
    /// <summary>Allow a few concurrent JioTV/YouTube variant probes but avoid thundering herds.</summary>
    private readonly SemaphoreSlim variantResolveSlots = new(6, 6);
    /// <summary>
    /// Taken from Monitor:FfmpegPath; without that setting the bare name "ffmpeg" is passed as the
    /// process file name.
    /// </summary>
    private readonly string ffmpegPath;
    private readonly RecordingDirectorySettings recordingPaths;
    /// <summary>
    /// Internal so the nested worker can hand it to the URL builders, the preflight and the variant
    /// resolver.
    /// </summary>
    internal readonly IConfiguration config;

    public RecordingService(MonitorRepository repo, IConfiguration cfg, ILogger<RecordingService> logger,
        ChildProcessReaper reaper, JioTvService jiotv, RecordingDirectorySettings recordingPaths)
    {
        this.repo = repo;
        this.logger = logger;
        this.reaper = reaper;
        this.jiotv = jiotv;
        this.config = cfg;
        this.recordingPaths = recordingPaths;
        ffmpegPath = cfg["Monitor:FfmpegPath"] ?? "ffmpeg";
        // BaseDirectory is recomputed on every access; creating it here means the default folder
        // exists before the first listing or migration runs.
        Directory.CreateDirectory(BaseDirectory);
        logger.LogInformation("Recording default folder: {Dir}", BaseDirectory);
    }

    /// <summary>Effective default folder for auto layout and UI badges (matches auto-folder fallback).</summary>
    public string BaseDirectory => recordingPaths.LoadBaseDirectory();

    public RecordingDirectoryInfo GetDirectoryInfo() => recordingPaths.GetInfo();

    public (bool Ok, string Message, string Effective, string? Error) TrySetDefaultDirectory(string? directory) =>
        recordingPaths.TrySaveDefaultDirectory(directory);

    /// <summary>
    /// Same result the workers write to: the custom folder if one applies, otherwise the auto
    /// channel folder under BaseDirectory.
    /// </summary>
    public string ResolveEffectivePathForStream(StreamEntry stream) => ResolveStreamRecordingRoot(stream);

    /// <summary>Port for <c>jiotv://</c> URLs (matches <see cref="JioTvService.Port"/>).</summary>
    internal int JioTvPort => jiotv?.Port ?? 0;

    /// <summary>
    /// Returns null when the input is acceptable or blank (blank means no custom folder), otherwise
    /// a user-facing message. Any occurrence of "..", not only a parent segment, is rejected, so
    /// "a..b" fails as well.
    /// </summary>
    public static string? ValidateRecordingDirectoryInput(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var trimmed = path.Trim();
        if (trimmed.Contains("..", StringComparison.Ordinal))
            return "Recording folder must not contain '..'.";
        if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return "Recording folder contains invalid path characters.";

        try
        {
            // Called only to see whether it throws; a relative input is tested against the
            // application folder, the same base TryGetCustomRecordingRoot uses, and the resulting
            // path is discarded.
            Path.GetFullPath(Path.IsPathRooted(trimmed)
                ? trimmed
                : Path.Combine(AppContext.BaseDirectory, trimmed));
        }
        catch (Exception ex)
        {
            return "Recording folder is not a valid path: " + ex.Message;
        }
        return null;
    }

    // ---- per-stream folder layout ------------------------------------------

    /// <summary>
    /// Where recordings for this stream are written. Auto-created layout uses the stream's
    /// channel name (e.g. <c>Home</c>), not the opaque stream id.
    /// </summary>
    public string ResolveStreamRecordingRoot(StreamEntry stream)
    {
        // A usable custom directory wins; otherwise the folder is derived from the channel name,
        // never from the stream id.
        if (TryGetCustomRecordingRoot(stream, out var custom))
            return custom;
        return Path.Combine(BaseDirectory, BuildAutoChannelFolderName(stream, excludeStreamId: null));
    }

    /// <summary>
    /// Returns false for a blank directory or one that only names the stream's own id, so those
    /// streams fall back to the auto layout. A relative value is resolved under
    /// AppContext.BaseDirectory (the application folder), not under the recordings BaseDirectory.
    /// </summary>
    private bool TryGetCustomRecordingRoot(StreamEntry stream, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(stream.RecordingDirectory))
            return false;

        var trimmed = stream.RecordingDirectory.Trim();
        if (IsLegacyStreamIdRecordingPath(stream, trimmed))
            return false;

        fullPath = Path.GetFullPath(Path.IsPathRooted(trimmed)
            ? trimmed
            : Path.Combine(AppContext.BaseDirectory, trimmed));
        return true;
    }

    /// <summary>True when the saved path is just the old UUID folder (not a real user-chosen location).</summary>
    private static bool IsLegacyStreamIdRecordingPath(StreamEntry stream, string trimmed)
    {
        // Three matches count as legacy: the whole value is the id, the last path segment is the
        // id (e.g. "D:\Rec\<id>\" after trailing separators are trimmed), or the whole value
        // parses as a GUID or 32 hex digits.
        if (string.Equals(trimmed, stream.Id, StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(Path.GetFileName(trimmed.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), stream.Id, StringComparison.OrdinalIgnoreCase))
            return true;
        return LooksLikeOpaqueId(trimmed, stream.Id);
    }

    /// <summary>Human channel label for folders, file names, and the Recordings list.</summary>
    internal string ResolveChannelDisplayName(StreamEntry stream)
    {
        // Preference order: the trimmed Name unless it is blank or looks like an id, then a label
        // pulled from the URL, then the literal "Channel".
        var n = stream.Name?.Trim();
        if (!string.IsNullOrEmpty(n) && !LooksLikeOpaqueId(n, stream.Id))
            return n;

        var fromUrl = TryLabelFromUrl(stream.Url);
        if (!string.IsNullOrEmpty(fromUrl))
            return fromUrl;

        return "Channel";
    }

    /// <summary>Rename legacy <c>Recordings/&lt;streamId&gt;/</c> folders to <c>Recordings/&lt;Channel&gt;/</c>.</summary>
    public void MigrateAllLegacyRecordingFolders()
    {
        // Runs the same per-stream move that StartAsync performs, for every stream in the
        // repository.
        foreach (var stream in repo.ListStreams())
            TryMigrateLegacyRecordingFolder(stream);
    }

    /// <summary>
    /// Unique folder name under <see cref="BaseDirectory"/>: <c>Home</c>, then <c>Home (2)</c>, …
    /// </summary>
    internal string BuildAutoChannelFolderName(StreamEntry stream, string? excludeStreamId)
    {
        // Streams whose sanitized display names match share a base folder; their ids are sorted
        // case-insensitively and the position of this stream picks the suffix. Example: three
        // streams named "Home" with ids a, b, c get "Home", "Home (2)" and "Home (3)". Adding or
        // removing a same-named stream with a lower id shifts the suffixes of the others.
        var baseFolder = SafeName(ResolveChannelDisplayName(stream), "channel");
        var sameBase = repo.ListStreams()
            .Where(s => string.Equals(SafeName(ResolveChannelDisplayName(s), "channel"), baseFolder,
                StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Id)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var index = sameBase.FindIndex(id =>
            string.Equals(id, stream.Id, StringComparison.OrdinalIgnoreCase));
        // A stream not found in the repository gets the plain base name, the same as the first in
        // sort order.
        if (index < 0)
            return baseFolder;
        if (index == 0)
            return baseFolder;

        return $"{baseFolder} ({index + 1})";
    }

    /// <summary>
    /// Treats blank text, the stream's own id, anything Guid.TryParse accepts, and exactly 32 hex
    /// digits as an opaque id rather than a readable label.
    /// </summary>
    private static bool LooksLikeOpaqueId(string text, string? streamId = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;
        var t = text.Trim();
        if (streamId != null && string.Equals(t, streamId, StringComparison.OrdinalIgnoreCase))
            return true;
        if (Guid.TryParse(t, out _))
            return true;
        if (t.Length == 32 && t.All(Uri.IsHexDigit))
            return true;
        return false;
    }

    private static string? TryLabelFromUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return null;

        var query = uri.Query;
        if (query.Length > 1)
        {
            foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                // Skips pairs with no '=' and pairs with an empty key.
                if (eq <= 0)
                    continue;
                var key = Uri.UnescapeDataString(pair[..eq]);
                var val = Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
                if (val.Length == 0)
                    continue;
                if (key.Equals("channel", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("channelname", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("name", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("title", StringComparison.OrdinalIgnoreCase))
                {
                    if (!LooksLikeOpaqueId(val))
                        return val;
                }
            }
        }

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = segments.Length - 1; i >= 0; i--)
        {
            var seg = Uri.UnescapeDataString(segments[i]).Trim();
            // The playlist extension is removed before the length and technical checks, so
            // "Channel.m3u8" still yields "Channel".
            if (seg.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                seg = seg[..^".m3u8".Length];
            // Single-character segments are too short to be a useful label.
            if (seg.Length < 2)
                continue;
            if (LooksLikeOpaqueId(seg))
                continue;
            if (IsTechnicalUrlSegment(seg))
                continue;
            // Underscores become spaces, so "Star_Sports" reads as "Star Sports" in folder names
            // and the UI.
            return seg.Replace('_', ' ');
        }

        return null;
    }

    /// <summary>
    /// Manifest files (.m3u8, .mpd) and generic path words say nothing about the channel and are
    /// skipped as labels.
    /// </summary>
    private static bool IsTechnicalUrlSegment(string seg)
    {
        if (seg.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
            || seg.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase))
            return true;
        return seg.Equals("playlist", StringComparison.OrdinalIgnoreCase)
            || seg.Equals("master", StringComparison.OrdinalIgnoreCase)
            || seg.Equals("live", StringComparison.OrdinalIgnoreCase)
            || seg.Equals("stream", StringComparison.OrdinalIgnoreCase)
            || seg.Equals("hls", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Auto layout: move old GUID folder to channel folder on Start and at API startup.</summary>
    private void TryMigrateLegacyRecordingFolder(StreamEntry stream)
    {
        // Only streams on the auto layout are migrated; a custom folder is left alone.
        if (TryGetCustomRecordingRoot(stream, out _))
            return;
        var newRoot = BuildAutoChannelFolderName(stream, excludeStreamId: stream.Id);
        var dest = Path.Combine(BaseDirectory, newRoot);
        var legacy = Path.Combine(BaseDirectory, stream.Id);
        // Nothing to do unless a folder named after the raw stream id exists under BaseDirectory.
        if (!Directory.Exists(legacy))
            return;
        try
        {
            if (string.Equals(Path.GetFullPath(legacy), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                return;
            // An existing destination is never merged into: the legacy folder stays where it is,
            // and new recordings go to the destination.
            if (Directory.Exists(dest))
                return;
            // Directory.Move fails on locked files or across volumes; the catch below logs this
            // and lets recording continue into the new folder.
            Directory.Move(legacy, dest);
            logger.LogInformation("Recording folder renamed from stream id to channel name: {Old} → {New} ({Channel})",
                stream.Id, newRoot, ResolveChannelDisplayName(stream));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not rename recording folder {Legacy} → {Channel}; new files will use {New}",
                legacy, newRoot, dest);
        }
    }

    /// <summary>Filename prefix inside the channel folder (no stream id — that lives on the folder path).</summary>
    internal string RecordingFileNamePrefix(StreamEntry stream, string channelRootFolder)
    {
        // Uses the leaf of the channel folder, so "D:\Rec\Home (2)\" gives "Home (2)" and files
        // match their folder even for custom roots.
        var folderLeaf = Path.GetFileName(channelRootFolder.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(folderLeaf))
            folderLeaf = SafeName(ResolveChannelDisplayName(stream), "channel");
        // The prefix is placed inside an ffmpeg strftime pattern, where '%' starts a format code;
        // doubling it keeps a literal percent sign.
        return folderLeaf.Replace("%", "%%");
    }

    /// <summary>
    /// Yields the base directory first, then each stream's root once by full path. The sequence is
    /// lazy, so each enumeration reflects the current repository. It serves as the allow-list for
    /// file lookups and as the scope of DeleteAllAsync.
    /// </summary>
    private IEnumerable<string> EnumerateRecordingRoots()
    {
        var baseDir = BaseDirectory;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(baseDir),
        };
        yield return baseDir;
        foreach (var stream in repo.ListStreams())
        {
            var root = ResolveStreamRecordingRoot(stream);
            var full = Path.GetFullPath(root);
            if (seen.Add(full))
                yield return full;
        }
    }

    /// <summary>
    /// Replaces invalid and reserved filename characters with '_', turns whitespace into spaces,
    /// collapses runs, trims, and strips trailing dots. Example: "a:b?." becomes "a_b_." and then
    /// "a_b_". A name left empty falls back to the given fallback.
    /// </summary>
    public static string SafeName(string? name, string fallback = "stream")
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        var chars = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (chars.Contains(c) || c == '/' || c == '\\' || c == ':' || c == '*'
                || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
            {
                sb.Append('_');
            }
            else if (char.IsWhiteSpace(c))
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(c);
            }
        }

        var cleaned = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
        var upper = cleaned.ToUpperInvariant();
        // Whole-name Windows device names get a leading underscore, so "con" becomes "_con" and
        // "COM3" becomes "_COM3".
        if (upper is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(upper, @"^(COM|LPT)[1-9]$"))
            cleaned = "_" + cleaned;
        return !string.IsNullOrWhiteSpace(cleaned) ? cleaned : fallback;
    }

    /// <summary>
    /// Each snapshot enumerates the worker's current day folder on disk, so this does file-system
    /// work for every worker.
    /// </summary>
    public IEnumerable<RecordingStatus> GetStatuses()
        => workers.Values.Select(w => w.Snapshot());

    public RecordingStatus? GetStatus(string streamId)
        => workers.TryGetValue(streamId, out var w) ? w.Snapshot() : null;

    /// <summary>
    /// Live worker writes <c>%d-%m-%Y %H-%M-%S.mp4</c> — expose the segment being written for HTTP Range preview.
    /// </summary>
    public bool TryGetActiveSegmentPath(string streamId, out string fullPath)
    {
        // Only an active worker with a current segment of at least 4 KiB is offered for Range
        // preview.
        fullPath = string.Empty;
        if (!workers.TryGetValue(streamId, out var w) || !w.IsActive)
            return false;
        return w.TryGetCurrentSegmentFullPath(out fullPath);
    }

    /// <summary>
    /// Full on-disk path and ffmpeg segment start (local-aligned UTC) for the highlight monitor.
    /// </summary>
    public bool TryGetActiveSegmentForMonitor(string streamId, out string fullPath, out DateTime segmentStartUtc)
    {
        fullPath = string.Empty;
        segmentStartUtc = default;
        // Same gate as the preview path; the worker adds the segment start time.
        if (!workers.TryGetValue(streamId, out var w) || !w.IsActive)
            return false;
        return w.TryGetActiveSegmentForMonitor(out fullPath, out segmentStartUtc);
    }

    /// <summary>
    /// GetOrAdd may create a spare semaphore under contention, but every caller receives the single
    /// instance that was stored.
    /// </summary>
    private SemaphoreSlim LifecycleLockFor(string streamId) =>
        streamLifecycleLocks.GetOrAdd(streamId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Synchronous wrapper that blocks the calling thread until the lifecycle lock is held and the
    /// worker has started.
    /// </summary>
    public RecordingStatus Start(StreamEntry stream, int segmentSeconds)
        => StartAsync(stream, segmentSeconds).GetAwaiter().GetResult();

    /// <summary>
    /// Returns the existing snapshot when a live worker is already recording; otherwise replaces
    /// any finished or faulted entry with a new worker.
    /// </summary>
    public async Task<RecordingStatus> StartAsync(StreamEntry stream, int segmentSeconds)
    {
        var gate = LifecycleLockFor(stream.Id);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (workers.TryGetValue(stream.Id, out var existing) && existing.IsActive)
                return existing.Snapshot();
            // Replace a dead worker but stop the old one first (prevents double ffmpeg for one stream).
            if (workers.TryRemove(stream.Id, out var stale))
                await stale.StopAsync().ConfigureAwait(false);
            // Runs before the worker starts so the first pass writes into the moved folder; if the
            // worker created the channel folder first, the destination would exist and the
            // migration would be skipped.
            TryMigrateLegacyRecordingFolder(stream);
            var worker = new RecordingWorker(stream, segmentSeconds, this);
            // Registered before Start, so status calls see the worker as soon as its loop begins.
            workers[stream.Id] = worker;
            worker.Start();
            return worker.Snapshot();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns false when no worker is registered for the id; otherwise removes it and waits for
    /// its ffmpeg and loop to finish.
    /// </summary>
    public async Task<bool> StopAsync(string streamId)
    {
        var gate = LifecycleLockFor(streamId);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!workers.TryRemove(streamId, out var w)) return false;
            await w.StopAsync().ConfigureAwait(false);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Stops workers one after another without taking the per-stream locks, and leaves them in the
    /// dictionary, where they report as inactive.
    /// </summary>
    public async Task StopAllAsync()
    {
        foreach (var w in workers.Values)
            await w.StopAsync();
    }

    /// <summary>
    /// Watchdog scan: restart any recording worker whose loop faulted or exited unexpectedly.
    /// Normal stops go through <see cref="StopAsync"/> (which cancels first), so a dead loop that
    /// is NOT cancelled is genuinely unexpected. Returns how many workers were restarted.
    /// </summary>
    public int RestartDeadWorkers()
    {
        var restarted = 0;
        foreach (var kv in workers.ToArray())
        {
            var worker = kv.Value;
            if (!worker.NeedsRestart) continue;

            var gate = LifecycleLockFor(kv.Key);
            gate.Wait();
            try
            {
                // The pair overload removes only if the key still maps to this same worker
                // instance.
                if (!workers.TryRemove(kv)) continue;  // under the lock: a stop or start that came first wins
                // Cancels the dead worker's token and disposes any leftover process; errors are
                // ignored because the worker is being replaced anyway.
                try { worker.StopAsync().GetAwaiter().GetResult(); } catch { }

                // The new worker keeps the stream entry and clamped segment length of the dead
                // one, so settings changed since then are not picked up here.
                var fresh = new RecordingWorker(worker.Stream, worker.SegmentSeconds, this);
                if (!workers.TryAdd(kv.Key, fresh))
                {
                    logger.LogWarning("[WATCHDOG] Could not register restarted recorder for '{Name}'.", worker.Stream.Name);
                    continue;
                }
                fresh.Start();
                logger.LogWarning("[WATCHDOG] Recording thread died for '{Name}' — auto-restarted.", worker.Stream.Name);
                restarted++;
            }
            finally
            {
                gate.Release();
            }
        }
        return restarted;
    }

    /// <summary>Remove workers that have finished (clears the finished list). Returns the count removed.</summary>
    public int ClearFinished()
    {
        // Removes every inactive worker, including ones stopped by StopAllAsync; the concurrent
        // dictionary allows removing entries during the enumeration.
        var removed = 0;
        foreach (var kv in workers)
            if (!kv.Value.IsActive && workers.TryRemove(kv.Key, out _))
                removed++;
        return removed;
    }

    /// <summary>
    /// Lazy: directories are read while the caller enumerates, one stream at a time.
    /// </summary>
    public IEnumerable<RecordingFile> ListFiles()
    {
        foreach (var stream in repo.ListStreams())
        foreach (var file in ListFilesForStream(stream))
            yield return file;
    }

    /// <summary>
    /// Yields the current root even if it doesn't exist yet, then the legacy stream-id folder and
    /// the raw-name folder only if they exist. The local Add returns an empty string for a full
    /// path already seen, so each folder appears once.
    /// </summary>
    private IEnumerable<string> RecordingRootsForStream(StreamEntry stream)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string Add(string root)
        {
            var full = Path.GetFullPath(root);
            return seen.Add(full) ? full : string.Empty;
        }

        {
            var root = Add(ResolveStreamRecordingRoot(stream));
            if (root.Length > 0)
                yield return root;
        }

        {
            var oldLayout = Add(Path.Combine(BaseDirectory, stream.Id));
            if (oldLayout.Length > 0 && Directory.Exists(oldLayout))
                yield return oldLayout;
        }

        {
            // Uses SafeName of the raw Name, which can differ from the auto folder, e.g. "Home"
            // when the auto folder is "Home (2)".
            var nameLayout = Add(Path.Combine(BaseDirectory, SafeName(stream.Name, "channel")));
            if (nameLayout.Length > 0 && Directory.Exists(nameLayout))
                yield return nameLayout;
        }
    }

    /// <summary>
    /// Every subfolder of a root is treated as a date folder, and only files directly inside it are
    /// listed. The URL carries the stream id rather than the folder, and ResolveFilePath maps it
    /// back to disk.
    /// </summary>
    private IEnumerable<RecordingFile> ListFilesForStream(StreamEntry stream)
    {
        var displayName = ResolveChannelDisplayName(stream);
        foreach (var streamDir in RecordingRootsForStream(stream))
        {
            if (!Directory.Exists(streamDir)) continue;
            foreach (var dateDir in Directory.EnumerateDirectories(streamDir))
            {
                var date = Path.GetFileName(dateDir);
                if (string.IsNullOrEmpty(date)) continue;
                foreach (var filePath in Directory.EnumerateFiles(dateDir))
                {
                    var fi = new FileInfo(filePath);
                    var fileName = Path.GetFileName(filePath);
                    if (string.IsNullOrEmpty(fileName)) continue;
                    yield return new RecordingFile(
                        stream.Id,
                        displayName,
                        date,
                        fileName,
                        fi.Length,
                        fi.CreationTimeUtc.ToString("o"),
                        fi.LastWriteTimeUtc.ToString("o"),
                        $"/api/recording/file/{Uri.EscapeDataString(stream.Id)}/{Uri.EscapeDataString(date)}/{Uri.EscapeDataString(fileName)}");
                }
            }
        }
    }

    /// <summary>
    /// Returns a full path only for an existing file inside an allowed recording root, or null. Any
    /// "..", an unknown stream id, or no existing candidate gives null.
    /// </summary>
    public string? ResolveFilePath(string streamId, string date, string file)
    {
        if (streamId.Contains("..") || date.Contains("..") || file.Contains(".."))
            return null;

        var stream = repo.GetStream(streamId);
        if (stream == null)
            return null;

        // The auto channel folder is tried even when a custom root applies, so files from before a
        // custom folder was set are still found.
        var candidates = new List<string>
        {
            Path.Combine(ResolveStreamRecordingRoot(stream), date, file),
            Path.Combine(BaseDirectory, BuildAutoChannelFolderName(stream, excludeStreamId: stream.Id), date, file),
        };
        var oldLayout = Path.Combine(BaseDirectory, streamId, date, file);
        // The duplicate checks compare the combined strings before normalization.
        if (!candidates.Contains(oldLayout, StringComparer.OrdinalIgnoreCase))
            candidates.Add(oldLayout);
        var byName = Path.Combine(BaseDirectory, SafeName(stream.Name, "channel"), date, file);
        if (!candidates.Contains(byName, StringComparer.OrdinalIgnoreCase))
            candidates.Add(byName);

        foreach (var candidate in candidates)
        {
            try
            {
                var full = Path.GetFullPath(candidate);
                // A rooted date or file value makes Path.Combine discard the earlier parts; this
                // root check keeps such results from being returned when they fall outside every
                // recording root.
                if (!IsUnderAllowedRecordingRoot(full)) continue;
                if (File.Exists(full))
                    return full;
            }
            catch { /* ignore */ }
        }

        return null;
    }

    /// <summary>
    /// True when the path equals a root or starts with a root followed by a separator. The
    /// separator keeps "D:\Rec2\x" from matching the root "D:\Rec". Comparison ignores case.
    /// </summary>
    private bool IsUnderAllowedRecordingRoot(string fullPath)
    {
        foreach (var root in EnumerateRecordingRoots())
        {
            try
            {
                var normalized = Path.GetFullPath(root);
                if (fullPath.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullPath, normalized, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { /* ignore */ }
        }
        return false;
    }

    /// <summary>
    /// Returns false when the path can't be resolved or the delete throws, e.g. a file ffmpeg is
    /// still writing.
    /// </summary>
    public bool DeleteFile(string streamId, string date, string file)
    {
        var path = ResolveFilePath(streamId, date, file);
        if (path == null) return false;
        try
        {
            File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Stops every worker first so ffmpeg releases its files, then empties the dictionary. Every
    /// file under every root is deleted, including all files under custom folders and the base
    /// directory. Sizes are read before deleting, and the counts include only files that were
    /// actually removed.
    /// </summary>
    public async Task<(int deleted, long freedBytes)> DeleteAllAsync()
    {
        await StopAllAsync();
        workers.Clear();
        var deleted = 0;
        long freed = 0;
        try
        {
            foreach (var root in EnumerateRecordingRoots())
            {
                if (!Directory.Exists(root)) continue;

                foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var size = new FileInfo(f).Length;
                        File.Delete(f);
                        deleted++;
                        freed += size;
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Failed to delete recording file {File}", f);
                    }
                }

                // Longest paths first puts child folders before their parents, so emptied children
                // let the parent become empty too. The roots themselves are kept.
                foreach (var d in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                                            .OrderByDescending(p => p.Length))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(d).Any())
                            Directory.Delete(d);
                    }
                    catch { /* ignore */ }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "DeleteAllAsync encountered an error while purging recording folders.");
        }
        return (deleted, freed);
    }

    /// <summary>
    /// Resolve the recording segment that contains the given UTC instant — used by the highlight
    /// monitor to line up a detected broken-video/silence window with a concrete file.
    /// </summary>
    public RecordingFile? FindFileForTimestamp(string streamId, string? streamName, DateTime utc)
    {
        var stream = repo.GetStream(streamId);
        var local = utc.ToLocalTime();
        var date = local.ToString("dd-MM-yyyy");
        var dirs = new List<string>();
        if (stream != null)
        {
            foreach (var root in RecordingRootsForStream(stream))
            {
                if (!dirs.Contains(root, StringComparer.OrdinalIgnoreCase))
                    dirs.Add(root);
            }
        }
        else
        {
            foreach (var folder in LegacyFolderCandidates(streamId, streamName))
            {
                var p = Path.Combine(BaseDirectory, folder);
                if (!dirs.Contains(p, StringComparer.OrdinalIgnoreCase))
                    dirs.Add(p);
            }
        }

        foreach (var parent in dirs)
        {
            var dir = Path.Combine(parent, date);
            var inDate = TryFindSegmentInDateDir(streamId, stream, streamName, date, dir, utc);
            if (inDate != null)
                return inDate;
        }

        // Falls back to the live segment when the instant is no earlier than 2 s before its start
        // and no later than 10 s after now.
        if (stream != null && TryGetActiveSegmentForMonitor(streamId, out var activePath, out var activeStartUtc)
            && utc >= activeStartUtc.AddSeconds(-2))
        {
            var now = DateTime.UtcNow;
            if (utc <= now.AddSeconds(10))
            {
                try
                {
                    var fi = new FileInfo(activePath);
                    if (fi.Exists)
                        return BuildRecordingFile(streamId, stream, streamName, date, fi, activeStartUtc);
                }
                catch { /* ignore */ }
            }
        }

        return null;
    }

    /// <summary>
    /// Candidate folder names in order: the auto channel folder (when the stream exists), the
    /// sanitized stream name unless it looks like an id, then the raw stream id.
    /// </summary>
    private List<string> LegacyFolderCandidates(string streamId, string? streamName)
    {
        var folders = new List<string>();
        var stream = repo.GetStream(streamId);
        if (stream != null)
            folders.Add(BuildAutoChannelFolderName(stream, excludeStreamId: streamId));
        if (!string.IsNullOrWhiteSpace(streamName) && !LooksLikeOpaqueId(streamName, streamId))
        {
            var byName = SafeName(streamName, "channel");
            if (!folders.Contains(byName, StringComparer.OrdinalIgnoreCase))
                folders.Add(byName);
        }
        if (!string.IsNullOrWhiteSpace(streamId) && !folders.Contains(streamId, StringComparer.OrdinalIgnoreCase))
            folders.Add(streamId);
        return folders;
    }

    /// <summary>
    /// The name-encoded start is preferred; the file creation time is used when the name doesn't
    /// parse.
    /// </summary>
    private static DateTime SegmentStartUtc(FileInfo fi)
    {
        if (RecordingService.RecordingWorker.TryParseSegmentStartUtc(fi.Name, out var parsed))
            return parsed;
        return fi.CreationTimeUtc;
    }

    /// <summary>
    /// Files are sorted by start time. Each one is taken to run until the next file's start, or
    /// until now for the last, extended to its last write time if that is later, plus 5 s of slack.
    /// The first file whose window contains the instant is returned.
    /// </summary>
    private RecordingFile? TryFindSegmentInDateDir(string streamId, StreamEntry? stream, string? streamName,
        string date, string dir, DateTime utc)
    {
        if (!Directory.Exists(dir))
            return null;

        var files = Directory.EnumerateFiles(dir)
            .Select(f => new FileInfo(f))
            .Select(fi => (fi, start: SegmentStartUtc(fi)))
            .OrderBy(x => x.start)
            .ToList();

        for (var i = 0; i < files.Count; i++)
        {
            var (fi, start) = files[i];
            var end = i + 1 < files.Count ? files[i + 1].start : DateTime.UtcNow;
            var lastWrite = fi.LastWriteTimeUtc;
            if (lastWrite > end)
                end = lastWrite;

            // Example: files starting 10:00:00 and 10:05:00 with the first last written at
            // 10:04:59; an instant at 10:05:03 is within 10:05:00 + 5 s, so the first file is
            // returned even though the second had begun.
            if (utc >= start && utc <= end.AddSeconds(5))
                return BuildRecordingFile(streamId, stream, streamName, date, fi, start);
        }

        return null;
    }

    /// <summary>
    /// The label comes from the stream's display name when the stream exists, otherwise from a
    /// readable name, otherwise from the id. The created field carries the segment start rather
    /// than the file creation time.
    /// </summary>
    private RecordingFile BuildRecordingFile(string streamId, StreamEntry? stream, string? streamName,
        string date, FileInfo fi, DateTime segmentStartUtc)
    {
        var label = stream != null ? ResolveChannelDisplayName(stream)
            : !string.IsNullOrWhiteSpace(streamName) && !LooksLikeOpaqueId(streamName, streamId)
                ? streamName!.Trim()
                : streamId;
        return new RecordingFile(
            streamId,
            label,
            date,
            fi.Name,
            fi.Length,
            segmentStartUtc.ToString("o"),
            fi.LastWriteTimeUtc.ToString("o"),
            $"/api/recording/file/{Uri.EscapeDataString(streamId)}/{date}/{Uri.EscapeDataString(fi.Name)}");
    }

    /// <summary>
    /// Disposal stops all workers but leaves them in the dictionary.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAllAsync();
    }

    // =======================================================================

    /// <summary>
    /// One per recording. Owns the retry loop, the current ffmpeg process and the daily rollover.
    /// </summary>
    private sealed class RecordingWorker
    {
        /// <summary>
        /// Entry captured when the worker was created; later edits to the stream take effect only
        /// through a new worker.
        /// </summary>
        private readonly StreamEntry stream;
        private readonly int segmentSeconds;
        private readonly RecordingService parent;
        /// <summary>
        /// Cancelled only by StopAsync; NeedsRestart reads it to tell a requested stop from a loop
        /// that ended by itself.
        /// </summary>
        private readonly CancellationTokenSource cts = new();

        /// <summary>
        /// The ffmpeg process of the current pass, replaced at each rollover and read by StopAsync
        /// from another thread.
        /// </summary>
        private Process? proc;
        private Task? loopTask;
        private DateTime startedUtc;
        /// <summary>
        /// File name only, set from ffmpeg's stderr on a background thread whenever the segment
        /// muxer opens a new file.
        /// </summary>
        private string? currentFile;
        /// <summary>Start of <see cref="currentFile"/> parsed from its name (as UTC).</summary>
        private DateTime currentSegmentStartUtc;
        private string outputDir = string.Empty;
        /// <summary>Last HLS variant we selected (for UI diagnostics).</summary>
        private string? lastVariantInfo;
        private DateTime lastVariantProbeUtc;

        public RecordingWorker(StreamEntry stream, int segmentSeconds, RecordingService parent)
        {
            this.stream = stream;
            // Example: 30 becomes 60 and 10000 becomes 7200, so ffmpeg never gets a segment time
            // outside 60–7200 s.
            this.segmentSeconds = Math.Clamp(segmentSeconds, 60, 7200);
            this.parent = parent;
        }

        /// <summary>
        /// False before Start (no task yet) and once the loop has finished, faulted or been
        /// cancelled.
        /// </summary>
        public bool IsActive => loopTask is { IsCompleted: false };

        /// <summary>
        /// True when the segment ffmpeg is currently writing exists and holds at least 4 KiB.
        /// Returns the filename-based path for Range + monitor probe.
        /// </summary>
        internal bool TryGetCurrentSegmentFullPath(out string fullPath)
        {
            fullPath = string.Empty;
            if (string.IsNullOrEmpty(currentFile) || string.IsNullOrEmpty(outputDir))
                return false;
            fullPath = Path.Combine(outputDir, currentFile);
            if (!File.Exists(fullPath))
                return false;
            try
            {
                // Under 4 KiB the segment is treated as not yet usable, and callers get false.
                if (new FileInfo(fullPath).Length < 4096)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal bool TryGetActiveSegmentForMonitor(out string fullPath, out DateTime segmentStartUtc)
        {
            fullPath = string.Empty;
            segmentStartUtc = default;
            if (!TryGetCurrentSegmentFullPath(out fullPath))
                return false;
            // Falls back to the loop start time when no segment start has been recorded.
            segmentStartUtc = currentSegmentStartUtc != default
                ? currentSegmentStartUtc
                : startedUtc;
            return segmentStartUtc != default;
        }

        /// <summary>
        /// Finds "dd-MM-yyyy HH-mm-ss." anywhere in the name, reads it as local time (as ffmpeg's
        /// strftime writes it) and converts it to UTC. Example: "Home &lt;dd-MM-yyyy&gt;
        /// 14-30-05.mp4" gives 14:30:05 local on that day. The dot is required, so a name with no
        /// extension after the time doesn't match.
        /// </summary>
        internal static bool TryParseSegmentStartUtc(string? fileName, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(fileName))
                return false;
            var m = Regex.Match(fileName, @"(\d{2}-\d{2}-\d{4}) (\d{2}-\d{2}-\d{2})\.",
                RegexOptions.CultureInvariant);
            if (!m.Success)
                return false;
            var datePart = m.Groups[1].Value;
            var timePart = m.Groups[2].Value.Replace('-', ':');
            if (!DateTime.TryParseExact($"{datePart} {timePart}", "dd-MM-yyyy HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out var local))
                return false;
            utc = local.ToUniversalTime();
            return true;
        }

        /// <summary>Registry entry — used by the watchdog to restart dead loops.</summary>
        internal StreamEntry Stream => stream;
        internal int SegmentSeconds => segmentSeconds;

        /// <summary>
        /// True if the loop exited without being asked to stop — i.e. it faulted. The
        /// watchdog uses this to restart the worker from scratch.
        /// </summary>
        internal bool NeedsRestart => loopTask is { IsCompleted: true } && !cts.IsCancellationRequested;

        /// <summary>
        /// File count and bytes cover only the current day folder. Before the loop sets outputDir,
        /// the empty path doesn't exist and both are zero.
        /// </summary>
        public RecordingStatus Snapshot()
        {
            long bytes = 0;
            var files = 0;
            if (Directory.Exists(outputDir))
            {
                foreach (var f in Directory.EnumerateFiles(outputDir))
                {
                    files++;
                    try { bytes += new FileInfo(f).Length; } catch { }
                }
            }
            return new RecordingStatus(
                stream.Id, stream.Name, stream.Url, stream.Category,
                IsActive, segmentSeconds,
                startedUtc == default ? null : startedUtc.ToString("o"),
                outputDir, currentFile, files, bytes,
                stream.Quality,
                lastVariantInfo);
        }

        /// <summary>
        /// Resolve the playlist URL for this recording pass.
        /// <para>
        /// Local JioTV URLs get up to three variant probes, then a direct variant probe as fallback;
        /// YouTube page URLs are accepted once they resolve to a direct media URL.
        /// </para>
        /// </summary>
        private async Task<StreamFetchUrlBuilder.ResolvedFetchUrl> ResolveRecordingFetchAsync(CancellationToken ct)
        {
            // The six slots are shared by all workers, so at most six resolves run at once across
            // every recording.
            await parent.variantResolveSlots.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var (authed, authErr) = await JioTvCapturePreflight
                    .EnsureAsync(stream, parent.jiotv, parent.JioTvPort, parent.config, parent.logger, ct)
                    .ConfigureAwait(false);
                // Without authentication, the prepared source URL is returned with the error text
                // as diagnostic and no variant.
                if (!authed)
                    return new StreamFetchUrlBuilder.ResolvedFetchUrl(
                        StreamFetchUrlBuilder.PrepareSourceUrl(stream, parent.JioTvPort, parent.config),
                        authErr, null);

                // Local JioTV URLs get three attempts, everything else one; a result with a chosen
                // variant returns immediately.
                var maxAttempts = StreamQualityRewriter.IsJioTvLocalUrl(stream.Url) ? 3 : 1;
                StreamFetchUrlBuilder.ResolvedFetchUrl? last = null;
                for (var attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    last = await StreamFetchUrlBuilder.ResolveAsync(stream, parent.JioTvPort, parent.config, parent.logger, ct)
                        .ConfigureAwait(false);
                    if (last.Variant != null)
                        return last;

                    if (YoutubeStreamResolver.IsYoutubePageUrl(stream.Url))
                    {
                        // A YouTube page URL counts as resolved once it maps to a direct media
                        // URL, even without a variant.
                        if (YoutubeStreamResolver.IsDirectMediaUrl(last.FetchUrl))
                            return last;
                        parent.logger.LogWarning(
                            "YouTube recording resolve for {Name}: {Diag}",
                            stream.Name, last.Diagnostic ?? "no direct stream URL");
                    }

                    if (attempt < maxAttempts)
                    {
                        parent.logger.LogDebug(
                            "Recording variant probe attempt {Attempt}/{Max} for {Name}: {Diag}",
                            attempt, maxAttempts, stream.Name, last.Diagnostic);
                        try
                        {
                            // The back-off grows with the attempt number: 1 s after the first
                            // attempt, 2 s after the second.
                            await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                    }
                }

                // Fall back to probing the variants directly for local playlist URLs.
                if (last != null && StreamQualityRewriter.IsJioTvLocalUrl(stream.Url))
                {
                    // This fallback keeps the fetch URL from the last attempt and attaches the
                    // first probed variant only as its description.
                    var upstreamSource = StreamFetchUrlBuilder.PrepareSourceUrl(stream, parent.JioTvPort, parent.config);
                    var source = HttpBrowserHeaders.CleanUrl(upstreamSource);
                    var probed = await HlsVariantResolver.ProbeAllAsync(source, parent.config, parent.logger, ct,
                        stream.Url, upstreamSource).ConfigureAwait(false);
                    var selected = probed.FirstOrDefault();
                    if (selected != null)
                        return new StreamFetchUrlBuilder.ResolvedFetchUrl(
                            last.FetchUrl,
                            $"Selected {selected.Width}x{selected.Height} @ {selected.BandwidthBps / 1000}kbps (probe fallback)",
                            selected);
                }

                // last is set by then, because the loop runs at least once.
                return last ?? new StreamFetchUrlBuilder.ResolvedFetchUrl(
                    StreamFetchUrlBuilder.PrepareSourceUrl(stream, parent.JioTvPort, parent.config),
                    "variant probe failed", null);
            }
            finally
            {
                // Released in finally, so cancellation or an exception never keeps a shared slot.
                parent.variantResolveSlots.Release();
            }
        }

        private void ApplyVariantInfo(StreamFetchUrlBuilder.ResolvedFetchUrl resolved)
        {
            // Called from both the main loop and the refresh task; it only updates the text shown
            // in status snapshots.
            lastVariantInfo = FormatVariantInfo(stream, resolved);
            lastVariantProbeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Example: with Quality unset and a 1280x720 variant at 2,500,000 bps, the text is
        /// "quality=auto; 1280x720 @ 2500kbps".
        /// </summary>
        private static string FormatVariantInfo(StreamEntry stream, StreamFetchUrlBuilder.ResolvedFetchUrl resolved)
        {
            if (resolved.Variant != null)
            {
                return $"quality={stream.Quality ?? "auto"}; {resolved.Variant.Width}x{resolved.Variant.Height} @ {resolved.Variant.BandwidthBps / 1000}kbps";
            }
            return $"quality={stream.Quality ?? "auto"}; {resolved.Diagnostic ?? "variant unknown"}";
        }

        public void Start()
        {
            // Runs the loop on the thread pool; IsActive and NeedsRestart both follow this task.
            loopTask = Task.Run(LoopAsync);
        }

        /// <summary>
        /// Cancels first, so the loop treats the exit as a stop and NeedsRestart stays false. Then
        /// it sends "q" to ffmpeg's stdin so the muxer can close its file, blocks up to 3 s for
        /// exit, kills the whole process tree if needed, awaits the loop and disposes the process.
        /// </summary>
        public async Task StopAsync()
        {
            try { cts.Cancel(); } catch { }
            try
            {
                if (proc is { HasExited: false })
                {
                    try { await proc.StandardInput.WriteLineAsync("q"); } catch { }
                    if (!proc.WaitForExit(3000))
                    {
                        try { proc.Kill(entireProcessTree: true); } catch { }
                    }
                }
            }
            catch { }
            if (loopTask != null)
            {
                try { await loopTask.ConfigureAwait(false); } catch { }
            }
            try { proc?.Dispose(); } catch { }
        }

        /// <summary>
        /// Starts a background refresh of the variant diagnostics, resolves the channel folder
        /// once, then runs one ffmpeg pass per day until cancellation or a failure to start ffmpeg.
        /// </summary>
        private async Task LoopAsync()
        {
            startedUtc = DateTime.UtcNow;
            var isVideo = string.Equals(stream.Category, "video", StringComparison.OrdinalIgnoreCase);
            // Linked to the stop token, so StopAsync also stops the refresh task.
            using var variantRefreshCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            // The refresh only updates lastVariantInfo for the UI; the running ffmpeg keeps its
            // URL, and each new pass resolves its own.
            var variantRefreshTask = Task.Run(async () =>
            {
                while (!variantRefreshCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // YouTube page URLs refresh on the resolver's cache lifetime, everything
                        // else every 2 minutes.
                        var wait = YoutubeStreamResolver.IsYoutubePageUrl(stream.Url)
                            ? YoutubeStreamResolver.FetchUrlCacheTtl
                            : TimeSpan.FromMinutes(2);
                        await Task.Delay(wait, variantRefreshCts.Token).ConfigureAwait(false);
                        var resolved = await ResolveRecordingFetchAsync(variantRefreshCts.Token).ConfigureAwait(false);
                        ApplyVariantInfo(resolved);
                    }
                    catch (OperationCanceledException) when (variantRefreshCts.Token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception rex)
                    {
                        parent.logger.LogDebug(rex, "Recording variant refresh for {Name}", stream.Name);
                    }
                }
            }, variantRefreshCts.Token);
            try
            {
                // Only cancellation escapes this first probe; other failures are logged, and each
                // pass resolves again anyway.
                var initial = await ResolveRecordingFetchAsync(cts.Token).ConfigureAwait(false);
                ApplyVariantInfo(initial);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                parent.logger.LogWarning(ex, "Initial recording variant probe failed for {Name}", stream.Name);
            }
            // Only the "video" category records MP4; every other category records MP3 audio.
            var ext = isVideo ? "mp4" : "mp3";
            // Resolved once per worker, so changing the folder settings takes effect on the next
            // start.
            var channelRoot = parent.ResolveStreamRecordingRoot(stream);
            Directory.CreateDirectory(channelRoot);
            var namePrefix = parent.RecordingFileNamePrefix(stream, channelRoot);
            if (parent.TryGetCustomRecordingRoot(stream, out _))
                parent.logger.LogInformation("Recording {Name} → custom folder {Dir}", stream.Name, channelRoot);
            else
                parent.logger.LogInformation("Recording {Name} → auto folder {Dir} (channel: {Channel})",
                    stream.Name, channelRoot, parent.ResolveChannelDisplayName(stream));

            while (!cts.IsCancellationRequested)
            {
                // Local time sets the date folder, matching the local time ffmpeg's strftime puts
                // into the file names.
                var now = DateTime.Now;
                var date = now.ToString("dd-MM-yyyy");
                outputDir = Path.Combine(channelRoot, date);
                Directory.CreateDirectory(outputDir);

                var pattern = Path.Combine(outputDir, namePrefix + " %d-%m-%Y %H-%M-%S." + ext);

                var nextMidnight = now.Date.AddDays(1);
                // Ceiling and a floor of 1 keep -t positive. Example: at 22:00:00 the cap is 7200
                // s; at 23:59:59.4 it is 1 s.
                var secondsUntilMidnight = (int)Math.Max(1, Math.Ceiling((nextMidnight - now).TotalSeconds));

                var psi = new ProcessStartInfo
                {
                    FileName = parent.ffmpegPath,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Options up to "-i" apply to the input; the reconnect flags make ffmpeg retry
                // HTTP drops and 4xx/5xx responses with at most 4 s between tries.
                psi.ArgumentList.Add("-hide_banner");
                psi.ArgumentList.Add("-loglevel");
                psi.ArgumentList.Add("info");
                psi.ArgumentList.Add("-reconnect");
                psi.ArgumentList.Add("1");
                psi.ArgumentList.Add("-reconnect_streamed");
                psi.ArgumentList.Add("1");
                psi.ArgumentList.Add("-reconnect_on_network_error");
                psi.ArgumentList.Add("1");
                psi.ArgumentList.Add("-reconnect_on_http_error");
                psi.ArgumentList.Add("4xx,5xx");
                psi.ArgumentList.Add("-reconnect_delay_max");
                psi.ArgumentList.Add("4");

                // Any exception here other than cancellation ends LoopAsync; with no stop
                // requested, NeedsRestart becomes true and the watchdog can restart the worker.
                var resolved = await ResolveRecordingFetchAsync(cts.Token).ConfigureAwait(false);
                ApplyVariantInfo(resolved);
                var resolvedFetchUrl = resolved.FetchUrl;

                // With no playable URL, the pass waits 30 s and resolves again instead of starting
                // ffmpeg; a stop during the wait leaves the loop.
                if (!YoutubeStreamResolver.IsDirectMediaUrl(resolvedFetchUrl))
                {
                    parent.logger.LogWarning(
                        "Recording skipped for {Name} — no playable URL yet ({Diag}). Retrying in 30s.",
                        stream.Name, resolved.Diagnostic ?? "resolve failed");
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(30), cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    continue;
                }

                // Added before "-i" so the headers apply to the input request.
                StreamFetchUrlBuilder.ApplyFfmpegHeaders(psi.ArgumentList, resolvedFetchUrl, stream,
                    parent.JioTvPort, parent.config);

                var upstreamSource = StreamFetchUrlBuilder.PrepareSourceUrl(stream, parent.JioTvPort, parent.config);
                // A quality counts as applied only when a variant was picked and the fetch URL
                // differs from the cleaned source URL.
                var qualityApplied = resolved.Variant != null
                    && !string.Equals(resolved.FetchUrl,
                        HttpBrowserHeaders.CleanUrl(upstreamSource),
                        StringComparison.Ordinal);
                var actualPickedHeight = resolved.Variant?.Height ?? 0;

                psi.ArgumentList.Add("-rw_timeout");
                // ffmpeg reads this value in microseconds, so a stalled read gives up after 30 s.
                psi.ArgumentList.Add("30000000");
                psi.ArgumentList.Add("-i");
                psi.ArgumentList.Add(resolvedFetchUrl);

                if (isVideo)
                {
                    psi.ArgumentList.Add("-map");
                    // The "?" makes each map optional, so a stream without video or audio doesn't
                    // fail the run.
                    psi.ArgumentList.Add("0:v?");
                    psi.ArgumentList.Add("-map");
                    psi.ArgumentList.Add("0:a?");
                    var res = StreamQualityRewriter.GetResolution(stream.Quality);
                    var copyHappy = false;
                    if (qualityApplied && res.HasValue)
                    {
                        var (_, expectedH) = res.Value;
                        var dh = Math.Abs(actualPickedHeight - expectedH);
                        // Integer percentage of height difference, at most 20 allowed. Example:
                        // requested 720 with 576 picked gives 144*100/720 = 20, so it copies; 1080
                        // picked gives 50, so it transcodes.
                        if (expectedH > 0 && dh * 100 / expectedH <= 20)
                            copyHappy = true;
                    }
                    if (res == null || copyHappy)
                    {
                        // Pure passthrough — no CPU. Source HLS (H.264/HEVC) goes straight to
                        // MP4 with audio_codec=copy. Used when no quality choice was made OR
                        // when the selected variant is already near the requested resolution.
                        psi.ArgumentList.Add("-c");
                        psi.ArgumentList.Add("copy");
                        psi.ArgumentList.Add("-bsf:a");
                        // Converts ADTS-framed AAC from the source into the form the MP4 container
                        // stores.
                        psi.ArgumentList.Add("aac_adtstoasc");
                        if (copyHappy)
                            parent.logger.LogInformation(
                                "Recording '{Name}' will COPY the {H}p HLS variant (requested={Q}) — no transcode needed.",
                                stream.Name, actualPickedHeight, stream.Quality);
                    }
                    else
                    {
                        // Explicit transcode to the requested resolution. Aspect ratio is
                        // preserved by scaling to fit and padding.
                        var (w, h) = res.Value;
                        psi.ArgumentList.Add("-c:v");
                        psi.ArgumentList.Add("libx264");
                        psi.ArgumentList.Add("-preset");
                        psi.ArgumentList.Add("veryfast");
                        psi.ArgumentList.Add("-crf");
                        psi.ArgumentList.Add("23");
                        psi.ArgumentList.Add("-pix_fmt");
                        psi.ArgumentList.Add("yuv420p");
                        psi.ArgumentList.Add("-vf");
                        // Fits inside the target and centres it. Example: a 1440x1080 source for
                        // 1280x720 scales to 960x720 with 160 px of padding on each side.
                        psi.ArgumentList.Add($"scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2");
                        // Force a keyframe on every CHUNK (every segmentSeconds) so each MP4
                        // produced by the segment muxer has frame 0 as a RAP — otherwise players
                        // (VLC especially) spin on a non-keyframe start and you only see a still
                        // image while the audio plays.
                        psi.ArgumentList.Add("-g");
                        psi.ArgumentList.Add((segmentSeconds * 25).ToString());
                        psi.ArgumentList.Add("-keyint_min");
                        psi.ArgumentList.Add(segmentSeconds.ToString());
                        psi.ArgumentList.Add("-sc_threshold");
                        psi.ArgumentList.Add("0");
                        psi.ArgumentList.Add("-force_key_frames");
                        // Forces a keyframe whenever the time reaches the next multiple of
                        // segmentSeconds; with 300, at 0, 300, 600 s and so on, in line with the
                        // segment cuts.
                        psi.ArgumentList.Add($"expr:gte(t,n_forced*{segmentSeconds})");
                        psi.ArgumentList.Add("-c:a");
                        psi.ArgumentList.Add("aac");
                        psi.ArgumentList.Add("-b:a");
                        psi.ArgumentList.Add("128k");
                        // Stereo, explicitly, so players decode the audio in step with the picture.
                        psi.ArgumentList.Add("-ac");
                        psi.ArgumentList.Add("2");
                        parent.logger.LogInformation(
                            "Recording '{Name}' will TRANSCODE to {W}×{H} (quality={Q}).",
                            stream.Name, w, h, stream.Quality);
                    }
                }
                else
                {
                    // Audio-only passes drop video, map only audio and encode MP3 at 128 kbit/s.
                    psi.ArgumentList.Add("-vn");
                    // Skip video streams entirely so PNG/MJPEG "video" tracks can't be
                    // auto-selected as the audio input by ffmpeg's mapping logic.
                    psi.ArgumentList.Add("-map");
                    psi.ArgumentList.Add("0:a?");
                    psi.ArgumentList.Add("-acodec");
                    psi.ArgumentList.Add("libmp3lame");
                    psi.ArgumentList.Add("-b:a");
                    psi.ArgumentList.Add("128k");
                }

                // `segment` muxer splits by time only; `-segment_time` alone gives a smooth budget.
                psi.ArgumentList.Add("-f");
                // Output options start here and apply to the segment muxer that writes the files.
                psi.ArgumentList.Add("segment");

                if (isVideo)
                {
                    psi.ArgumentList.Add("-segment_format");
                    psi.ArgumentList.Add("mp4");
                    psi.ArgumentList.Add("-segment_format_options");
                    // Fragmented MP4 writes the header first and adds fragments at keyframes, so a
                    // segment still being written can be read for preview and stays playable if
                    // ffmpeg is killed.
                    psi.ArgumentList.Add("movflags=+frag_keyframe+empty_moov+default_base_moof");
                }

                psi.ArgumentList.Add("-segment_time");
                psi.ArgumentList.Add(segmentSeconds.ToString());
                psi.ArgumentList.Add("-t");
                // Caps this pass at local midnight, so ffmpeg exits and the next pass opens a new
                // date folder.
                psi.ArgumentList.Add(secondsUntilMidnight.ToString());
                psi.ArgumentList.Add("-reset_timestamps");
                // Each segment's timestamps start again at zero, so every file plays from 0 on its
                // own.
                psi.ArgumentList.Add("1");
                psi.ArgumentList.Add("-strftime");
                // With strftime on, each segment name is expanded from the local clock when the
                // file is opened, which is the time TryParseSegmentStartUtc reads back.
                psi.ArgumentList.Add("1");
                psi.ArgumentList.Add(pattern);

                proc = new Process
                {
                    StartInfo = psi,
                    EnableRaisingEvents = true
                };

                // Runs on a background thread for each stderr line. It tracks the file ffmpeg
                // opens and forwards lines containing "Error" or "failed", or starting with '[',
                // as warnings.
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (string.IsNullOrEmpty(e.Data)) return;
                    var line = e.Data;
                    var openIdx = line.IndexOf("Opening '");
                    if (openIdx >= 0)
                    {
                        // "Opening '" has 9 characters, so this slice starts at the quoted path.
                        var after = line[(openIdx + 9)..];
                        var endIdx = after.IndexOf("' for writing");
                        if (endIdx > 0)
                        {
                            currentFile = Path.GetFileName(after[..endIdx]);
                            // If the name doesn't parse, the time the open was seen is used as the
                            // segment start.
                            if (TryParseSegmentStartUtc(currentFile, out var segUtc))
                                currentSegmentStartUtc = segUtc;
                            else
                                currentSegmentStartUtc = DateTime.UtcNow;
                        }
                    }
                    if (line.Contains("Error", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("failed", StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith("[", StringComparison.Ordinal))
                    {
                        parent.logger.LogWarning("ffmpeg[{Name}]: {Line}", stream.Name, line);
                    }
                };

                try
                {
                    proc.Start();
                    // Handed to the reaper right after it starts, before stderr reading begins.
                    parent.reaper.Assign(proc);
                    proc.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    parent.logger.LogError(ex, "Failed to start ffmpeg recorder for {Stream}", stream.Name);
                    // Returns without cancelling the token, so NeedsRestart turns true and the
                    // watchdog may retry later.
                    return;
                }

                parent.logger.LogInformation("Recording start: {Name} → {Dir} (segment {S}s, day-cap {Cap}s)",
                    stream.Name, outputDir, segmentSeconds, secondsUntilMidnight);

                try
                {
                    // Cancellation only stops the wait; StopAsync separately asks ffmpeg to quit
                    // or kills it.
                    await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Stop requested.
                }

                // Stays -1 when ffmpeg hasn't exited yet, e.g. when a stop interrupted the wait.
                int exitCode = -1;
                try { if (proc.HasExited) exitCode = proc.ExitCode; } catch { }
                // Any exit without a stop request is logged as a day rollover, whether ffmpeg hit
                // the midnight cap or ended early.
                parent.logger.LogInformation("Recording ffmpeg exited: {Name} (exit {Code}){Reason}",
                    stream.Name, exitCode,
                    cts.IsCancellationRequested ? " — stop requested" : " — rolling to next day");

                // On a stop, the process is left for StopAsync to dispose.
                if (cts.IsCancellationRequested)
                    break;

                // Day boundary: the ffmpeg process ended at midnight. The next iteration
                // computes a fresh pattern date and creates a new dated folder, so files are
                // grouped one-folder-per-day. No delay — rollover is immediate.
                try { proc.Dispose(); } catch { }
                // Any unrequested exit goes round again at once, so an ffmpeg that ends early is
                // relaunched after only the next URL resolve.
                proc = null;
            }

            // Stops the refresh task and waits for it, so it ends with the loop; its cancellation
            // is expected and ignored.
            variantRefreshCts.Cancel();
            try
            {
                await variantRefreshTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception vex)
            {
                parent.logger.LogDebug(vex, "Variant refresh task for {Name}", stream.Name);
            }
        }
    }
}
