namespace RensaVel.Server;

using System;
using System.Collections.Generic;

/// <summary>
/// Rewrites the <c>?q=</c> query string on a local JioTV-Go proxy URL so an
/// operator can pin the monitor/recorder fetch to a specific rung of the
/// JioTV ABR ladder (high / medium / low).
///
/// Operator-facing tokens (auto / high / medium / low / 1080p / 720p / 480p / 360p)
/// are mapped onto the JioTV-Go <c>q</c> values before the URL is rewritten.
///
/// Scoped to JioTV-Go URLs only: other hosts pass through unchanged so the
/// library never accidentally rewrites a user-typed URL on a non-JioTV CDN
/// (which doesn't understand <c>?q=</c>).
/// </summary>
public static class StreamQualityRewriter
{
    /// <summary>
    /// Apply the operator's quality preference to a stream URL.
    ///
    ///   <c>null</c>, <c>""</c>, <c>"auto"</c> or unknown → sets <c>?q=high</c>
    ///   <c>"high"</c> / <c>"medium"</c> / <c>"low"</c> → sets <c>?q=high</c> / <c>?q=medium</c> / <c>?q=low</c>
    ///   <c>"1080p"</c> etc.                  → maps to the nearest JioTV ladder rung
    ///
    /// Non-JioTV URLs are returned unchanged. Any existing <c>q</c> query param
    /// on the URL is replaced (not duplicated), and all other query params +
    /// the URL fragment are preserved.
    /// </summary>
    public static string ApplyQuality(string url, string quality)
    {
        // A blank URL returns as is, and a null URL becomes an empty string, so callers never get
        // null back.
        if (string.IsNullOrWhiteSpace(url)) return url ?? string.Empty;

        var map = MapToJioTvQuality(quality);
        // MapToJioTvQuality falls back to "high" for blank and unknown tokens, so a quality value
        // never skips the rewrite.
        if (string.IsNullOrEmpty(map)) return url;

        // The quality is mapped before the host check, but only loopback /live/ or /play/ URLs are
        // rewritten.
        if (!IsJioTvLocalUrl(url)) return url;

        // An existing q (matched case-insensitively) is overwritten, so repeated calls never stack
        // q parameters.
        return UpsertQueryParam(url, "q", map);
    }

    /// <summary>
    /// Swap the port component of a loopback JioTV-Go URL to the JioTV-Go
    /// process's actual HTTP port. Non-JioTV URLs pass through unchanged.
    /// </summary>
    public static string ApplyJioTvPort(string url, int actualJioTvPort)
    {
        if (string.IsNullOrWhiteSpace(url)) return url ?? string.Empty;
        // A zero or negative port is read as "not known yet", and the URL is left alone.
        if (actualJioTvPort <= 0) return url;
        if (!IsJioTvLocalUrl(url)) return url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;
        // Returning the input string here keeps it byte-for-byte, which a rebuild through
        // UriBuilder would not.
        if (uri.Port == actualJioTvPort) return url; // no-op fast path

        // Build a fresh URL with the replaced port while preserving path, query,
        // and fragment verbatim. UriBuilder is the cleanest .NET API for this —
        // it handles percent-encoding round-trip without us hand-compiling
        // authority substrings (which mangles userinfo / IPv6 brackets).
        var builder = new UriBuilder(uri)
        {
            Port     = actualJioTvPort,
            Query    = uri.Query.StartsWith('?') ? uri.Query[1..] : uri.Query,
            Fragment = uri.Fragment.StartsWith('#') ? uri.Fragment[1..] : uri.Fragment,
        };
        // The result is the Uri's canonical string, so escaping and default-port display may
        // differ from the input.
        return builder.Uri.ToString();
    }

    /// <summary>
    /// Returns the resolution hint for UI display, e.g.
    /// <c>"1080p" → (1920, 1080)</c>. Returns <c>null</c> for "auto", the
    /// high/medium/low tokens (no fixed resolution) or unknown tokens.
    /// </summary>
    public static (int width, int height)? GetResolution(string quality)
    {
        // Blank tokens give null, the same as "auto".
        if (string.IsNullOrWhiteSpace(quality)) return null;
        // Widths are 16:9 of the height, rounded to an even number: 480 * 16 / 9 = 853.3, which
        // becomes 854.
        return quality.Trim().ToLowerInvariant() switch
        {
            "1080p"  => (1920, 1080),
            "720p"   => (1280, 720),
            "480p"   => (854, 480),
            "360p"   => (640, 360),
            _        => null,
        };
    }

    /// <summary>
    /// Translate any operator-facing quality token (auto/high/medium/low or a
    /// classic 1080p/720p/480p/360p height) to the JioTV-Go ``?q=`` value.
    /// </summary>
    public static string MapToJioTvQuality(string quality)
    {
        // Blank input maps to "high", as "auto" does.
        if (string.IsNullOrWhiteSpace(quality)) return "high";
        // With only three rungs, 1080p and 720p both land on "high", and any unknown token does
        // too, so the result is never empty.
        return quality.Trim().ToLowerInvariant() switch
        {
            // Operator-facing ladder tokens — pass through 1:1.
            "auto"   => "high",
            "high"   => "high",
            "medium" => "medium",
            "low"    => "low",
            // Classic height-based dropdown values -> nearest JioTV rung.
            "1080p"  => "high",
            "720p"   => "high",
            "480p"   => "medium",
            "360p"   => "low",
            _        => "high",
        };
    }

    /// <summary>
    /// Union a caller's explicit selection flags with the process-wide JioTV
    /// variant defaults stored on a <see cref="JioTvRecordingDefaults"/> row.
    /// OR semantics: the flag wins if caller says so OR the defaults say so.
    /// </summary>
    public static string MergeWithDefaults(
        string? callerVariants,
        string? callerHlsTracks,
        JioTvRecordingDefaults? defaults)
    {
        // Variants: the returned string is never null, so callers need no
        // null check on the result.
        string? mergedVariants;
        // Without defaults, the caller's variant string passes through untouched, and null prints
        // as an empty line in the result.
        if (defaults is null)
        {
            mergedVariants = callerVariants;
        }
        else
        {
            // Flags are found by case-insensitive substring search. Text in the caller's string
            // other than the two flags is dropped.
            var eng = (callerVariants?.Contains(JioTvRecordingDefaults.FlagEnglish, StringComparison.OrdinalIgnoreCase) ?? false)
                      || (defaults.EnableEnglishVariant);
            var ind = (callerVariants?.Contains(JioTvRecordingDefaults.FlagIndia, StringComparison.OrdinalIgnoreCase) ?? false)
                      || (defaults.EnableIndiaVariant);
            // The output order is always English, then India, whatever order the caller used. For
            // example, India alone plus a default English gives English+India.
            mergedVariants = $"{(eng ? JioTvRecordingDefaults.FlagEnglish : "")}{(ind ? JioTvRecordingDefaults.FlagIndia : "")}";
        }

        // HLS tracks: a null or whitespace caller value means "no selection".
        // (Normalisation -- lower/trim/sort/dedup -- is applied by the
        // downstream builders; doing it here too would obscure caller intent.)
        string? mergedHlsTracks;
        if (defaults is null)
        {
            // Whitespace-only caller input counts as no selection, and non-blank input is kept
            // verbatim.
            mergedHlsTracks = string.IsNullOrWhiteSpace(callerHlsTracks) ? null : callerHlsTracks;
        }
        else
        {
            // Only the count of parsed default tracks matters here. A non-empty default list
            // switches to union mode.
            var defaultsHls = FourKTrackList.Enumerate(defaults.HlsTracks);
            if (defaultsHls.Count == 0)
            {
                // Defaults say "no selection" -- defer to caller entirely so
                // per-stream values still win.
                mergedHlsTracks = string.IsNullOrWhiteSpace(callerHlsTracks) ? null : callerHlsTracks;
            }
            else
            {
                // Defaults say "select tracks" -- seed the list from defaults
                // and also accept any caller additions. UNION, not REPLACE.
                var merged = new SortedSet<int>(defaultsHls);
                // SortedSet removes duplicates and sorts ascending. If the defaults yield 3,1 and
                // the caller yields 2,3, the result is "1,2,3".
                foreach (var v in FourKTrackList.Enumerate(callerHlsTracks)) merged.Add(v);
                mergedHlsTracks = string.Join(',', merged);
            }
        }

        // Both fields always get a line, even when empty, so a reader tells them apart by
        // position: variants first, then tracks.
        return $"{mergedVariants}\n{mergedHlsTracks ?? ""}\n"; // line-based for simple unpacking
    }

    /// <summary>
    /// JioTV-Go distinguishes the manifest type by route prefix:
    ///   <c>/play/{cn}</c>  → DASH manifest
    ///   <c>/live/{cn}.m3u8</c>  → raw HLS manifest
    /// This helper points the URL at the <c>/live/{cn}.m3u8</c> route: takes any
    /// <c>/play/xyz</c> or <c>/play/xyz.mpd</c> URL and returns <c>/live/xyz.m3u8</c>
    /// with the original query/fragment preserved.  Unknown / non-JioTV URLs pass
    /// through unchanged so the helper is safe to call defensively.
    /// </summary>
    public static string NormaliseHlsUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url ?? string.Empty;
        if (!IsJioTvLocalUrl(url)) return url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        // AbsolutePath leaves out the query and fragment, so the suffix checks below see only the
        // path.
        var path = uri.AbsolutePath; // may include trailing /play/xyz or /play/xyz.mpd

        // Already pointing at the .m3u8 route — nothing to do.
        if (path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("/play/", StringComparison.OrdinalIgnoreCase)) return url;

        // /play/xyz    →  /live/xyz.m3u8
        // /play/xyz.mpd →  /live/xyz.m3u8  (strip the extension)
        // /live/xyz    →  /live/xyz.m3u8  (user typed the wrong route)
        // /live/xyz.mpd →  /live/xyz.m3u8
        // Anything else (e.g. /playlist/xyz, /lives/xyz) — pass through.
        if (path.StartsWith("/live/", StringComparison.OrdinalIgnoreCase))
        {
            // "/live/x/" becomes "/live/x.m3u8", and "/live/x.mpd" becomes "/live/x.m3u8".
            var uriBuilder = new UriBuilder(uri)
            {
                Path     = (path.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase) ? path[..^".mpd".Length] : path.TrimEnd('/')) + ".m3u8",
                Query    = uri.Query.StartsWith('?') ? uri.Query[1..] : uri.Query,
                Fragment = uri.Fragment.StartsWith('#') ? uri.Fragment[1..] : uri.Fragment,
            };
            return uriBuilder.Uri.ToString();
        }

        if (path.StartsWith("/play/", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first segment after /play/ is kept. "/play//abc.mpd/extra" yields
            // "abc.mpd", which becomes "abc".
            var cn = path.Substring("/play/".Length).TrimStart('/');
            var slash = cn.IndexOf('/');
            if (slash >= 0) cn = cn.Substring(0, slash);

            // /play/x.m3u8 reaches this point because the early return excludes /play/ paths, and
            // here it is moved to /live/x.m3u8.
            if (cn.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                cn = cn.Substring(0, cn.Length - ".m3u8".Length);
            else if (cn.EndsWith(".mpd", StringComparison.OrdinalIgnoreCase))
                cn = cn.Substring(0, cn.Length - ".mpd".Length);

            // A bare "/play/" has no channel name, so the URL is returned unchanged rather than
            // built as "/live/.m3u8".
            if (string.IsNullOrEmpty(cn)) return url;

            var uriBuilder = new UriBuilder(uri)
            {
                Path     = "/live/" + cn + ".m3u8",
                Query    = uri.Query.StartsWith('?') ? uri.Query[1..] : uri.Query,
                Fragment = uri.Fragment.StartsWith('#') ? uri.Fragment[1..] : uri.Fragment,
            };
            return uriBuilder.Uri.ToString();
        }

        return url;
    }

    /// <summary>
    /// True if the URL's host is the loopback JioTV-Go proxy and its path
    /// sits under a JioTV-Go-recognised prefix (<c>/play/</c> for DASH
    /// manifests, <c>/live/{cn}.m3u8</c> for raw HLS). Other hosts pass
    /// through unchanged elsewhere in this class.
    /// </summary>
    public static bool IsJioTvLocalUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;

        var host = uri.Host;
        // Uri.Host keeps the brackets on IPv6 literals, which is why "[::1]" is compared with
        // them. The port and scheme are not checked.
        if (!string.Equals(host, "127.0.0.1", StringComparison.Ordinal) &&
            !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(host, "[::1]",  StringComparison.Ordinal))
            return false;

        // path is probably "/play/Watch_Mega_Sky..." OR "/live/Eurosport-HD.m3u8"
        var path = uri.AbsolutePath;
        // This path check also gates ApplyQuality and ApplyJioTvPort, so loopback URLs on other
        // routes are never rewritten.
        return path.StartsWith("/live/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/play/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits off the fragment first, then the query, so a '?' inside the fragment is never taken
    /// as the query start.
    /// </summary>
    public static string UpsertQueryParam(string url, string key, string value)
    {
        // URL = scheme://authority/path[?query][#fragment]
        var hash     = url.IndexOf('#');
        var fragment = string.Empty;
        var core     = url;
        if (hash >= 0) { fragment = url[hash..]; core = url[..hash]; }

        var q = core.IndexOf('?');
        string baseUrl;
        string queryString;
        if (q >= 0) { baseUrl = core[..q]; queryString = core[(q + 1)..]; }
        else        { baseUrl = core;      queryString = string.Empty; }

        // RemoveEmptyEntries drops empty pairs, so "a=1&&b=2" comes back as "a=1&b=2".
        var parts = queryString.Length == 0
            ? new List<string>()
            : new List<string>(queryString.Split('&', StringSplitOptions.RemoveEmptyEntries));
        var replaced = false;
        for (var i = 0; i < parts.Count; i++)
        {
            var eq = parts[i].IndexOf('=');
            var k  = eq >= 0 ? parts[i][..eq] : parts[i];
            // Key matching ignores case, but the rewritten pair uses the caller's key spelling.
            // For example, "?Q=low" becomes "?q=high".
            if (!string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the value is escaped; the key is written as given.
            parts[i] = $"{key}={Uri.EscapeDataString(value)}";
            replaced = true;
            // Only the first matching pair is replaced, and any later duplicates stay.
            break;
        }
        if (!replaced) parts.Add($"{key}={Uri.EscapeDataString(value)}");

        // At least one pair always exists by this point, so the '?' is never left dangling.
        return baseUrl + "?" + string.Join("&", parts) + fragment;
    }
}
