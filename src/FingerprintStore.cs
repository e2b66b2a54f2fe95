/*
 * Manages named fingerprint libraries on disk, fingerprints audio files into the active library
 * and identifies audio against a library. Each operation resolves a library name to a model
 * service held in a per-name lazy cache. That service is a RocksDbModelService, or, for the
 * in-memory backend, a SQLite repository paired with an InMemoryModelService that a background
 * task fills at construction. Audio reaches the fingerprinter as mono float samples at the
 * fingerprint rate: NAudio decodes WAV, and an ffmpeg child process decodes everything else. The
 * chunked paths slice those samples into overlapping windows. IsReady and the load counters report
 * progress of the background load.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFingerprinting;
using SoundFingerprinting.Configuration;
using SoundFingerprinting.DAO;
using SoundFingerprinting.Data;
using SoundFingerprinting.Query;

namespace RensaVel.Server;

/// <summary>
/// Fingerprint libraries and identification. A named library is a folder under
/// <c>{Storage:DataDirectory}/libraries/{name}</c>; the active one's name is kept in the data folder.
/// <c>Storage:Backend</c> rocksdb (default): one <see cref="RocksDbModelService"/> per library.
/// inmemory/memory/ram: one <see cref="SqliteFingerprintRepository"/> per library, loaded at start into an
/// <see cref="InMemoryModelService"/> on a background task; inserts and deletes go to both.
/// </summary>
public sealed class FingerprintStore : IDisposable
{
    private const string DefaultLibrary = "default";

    private readonly IConfiguration config;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger logger;
    private readonly string librariesDir;
    private readonly string activeFile;
    private readonly string ffmpegPath;
    private readonly bool inMemory;
    /// <summary>
    /// Wrapping the service in Lazy means concurrent first requests for a name build a single
    /// instance, since only the stored Lazy is ever evaluated. Keys ignore case, so "Main" and
    /// "main" share one service.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<RocksDbModelService>> rocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The SQLite repository persists tracks, while the in-memory index answers queries. Writes go
    /// to both, so the index can be rebuilt at the next start.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<(SqliteFingerprintRepository Repo, InMemoryModelService Index)>> memory =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts true. It is cleared only for the in-memory backend, until LoadInMemoryIndexes ends.
    /// </summary>
    private volatile bool isReady = true;
    private int indexLoadTotal;
    private int indexLoadDone;
    private volatile string indexLoadStage = "ready";

    public FingerprintStore(IConfiguration config, ILoggerFactory loggerFactory)
    {
        this.config = config;
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<FingerprintStore>();
        // A relative data directory is resolved against the application base directory, not the
        // working directory.
        var dataRel = config["Storage:DataDirectory"] ?? "data";
        var dataDir = Path.IsPathRooted(dataRel) ? dataRel : Path.Combine(AppContext.BaseDirectory, dataRel);
        librariesDir = Path.Combine(dataDir, "libraries");
        Directory.CreateDirectory(librariesDir);
        activeFile = Path.Combine(dataDir, "active-library.txt");
        ffmpegPath = config["Monitor:FfmpegPath"] ?? "ffmpeg";
        var backend = (config["Storage:Backend"] ?? "rocksdb").Trim().ToLowerInvariant();
        // Any other value, including an unknown one, selects RocksDB.
        inMemory = backend is "inmemory" or "memory" or "ram";
        if (inMemory)
        {
            isReady = false;
            indexLoadStage = "loading";
            // The load runs on the thread pool so construction returns at once. IsReady stays
            // false until it ends.
            _ = Task.Run(LoadInMemoryIndexes);
        }
    }

    public int FingerprintSampleRate => AudioFingerprinter.SampleRate;
    public bool IsReady => isReady;
    public int IndexLoadTotal => Volatile.Read(ref indexLoadTotal);
    public int IndexLoadDone => Volatile.Read(ref indexLoadDone);
    public string IndexLoadStage => indexLoadStage;

    // ------------------------------------------------------------------ libraries

    public string ActiveLibrary
    {
        get
        {
            // The file is read on every access. A missing or blank file falls back to "default".
            var name = File.Exists(activeFile) ? File.ReadAllText(activeFile).Trim() : string.Empty;
            return name.Length > 0 ? name : DefaultLibrary;
        }
    }

    public void SetActiveLibrary(string name)
    {
        // LibraryFolder validates the name through ResolveName before anything is written.
        // Creating the folder makes the library show up in ListLibraries.
        Directory.CreateDirectory(LibraryFolder(name));
        File.WriteAllText(activeFile, name.Trim());
    }

    /// <summary>
    /// The active name is appended so it is listed even before its folder exists. Duplicates are
    /// removed case-insensitively, then the names are sorted.
    /// </summary>
    public IReadOnlyList<string> ListLibraries() =>
        Directory.EnumerateDirectories(librariesDir).Select(d => Path.GetFileName(d)!)
            .Append(ActiveLibrary).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Tracks and sub-fingerprints of a library (from the model service's info).</summary>
    public (long Tracks, long SubFingerprints) GetLibraryCounts(string? libraryName)
    {
        // Info can hold several entries, so the counts are summed as long.
        var info = Model(libraryName).Info.ToList();
        return (info.Sum(i => (long)i.Tracks), info.Sum(i => (long)i.SubFingerprints));
    }

    public long EstimateLibraryTrackCount(string? libraryName) => GetLibraryCounts(libraryName).Tracks;

    public IReadOnlyList<TrackInfo> ListTracks(string? libraryName)
    {
        var model = Model(libraryName);
        // RocksDB has a direct listing. Otherwise each id is read back, and OfType drops ids that
        // return null.
        return model is RocksDbModelService rocksDb
            ? rocksDb.ListAllTracksFast()
            : model.GetTrackIds().Select(model.ReadTrackById).OfType<TrackInfo>().ToList();
    }

    public bool DeleteTrack(string? libraryName, string trackId)
    {
        var model = Model(libraryName);
        // An unknown id returns false without touching either store.
        if (model.ReadTrackById(trackId) is null)
            return false;
        model.DeleteTrack(trackId);
        // The SQLite copy is also deleted, so LoadInMemoryIndexes does not bring the track back at
        // the next start.
        if (inMemory)
            Memory(libraryName).Repo.Delete(trackId);
        return true;
    }

    private string ResolveName(string? libraryName)
    {
        // Null or blank means the active library. Names with invalid file-name characters (path
        // separators included), ".", and ".." are rejected, so a library folder always sits
        // directly under librariesDir.
        var name = string.IsNullOrWhiteSpace(libraryName) ? ActiveLibrary : libraryName.Trim();
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            throw new ArgumentException($"Invalid library name '{name}'.");
        return name;
    }

    private string LibraryFolder(string? libraryName) => Path.Combine(librariesDir, ResolveName(libraryName));

    private (SqliteFingerprintRepository Repo, InMemoryModelService Index) Memory(string? libraryName)
    {
        var name = ResolveName(libraryName);
        // Each in-memory library keeps its database at libraries/{name}/fingerprints.db.
        return memory.GetOrAdd(name, n => new Lazy<(SqliteFingerprintRepository, InMemoryModelService)>(() =>
            (new SqliteFingerprintRepository(Path.Combine(LibraryFolder(n), "fingerprints.db")), new InMemoryModelService()))).Value;
    }

    private IModelService Model(string? libraryName)
    {
        if (inMemory)
            return Memory(libraryName).Index;
        var name = ResolveName(libraryName);
        return rocks.GetOrAdd(name, n => new Lazy<RocksDbModelService>(() =>
        {
            // A block cache size is passed only when the setting parses to a positive number;
            // otherwise null is passed.
            long? cache = long.TryParse(config["Storage:RocksDb:BlockCacheBytes"], out var bytes) && bytes > 0 ? bytes : null;
            return new RocksDbModelService(Path.Combine(LibraryFolder(n), "rocksdb"), loggerFactory, "rocksdb:" + n, cache);
        })).Value;
    }

    /// <summary>
    /// The model service is cast to IQueryService. A service that does not implement it makes the
    /// cast throw InvalidCastException.
    /// </summary>
    private IQueryService Query(string? libraryName) => (IQueryService)Model(libraryName);

    private void LoadInMemoryIndexes()
    {
        try
        {
            // Only folders that contain fingerprints.db are loaded. Memory creates and caches each
            // library's repository and index pair.
            var libraries = Directory.EnumerateDirectories(librariesDir)
                .Where(d => File.Exists(Path.Combine(d, "fingerprints.db")))
                .Select(d => Memory(Path.GetFileName(d)))
                .ToList();
            // The total is set before any insert, so IndexLoadDone / IndexLoadTotal reads as a
            // progress fraction.
            indexLoadTotal = libraries.Sum(l => l.Repo.Count());
            foreach (var (repo, index) in libraries)
            {
                foreach (var (track, hashes) in repo.LoadAll())
                {
                    index.Insert(track, hashes);
                    Interlocked.Increment(ref indexLoadDone);
                }
            }
            indexLoadStage = "ready";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading the in-memory fingerprint index failed");
            // The stage keeps the error message for status reporting. The finally block still
            // marks the store ready.
            indexLoadStage = "failed: " + ex.Message;
        }
        finally
        {
            isReady = true;
        }
    }

    // ------------------------------------------------------------------ fingerprinting

    /// <summary>
    /// Fingerprint one file into the active library as a track; "skipped" when the id is there and
    /// <paramref name="overwrite"/> is false, else "added". With <paramref name="chunkSeconds"/> &gt; 0 the file is
    /// fingerprinted window by window (each window <paramref name="chunkSeconds"/> − <paramref name="overlapSeconds"/>
    /// after the last), keeping each sub-fingerprint's time in the file.
    /// </summary>
    public async Task<string> FingerprintFileAsync(string file, string trackId, string title, string artist,
        bool overwrite, int chunkSeconds = 0, int overlapSeconds = 0, CancellationToken ct = default)
    {
        // The active name is read once, so the model and the repository written below refer to the
        // same library even if the active one changes mid-call.
        var library = ActiveLibrary;
        var model = Model(library);
        if (!overwrite && model.ReadTrackById(trackId) is not null)
            return "skipped";

        var samples = await DecodeMonoAsync(file, ct).ConfigureAwait(false);
        // A positive chunk length selects windowed fingerprinting. Zero or a negative value
        // fingerprints the whole file at once.
        var hashes = chunkSeconds > 0
            ? FingerprintWindows(samples, chunkSeconds, overlapSeconds)
            : AudioFingerprinter.Fingerprint(samples);
        // Silent or undecodable audio that yields no hashes raises here. FingerprintFolderWorker
        // counts that as a failed file.
        if (hashes.Count == 0)
            throw new InvalidOperationException("No audio could be fingerprinted from " + Path.GetFileName(file));

        var track = new TrackInfo(trackId, title, artist, new Dictionary<string, string>(), MediaType.Audio);
        var av = new AVHashes(hashes, null);
        // The durable SQLite copy is written before the in-memory index.
        if (inMemory)
            Memory(library).Repo.Upsert(track, av);
        model.Insert(track, av);
        return "added";
    }

    private Hashes FingerprintWindows(float[] samples, int chunkSeconds, int overlapSeconds)
    {
        var rate = FingerprintSampleRate;
        // The step is the chunk minus the overlap, in seconds, and never less than one second. For
        // example, chunk 10 with overlap 2 gives windows every 8 s. Overlap 12 gives 1 s, and a
        // negative overlap counts as 0.
        var step = Math.Max(1, chunkSeconds - Math.Max(0, overlapSeconds)) * rate;
        var all = new List<HashedFingerprint>();
        uint sequence = 0;
        for (var start = 0; start < samples.Length; start += step)
        {
            // Each window is chunkSeconds long, except the last, which holds whatever samples
            // remain.
            var window = samples.AsSpan(start, Math.Min(chunkSeconds * rate, samples.Length - start)).ToArray();
            // Each hash's time is shifted by the window's start, and the sequence counts on across
            // windows. Together they place every sub-fingerprint in whole-file time.
            var offset = (float)start / rate;
            foreach (var h in AudioFingerprinter.Fingerprint(window))
                all.Add(new HashedFingerprint(h.HashBins, sequence++, h.StartsAt + offset, h.OriginalPoint));
        }
        // The reported length is that of the whole file, not of one window.
        return new Hashes(all, (double)samples.Length / rate, MediaType.Audio);
    }

    // ------------------------------------------------------------------ identification

    public async Task<IdentifyResponse> IdentifyInLibraryAsync(string? libraryName, string file, int thresholdVotes)
    {
        var samples = await DecodeMonoAsync(file, CancellationToken.None).ConfigureAwait(false);
        return Identify(libraryName, samples, thresholdVotes);
    }

    public async Task<IdentifyResponse> IdentifyInLibraryWindowAsync(string? libraryName, string wavPath, double windowSec,
        double startSec, int thresholdVotes, CancellationToken ct)
    {
        var samples = await DecodeMonoAsync(wavPath, ct).ConfigureAwait(false);
        // Start and length are clamped to the decoded audio. A start past the end gives an empty
        // slice, and a window running past the end is cut short.
        var from = (int)Math.Clamp(startSec * FingerprintSampleRate, 0, samples.Length);
        var count = (int)Math.Clamp(windowSec * FingerprintSampleRate, 0, samples.Length - from);
        // Identify takes no token, so cancellation is checked just before it.
        ct.ThrowIfCancellationRequested();
        return Identify(libraryName, samples.AsSpan(from, count).ToArray(), thresholdVotes);
    }

    public Task<IdentifyResponse> IdentifyInLibraryFromSamplesAsync(string? libraryName, float[] samples, int sampleRate,
        string prefixTag, int thresholdVotes)
    {
        logger.LogDebug("[{Tag}] identify {Seconds:F1}s of samples at {Rate} Hz", prefixTag, (double)samples.Length / sampleRate, sampleRate);
        // Input at another rate is resampled first. The synchronous identify then runs on the
        // thread pool.
        return Task.Run(() => Identify(libraryName, Resample(samples, sampleRate, FingerprintSampleRate), thresholdVotes));
    }

    /// <summary>
    /// Identify a file chunk by chunk: chunks <paramref name="chunkSeconds"/> long, each starting
    /// <paramref name="chunkSeconds"/> − <paramref name="overlapSeconds"/> after the last.
    /// </summary>
    public async Task<ChunkedIdentifyResponse> IdentifyChunkedInLibraryAsync(string? libraryName, string file,
        int chunkSeconds, int overlapSeconds, int thresholdVotes, int concurrency, IdentifyProgressReporter? progress,
        CancellationToken ct)
    {
        progress?.Invoke(new IdentifyPhaseProgress("decode", 0, Path.GetFileName(file)));
        var samples = await DecodeMonoAsync(file, ct).ConfigureAwait(false);
        var rate = FingerprintSampleRate;
        var duration = (double)samples.Length / rate;
        // Chunk starts are whole seconds. For example, a 25 s file with chunk 10 and overlap 2
        // gives starts 0, 8, 16 and 24. The last chunk ends at 25.
        var step = Math.Max(1, chunkSeconds - Math.Max(0, overlapSeconds));
        var starts = new List<int>();
        for (var s = 0; s < duration; s += step)
            starts.Add(s);

        // Results are stored by chunk index, so output order follows start time whatever order
        // chunks finish in.
        var results = new ChunkIdentifyResult[starts.Count];
        var done = 0;
        await Parallel.ForEachAsync(Enumerable.Range(0, starts.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = ct },
            (i, _) =>
            {
                var start = starts[i];
                var end = Math.Min(start + chunkSeconds, duration);
                try
                {
                    // A failure in one chunk is recorded as that chunk's error, and the other
                    // chunks go on.
                    var slice = samples.AsSpan(start * rate, (int)((end - start) * rate)).ToArray();
                    results[i] = new ChunkIdentifyResult(start, end, Identify(libraryName, slice, thresholdVotes).Matches);
                }
                catch (Exception ex)
                {
                    results[i] = new ChunkIdentifyResult(start, end, Array.Empty<MatchDto>(), ex.Message);
                }
                // The shared counter drives progress. For example, the 3rd of 4 finished chunks
                // reports 75.
                var n = Interlocked.Increment(ref done);
                progress?.Invoke(new IdentifyPhaseProgress("identify", 100.0 * n / starts.Count, $"chunk {n}/{starts.Count}"));
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
        return new ChunkedIdentifyResponse(duration, results);
    }

    private IdentifyResponse Identify(string? libraryName, float[] samples, int thresholdVotes)
    {
        var hashes = AudioFingerprinter.Fingerprint(samples);
        // Audio too short or silent to give hashes returns no matches without querying the
        // library.
        if (hashes.Count == 0)
            return new IdentifyResponse(Array.Empty<MatchDto>());
        // Thresholds below 1 are raised to 1.
        var results = QueryMatcher.Query(hashes, Query(libraryName), new QueryConfiguration { ThresholdVotes = Math.Max(1, thresholdVotes) });
        return new IdentifyResponse(results
            .Select(r => new MatchDto(r.Track.Id, r.Track.Title, r.Track.Artist, r.Confidence, r.Score,
                r.TrackCoverageSeconds, r.QueryLengthSeconds, r.TrackMatchStartsAt))
            .ToList());
    }

    /// <summary>
    /// With the in-memory backend the request is used as given, with a minimum of 1. With RocksDB
    /// it is clamped to between 1 and twice the core count, and never less than 2 (8 cores allow up
    /// to 16).
    /// </summary>
    public int ResolveFolderIdentifyConcurrency(int requested, string? libraryName) =>
        inMemory ? Math.Max(1, requested) : Math.Clamp(requested, 1, Math.Max(2, Environment.ProcessorCount * 2));

    /// <summary>Chunk parallelism inside one file: the identify slots left over when fewer files than slots run.</summary>
    public int ResolveChunkIdentifyConcurrency(int fileCount, int identifyConcurrency) =>
        Math.Max(1, identifyConcurrency / Math.Max(1, Math.Min(fileCount, identifyConcurrency)));

    /// <summary>The configured timeout, plus a second per thousand tracks in the library (at most 1800 s).</summary>
    public int ResolveIdentifyTimeoutSeconds(string? libraryName, int defaultSeconds) =>
        (int)Math.Clamp(defaultSeconds + EstimateLibraryTrackCount(libraryName) / 1000, defaultSeconds, Math.Max(defaultSeconds, 1800));

    // ------------------------------------------------------------------ decoding

    /// <summary>Media duration in seconds (WAV header, else ffmpeg's Duration line); 0 when unknown.</summary>
    public double TryGetMediaDurationSeconds(string file)
    {
        try
        {
            // WAV durations come from the header. For anything else, ffmpeg is run with only an
            // input; its stream info goes to stderr, and the exit code is ignored.
            if (IsWav(file))
            {
                using var reader = new WaveFileReader(file);
                return reader.TotalTime.TotalSeconds;
            }
            var psi = new ProcessStartInfo { FileName = ffmpegPath, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { "-hide_banner", "-i", file })
                psi.ArgumentList.Add(a);
            using var proc = Process.Start(psi)!;
            var stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            // For example, "Duration: 00:03:25.40" gives 0×3600 + 3×60 + 25.4 = 205.4 seconds. No
            // match gives 0.
            var m = Regex.Match(stderr, @"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)");
            return m.Success
                ? int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
                  + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
                : 0;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Duration probe failed for {File}", file);
            // Any probe failure, including a missing ffmpeg, reports 0 instead of throwing.
            return 0;
        }
    }

    private static bool IsWav(string file) => string.Equals(Path.GetExtension(file), ".wav", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mono float samples at the fingerprint rate: WAV through NAudio, everything else through ffmpeg.</summary>
    private async Task<float[]> DecodeMonoAsync(string file, CancellationToken ct)
    {
        // Only format-type errors from NAudio fall back to ffmpeg. Other exceptions, such as a
        // missing file, propagate.
        if (IsWav(file))
        {
            try
            {
                return DecodeWav(file);
            }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or ArgumentException)
            {
                logger.LogDebug(ex, "NAudio could not read {File}; decoding with ffmpeg", file);
            }
        }
        return await DecodeWithFfmpegAsync(file, ct).ConfigureAwait(false);
    }

    private float[] DecodeWav(string file)
    {
        using var reader = new WaveFileReader(file);
        ISampleProvider provider = reader.ToSampleProvider();
        // Stereo is averaged at half volume per channel. Other channel counts throw
        // FormatException, which DecodeMonoAsync catches, so the file goes to ffmpeg.
        if (provider.WaveFormat.Channels == 2)
            provider = new StereoToMonoSampleProvider(provider) { LeftVolume = 0.5f, RightVolume = 0.5f };
        else if (provider.WaveFormat.Channels != 1)
            throw new FormatException("Only mono or stereo WAV is decoded natively.");
        if (provider.WaveFormat.SampleRate != FingerprintSampleRate)
            provider = new WdlResamplingSampleProvider(provider, FingerprintSampleRate);

        var samples = new List<float>();
        // Reads one second of target-rate samples per pass until the provider returns 0.
        var buffer = new float[FingerprintSampleRate];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.AsSpan(0, read));
        return samples.ToArray();
    }

    private async Task<float[]> DecodeWithFfmpegAsync(string file, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Asks ffmpeg for audio only, mono, at the fingerprint rate, as raw signed 16-bit
        // little-endian PCM on stdout. -nostdin keeps it from reading the console.
        foreach (var a in new[] { "-nostdin", "-hide_banner", "-loglevel", "error", "-i", file, "-vn", "-ac", "1",
                     "-ar", FingerprintSampleRate.ToString(CultureInfo.InvariantCulture), "-f", "s16le", "pipe:1" })
            psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start ffmpeg.");
        // Stderr is drained concurrently with stdout, so ffmpeg cannot stall on a full stderr pipe
        // while its output is copied.
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        using var pcm = new MemoryStream();
        try
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(pcm, ct).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the process tree before rethrowing, so no ffmpeg process outlives
            // the request.
            try { proc.Kill(entireProcessTree: true); } catch { /* gone */ }
            throw;
        }
        var stderr = (await stderrTask.ConfigureAwait(false)).Trim();
        // A non-zero exit, or fewer than two bytes (not one full sample), fails with ffmpeg's
        // stderr text or "no audio".
        if (proc.ExitCode != 0 || pcm.Length < 2)
            throw new InvalidOperationException($"ffmpeg could not decode {Path.GetFileName(file)}: {(stderr.Length > 0 ? stderr : "no audio")}");

        // GetBuffer can be longer than the data, so the sample count comes from Length. An odd
        // trailing byte is dropped.
        var raw = pcm.GetBuffer();
        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)(raw[i * 2] | (raw[i * 2 + 1] << 8)) / 32768f;
        return samples;
    }

    private static float[] Resample(float[] samples, int fromRate, int toRate)
    {
        if (fromRate == toRate || samples.Length == 0)
            return samples;
        // The output length scales by the rate ratio, so 1000 samples from 8000 Hz to 4000 Hz
        // become 500. Each output sample linearly interpolates between the two nearest inputs, and
        // positions past the end repeat the last sample.
        var result = new float[(int)((long)samples.Length * toRate / fromRate)];
        for (var i = 0; i < result.Length; i++)
        {
            var pos = (double)i * fromRate / toRate;
            var j = (int)pos;
            var frac = (float)(pos - j);
            result[i] = j + 1 < samples.Length ? samples[j] * (1 - frac) + samples[j + 1] * frac : samples[^1];
        }
        return result;
    }

    public void Dispose()
    {
        // Only RocksDB services that were actually created are disposed.
        foreach (var lazy in rocks.Values.Where(l => l.IsValueCreated))
            lazy.Value.Dispose();
    }
}
