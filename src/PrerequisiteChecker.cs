/*
 * Finds the yt-dlp executable and can fetch it. ResolveYtDlpPath prefers a configured path and
 * otherwise scans PATH for the platform's file name. EnsureYtDlpAsync returns an existing copy in
 * a given folder, or downloads the latest release into a temporary file, marks it executable
 * outside Windows and then moves it into place. One process-wide semaphore and one shared
 * HttpClient serve every download call.
 */
namespace RensaVel.Server;

/// <summary>Locates external tools (yt-dlp) and installs yt-dlp next to the server when missing.</summary>
public static class PrerequisiteChecker
{
    private const string YtDlpName = "yt-dlp";
    /// <summary>
    /// Upper bound for one whole download, covering connection, headers and body; enforced by a
    /// linked token source inside EnsureYtDlpAsync.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Lets only one download run at a time in this process, so concurrent callers never write the
    /// same temporary file.
    /// </summary>
    private static readonly SemaphoreSlim DownloadLock = new(1, 1);
    private static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
    {
        // The client timeout is disabled because DownloadTimeout and the caller's token bound each
        // request instead; ConnectTimeout still limits connection setup to 10 s.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private static string YtDlpFileName => OperatingSystem.IsWindows() ? "yt-dlp.exe" : YtDlpName;

    /// <summary>The configured path when set, else <c>"yt-dlp"</c> when it is on PATH, else null.</summary>
    public static string? ResolveYtDlpPath(string? configured)
    {
        // A configured value wins as given, trimmed, without any check that the file exists.
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Returns the bare name rather than the full path, so the process launcher resolves it
        // through PATH again; e.g. PATH "/usr/bin:/opt/tools" with /opt/tools/yt-dlp present
        // yields "yt-dlp".
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                if (File.Exists(Path.Combine(dir.Trim(), YtDlpFileName)))
                    return YtDlpName;
            }
            catch (ArgumentException)
            {
                // Malformed PATH entry.
            }
        }
        return null;
    }

    /// <summary>yt-dlp in <paramref name="binDir"/>, downloading the latest release there when missing; null on failure.</summary>
    public static async Task<string?> EnsureYtDlpAsync(string binDir, ILogger? log, CancellationToken ct = default)
    {
        var target = Path.Combine(binDir, YtDlpFileName);
        // Fast path without taking the lock.
        if (File.Exists(target))
            return target;

        await DownloadLock.WaitAsync(ct).ConfigureAwait(false);
        var temp = target + ".download";
        try
        {
            // Checked again under the lock, because a caller that held it may have just installed
            // the file.
            if (File.Exists(target))
                return target;

            var url = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/" + YtDlpFileName;
            log?.LogInformation("Downloading yt-dlp from {Url} to {Path}", url, target);

            // Cancels on either the caller's token or the two-minute limit, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DownloadTimeout);
            // Reads headers only, so the body streams straight to disk instead of being buffered
            // in memory.
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                Directory.CreateDirectory(binDir);
                await using var file = File.Create(temp);
                await resp.Content.CopyToAsync(file, cts.Token).ConfigureAwait(false);
                // A zero-byte body counts as a failure and ends up in the general catch below.
                if (file.Length == 0)
                    throw new InvalidDataException("empty download");
            }

            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(temp,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            // The finished file replaces the target only after the write stream is closed, so the
            // target path never holds a partial download.
            File.Move(temp, target, overwrite: true);
            log?.LogInformation("yt-dlp installed at {Path}", target);
            return target;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log?.LogWarning("yt-dlp download failed ({Error}); set Monitor:YtDlpPath or install yt-dlp on PATH.", ex.Message);
            // Cleanup of the partial file is best effort; a failed delete is ignored.
            try { File.Delete(temp); } catch { }
            return null;
        }
        finally
        {
            DownloadLock.Release();
        }
    }
}
