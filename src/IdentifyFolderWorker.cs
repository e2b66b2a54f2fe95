/*
 * Runs one folder identification job by matching each file against a fingerprint library in
 * parallel, either as a whole file or in time chunks. Every outcome is stored through the offline
 * results repository and published as job events. Each file's item events are buffered and
 * released in file-index order through a lock-guarded pending map, so subscribers see items in
 * path order even when files finish out of order. Media seconds are charged to the license usage,
 * and a shared quota flag stops files that have not yet started. After the loop the job publishes
 * an optional quota event and a "done" summary, and is completed on success, on cancellation and
 * on error.
 */
using System.IO;
using System.Collections.Concurrent;

namespace RensaVel.Server;

internal static class IdentifyFolderWorker
{
    /// <summary>
    /// Upper bound on folder parallelism. It caps both an explicit request and the processor-based
    /// default.
    /// </summary>
    private const int FolderIdentifyMaxConcurrency = 128;

    public static async Task RunAsync(
        IdentifyJob job,
        IReadOnlyList<string> files,
        string root,
        FolderIdentifyRequest req,
        FingerprintStore store,
        OfflineResultsRepository offlineRepo,
        LicenseService lic,
        OfflineIdentifyUsageService offlineUsage)
    {
        var token = job.Token;
        var maxOfflineH = lic.MaxOfflineHours;
        var quotaExceeded = 0;
        // A missing or non-positive TopN falls back to 1, so TopN = 0 returns only the best match.
        var topN = req.TopN is > 0 ? req.TopN.Value : 1;
        // Chunk mode is on only for a positive ChunkSeconds. Overlap defaults to 0 seconds.
        var chunkMode = req.ChunkSeconds is > 0;
        var chunkSecs = req.ChunkSeconds ?? 0;
        var overlapSecs = req.OverlapSeconds ?? 0;
        // MinConfidence is accepted only within [0, 1]. A value of 1.5, a negative value or null
        // falls back to 0.2.
        var minConf = req.MinConfidence is >= 0 and <= 1 ? req.MinConfidence.Value : 0.2;
        var thresholdVotes = req.ThresholdVotes is > 0 ? req.ThresholdVotes.Value : MonitorDefaults.DefaultThresholdVotes;

        var identifyConcurrency = req.Concurrency ?? 0;
        const int maxIdentifyParallelism = FolderIdentifyMaxConcurrency;
        // The default is four workers per processor, at least 2 and at most 128. For example, 8
        // cores give 32, and 64 cores give 256, which is capped to 128.
        var procCap = Math.Min(maxIdentifyParallelism, Math.Max(2, Environment.ProcessorCount * 4));
        // A positive requested concurrency is clipped to 128. Zero, null or a negative value uses
        // the processor-based default instead.
        var requestedIdentifyConcurrency = identifyConcurrency > 0
            ? Math.Min(identifyConcurrency, maxIdentifyParallelism)
            : procCap;
        identifyConcurrency = store.ResolveFolderIdentifyConcurrency(requestedIdentifyConcurrency, req.LibraryName);

        // The store's answer is clamped to at least 1 because ParallelOptions rejects a
        // MaxDegreeOfParallelism of 0.
        if (identifyConcurrency < 1)
        {
            identifyConcurrency = 1;
        }

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = identifyConcurrency,
            CancellationToken = token
        };

        // Parallel identify; results are still streamed in path order for the UI.
        var pending = new Dictionary<int, List<(string Event, object Payload)>>();
        // Index of the next file whose events may be published. Both this and pending are read and
        // written only while emitLock is held.
        var nextEmit = 0;
        var emitLock = new SemaphoreSlim(1, 1);

        // Stores a finished file's payloads under its index, then publishes the unbroken run
        // starting at nextEmit. For example, with files 0, 1 and 2, if file 2 finishes first it is
        // held; file 0 then publishes 0 and stops at 1; file 1 then publishes 1 and the held 2.
        async Task FlushFromQueue(int index, List<(string Event, object Payload)> payloads)
        {
            // Waits on the job token, so a cancelled job can throw OperationCanceledException here
            // instead of publishing.
            await emitLock.WaitAsync(token);
            try
            {
                pending[index] = payloads;
                while (pending.Remove(nextEmit, out var flush))
                {
                    foreach (var (ev, payload) in flush)
                    {
                        job.Publish(new JobEvent(ev, payload));
                    }

                    nextEmit++;
                }
            }
            finally
            {
                emitLock.Release();
            }
        }

        // Adds processed media seconds to the license usage. Non-positive durations are ignored,
        // and when maxOfflineH is 0 or less no limit is checked.
        void AddQueryMediaSeconds(double seconds)
        {
            if (seconds <= 0)
            {
                return;
            }

            offlineUsage.AddProcessedSeconds(lic.LicenseKey, seconds);
            if (maxOfflineH > 0 && offlineUsage.IsAtOrOverLimit(lic.LicenseKey, maxOfflineH))
            {
                // Only the first caller flips the flag from 0 to 1. Later calls leave it
                // unchanged.
                Interlocked.CompareExchange(ref quotaExceeded, 1, 0);
            }
        }

        // Per-file body run by Parallel.ForEachAsync. The index carried with the path drives the
        // ordered release of its events.
        async ValueTask ProcessIndexedEntry((string File, int Index) entry, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Once the quota flag is set, files that have not started are skipped. Files already
            // in flight still finish and record their results.
            if (Volatile.Read(ref quotaExceeded) != 0)
            {
                return;
            }

            var file = entry.File;
            var i = entry.Index;
            var relative = Path.GetRelativePath(root, file);
            // With several workers running, CurrentFile holds whichever file most recently
            // started, not a single active file.
            job.SetCurrentFile(relative);
            var payloads = new List<(string Event, object Payload)>();
            try
            {
                if (chunkMode)
                {
                    // The per-file chunk concurrency is derived from the folder's file count and
                    // the resolved folder concurrency.
                    var chunkFileConc = store.ResolveChunkIdentifyConcurrency(files.Count, identifyConcurrency);
                    // Progress events go straight to the job rather than through the ordered
                    // queue, so they can interleave with other files' events.
                    var chunkProgress = new IdentifyProgressReporter(update =>
                    {
                        job.Publish(new JobEvent("progress", new
                        {
                            index = i + 1,
                            total = files.Count,
                            file = relative,
                            phase = update.Phase,
                            percent = update.Percent,
                            detail = update.Detail
                        }));
                    });

                    var response = await store.IdentifyChunkedInLibraryAsync(
                        req.LibraryName,
                        file,
                        chunkSecs,
                        overlapSecs,
                        thresholdVotes,
                        chunkFileConc,
                        chunkProgress,
                        ct).ConfigureAwait(false);
                    var chunkTotal = response.Chunks.Count;
                    static bool ChunkHasMatchAboveConfidence(ChunkIdentifyResult ch, double minConfidence)
                    {
                        if (!ch.ContainsMatches)
                        {
                            return false;
                        }

                        foreach (var m in ch.Matches)
                        {
                            if (m.Confidence >= minConfidence)
                            {
                                return true;
                            }
                        }

                        return false;
                    }

                    // Count of chunks with at least one match at or above minConf. Every chunk
                    // event for this file carries this same total.
                    var matchedChunks = response.Chunks.Count(ch => ChunkHasMatchAboveConfidence(ch, minConf));
                    var durationSeconds = response.DurationSeconds;
                    var ci = 0;
                    foreach (var ch in response.Chunks)
                    {
                        ci++;
                        var topMatches = MatchesAboveConfidence(ch.Matches, minConf, topN);
                        var hasMatch = topMatches.Count > 0;
                        // Counters are per chunk in chunk mode: each chunk is counted once as
                        // failed, matched or unmatched, and an error takes precedence over any
                        // matches.
                        var chunkError = !string.IsNullOrWhiteSpace(ch.Error);
                        IReadOnlyList<MatchDto> chunkMatches = hasMatch ? topMatches : Array.Empty<MatchDto>();
                        if (chunkError)
                        {
                            job.IncrementFailed();
                        }
                        else if (hasMatch)
                        {
                            job.IncrementMatched();
                        }
                        else
                        {
                            job.IncrementUnmatched();
                        }

                        // Only the best remaining match is written to the offline row. The event
                        // carries up to topN matches.
                        var tm = hasMatch ? topMatches[0] : null;
                        var offlineId = offlineRepo.InsertFromIdentify(
                            root,
                            relative,
                            chunkError ? "failed" : hasMatch ? "matched" : "unmatched",
                            tm,
                            ch.StartSecond,
                            ch.EndSecond,
                            ch.Error,
                            req.LibraryName);

                        var payload = new
                        {
                            index = i + 1,
                            total = files.Count,
                            file = relative,
                            status = chunkError ? "failed" : hasMatch ? "matched" : "unmatched",
                            matches = chunkMatches,
                            chunked = true,
                            chunkTotal,
                            chunkMatchedCount = matchedChunks,
                            chunkIndex = ci,
                            chunkStart = ch.StartSecond,
                            chunkEnd = ch.EndSecond,
                            durationSeconds,
                            error = ch.Error,
                            offlineId
                        };
                        payloads.Add(("item", payload));
                    }

                    // A file that yields no chunks still produces one unmatched row and event, so
                    // it appears in the results and in the counters.
                    if (chunkTotal == 0)
                    {
                        job.IncrementUnmatched();
                        var offlineIdEmpty = offlineRepo.InsertFromIdentify(root, relative, "unmatched", null, null, null, null, req.LibraryName);
                        var payload = new
                        {
                            index = i + 1,
                            total = files.Count,
                            file = relative,
                            status = "unmatched",
                            matches = Array.Empty<MatchDto>(),
                            chunked = true,
                            chunkTotal = 0,
                            chunkMatchedCount = 0,
                            durationSeconds,
                            offlineId = offlineIdEmpty
                        };
                        payloads.Add(("item", payload));
                    }

                    // Usage is charged by the response's duration after all chunk rows are
                    // written.
                    AddQueryMediaSeconds(durationSeconds);
                }
                else
                {
                    var result = await store
                        .IdentifyInLibraryAsync(req.LibraryName, file, thresholdVotes)
                        .ConfigureAwait(false);
                    var filtered = MatchesAboveConfidence(result.Matches, minConf, topN);
                    if (filtered.Count > 0)
                    {
                        job.IncrementMatched();
                        var offlineId = offlineRepo.InsertFromIdentify(root, relative, "matched", filtered[0], null, null, null, req.LibraryName);
                        var payload = new
                        {
                            index = i + 1,
                            total = files.Count,
                            file = relative,
                            status = "matched",
                            matches = filtered,
                            offlineId
                        };
                        payloads.Add(("item", payload));
                    }
                    else
                    {
                        job.IncrementUnmatched();
                        var offlineId = offlineRepo.InsertFromIdentify(root, relative, "unmatched", null, null, null, null, req.LibraryName);
                        var payload = new
                        {
                            index = i + 1,
                            total = files.Count,
                            file = relative,
                            status = "unmatched",
                            matches = Array.Empty<MatchDto>(),
                            offlineId
                        };
                        payloads.Add(("item", payload));
                    }

                    // In whole-file mode, usage is charged by the duration reported by the store.
                    // A zero or negative value adds nothing.
                    AddQueryMediaSeconds(store.TryGetMediaDurationSeconds(file));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The filter lets a cancellation of ct escape to Parallel.ForEachAsync. Every
                // other exception is recorded as failed, including an OperationCanceledException
                // raised while ct is not cancelled.
                job.IncrementFailed();
                var offlineId = offlineRepo.InsertFromIdentify(root, relative, "failed", null, null, null, ex.Message, req.LibraryName);
                var payload = new
                {
                    index = i + 1,
                    total = files.Count,
                    file = relative,
                    status = "failed",
                    error = ex.Message,
                    offlineId
                };
                payloads.Add(("item", payload));
            }

            // Processed is counted once per file, including in chunk mode where matched, unmatched
            // and failed are counted per chunk.
            job.IncrementProcessed();
            await FlushFromQueue(i, payloads).ConfigureAwait(false);
        }

        try
        {
            // Pairs each path with its position so FlushFromQueue can restore file order.
            await Parallel.ForEachAsync(
                files.Select((f, i) => (File: f, Index: i)),
                parallelOptions,
                ProcessIndexedEntry).ConfigureAwait(false);

            // The quota event is published before "done" so a reader sees the stop reason before
            // the summary.
            if (Volatile.Read(ref quotaExceeded) != 0)
            {
                job.SetQuotaExceeded();
                var usedAfterStop = offlineUsage.GetUsedHours(lic.LicenseKey);
                job.Publish(new JobEvent("quota", new
                {
                    code = "offline_identify_quota_exceeded",
                    message = $"Offline identification stopped: licensed quota reached ({usedAfterStop:0.##} / {maxOfflineH:0.##} hours).",
                    maxOfflineHours = maxOfflineH,
                    usedOfflineHours = Math.Round(usedAfterStop, 2)
                }));
            }

            // This summary reads the local quota flag, while the cancellation and error branches
            // report job.QuotaExceeded.
            job.Publish(new JobEvent("done", new
            {
                total = files.Count,
                matched = job.Matched,
                unmatched = job.Unmatched,
                failed = job.Failed,
                cancelled = job.IsCancelled,
                quotaExceeded = Volatile.Read(ref quotaExceeded) != 0,
                usedOfflineHours = Math.Round(offlineUsage.GetUsedHours(lic.LicenseKey), 2),
                maxOfflineHours = maxOfflineH > 0 ? (double?)maxOfflineH : null
            }));
            job.Complete();
        }
        catch (OperationCanceledException)
        {
            // Reached when the token cancels the loop. The summary always reports cancelled =
            // true.
            job.Publish(new JobEvent("done", new
            {
                total = files.Count,
                matched = job.Matched,
                unmatched = job.Unmatched,
                failed = job.Failed,
                cancelled = true,
                quotaExceeded = job.QuotaExceeded,
                usedOfflineHours = Math.Round(offlineUsage.GetUsedHours(lic.LicenseKey), 2),
                maxOfflineHours = maxOfflineH > 0 ? (double?)maxOfflineH : null
            }));
            job.Complete();
        }
        catch (Exception ex)
        {
            // An unexpected failure publishes an error event, then the summary, and completes the
            // job with the exception message.
            job.Publish(new JobEvent("error", new { error = ex.Message }));
            job.Publish(new JobEvent("done", new
            {
                total = files.Count,
                matched = job.Matched,
                unmatched = job.Unmatched,
                failed = job.Failed,
                cancelled = false,
                quotaExceeded = job.QuotaExceeded,
                usedOfflineHours = Math.Round(offlineUsage.GetUsedHours(lic.LicenseKey), 2),
                maxOfflineHours = maxOfflineH > 0 ? (double?)maxOfflineH : null
            }));
            job.Complete(ex.Message);
        }
    }

    /// <summary>
    /// Keeps the input order and takes the first topN matches at or above the threshold. For
    /// example, confidences 0.9, 0.1 and 0.5 with minimum 0.2 and topN 2 give 0.9 and 0.5.
    /// </summary>
    private static List<MatchDto> MatchesAboveConfidence(
        IReadOnlyList<MatchDto> matches,
        double minConfidence,
        int topN) =>
        matches.Where(m => m.Confidence >= minConfidence)
            .Take(topN)
            .ToList();
}
