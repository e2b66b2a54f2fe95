/*
 * Turns YouTube page URLs into direct media URLs by running the yt-dlp executable and caching the
 * results in memory. ResolveAsync is the entry point. It checks the host and looks in a per-video
 * cache. On a miss it locates or installs yt-dlp, then tries a fixed list of format and
 * player-client pairs until one prints an HTTP URL. Resolved URLs are cached under the video id
 * plus an audio or audio-video suffix, for a lifetime bounded by configuration and by the URL's
 * own expire parameter. Failures come back as a ResolveResult with a short message, while
 * cancellation is rethrown.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace RensaVel.Server;

/// <summary>
/// Resolves YouTube watch/live URLs to a direct media URL via yt-dlp.
/// </summary>
internal static class YoutubeStreamResolver
{
    /// <summary>
    /// Captures the id after v=, /live/, /shorts/ or youtu.be/ and needs at least six id
    /// characters; watch?v=abc123XYZ&amp;t=5 yields abc123XYZ because the character class stops at
    /// the ampersand.
    /// </summary>
    private static readonly Regex VideoIdRegex = new(
        @"(?:[?&]v=|/live/|/shorts/|youtu\.be/)([A-Za-z0-9_-]{6,})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Shared by all callers; keys are a video id plus a mode suffix, compared without regard to
    /// case, and each value carries its own expiry time.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CacheEntry> UrlCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long a resolved googlevideo URL is reused (YouTube URLs last ~6h; refresh before expiry).</summary>
    public static readonly TimeSpan FetchUrlCacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Each pair is a yt-dlp -f format selector and an --extractor-args value; RunYtDlpGetUrlAsync
    /// tries them in order for audio-only requests and stops at the first that yields a direct URL.
    /// </summary>
    private static readonly (string Format, string ExtractorArgs)[] MonitorYtDlpAttempts =
    [
        ("ba/b/best", "youtube:player_client=android,web"),
        ("bestaudio[acodec*=mp4a]/bestaudio/best", "youtube:player_client=web,mweb"),
        ("best[height<=480]/best", "youtube:player_client=tv_embedded,web"),
    ];

    /// <summary>
    /// Same scheme for audio-video requests; the first two selectors cap height at 720.
    /// </summary>
    private static readonly (string Format, string ExtractorArgs)[] RecordingYtDlpAttempts =
    [
        ("18/b[height<=720]/b/best", "youtube:player_client=android,web"),
        ("best[height<=720]/best", "youtube:player_client=web,mweb"),
        ("b", "youtube:player_client=tv_embedded,web"),
    ];

    public static bool IsYoutubePageUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        var u = HttpBrowserHeaders.CleanUrl(url.Trim());
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
            return false;
        var host = uri.Host.ToLowerInvariant();
        // Any subdomain of youtube.com also counts, so a host such as gaming.youtube.com is
        // accepted, while hosts that merely contain youtube elsewhere are rejected.
        return host is "youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com" or "youtu.be"
            || host.EndsWith(".youtube.com", StringComparison.Ordinal);
    }

    /// <summary>
    /// Any string starting with http that is not a YouTube page counts as direct media; this is how
    /// yt-dlp output pointing back at a YouTube page gets rejected.
    /// </summary>
    public static bool IsDirectMediaUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;
        var u = HttpBrowserHeaders.CleanUrl(url.Trim());
        if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return false;
        return !IsYoutubePageUrl(u);
    }

    /// <summary>
    /// Returns null when no id pattern matches, for example for a channel URL, and ResolveAsync
    /// then neither reads nor writes the cache.
    /// </summary>
    public static string? TryExtractVideoId(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var u = HttpBrowserHeaders.CleanUrl(url.Trim());
        var m = VideoIdRegex.Match(u);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Keeps cached URLs well before googlevideo <c>expire</c> (YouTube live URLs are often ~6h).
    /// </summary>
    public static TimeSpan ResolveCacheTtl(IConfiguration config, string directUrl)
    {
        var configured = config["Monitor:YoutubeFetchUrlCacheSeconds"];
        // A missing, non-numeric, zero or negative setting falls back to FetchUrlCacheTtl.
        var ttl = int.TryParse(configured, out var sec) && sec > 0
            ? TimeSpan.FromSeconds(sec)
            : FetchUrlCacheTtl;

        var expires = TryParseUrlExpireUtc(directUrl);
        if (expires is null)
            return ttl;

        // With the default five-minute ttl, an expire two minutes away gives two minutes, one ten
        // seconds away gives the 30-second floor, and one an hour away gives five minutes.
        var remaining = expires.Value - DateTime.UtcNow;
        if (remaining < TimeSpan.FromSeconds(30))
            return TimeSpan.FromSeconds(30);
        return remaining < ttl ? remaining : ttl;
    }

    public static async Task<ResolveResult> ResolveAsync(
        string pageUrl,
        IConfiguration config,
        ILogger? log,
        bool audioOnly,
        CancellationToken ct = default)
    {
        // Trim runs before CleanUrl, so a null pageUrl throws here instead of producing a failed
        // result.
        var clean = HttpBrowserHeaders.CleanUrl(pageUrl.Trim());
        if (!IsYoutubePageUrl(clean))
            return new ResolveResult(false, clean, "Not a YouTube URL.", null);

        var videoId = TryExtractVideoId(clean);
        var cacheKey = videoId + (audioOnly ? "|audio" : "|av"); // audio-only and recording formats cached apart
        // Without a video id the cache is skipped entirely, so every such call runs yt-dlp.
        if (videoId is not null && TryGetCached(cacheKey, out var cached))
        {
            log?.LogDebug("YouTube cache hit for {VideoId}", videoId);
            return new ResolveResult(true, cached, null, "YouTube via yt-dlp (cached)");
        }

        // Locating yt-dlp may download it, so this happens only after a cache miss.
        var ytDlp = await ResolveYtDlpExecutableAsync(config, log, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ytDlp))
        {
            return new ResolveResult(
                false,
                clean,
                "YouTube links need yt-dlp. Restart the server to auto-install (Monitor:YtDlpAutoDownload), "
                + "or set Monitor:YtDlpPath in appsettings.json.",
                null);
        }

        try
        {
            var direct = await RunYtDlpGetUrlAsync(ytDlp, clean, audioOnly, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(direct))
            {
                return new ResolveResult(
                    false,
                    clean,
                    "yt-dlp did not return a stream URL (video may be private, age-restricted, or region-blocked).",
                    null);
            }

            if (videoId is not null)
            {
                // Expiry is now plus ResolveCacheTtl, which never exceeds the configured ttl and
                // follows the URL's own expire value down to a 30-second floor.
                var ttl = ResolveCacheTtl(config, direct);
                UrlCache[cacheKey] = new CacheEntry(direct, DateTime.UtcNow.Add(ttl));
            }

            log?.LogInformation("YouTube resolved for capture: {VideoId} → direct stream", videoId ?? "?");
            return new ResolveResult(true, direct, null, "YouTube via yt-dlp");
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of turning into a failed ResolveResult.
            throw;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "yt-dlp failed for {Url}", clean);
            var msg = ex.Message;
            // The message can hold yt-dlp's full stderr, so it is cut to 280 characters.
            if (msg.Length > 280)
                msg = msg[..280];
            return new ResolveResult(false, clean, $"yt-dlp: {msg}", null);
        }
    }

    private static bool TryGetCached(string cacheKey, out string url)
    {
        // An expired entry counts as a miss but stays in the dictionary until the same key is
        // stored again.
        if (UrlCache.TryGetValue(cacheKey, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
        {
            url = entry.Url;
            return true;
        }

        url = string.Empty;
        return false;
    }

    /// <summary>Parses googlevideo <c>expire=</c> query (Unix seconds) when present.</summary>
    private static DateTime? TryParseUrlExpireUtc(string directUrl)
    {
        if (string.IsNullOrWhiteSpace(directUrl))
            return null;

        var m = Regex.Match(directUrl, @"[?&]expire=(\d+)", RegexOptions.IgnoreCase);
        if (!m.Success || !long.TryParse(m.Groups[1].Value, out var unixSec))
            return null;

        // FromUnixTimeSeconds throws for values outside the DateTimeOffset range, and the catch
        // turns that into null.
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSec).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    private sealed record CacheEntry(string Url, DateTime ExpiresUtc);

    public sealed record ResolveResult(bool Ok, string StreamUrl, string? Error, string? Diagnostic);

    private static async Task<string?> ResolveYtDlpExecutableAsync(IConfiguration config, ILogger? log, CancellationToken ct)
    {
        var configured = PrerequisiteChecker.ResolveYtDlpPath(config["Monitor:YtDlpPath"]);
        // A bare yt-dlp name is accepted without a file check and left to PATH lookup when the
        // process starts; any other configured path must exist.
        if (!string.IsNullOrEmpty(configured) && (configured == "yt-dlp" || File.Exists(configured)))
            return configured;

        var exe = Environment.ProcessPath;
        var bin = !string.IsNullOrEmpty(exe) ? Path.GetDirectoryName(exe) : AppContext.BaseDirectory;
        // Auto-download is skipped only when the setting is the text false; otherwise yt-dlp is
        // ensured in the folder of the running executable, or in the app base directory when the
        // process path is unknown.
        var ensured = string.Equals(config["Monitor:YtDlpAutoDownload"], "false", StringComparison.OrdinalIgnoreCase)
            ? null
            : await PrerequisiteChecker.EnsureYtDlpAsync(bin ?? AppContext.BaseDirectory, log, ct)
                .ConfigureAwait(false);

        // If nothing was ensured, the configured value is returned as it stands; an empty result
        // makes ResolveAsync report that yt-dlp is needed.
        return ensured ?? PrerequisiteChecker.ResolveYtDlpPath(config["Monitor:YtDlpPath"]);
    }

    private static async Task<string> RunYtDlpGetUrlAsync(
        string ytDlpPath,
        string pageUrl,
        bool audioOnly,
        CancellationToken ct)
    {
        // lastError keeps only the latest attempt's failure, which becomes the thrown message once
        // every attempt has failed.
        var attempts = audioOnly ? MonitorYtDlpAttempts : RecordingYtDlpAttempts;
        string? lastError = null;

        foreach (var (format, extractorArgs) in attempts)
        {
            try
            {
                var direct = await RunYtDlpGetUrlOnceAsync(ytDlpPath, pageUrl, format, extractorArgs, ct)
                    .ConfigureAwait(false);
                // Output that still points at a YouTube page counts as a failed attempt, and the
                // next pair is tried.
                if (!string.IsNullOrWhiteSpace(direct) && IsDirectMediaUrl(direct))
                    return direct;
                lastError = "yt-dlp did not return a direct media URL.";
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(lastError)
                ? "yt-dlp could not resolve a playable stream (live may be offline or restricted)."
                : lastError);
    }

    private static async Task<string> RunYtDlpGetUrlOnceAsync(
        string ytDlpPath,
        string pageUrl,
        string format,
        string extractorArgs,
        CancellationToken ct)
    {
        // Only YouTube page URLs reach yt-dlp; anything else fails before a process starts.
        if (!IsYoutubePageUrl(pageUrl))
            throw new InvalidOperationException("yt-dlp is only used for YouTube page URLs.");

        var psi = new ProcessStartInfo
        {
            FileName = ytDlpPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each value as a separate argument, so the URL and selectors need no
        // quoting; -g makes yt-dlp print media URLs instead of downloading, and --socket-timeout
        // 20 bounds each network wait in seconds.
        psi.ArgumentList.Add("--no-playlist");
        psi.ArgumentList.Add("--no-warnings");
        psi.ArgumentList.Add("--no-check-formats");
        psi.ArgumentList.Add("--socket-timeout");
        psi.ArgumentList.Add("20");
        psi.ArgumentList.Add("--extractor-args");
        psi.ArgumentList.Add(extractorArgs);
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add(format);
        psi.ArgumentList.Add("-g");
        psi.ArgumentList.Add(pageUrl);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start yt-dlp.");
        // On cancellation the whole yt-dlp process tree is killed; errors such as the process
        // having just exited are ignored.
        using var reg = ct.Register(() =>
        {
            try
            {
                if (!proc.HasExited)
                    proc.Kill(entireProcessTree: true);
            }
            catch
            {
                /* ignore */
            }
        });

        // Both pipes are drained at the same time before waiting for exit, so yt-dlp cannot stall
        // writing into a full stdout or stderr buffer.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false);
        await proc.WaitForExitAsync(ct).ConfigureAwait(false);

        var stdout = (await stdoutTask.ConfigureAwait(false)).Trim();
        var stderr = (await stderrTask.ConfigureAwait(false)).Trim();

        if (proc.ExitCode != 0)
        {
            // The error detail is stderr if it has text, else stdout, else just the exit code.
            var detail = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
            if (string.IsNullOrWhiteSpace(detail))
                detail = $"yt-dlp exited with code {proc.ExitCode}";
            throw new InvalidOperationException(detail);
        }

        // Only the first line starting with http is returned; any later URL lines and all other
        // lines are ignored.
        var line = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase));
        return line ?? throw new InvalidOperationException("yt-dlp did not return an HTTP URL.");
    }
}
