/*
 * Tracks the single current identify job and the state shared between its worker and its readers.
 * IdentifyJobManager allows a new job only when none is running, checking under a lock.
 * IdentifyJob keeps interlocked counters, a cancellation source and a log of every published
 * event. Each subscriber receives an unbounded channel that first replays the log and then gets
 * live events, and Complete closes every channel so readers end.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace RensaVel.Server;

public sealed class IdentifyJobManager
{
    private readonly object gate = new();
    private IdentifyJob? current;

    public IdentifyJob? Current
    {
        get
        {
            lock (gate)
            {
                return current;
            }
        }
    }

    /// <summary>
    /// Throws while the current job is running. A completed or cancelled job is simply replaced by
    /// the new one.
    /// </summary>
    public IdentifyJob StartNewJob(string root, int totalFiles, IdentifyJobOptions options)
    {
        lock (gate)
        {
            if (current != null && current.IsRunning)
            {
                throw new InvalidOperationException(
                    $"An identify job is already running (id={current.Id}, started={current.StartedUtc:o}). " +
                    "Cancel it or wait for completion before starting a new one.");
            }

            var id = Guid.NewGuid().ToString("N");
            current = new IdentifyJob(id, root, totalFiles, options);
            return current;
        }
    }
}

public sealed class IdentifyJob
{
    private readonly object eventsLock = new();
    private readonly List<JobEvent> eventLog = new();
    /// <summary>
    /// Channels are added on each Subscribe and are not removed here.
    /// </summary>
    private readonly ConcurrentBag<Channel<JobEvent>> subscribers = new();
    private readonly CancellationTokenSource cts = new();
    private int matched;
    private int unmatched;
    private int failed;
    private int processed;

    public string Id { get; }
    public string Root { get; }
    public int Total { get; }
    public IdentifyJobOptions Options { get; }
    public DateTime StartedUtc { get; } = DateTime.UtcNow;
    public DateTime? CompletedUtc { get; private set; }
    public string? Error { get; private set; }
    public bool QuotaExceeded { get; private set; }
    /// <summary>
    /// A job counts as not running as soon as cancellation is requested, so a new job can start
    /// while the cancelled worker is still finishing.
    /// </summary>
    public bool IsRunning => CompletedUtc == null && !cts.IsCancellationRequested;
    public bool IsCancelled => cts.IsCancellationRequested && CompletedUtc == null;
    public CancellationToken Token => cts.Token;

    public int Matched => Volatile.Read(ref matched);
    public int Unmatched => Volatile.Read(ref unmatched);
    public int Failed => Volatile.Read(ref failed);
    public int Processed => Volatile.Read(ref processed);
    public string? CurrentFile { get; private set; }

    public IdentifyJob(string id, string root, int total, IdentifyJobOptions options)
    {
        Id = id;
        Root = root;
        Total = total;
        Options = options;
    }

    public void Cancel()
    {
        // Exceptions from Cancel are ignored, so calling it has no failure path for the caller.
        try { cts.Cancel(); } catch { }
    }

    public void IncrementMatched() => Interlocked.Increment(ref matched);
    public void IncrementUnmatched() => Interlocked.Increment(ref unmatched);
    public void IncrementFailed() => Interlocked.Increment(ref failed);
    public void IncrementProcessed() => Interlocked.Increment(ref processed);
    public void SetCurrentFile(string path) => CurrentFile = path;
    public void SetQuotaExceeded() => QuotaExceeded = true;

    /// <summary>
    /// Appending to the log and writing to subscribers happen under one lock, so every subscriber
    /// sees the same event order.
    /// </summary>
    public void Publish(JobEvent evt)
    {
        lock (eventsLock)
        {
            eventLog.Add(evt);
            foreach (var ch in subscribers)
            {
                try { ch.Writer.TryWrite(evt); } catch { }
            }
        }
    }

    public ChannelReader<JobEvent> Subscribe()
    {
        var ch = Channel.CreateUnbounded<JobEvent>(new UnboundedChannelOptions
        {
            SingleReader = true
        });

        // Replay and registration share eventsLock with Publish, so no event is lost or doubled
        // between the replay and joining the live list.
        lock (eventsLock)
        {
            foreach (var e in eventLog)
            {
                ch.Writer.TryWrite(e);
            }

            subscribers.Add(ch);
        }
        // For a job that has already finished, the channel is closed after the replay, so the
        // reader receives the history and then ends.
        if (CompletedUtc != null)
        {
            ch.Writer.TryComplete();
        }
        return ch.Reader;
    }

    public void Complete(string? error = null)
    {
        // Only the first call takes effect. Later calls keep the first completion time and error.
        if (CompletedUtc != null) return;
        CompletedUtc = DateTime.UtcNow;
        Error = error;
        foreach (var ch in subscribers)
        {
            try { ch.Writer.TryComplete(); } catch { }
        }
    }

    /// <summary>
    /// Status snapshot. The chunked flag is derived from a positive ChunkSeconds, matching the
    /// worker's chunk-mode test.
    /// </summary>
    public object ToStatusDto() => new
    {
        id = Id,
        root = Root,
        total = Total,
        matched = Matched,
        unmatched = Unmatched,
        failed = Failed,
        processed = Processed,
        currentFile = CurrentFile,
        isRunning = IsRunning,
        isCancelled = IsCancelled,
        quotaExceeded = QuotaExceeded,
        completedUtc = CompletedUtc,
        startedUtc = StartedUtc,
        error = Error,
        chunked = Options.ChunkSeconds is > 0,
        options = new
        {
            libraryName = Options.LibraryName,
            topN = Options.TopN,
            minConfidence = Options.MinConfidence,
            thresholdVotes = Options.ThresholdVotes,
            concurrency = Options.Concurrency,
            chunkSeconds = Options.ChunkSeconds,
            overlapSeconds = Options.OverlapSeconds,
            extensions = Options.Extensions
        }
    };
}
