/*
 * Fetches an HLS master playlist over HTTP, turns its stream-info entries into HlsVariant records
 * sorted best first, and picks one for a quality mode. Both public methods share
 * FetchVariantsAsync. It cleans the URL, adds browser-style headers, applies a timeout, and keeps
 * the body only if it starts with #EXTM3U and stays within the size limit. Failures other than
 * caller cancellation come back as an empty list plus a reason. ResolveAsync then reports that
 * reason as its diagnostic and keeps the cleaned input URL.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RensaVel.Server;

/// <summary>One <c>#EXT-X-STREAM-INF</c> entry of an HLS master playlist (absolute URL; 0 when unknown).</summary>
public sealed record HlsVariant(string Url, int Width, int Height, long BandwidthBps);

/// <summary>Reads an HLS master playlist and picks the variant for a quality mode.</summary>
public static class HlsVariantResolver
{
    /// <summary>URL to fetch (the variant's, or the input URL when there is no variant).</summary>
    public sealed record Resolution(string EffectiveUrl, HlsVariant? Variant, string? Diagnostic);

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes. A larger body is treated as not a playlist.
    /// </summary>
    private const int MaxPlaylistBytes = 1 << 20;
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The shared client has no timeout of its own. Each fetch instead links a token that cancels
    /// after FetchTimeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// A value is either quoted or runs up to the next comma, so CODECS="avc1,mp4a" stays one
    /// value.
    /// </summary>
    private static readonly Regex AttributeRegex = new(
        @"([A-Z0-9-]+)=(""[^""]*""|[^,]*)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Picks a variant: <c>auto</c>/<c>high</c> → highest bandwidth, <c>low</c> → lowest,
    /// a height (<c>480</c>, <c>720p</c>) → nearest height. A media playlist or non-HLS URL gives no variant.
    /// </summary>
    public static async Task<Resolution> ResolveAsync(
        string url,
        string mode,
        IConfiguration config,
        ILogger log,
        CancellationToken ct = default,
        string? streamUrl = null,
        string? sourceUrl = null)
    {
        // The cleaned URL is what callers fetch when no variant is found.
        var clean = HttpBrowserHeaders.CleanUrl(url);
        var (variants, error) = await FetchVariantsAsync(url, config, log, ct, streamUrl, sourceUrl).ConfigureAwait(false);
        if (variants.Count == 0)
            return new Resolution(clean, null, error ?? "no HLS variants (media playlist or non-HLS URL)");

        var pick = Pick(variants, mode);
        log.LogDebug(
            "HLS variant for mode {Mode}: {W}x{H} @ {Bps} bps ({Url})",
            mode, pick.Width, pick.Height, pick.BandwidthBps, pick.Url);
        return new Resolution(
            pick.Url,
            pick,
            $"Selected {pick.Width}x{pick.Height} @ {pick.BandwidthBps / 1000}kbps");
    }

    /// <summary>All variants of a master playlist, best (highest bandwidth) first; empty when there are none.</summary>
    public static async Task<IReadOnlyList<HlsVariant>> ProbeAllAsync(
        string url,
        IConfiguration config,
        ILogger log,
        CancellationToken ct = default,
        string? streamUrl = null,
        string? sourceUrl = null)
    {
        var (variants, _) = await FetchVariantsAsync(url, config, log, ct, streamUrl, sourceUrl).ConfigureAwait(false);
        return variants;
    }

    private static HlsVariant Pick(IReadOnlyList<HlsVariant> bestFirst, string? mode)
    {
        var m = (mode ?? string.Empty).Trim().ToLowerInvariant();
        // The list is sorted best first, so its last entry has the lowest bandwidth.
        if (m == "low")
            return bestFirst[^1];
        // "720p" parses as 720; NumberStyles.None rejects signs and spaces. MinBy keeps the first
        // of equally near heights, which is the higher-bandwidth one. "auto", "high", an empty
        // mode or anything unparsed falls through to the best variant.
        if (int.TryParse(m.TrimEnd('p'), NumberStyles.None, CultureInfo.InvariantCulture, out var height) && height > 0)
            return bestFirst.MinBy(v => Math.Abs(v.Height - height))!;
        return bestFirst[0];
    }

    private static async Task<(IReadOnlyList<HlsVariant> Variants, string? Error)> FetchVariantsAsync(
        string url,
        IConfiguration config,
        ILogger log,
        CancellationToken ct,
        string? streamUrl,
        string? sourceUrl)
    {
        var clean = HttpBrowserHeaders.CleanUrl(url);
        // Only absolute http and https URLs are fetched. Anything else fails without a request.
        if (!Uri.TryCreate(clean, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return ([], "not an HTTP URL");

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // Header values are resolved from the original URL and the optional stream and source
        // URLs.
        var (userAgent, referer) = HttpBrowserHeaders.Resolve(config, url, streamUrl, sourceUrl);
        if (userAgent is not null) req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        if (referer is not null) req.Headers.TryAddWithoutValidation("Referer", referer);

        // The request ends on caller cancellation or after 8 seconds, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(FetchTimeout);
        try
        {
            // ResponseHeadersRead lets the body be streamed, so reading can stop early on a
            // non-playlist.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return ([], $"playlist HTTP {(int)resp.StatusCode}");

            var text = await ReadPlaylistAsync(resp.Content, cts.Token).ConfigureAwait(false);
            if (text is null)
                return ([], "not an HLS playlist");

            // The final request URI is used as the base, so relative variant paths resolve against
            // the playlist's location after any redirect.
            var baseUri = resp.RequestMessage?.RequestUri ?? uri;
            return (ParseMasterPlaylist(text, baseUri), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation by the caller is rethrown. A timeout from the linked token falls
            // into the next catch and becomes a failure reason.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            log.LogDebug("HLS playlist fetch failed for {Url}: {Error}", clean, ex.Message);
            return ([], $"playlist fetch failed: {ex.Message}");
        }
    }

    /// <summary>Body as text when it starts with <c>#EXTM3U</c>; stops early on anything else (e.g. an endless audio stream).</summary>
    private static async Task<string?> ReadPlaylistAsync(HttpContent content, CancellationToken ct)
    {
        var header = "#EXTM3U"u8.ToArray();
        await using var body = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        var checkedHeader = false;
        int n;
        while ((n = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, n);
            // The header is checked once 7 + 3 = 10 bytes have arrived, which leaves room for a
            // UTF-8 byte-order mark.
            if (!checkedHeader && buffer.Length >= header.Length + 3)
            {
                if (!StartsWithHeader(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), header)) return null;
                checkedHeader = true;
            }
            // Anything beyond 1 MiB stops the read and returns null.
            if (buffer.Length > MaxPlaylistBytes) return null;
        }

        var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        // Bodies shorter than 10 bytes never reach the in-loop check, so the header is tested
        // again here.
        return StartsWithHeader(bytes, header) ? Encoding.UTF8.GetString(bytes) : null;
    }

    private static bool StartsWithHeader(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> header)
    {
        // A leading UTF-8 byte-order mark is skipped before the comparison.
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) bytes = bytes[3..];
        return bytes.StartsWith(header);
    }

    private static List<HlsVariant> ParseMasterPlaylist(string text, Uri baseUri)
    {
        var variants = new List<HlsVariant>();
        Dictionary<string, string>? pending = null;
        foreach (var raw in text.Split('\n'))
        {
            // Trimming removes the carriage return of CRLF line endings and stray byte-order-mark
            // characters.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) continue;

            if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
            {
                pending = ParseAttributes(line["#EXT-X-STREAM-INF:".Length..]);
                continue;
            }
            // Other tags, and URI lines not preceded by a stream-info tag, are ignored.
            if (line.StartsWith('#') || pending is null) continue;

            // First URI line after #EXT-X-STREAM-INF, relative to the playlist.
            if (Uri.TryCreate(baseUri, line, out var variantUri))
            {
                // A missing or malformed RESOLUTION gives 0 for both width and height.
                var (width, height) = ParseResolution(pending.GetValueOrDefault("RESOLUTION"));
                // A missing or non-numeric BANDWIDTH leaves 0, because TryParse sets the out value
                // to 0 on failure.
                long.TryParse(pending.GetValueOrDefault("BANDWIDTH"), NumberStyles.None, CultureInfo.InvariantCulture, out var bandwidth);
                variants.Add(new HlsVariant(variantUri.ToString(), width, height, bandwidth));
            }
            // Cleared even when the URI is invalid, so the attributes never attach to a later
            // line.
            pending = null;
        }

        // Sorted by bandwidth and then by height, both descending. Variants with unknown values
        // (0) therefore come last.
        return variants
            .OrderByDescending(v => v.BandwidthBps)
            .ThenByDescending(v => v.Height)
            .ToList();
    }

    private static Dictionary<string, string> ParseAttributes(string list)
    {
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in AttributeRegex.Matches(list))
            attributes[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
        return attributes;
    }

    private static (int Width, int Height) ParseResolution(string? value)
    {
        // "1920x1080" gives (1920, 1080). Any other shape, including null, gives (0, 0).
        var parts = (value ?? string.Empty).Split('x', 'X');
        return parts.Length == 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            ? (w, h)
            : (0, 0);
    }
}
