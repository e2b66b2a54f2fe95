/*
 * Fingerprints a folder's files concurrently for one job. Each file's path gives a track id, title
 * and artist, and the file is stored through FingerprintStore. The job's counters are updated, and
 * an "item" event carries each file's outcome. The run always ends with a "done" event holding the
 * counts, followed by Complete, whether it finishes, is cancelled or throws. An unexpected failure
 * also publishes an "error" event and passes its message to Complete.
 */
using System.IO;

namespace RensaVel.Server;

/// <summary>Runs a <see cref="FingerprintJob"/>: fingerprints each file of a folder into the active library.</summary>
internal static class FingerprintFolderWorker
{
    public static async Task RunAsync(FingerprintJob job, IReadOnlyList<string> files, FingerprintStore store)
    {
        var options = job.Options;
        // A concurrency of zero or less becomes 1. The job token makes ForEachAsync stop starting
        // files once cancelled.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, options.Concurrency),
            CancellationToken = job.Token
        };

        async ValueTask ProcessFile(string file, CancellationToken ct)
        {
            // The path is made relative to the job root with forward slashes, so root "C:\lib" and
            // file "C:\lib\A\b.mp3" give "A/b.mp3". The optional prefix is prepended to form the
            // track id.
            var relative = Path.GetRelativePath(job.Root, file).Replace('\\', '/');
            var trackId = (options.IdPrefix ?? string.Empty) + relative;
            var title = Path.GetFileNameWithoutExtension(file);
            // The artist is the name of the file's parent folder. The title is the file name
            // without its extension.
            var artist = Path.GetFileName(Path.GetDirectoryName(file)) ?? string.Empty;
            job.SetCurrentFile(relative);
            string status;
            string? error = null;
            try
            {
                status = await store.FingerprintFileAsync(file, trackId, title, artist, options.Overwrite,
                    options.ChunkSeconds, options.OverlapSeconds, ct).ConfigureAwait(false);
                if (status == "skipped")
                {
                    job.IncrementSkipped();
                }
                else
                {
                    job.IncrementAdded();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation of this run is rethrown so the outer handler reports a cancelled
                // "done" event. Any other exception marks just this file as failed, and the loop
                // goes on.
                throw;
            }
            catch (Exception ex)
            {
                status = "failed";
                error = ex.Message;
                job.IncrementFailed();
            }

            // This runs for skipped, added and failed files alike, but not for cancelled ones.
            job.IncrementProcessed();
            job.Publish(new JobEvent("item", new FingerprintExportRow
            {
                Status = status,
                TrackId = trackId,
                Title = title,
                Artist = artist,
                File = relative,
                Error = error,
                TimestampIso = DateTime.UtcNow.ToString("o")
            }));
        }

        object Counts(bool cancelled) => new
        {
            total = files.Count,
            added = job.Added,
            skipped = job.Skipped,
            failed = job.Failed,
            processed = job.Processed,
            cancelled
        };

        try
        {
            await Parallel.ForEachAsync(files, parallelOptions, ProcessFile).ConfigureAwait(false);
            job.Publish(new JobEvent("done", Counts(false)));
            job.Complete();
        }
        catch (OperationCanceledException)
        {
            job.Publish(new JobEvent("done", Counts(true)));
            job.Complete();
        }
        catch (Exception ex)
        {
            job.Publish(new JobEvent("error", new { error = ex.Message }));
            job.Publish(new JobEvent("done", Counts(false)));
            job.Complete(ex.Message);
        }
    }
}
