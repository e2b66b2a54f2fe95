using System.Collections.Concurrent;
using System.Threading.Channels;

namespace RensaVel.Server;

/// <summary>
/// Owns at most one in-process fingerprint run at a time.
/// </summary>
public sealed class FingerprintJobManager
{
    private readonly object gate = new();
    private FingerprintJob? current;

    /// <summary>Active or most-recent job, if any.</summary>
    public FingerprintJob? Current
    {
        get { lock (gate) { return current; } }
    }

    /// <summary>Start a new job. Throws InvalidOperationException if one is already running.</summary>
    public FingerprintJob StartNewJob(string root, int totalFiles, FingerprintJobOptions options)
    {
        lock (gate)
        {
            // A cancelled job still blocks until Complete is called. A completed job is simply
            // replaced, and its events and counters go with it.
            if (current is { CompletedUtc: null })
            {
                throw new InvalidOperationException(
                    $"A fingerprint job is already running (id={current.Id}, started={current.StartedUtc:o}). " +
                    "Cancel it or wait for completion before starting a new one.");
            }

            // Ids are 32 hex digits without hyphens.
            current = new FingerprintJob(Guid.NewGuid().ToString("N"), root, totalFiles, options);
            return current;
        }
    }

    /// <summary>Lookup by id. Returns null if no job with that id exists.</summary>
    public FingerprintJob? GetJob(string jobId)
    {
        lock (gate)
        {
            // Only the current job can be found, so ids of replaced jobs return null. The
            // comparison ignores case.
            return string.Equals(current?.Id, jobId, StringComparison.OrdinalIgnoreCase) ? current : null;
        }
    }
}

/// <summary>One in-flight fingerprint pass over a root folder.</summary>
public sealed class FingerprintJob
{
    private int added;
    private int skipped;
    private int failed;
    private int processed;

    public string Id { get; }
    public string Root { get; }
    public int Total { get; }
    public FingerprintJobOptions Options { get; }
    public DateTime? CompletedUtc { get; private set; }
    public string? Error { get; private set; }

    // Event log: subscribers replay this on subscribe, then receive live updates.
    private readonly object eventsLock = new();
    private readonly List<JobEvent> eventLog = new();
    private readonly ConcurrentBag<Channel<JobEvent>> subscribers = new();

    // Cancellation: cancel the source, and the runner's token sees IsCancellationRequested.
    private readonly CancellationTokenSource cts = new();

    /// <summary>
    /// Cancellation makes this false at once, before the runner calls Complete.
    /// </summary>
    public bool IsRunning => CompletedUtc is null && !cts.IsCancellationRequested;
    /// <summary>
    /// True only between Cancel and Complete. Once completed, a cancelled job reports false here.
    /// </summary>
    public bool IsCancelled => cts.IsCancellationRequested && CompletedUtc is null;

    /// <summary>The token the runner should observe between files.</summary>
    public CancellationToken Token => cts.Token;

    /// <summary>Counters for live progress reporting (atomic via Interlocked).</summary>
    public int Added => Volatile.Read(ref added);
    public int Skipped => Volatile.Read(ref skipped);
    public int Failed => Volatile.Read(ref failed);
    public int Processed => Volatile.Read(ref processed);

    public string? CurrentFile { get; private set; }

    public DateTime StartedUtc { get; } = DateTime.UtcNow;

    public FingerprintJob(string id, string root, int total, FingerprintJobOptions options)
    {
        Id = id;
        Root = root;
        Total = total;
        Options = options;
    }

    /// <summary>Request cancellation. Safe to call from any thread.</summary>
    public void Cancel() { try { cts.Cancel(); } catch { /* ignore */ } }

    /// <summary>
    /// Counters change only through Interlocked, which pairs with the Volatile reads above.
    /// </summary>
    public void IncrementAdded() => Interlocked.Increment(ref added);
    public void IncrementSkipped() => Interlocked.Increment(ref skipped);
    public void IncrementFailed() => Interlocked.Increment(ref failed);
    public void IncrementProcessed() => Interlocked.Increment(ref processed);
    public void SetCurrentFile(string? path) => CurrentFile = path;

    /// <summary>Publish an event to all current subscribers and append it to the log.</summary>
    public void Publish(JobEvent evt)
    {
        lock (eventsLock)
        {
            eventLog.Add(evt);
            foreach (var ch in subscribers)
            {
                // TryWrite on an unbounded channel fails only after that channel has been
                // completed.
                try { ch.Writer.TryWrite(evt); } catch { /* channel may be closed */ }
            }
        }
    }

    /// <summary>Create a new subscriber channel. Replays the log, then forwards live events.</summary>
    public ChannelReader<JobEvent> Subscribe()
    {
        // SingleReader means each returned reader must have only one consumer.
        var ch = Channel.CreateUnbounded<JobEvent>(new UnboundedChannelOptions { SingleReader = true });

        // Replay the log and join the subscribers under the events lock, so no event published
        // meanwhile is missed or delivered twice. The channel is unbounded, so writes never block.
        lock (eventsLock)
        {
            foreach (var evt in eventLog) ch.Writer.TryWrite(evt);
            subscribers.Add(ch);
        }
        // Complete may already have closed the channels it saw. A subscriber added after that is
        // closed here, and a second TryComplete on the same channel is harmless.
        if (CompletedUtc is not null)
        {
            ch.Writer.TryComplete();
        }
        return ch.Reader;
    }

    /// <summary>Mark complete and close all subscriber channels.</summary>
    public void Complete(string? error = null)
    {
        // Only the first call records its time and error. Later calls are ignored.
        if (CompletedUtc is not null) return;
        CompletedUtc = DateTime.UtcNow;
        Error = error;

        // Completing the writers lets readers finish after draining the events already queued.
        foreach (var ch in subscribers)
        {
            try { ch.Writer.TryComplete(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// The counters are read one by one, so a snapshot may mix values from slightly different
    /// moments.
    /// </summary>
    public object ToStatusDto() => new
    {
        id = Id,
        root = Root,
        total = Total,
        added = Added,
        skipped = Skipped,
        failed = Failed,
        processed = Processed,
        currentFile = CurrentFile,
        running = IsRunning,
        cancelled = IsCancelled,
        completedUtc = CompletedUtc,
        startedUtc = StartedUtc,
        error = Error,
        options = new
        {
            extensions = Options.Extensions,
            overwrite = Options.Overwrite,
            idPrefix = Options.IdPrefix,
            chunkSeconds = Options.ChunkSeconds,
            overlapSeconds = Options.OverlapSeconds,
            concurrency = Options.Concurrency
        }
    };
}
