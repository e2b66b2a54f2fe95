using System.Globalization;

namespace RensaVel.Server;

/// <summary>Address of the local JioTV Go server (<c>JioTv:Url</c>, default http://127.0.0.1:5001).</summary>
public sealed class JioTvService
{
    private const string DefaultUrl = "http://127.0.0.1:5001";

    public JioTvService(IConfiguration config)
    {
        var configured = config["JioTv:Url"];
        Url = string.IsNullOrWhiteSpace(configured) ? DefaultUrl : configured.Trim().TrimEnd('/');
        Port = Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Port : 0;
    }

    /// <summary>Base URL of the JioTV Go server, without a trailing slash.</summary>
    public string Url { get; }

    /// <summary>HTTP port of <see cref="Url"/> (0 when the URL is not valid).</summary>
    public int Port { get; }
}

/// <summary>Checks that JioTV Go answers before a capture or recording of a local JioTV URL.</summary>
public static class JioTvCapturePreflight
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>True at once for non-JioTV URLs; otherwise true only when the JioTV Go server answers.</summary>
    public static async Task<(bool Ok, string Detail)> EnsureAsync(
        StreamEntry stream,
        JioTvService? jiotv,
        int port,
        IConfiguration config,
        ILogger logger,
        CancellationToken ct = default)
    {
        var source = StreamQualityRewriter.ApplyJioTvPort(HttpBrowserHeaders.CleanUrl(stream.Url), port);
        if (!StreamQualityRewriter.IsJioTvLocalUrl(source))
            return (true, string.Empty);

        var sourceUri = new Uri(source);
        var server = jiotv?.Url ?? sourceUri.GetLeftPart(UriPartial.Authority);
        var shownPort = port > 0 ? port : sourceUri.Port;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeout);
        try
        {
            // Any HTTP answer (even 404) means the server is up; only a missing answer fails.
            using var resp = await Http
                .GetAsync(server.TrimEnd('/') + "/", HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            return (true, string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            logger.LogWarning("JioTV Go did not answer at {Url} for {Stream}: {Error}", server, stream.Name, ex.Message);
            return (false, string.Format(
                CultureInfo.InvariantCulture,
                "JioTV Go is not running on port {0} ({1}) — start JioTV in the Streams tab.",
                shownPort,
                server));
        }
    }
}

/// <summary>Process-wide JioTV recording defaults merged into per-stream selections.</summary>
public sealed class JioTvRecordingDefaults
{
    /// <summary>Variant flag letter for the English audio variant.</summary>
    public const string FlagEnglish = "E";

    /// <summary>Variant flag letter for the India audio variant.</summary>
    public const string FlagIndia = "I";

    public bool EnableEnglishVariant { get; set; }

    public bool EnableIndiaVariant { get; set; }

    /// <summary>Comma-separated HLS track numbers, or null for no selection.</summary>
    public string? HlsTracks { get; set; }
}

/// <summary>Parses comma-separated HLS track-number lists (e.g. <c>"3, 1,3"</c>).</summary>
public static class FourKTrackList
{
    /// <summary>The track numbers in <paramref name="text"/>, distinct and sorted; unparsable entries are skipped.</summary>
    public static IReadOnlyList<int> Enumerate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];

        var tracks = new SortedSet<int>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                tracks.Add(n);
        }
        return [.. tracks];
    }
}
