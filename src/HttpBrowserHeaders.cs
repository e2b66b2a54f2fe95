using System.Collections.ObjectModel;

namespace RensaVel.Server;

/// <summary>
/// HTTP headers for stream fetches: stream URLs may carry a <c>|User-Agent=…|Referer=…</c> suffix;
/// otherwise <c>Http:UserAgent</c> and, for local JioTV URLs, <c>Http:JioTvReferer</c> apply.
/// </summary>
public static class HttpBrowserHeaders
{
    /// <summary>The URL without its <c>|Name=value|…</c> header suffix, trimmed.</summary>
    public static string CleanUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return string.Empty;
        var pipe = url.IndexOf('|');
        return (pipe >= 0 ? url[..pipe] : url).Trim();
    }

    /// <summary>Appends <c>-user_agent</c> / <c>-headers "Referer: …"</c> for the stream (callers add <c>-i</c> after).</summary>
    public static void ApplyForStream(
        Collection<string> ffmpegArgs,
        string fetchUrl,
        StreamEntry stream,
        string preparedUrl,
        IConfiguration config)
    {
        var (userAgent, referer) = Resolve(config, stream.Url, preparedUrl, fetchUrl);
        if (userAgent is not null)
        {
            ffmpegArgs.Add("-user_agent");
            ffmpegArgs.Add(userAgent);
        }
        if (referer is not null)
        {
            ffmpegArgs.Add("-headers");
            ffmpegArgs.Add($"Referer: {referer}\r\n");
        }
    }

    /// <summary>User-Agent and Referer for a fetch: the first <c>|Name=</c> suffix value among <paramref name="urls"/>, else config.</summary>
    internal static (string? UserAgent, string? Referer) Resolve(IConfiguration config, params string?[] urls)
    {
        var userAgent = FindSuffixValue(urls, "User-Agent") ?? NonBlank(config["Http:UserAgent"]);
        var referer = FindSuffixValue(urls, "Referer");
        if (referer is null && urls.Any(u => StreamQualityRewriter.IsJioTvLocalUrl(CleanUrl(u))))
            referer = NonBlank(config["Http:JioTvReferer"]);
        return (userAgent, referer);
    }

    private static string? FindSuffixValue(IEnumerable<string?> urls, string name)
    {
        foreach (var url in urls)
        {
            var pipe = url?.IndexOf('|') ?? -1;
            if (pipe < 0) continue;
            foreach (var part in url![(pipe + 1)..].Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && string.Equals(part[..eq].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    var value = NonBlank(part[(eq + 1)..]);
                    if (value is not null) return value;
                }
            }
        }
        return null;
    }

    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
