/*
 * Turns a configured stream entry into the URL ffmpeg should fetch, with an optional diagnostic
 * and the chosen HLS variant. ResolveAsync rewrites the entry's URL offline through
 * PrepareSourceUrl, cleans it, then branches. YouTube page URLs go through yt-dlp and may get an
 * HLS variant pick. Every other URL goes straight to the HLS variant resolver. A failed YouTube
 * resolve returns an empty FetchUrl, while the direct path falls back to the cleaned prepared URL;
 * both catch blocks rethrow cancellation instead of swallowing it.
 */
using System.Collections.ObjectModel;
using RensaVel.Server;

namespace RensaVel.Server;

public static class StreamFetchUrlBuilder
{
    /// <summary>
    /// An empty FetchUrl marks a failed resolve, so callers must check it. Variant is null when no
    /// HLS variant was chosen.
    /// </summary>
    public sealed record ResolvedFetchUrl(
        string FetchUrl,
        string? Diagnostic,
        HlsVariant? Variant);

    /// <summary>
    /// A null URL becomes empty and is trimmed and cleaned before the page check, so stray
    /// whitespace or a null entry cannot throw here.
    /// </summary>
    public static bool UsesYtDlp(string streamUrl) =>
        RensaVel.Server.YoutubeStreamResolver.IsYoutubePageUrl(HttpBrowserHeaders.CleanUrl((streamUrl ?? string.Empty).Trim()));

    /// <summary>Port + mode rewrite without hitting the network (for header detection).</summary>
    public static string PrepareSourceUrl(StreamEntry stream, int jioTvPort, IConfiguration? config = null)
    {
        // The quality rewrite runs last, on the URL already carrying the port and normalised form.
        var url = StreamQualityRewriter.ApplyJioTvPort(stream.Url, jioTvPort);
        url = StreamQualityRewriter.NormaliseHlsUrl(url);
        return StreamQualityRewriter.ApplyQuality(url, stream.Quality);
    }

    public static void ApplyFfmpegHeaders(
        Collection<string> ffmpegArgs,
        string fetchUrl,
        StreamEntry stream,
        int jioTvPort,
        IConfiguration config)
    {
        // Header selection receives both the final fetch URL, which may be a resolved CDN address,
        // and the prepared source URL of the entry itself.
        var prepared = PrepareSourceUrl(stream, jioTvPort, config);
        HttpBrowserHeaders.ApplyForStream(ffmpegArgs, fetchUrl, stream, prepared, config);
    }

    public static string MapQualityForResolver(string? quality)
    {
        if (string.IsNullOrWhiteSpace(quality)) return "auto";
        // The match ignores case and surrounding spaces, e.g. " MEDIUM " gives "480" and "High"
        // gives "auto". Any other value, such as "720", is returned as given, untrimmed and with
        // its original case.
        return quality.Trim().ToLowerInvariant() switch
        {
            "high" => "auto",
            "medium" => "480",
            "low" => "low",
            _ => quality,
        };
    }

    public static async Task<ResolvedFetchUrl> ResolveAsync(
        StreamEntry stream,
        int jioTvPort,
        IConfiguration config,
        ILogger log,
        CancellationToken ct = default,
        bool youtubeAudioOnly = false)
    {
        var prepared = PrepareSourceUrl(stream, jioTvPort, config);
        var clean = HttpBrowserHeaders.CleanUrl(prepared);

        // The cleaned URL decides the branch. The uncleaned prepared URL is still passed on as the
        // source URL for the variant resolver.
        if (UsesYtDlp(clean))
            return await ResolveYoutubeForFfmpegAsync(stream, clean, prepared, config, log, youtubeAudioOnly, ct).ConfigureAwait(false);

        return await ResolveDirectForFfmpegAsync(stream, clean, prepared, config, log, ct).ConfigureAwait(false);
    }

    /// <summary>YouTube / watch page → yt-dlp → direct CDN URL for ffmpeg.</summary>
    private static async Task<ResolvedFetchUrl> ResolveYoutubeForFfmpegAsync(
        StreamEntry stream,
        string youtubePageUrl,
        string sourceUrl,
        IConfiguration config,
        ILogger log,
        bool youtubeAudioOnly,
        CancellationToken ct)
    {
        var yt = await YoutubeStreamResolver.ResolveAsync(youtubePageUrl, config, log, youtubeAudioOnly, ct).ConfigureAwait(false);
        if (!yt.Ok)
        {
            log.LogWarning("YouTube resolve failed for {Stream}: {Error}", stream.Name, yt.Error);
            // No fallback URL is returned; the yt-dlp error becomes the diagnostic.
            return new ResolvedFetchUrl(string.Empty, yt.Error, null);
        }

        var direct = HttpBrowserHeaders.CleanUrl(yt.StreamUrl);
        // yt-dlp can succeed yet return something that is not a direct media URL, which is treated
        // as a failure like a failed resolve.
        if (!YoutubeStreamResolver.IsDirectMediaUrl(direct))
        {
            log.LogWarning("YouTube resolve for {Stream} did not yield a direct media URL.", stream.Name);
            return new ResolvedFetchUrl(
                string.Empty,
                "YouTube resolve did not return a playable stream URL. Update yt-dlp or check the live is public.",
                null);
        }

        // yt-dlp already chose the format. Optional high/low mode may still pick a manifest pipe.
        var mode = MapQualityForResolver(stream.Quality);
        // Only URLs containing ".m3u8" or "playlist", in any case, get a variant pick. Other
        // direct media URLs skip straight to the final return.
        if (direct.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
            || direct.Contains("playlist", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var pick = await HlsVariantResolver
                    .ResolveAsync(direct, mode, config, log, ct, stream.Url, sourceUrl)
                    .ConfigureAwait(false);
                // A pick counts only with both a variant and a URL. The diagnostic kept is
                // yt-dlp's, not the pick's.
                if (pick.Variant != null && !string.IsNullOrEmpty(pick.EffectiveUrl))
                    return new ResolvedFetchUrl(pick.EffectiveUrl, yt.Diagnostic, pick.Variant);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other errors are logged at debug level only, and the yt-dlp URL is used
                // unchanged.
                log.LogDebug(ex, "HLS variant pick on YouTube CDN URL failed; using yt-dlp URL directly.");
            }
        }

        log.LogDebug("Fetch URL for {Stream}: YouTube page → yt-dlp → ffmpeg", stream.Name);
        return new ResolvedFetchUrl(direct, yt.Diagnostic, null);
    }

    /// <summary>HLS / direct manifest: no yt-dlp. The variant is picked again at fetch time.</summary>
    private static async Task<ResolvedFetchUrl> ResolveDirectForFfmpegAsync(
        StreamEntry stream,
        string clean,
        string sourceUrl,
        IConfiguration config,
        ILogger log,
        CancellationToken ct)
    {
        var mode = MapQualityForResolver(stream.Quality);
        try
        {
            var pick = await HlsVariantResolver
                .ResolveAsync(clean, mode, config, log, ct, stream.Url, sourceUrl)
                .ConfigureAwait(false);

            // A pick is used only when it has both a variant and a non-empty effective URL.
            if (pick.Variant != null && !string.IsNullOrEmpty(pick.EffectiveUrl))
            {
                log.LogInformation(
                    "HLS fetch URL for {Stream}: {W}x{H} ({Url})",
                    stream.Name,
                    pick.Variant.Width,
                    pick.Variant.Height,
                    pick.EffectiveUrl);
                return new ResolvedFetchUrl(pick.EffectiveUrl, pick.Diagnostic, pick.Variant);
            }

            // JioTV: if requested mode missed, retry auto once.
            if (StreamQualityRewriter.IsJioTvLocalUrl(clean))
            {
                // This second call runs only for local JioTV URLs whose first pick missed, even if
                // the requested mode was already "auto".
                var retry = await HlsVariantResolver
                    .ResolveAsync(clean, "auto", config, log, ct, stream.Url, sourceUrl)
                    .ConfigureAwait(false);
                if (retry.Variant != null && !string.IsNullOrEmpty(retry.EffectiveUrl))
                {
                    log.LogWarning(
                        "JioTV variant re-resolve for {Stream}: using {W}x{H}",
                        stream.Name,
                        retry.Variant.Width,
                        retry.Variant.Height);
                    return new ResolvedFetchUrl(retry.EffectiveUrl, retry.Diagnostic, retry.Variant);
                }
            }

            log.LogDebug("Fetch URL for {Stream}: direct to ffmpeg (no yt-dlp)", stream.Name);
            // Here pick.Variant may still be non-null if the effective URL was empty, so a variant
            // can accompany the plain cleaned URL.
            return new ResolvedFetchUrl(clean, pick.Diagnostic, pick.Variant);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "HLS variant resolve failed for {Stream}; using prepared URL.", stream.Name);
            // The exception message becomes the diagnostic and no variant is reported.
            return new ResolvedFetchUrl(clean, $"resolver error: {ex.Message}", null);
        }
    }
}
