/*
 * Reduces stream URLs and names to comparable keys so that an add or edit can find an existing
 * stream that points at the same source. FindDuplicateByUrl and FindDuplicateByName skip the entry
 * whose id equals the candidate id, so an entry being edited never matches itself.
 */
namespace RensaVel.Server;

/// <summary>Detects when an add request targets a stream that already exists in the library.</summary>
public static class StreamDuplicateChecker
{
    /// <summary>Stable key for comparing stream URLs (YouTube variants, query noise, case).</summary>
    public static string NormalizeUrlKey(string url)
    {
        // Blank input gives an empty key, which FindDuplicateByUrl treats as no match.
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        var normalized = StreamQualityRewriter.NormaliseHlsUrl(url.Trim());
        var ytId = YoutubeStreamResolver.TryExtractVideoId(normalized);
        // Any URL the resolver maps to a video id collapses to one key, whatever host form or
        // query it used.
        if (!string.IsNullOrEmpty(ytId))
            return $"youtube:{ytId.ToLowerInvariant()}";
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            return normalized.Trim().ToLowerInvariant();

        // local proxy urls are keyed by path only; query params are ignored.
        if (StreamQualityRewriter.IsJioTvLocalUrl(normalized))
        {
            var path = uri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            return $"jiotv:{path}";
        }

        var b = new UriBuilder(uri) { Fragment = string.Empty };
        if (string.IsNullOrEmpty(b.Query) || b.Query == "?")
            b.Query = string.Empty;
        return b.Uri.ToString().TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Null counts as empty, so two blank URLs compare equal here even though FindDuplicateByUrl
    /// never matches a blank URL.
    /// </summary>
    public static bool UrlMatches(string? a, string? b) =>
        string.Equals(NormalizeUrlKey(a ?? ""), NormalizeUrlKey(b ?? ""), StringComparison.Ordinal);

    public static StreamEntry? FindDuplicateByUrl(IEnumerable<StreamEntry> streams, string? candidateId, string url)
    {
        var key = NormalizeUrlKey(url);
        if (key.Length == 0) return null;
        return streams.FirstOrDefault(s =>
            !string.Equals(s.Id, candidateId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeUrlKey(s.Url), key, StringComparison.Ordinal));
    }

    public static StreamEntry? FindDuplicateByName(IEnumerable<StreamEntry> streams, string? candidateId, string name)
    {
        // Names compare trimmed and case-insensitively; an empty name never matches.
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return null;
        return streams.FirstOrDefault(s =>
            !string.Equals(s.Id, candidateId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(s.Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
