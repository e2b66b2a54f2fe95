/*
 * Runs end-to-end tests against the server's HTTP API through a ServerFactory test host. Each test
 * builds its own factory and works in its Root folder. FingerprintLibraryAsync writes two songs
 * and runs a fingerprint job to completion by reading its whole events response.
 * IdentifyFolderAsync builds on it: it scans one cut of Song A and returns the scan root and the
 * first offline result row id. PollAsync and the short retry loops wait for background work such
 * as monitoring and recording.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RensaVel.Server.Tests;

/// <summary>One test a job, through the server's HTTP API as Program wires it.</summary>
public class HttpJobTests
{
    /// <summary>
    /// Two 30 s generated melodies shared by all tests. Being static readonly, they are generated
    /// once per test class.
    /// </summary>
    private static readonly float[] SongA = TestAudio.Melody(11, 30);
    private static readonly float[] SongB = TestAudio.Melody(12, 30);

    [Fact]
    public async Task FingerprintFolder_ThenIdentifyClipOfOneTrack()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        await FingerprintLibraryAsync(client, factory.Root);

        // The clip is 7–17 s of Song B, written as WAV and then re-encoded to MP3. Identify is
        // therefore tested on lossy input, and the expected start is 6–8 s.
        var clip = TestAudio.Encode(
            TestAudio.WriteWav(Path.Combine(factory.Root, "clip.wav"), SongB[(7 * TestAudio.Rate)..(17 * TestAudio.Rate)]),
            Path.Combine(factory.Root, "clip.mp3"));
        var response = await client.PostAsync("/api/identify", Upload("file", clip));

        // matches[0] is the top-ranked match.
        var top = (await Json(response)).GetProperty("matches")[0];
        Assert.Equal("Album/Song B.wav", top.GetProperty("trackId").GetString());
        Assert.InRange(top.GetProperty("trackMatchStartsAt").GetDouble(), 6, 8);
    }

    [Fact]
    public async Task ExtensibleFloatWavAt32kHz_IsResampledForUploadAndIdentify()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var source = TestAudio.WriteWav(Path.Combine(factory.Root, "a.wav"), SongA);
        // The extra arguments ask for 32 kHz, 32-bit float PCM, so both the upload and the clip
        // need conversion. The clip is the 10 s starting at 7 s of the same source.
        var song = TestAudio.Encode(source, Path.Combine(factory.Root, "Song A.wav"), "-ar", "32000", "-c:a", "pcm_f32le");
        var clip = TestAudio.Encode(source, Path.Combine(factory.Root, "clip.wav"), "-ss", "7", "-t", "10", "-ar", "32000", "-c:a", "pcm_f32le");
        // In a standard WAV header, bytes 20–21 hold the format tag of the fmt chunk. 0xFFFE
        // confirms that the encoder wrote the extensible form, which this test is about.
        Assert.Equal(0xFFFE, BitConverter.ToUInt16(File.ReadAllBytes(song), 20)); // WAVE_FORMAT_EXTENSIBLE

        var added = await Json(await client.PostAsync("/api/fingerprint/upload", Upload("files", song)));
        var identified = await Json(await client.PostAsync("/api/identify", Upload("file", clip)));

        // The upload answers with a JSON array holding one status entry per file.
        Assert.Equal("added", added[0].GetProperty("status").GetString());
        Assert.Equal("Song A.wav", identified.GetProperty("matches")[0].GetProperty("trackId").GetString());
    }

    [Fact]
    public async Task InvalidLibraryName_Answers400WithItsMessage()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // The multipart form carries the clip as "file" plus a "library" field holding an invalid
        // name.
        var identify = Upload("file", TestAudio.WriteWav(Path.Combine(factory.Root, "clip.wav"), SongA[..(5 * TestAudio.Rate)]));
        identify.Add(new StringContent("a/b"), "library");

        // The same bad-name check is reached three ways: a JSON body, a query string ("..") and a
        // multipart field. Each must give 400 with the same message prefix.
        HttpResponseMessage[] responses =
        [
            await client.PutAsJsonAsync("/api/libraries/active", new { name = "a/b" }),
            await client.GetAsync("/api/library/tracks?library=.."),
            await client.PostAsync("/api/identify", identify)
        ];

        foreach (var response in responses)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.StartsWith("Invalid library name", (await Json(response)).GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task FingerprintExport_OpensAsWorkbookWithItsHeaders()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var jobId = await FingerprintLibraryAsync(client, factory.Root);

        var bytes = await client.GetByteArrayAsync($"/api/fingerprint/jobs/{jobId}/export.xlsx");

        using var wb = new XLWorkbook(new MemoryStream(bytes));
        var ws = wb.Worksheet(1);
        var headers = ws.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Contains("Track ID", headers);
        Assert.Contains("Source File", headers);
        // ClosedXML columns are 1-based, hence the +1 on the header index. Skip(1) drops the
        // header cell, leaving one ADDED row per fingerprinted song.
        Assert.Equal(["ADDED", "ADDED"], ws.Column(headers.IndexOf("Type") + 1).CellsUsed().Skip(1).Select(c => c.GetString()));
    }

    [Fact]
    public async Task FolderIdentify_GivesOfflineResultsReportAndPlayDetails()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // root comes back as the full path of the scan folder, which is the form the server
        // reports.
        var (root, rowId) = await IdentifyFolderAsync(client, factory.Root);

        var roots = await Json(await client.GetAsync("/api/offline/roots"));
        Assert.Equal(root, roots[0].GetProperty("scanRoot").GetString());
        // The root is a file-system path, so it is escaped before it goes into the query string.
        var row = (await Json(await client.GetAsync($"/api/offline/results?root={Uri.EscapeDataString(root)}")))[0];
        Assert.Equal("match", row.GetProperty("type").GetString());
        Assert.Equal("Album/Song A.wav", row.GetProperty("trackId").GetString());

        var report = await Json(await client.GetAsync($"/api/report?source=offline&root={Uri.EscapeDataString(root)}"));
        // The summary counts exactly one match, for the single scanned file.
        Assert.Equal(1, report.GetProperty("summary").GetProperty("matched").GetInt32());

        // A request from the plain test client is expected to be recorded as made by "Host".
        var put = await client.PutAsJsonAsync($"/api/offline/{rowId}/play-details", new { playKind = "commercial", updateEpg = false });
        var updated = await Json(put);
        Assert.Equal("commercial", updated.GetProperty("playKind").GetString());
        Assert.Equal("Host", updated.GetProperty("playKindUpdatedBy").GetString());
        // An unknown row id must give 404, not create a row.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/offline/999999/play-details", new { playKind = "x" })).StatusCode);
    }

    [Fact]
    public async Task FolderIdentify_IsRefusedOnceTheTrialAllowanceIsSpent()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var lic = factory.Services.GetRequiredService<LicenseService>();
        // Usage equal to the whole allowance (MaxOfflineHours × 3600 seconds) is booked under the
        // license key first, so the folder job below is already over quota.
        factory.Services.GetRequiredService<OfflineIdentifyUsageService>().AddProcessedSeconds(lic.LicenseKey, lic.MaxOfflineHours * 3600);
        var scan = Path.Combine(factory.Root, "scan");
        TestAudio.WriteWav(Path.Combine(scan, "a.wav"), SongA[..(5 * TestAudio.Rate)]);

        var response = await client.PostAsJsonAsync("/api/identify/folder", new { folder = scan });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("offline_identify_quota_exceeded", (await Json(response)).GetProperty("code").GetString());
        // 204 for the current job shows that the refused request started no job.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/identify/jobs/current")).StatusCode);
    }

    [Fact]
    public async Task OfflineClip_ReturnsAudio()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var (_, rowId) = await IdentifyFolderAsync(client, factory.Root);

        // Asks for 5 s from 2 s into the matched file, as WAV.
        var response = await client.GetAsync($"/api/offline/{rowId}/clip?start=2&duration=5&format=wav");

        response.EnsureSuccessStatusCode();
        Assert.Equal("audio/wav", response.Content.Headers.ContentType?.MediaType);
        var wav = await response.Content.ReadAsByteArrayAsync();
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The bounds are 5 to 6 seconds of samples at TestAudio.Rate with 2 bytes per sample. So
        // the check assumes 16-bit mono output and allows for the header and rounding.
        Assert.InRange(wav.Length, 5 * TestAudio.Rate * 2, 6 * TestAudio.Rate * 2);
    }

    [Fact]
    public async Task Streams_RefuseDuplicateAndIncompleteEntries()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var first = await client.PostAsJsonAsync("/api/streams", new { name = "Live", url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ" });
        first.EnsureSuccessStatusCode();

        // This is the same video id in short-link form, so it must be recognised as the first
        // stream's URL. The response names the existing entry.
        var duplicate = await client.PostAsJsonAsync("/api/streams", new { name = "Other", url = "https://youtu.be/dQw4w9WgXcQ" });
        // The name differs from "Live" only by case and still conflicts.
        var sameName = await client.PostAsJsonAsync("/api/streams", new { name = "live", url = "http://127.0.0.1:9/a.mp3" });
        var noUrl = await client.PostAsJsonAsync("/api/streams", new { name = "Empty", url = "" });

        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        Assert.Equal("Live", (await Json(duplicate)).GetProperty("existing").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.Conflict, sameName.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noUrl.StatusCode);
        // Only the first stream is stored after the three refused posts.
        Assert.Single((await Json(await client.GetAsync("/api/streams"))).EnumerateArray());
    }

    [Fact]
    public async Task Monitor_OnLocalHttpSource_LogsMatchForFingerprintedTrack()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        // One long track, so that no window spans a change of track.
        var song = TestAudio.WriteWav(Path.Combine(factory.Root, "media", "Long Song.wav"), TestAudio.Melody(13, 90));
        // The WAV is fingerprinted through the upload endpoint. An MP3 of it is then served from a
        // local static server as the stream source.
        Assert.Equal("added", (await Json(await client.PostAsync("/api/fingerprint/upload", Upload("files", song))))[0].GetProperty("status").GetString());
        TestAudio.Encode(song, Path.Combine(factory.Root, "media", "song.mp3"));
        using var source = new StaticFileServer(Path.Combine(factory.Root, "media"));

        // Captures of 5 s every 5 s, with a low confidence threshold of 0.3 so that matches on the
        // re-encoded audio are logged.
        var stream = await Json(await client.PostAsJsonAsync("/api/streams", new
        {
            name = "Radio", url = source.BaseUrl + "song.mp3", minConfidence = 0.3, intervalSeconds = 5, captureSeconds = 5
        }));
        var id = stream.GetProperty("id").GetString();

        // Saving the stream also starts its recording; windows cut from it must be whole, and their WAVs removed.
        var rows = await PollAsync(async () =>
        {
            var log = await Json(await client.GetAsync($"/api/monitor/log?stream={id}"));
            // Returning default gives an Undefined element, which tells PollAsync to keep waiting
            // until at least 8 log rows exist.
            return log.GetArrayLength() >= 8 ? log : default;
        });
        // Capture WAVs are expected in a per-stream folder under the temp directory.
        var captures = Path.Combine(Path.GetTempPath(), "sfp-server-monitor", id!);
        foreach (var row in rows.EnumerateArray())
        {
            Assert.Equal("match", row.GetProperty("type").GetString());
            Assert.Equal("Long Song.wav", row.GetProperty("trackId").GetString());
            // A query length within 0.5 s of the 5 s capture shows that the window was whole, not
            // cut short.
            Assert.InRange(row.GetProperty("queryLengthSeconds").GetDouble(), 4.5, 5.5);
            // The row time, formatted the same way and followed by "Z_", is the prefix of that
            // window's capture file name.
            var stamp = row.GetProperty("timeUtc").GetDateTime().ToUniversalTime().ToString("yyyyMMddTHHmmssfff");
            // Deleting the WAV may lag the log row, so the test waits up to 10 × 200 ms before
            // asserting that the file is gone.
            for (var i = 0; Directory.GetFiles(captures, stamp + "Z_*.wav").Length > 0 && i < 10; i++)
                await Task.Delay(200);
            Assert.Empty(Directory.GetFiles(captures, stamp + "Z_*.wav"));
        }
        (await client.DeleteAsync($"/api/streams/{id}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Recording_OfLocalSource_WritesFileThatListsDownloadsAndDeletes()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var media = Path.Combine(factory.Root, "media");
        TestAudio.Encode(TestAudio.WriteWav(Path.Combine(media, "a.wav"), SongA), Path.Combine(media, "song.mp3"));
        using var source = new StaticFileServer(media);
        var id = (await Json(await client.PostAsJsonAsync("/api/streams", new { name = "Radio", url = source.BaseUrl + "song.mp3" })))
            .GetProperty("id").GetString();

        (await client.PostAsync($"/api/recording/{id}/start?segmentSeconds=60", null)).EnsureSuccessStatusCode();
        // Polls until a recording file has grown past 20,000 bytes, so that it holds real audio.
        var file = await PollAsync(async () =>
            (await Json(await client.GetAsync("/api/recording/files"))).EnumerateArray().FirstOrDefault(f => f.GetProperty("sizeBytes").GetInt64() > 20_000));
        HttpResponseMessage live;
        // The live endpoint may not answer 200 until recording is running, so it is retried up to
        // 60 times at 500 ms.
        for (var i = 0; (live = await client.GetAsync($"/api/recording/{id}/live")).StatusCode != HttpStatusCode.OK && i < 60; i++)
            await Task.Delay(500);
        Assert.Equal("audio/mpeg", live.Content.Headers.ContentType?.MediaType);
        (await client.PostAsync($"/api/recording/{id}/stop", null)).EnsureSuccessStatusCode();

        // The URL from the file listing serves both the download and the delete. After the delete,
        // the same URL must give 404.
        var url = file.GetProperty("url").GetString();
        var download = await client.GetAsync(url);
        Assert.Equal("audio/mpeg", download.Content.Headers.ContentType?.MediaType);
        Assert.True((await download.Content.ReadAsByteArrayAsync()).Length > 20_000);
        (await client.DeleteAsync(url)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Lan_LoginRefusesWrongPasswordAndViewerCannotChangeThings()
    {
        using var factory = new ServerFactory();
        var host = factory.CreateClient();
        (await host.PostAsJsonAsync("/api/lan/users", new { username = "vera", password = "pw-vera", role = "viewer" })).EnsureSuccessStatusCode();
        // A derived host adds the startup filter, so every request from lan appears to come from a
        // LAN address.
        using var lanFactory = factory.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter>(new LanClientFilter())));
        var lan = lanFactory.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await lan.PostAsJsonAsync("/api/lan/login", new { username = "vera", password = "nope" })).StatusCode);
        var login = await lan.PostAsJsonAsync("/api/lan/login", new { username = "vera", password = "pw-vera" });
        // Only the name=value part of the single Set-Cookie header is kept, and it is sent
        // explicitly on the next request.
        var cookie = login.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/streams") { Content = JsonContent.Create(new { name = "X", url = "http://a/b.mp3" }) };
        request.Headers.Add("Cookie", cookie);

        Assert.Equal("viewer", (await Json(login)).GetProperty("role").GetString());
        // A logged-in viewer must get 403 when trying to create a stream.
        Assert.Equal(HttpStatusCode.Forbidden, (await lan.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task Help_AnswersAQuestion()
    {
        using var factory = new ServerFactory();

        var answer = await Json(await factory.CreateClient().GetAsync("/api/help/ask?q=match%20rate"));

        Assert.Equal("KPI: Match rate", answer.GetProperty("title").GetString());
    }

    [Fact]
    public async Task ErrorPaths_MissingFolderEmptyUploadAndBadWavHeader()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        var bad = Path.Combine(factory.Root, "bad.wav");
        // One hundred zero bytes, so the file has no RIFF header.
        await File.WriteAllBytesAsync(bad, new byte[100]);

        var missing = await client.PostAsJsonAsync("/api/fingerprint/jobs", new { root = Path.Combine(factory.Root, "nope") });
        // The form has a text field but no file part, which must give 400.
        var empty = await client.PostAsync("/api/fingerprint/upload", new MultipartFormDataContent { { new StringContent("x"), "note" } });
        var badWav = await Json(await client.PostAsync("/api/fingerprint/upload", Upload("files", bad)));

        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("failed", badWav[0].GetProperty("status").GetString());
        // The failure is reported per file with status "failed", and the error text mentions RIFF.
        Assert.Contains("RIFF", badWav[0].GetProperty("error").GetString());
    }

    // ------------------------------------------------------------------ helpers

    private static async Task<string> FingerprintLibraryAsync(HttpClient client, string root)
    {
        // Writes two songs under Album/ in a fresh library folder. The job is limited to the wav
        // extension.
        var library = Path.Combine(root, "library");
        TestAudio.WriteWav(Path.Combine(library, "Album", "Song A.wav"), SongA);
        TestAudio.WriteWav(Path.Combine(library, "Album", "Song B.wav"), SongB);
        var job = await Json(await client.PostAsJsonAsync("/api/fingerprint/jobs", new { root = library, extensions = new[] { "wav" } }));
        var id = job.GetProperty("id").GetString()!;
        // GetStringAsync reads the whole events body, so this returns only once the server has
        // completed the response. Its content must report both files added.
        var events = await client.GetStringAsync($"/api/fingerprint/jobs/{id}/events");
        Assert.Contains("\"added\":2", events);
        return id;
    }

    private static async Task<(string Root, long RowId)> IdentifyFolderAsync(HttpClient client, string root)
    {
        await FingerprintLibraryAsync(client, root);
        var scan = Path.Combine(root, "scan");
        // Writes 12 s of Song A, from 3 s in, under a name in the air_ date-time pattern, as the
        // only scanned file.
        TestAudio.WriteWav(Path.Combine(scan, "air_2026-12-01_10-00-00.wav"), SongA[(3 * TestAudio.Rate)..(15 * TestAudio.Rate)]);
        var job = await Json(await client.PostAsJsonAsync("/api/identify/folder", new { folder = scan, minConfidence = 0.3 }));
        var events = await client.GetStringAsync($"/api/identify/jobs/{job.GetProperty("id").GetString()}/events");
        Assert.Contains("\"status\":\"matched\"", events);
        var rows = await Json(await client.GetAsync($"/api/offline/results?root={Uri.EscapeDataString(scan)}"));
        // The first offline result row is taken as the single match for the scanned file.
        return (Path.GetFullPath(scan), rows[0].GetProperty("id").GetInt64());
    }

    /// <summary>
    /// Sends one file as a multipart part under the given field name, with its original file name.
    /// </summary>
    private static MultipartFormDataContent Upload(string field, string path) =>
        new() { { new ByteArrayContent(File.ReadAllBytes(path)), field, Path.GetFileName(path) } };

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // Fails only when the status is an error and the body is empty, reporting the status and
        // body. An error body must still be JSON for the parse below.
        Assert.True(response.IsSuccessStatusCode || body.Length > 0, $"{(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    private static async Task<JsonElement> PollAsync(Func<Task<JsonElement>> probe)
    {
        // 120 tries at 500 ms gives the 60 s limit named in the exception.
        for (var i = 0; i < 120; i++)
        {
            var found = await probe();
            // A probe signals "not yet" by returning default(JsonElement), whose kind is
            // Undefined.
            if (found.ValueKind != JsonValueKind.Undefined)
                return found;
            await Task.Delay(500);
        }
        throw new TimeoutException("condition not met within 60 s");
    }

    /// <summary>Makes every request come from a LAN address instead of the host.</summary>
    private sealed class LanClientFilter : IStartupFilter
    {
        /// <summary>
        /// The middleware is added before next(app), so it runs ahead of the whole app pipeline and
        /// sets a fixed non-loopback remote address on every request.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, nextMiddleware) =>
            {
                ctx.Connection.RemoteIpAddress = IPAddress.Parse("198.51.100.7");
                return nextMiddleware(ctx);
            });
            next(app);
        };
    }
}
