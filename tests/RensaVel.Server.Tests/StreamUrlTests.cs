/*
 * Checks how stream URLs are handled: spotting the same video behind different link forms,
 * resolving page URLs through a small shell script configured as yt-dlp, rewriting play URLs to a
 * live playlist with a quality, choosing an HLS variant, and reading the current show from a
 * programme page. The network tests run a TcpListener on loopback with a port the OS chooses.
 * ServeOnceAsync answers each request there by reading its headers and writing a fixed body.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace RensaVel.Server.Tests;

public class StreamUrlTests
{
    /// <summary>
    /// A short link, a mobile link with a start time and a live path with a share parameter all
    /// carry the existing stream's video id; only a different id is not a duplicate.
    /// </summary>
    [Theory]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", true)]
    [InlineData("https://m.youtube.com/watch?v=dQw4w9WgXcQ&t=42", true)]
    [InlineData("https://www.youtube.com/live/dQw4w9WgXcQ?si=share", true)]
    [InlineData("https://www.youtube.com/watch?v=oHg5SJYRHA0", false)]
    public void DuplicateChecker_FindsYoutubeDuplicateUnderAnotherUrlForm(string candidateUrl, bool duplicate)
    {
        var existing = new StreamEntry { Id = "s1", Name = "Live", Url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ" };

        var found = StreamDuplicateChecker.FindDuplicateByUrl([existing], "new", candidateUrl);

        Assert.Equal(duplicate ? existing : null, found);
    }

    /// <summary>
    /// The attribute reflects that the script needs a shell and Unix file modes, which
    /// SetUnixFileMode sets below.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task YoutubeResolver_KeepsAudioOnlyAndRecordingUrlsApart()
    {
        // A yt-dlp that answers the monitor's audio formats (ba/...) and the recording's formats with different URLs.
        var ytDlp = Path.Combine(TestAudio.TempDir(), "yt-dlp");
        // The script keeps the value after -f and answers one URL for formats starting with ba/
        // and another URL for all other formats.
        File.WriteAllText(ytDlp, "#!/bin/sh\nwhile [ $# -gt 0 ]; do [ \"$1\" = -f ] && f=$2; shift; done\n"
            + "case \"$f\" in ba/*) echo http://127.0.0.1:9/audio.m4a ;; *) echo http://127.0.0.1:9/video.mp4 ;; esac\n");
        File.SetUnixFileMode(ytDlp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Monitor:YtDlpPath"] = ytDlp,
            ["Monitor:YtDlpAutoDownload"] = "false"
        }).Build();
        const string page = "https://www.youtube.com/watch?v=perFormatId";

        // audioOnly chooses the format request, so the two calls must come back with different
        // URLs.
        var monitor = await YoutubeStreamResolver.ResolveAsync(page, config, null, audioOnly: true);
        var recording = await YoutubeStreamResolver.ResolveAsync(page, config, null, audioOnly: false);

        Assert.Equal(("http://127.0.0.1:9/audio.m4a", "http://127.0.0.1:9/video.mp4"), (monitor.StreamUrl, recording.StreamUrl));
    }

    /// <summary>
    /// Local play URLs become live/&lt;id&gt;.m3u8 with a q value: auto maps to high, 480p to
    /// medium and low to low, and an existing query is kept ahead of q; the remote host in the last
    /// case is left unchanged.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5001/play/143", "auto", "http://127.0.0.1:5001/live/143.m3u8?q=high")]
    [InlineData("http://localhost:5001/play/143.mpd?x=1", "low", "http://localhost:5001/live/143.m3u8?x=1&q=low")]
    [InlineData("http://127.0.0.1:5001/play/143", "480p", "http://127.0.0.1:5001/live/143.m3u8?q=medium")]
    [InlineData("https://cdn.example.com/play/143", "low", "https://cdn.example.com/play/143")]
    public void QualityRewriter_RewritesJioTvPlayUrlToLiveM3u8WithQuality(string url, string quality, string expected)
    {
        // NormaliseHlsUrl runs first, and ApplyQuality works on its output.
        var rewritten = StreamQualityRewriter.ApplyQuality(StreamQualityRewriter.NormaliseHlsUrl(url), quality);

        Assert.Equal(expected, rewritten);
    }

    /// <summary>
    /// auto takes the highest variant, low the lowest, and 480 the variant whose height is 480.
    /// </summary>
    [Theory]
    [InlineData("auto", 1080, "hls/hi/index.m3u8")]
    [InlineData("low", 360, "hls/lo/index.m3u8")]
    [InlineData("480", 480, "hls/mid/index.m3u8")]
    public async Task VariantResolver_PicksVariantForMode(string mode, int expectedHeight, string expectedPath)
    {
        // Listed neither best-first nor worst-first, so the pick must come from BANDWIDTH/RESOLUTION.
        const string master = """
            #EXTM3U
            #EXT-X-STREAM-INF:BANDWIDTH=1200000,RESOLUTION=854x480,CODECS="avc1.4d401e,mp4a.40.2"
            mid/index.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=600000,RESOLUTION=640x360,CODECS="avc1.4d401e,mp4a.40.2"
            lo/index.m3u8
            #EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION=1920x1080,CODECS="avc1.640028,mp4a.40.2"
            hi/index.m3u8
            """;
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/";
        var serving = ServeOnceAsync(server, master);

        var pick = await HlsVariantResolver.ResolveAsync(
            baseUrl + "hls/master.m3u8", mode, new ConfigurationBuilder().Build(), NullLogger.Instance);
        // Waiting on the serving task makes sure the single request was answered, and fails after
        // 10 seconds otherwise.
        await serving.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(expectedHeight, pick.Variant?.Height);
        // Relative variant paths resolve against the master playlist's folder, hls/.
        Assert.Equal(baseUrl + expectedPath, pick.EffectiveUrl);
    }

    [Fact]
    public async Task Epg_AfterMidnight_FindsTheLiveShowThatBeganBeforeIt()
    {
        // 01:00 during "Late Movie" (11:30 PM - 2:00 AM), which only the live card names: the catchup list ends before it.
        var midnight = new DateTime(2026, 12, 2, 0, 0, 0, DateTimeKind.Local);
        // Epoch milliseconds of a local time, the unit that the catchup links and the result both
        // use.
        static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();
        var html = $"""
            <div><img alt="Late Movie"><h2>News 24</h2><span>11:30 PM - 2:00 AM</span><p class="desc">Feature film</p>
            <a href="/play/143?live=true">Watch live</a></div>
            <ul><li><a href="/catchup/play/143?start={Ms(midnight.AddHours(-4))}&amp;end={Ms(midnight.AddMinutes(-30))}&amp;showname=Evening+News">Evening News</a></li></ul>
            """;
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // The page is served to any number of requests, since the EPG service may fetch it more
        // than once.
        _ = Task.Run(async () => { while (true) await ServeOnceAsync(server, html); });
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["JioTv:Url"] = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}"
        }).Build();
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var epg = new JioTvEpgService(http, new JioTvService(config), config, NullLogger<JioTvEpgService>.Instance);

        // The query time is 01:00 local, and the expected show began at 23:30 the day before and
        // ends at 02:00, so the clock times on the live card must be placed across midnight.
        var now = await epg.GetCurrentProgramAsync("http://127.0.0.1:5001/play/143", midnight.AddHours(1).ToUniversalTime(), default);

        Assert.Equal(("Late Movie", Ms(midnight.AddMinutes(-30)), Ms(midnight.AddHours(2))), (now?.ShowName, now?.StartEpochMs, now?.EndEpochMs));
    }

    /// <summary>Answers one HTTP request with <paramref name="body"/> as an HLS playlist.</summary>
    private static async Task ServeOnceAsync(TcpListener server, string body)
    {
        using var client = await server.AcceptTcpClientAsync();
        await using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
        // Reads and discards the request line and headers, up to the blank line that ends them.
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }

        var payload = Encoding.UTF8.GetBytes(body);
        // Connection: close with an exact Content-Length lets the client read the body to its end
        // without chunked encoding.
        var head = Encoding.ASCII.GetBytes(
            "HTTP/1.1 200 OK\r\nContent-Type: application/vnd.apple.mpegurl\r\n"
            + $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(payload);
    }
}
