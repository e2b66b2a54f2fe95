/*
 * Exercises the fingerprint store, the folder workers, the offline log, the report builder, the
 * file-name time parser and the spreadsheet export against real files in a fresh temporary folder
 * per test. Audio comes from seeded TestAudio melodies written as WAV and, where a compressed
 * query is needed, encoded with ffmpeg, so the tests need ffmpeg on the path; the FIFO test also
 * needs a Unix mkfifo. Config points every storage path inside the test folder. In the chunked
 * test, each store must report IsReady, checked through WaitReady, before anything is written or
 * queried.
 */
using System.Diagnostics;
using System.Globalization;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace RensaVel.Server.Tests;

/// <summary>Rules of fingerprinting, identify, offline results, reports and exports.</summary>
public class IdentifyTests
{
    /// <summary>
    /// Places the data directory and fingerprints.db under the test folder so runs never share
    /// state; the backend defaults to rocksdb, and the chunked theory also passes inmemory.
    /// </summary>
    private static IConfiguration Config(string dir, string backend = "rocksdb") => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DataDirectory"] = Path.Combine(dir, "data"),
            ["Storage:DatabaseFile"] = Path.Combine(dir, "data", "fingerprints.db"),
            ["Storage:Backend"] = backend,
        })
        .Build();

    [Theory]
    [InlineData("rocksdb")]
    [InlineData("inmemory")]
    public async Task ChunkedIdentify_OfTwoTracksBackToBack_NamesTheRightTrackPerChunk(string backend)
    {
        var dir = TestAudio.TempDir();
        // Two different seeds give two distinct 30-second melodies, so in the joined file track A
        // fills seconds 0 to 30 and track B fills seconds 30 to 60.
        var a = TestAudio.Melody(31, 30);
        var b = TestAudio.Melody(32, 30);
        // This store is disposed before the second one opens, so the fingerprints must reach the
        // data folder rather than live only in this instance.
        using (var store = new FingerprintStore(Config(dir, backend), NullLoggerFactory.Instance))
        {
            await WaitReady(store);
            await store.FingerprintFileAsync(TestAudio.WriteWav(Path.Combine(dir, "a.wav"), a), "A", "A", "x", overwrite: false);
            await store.FingerprintFileAsync(TestAudio.WriteWav(Path.Combine(dir, "b.wav"), b), "B", "B", "x", overwrite: false);
        }
        // The spread joins the two sample arrays, and the MP3 encode makes the query audio differ
        // from the fingerprinted WAV audio.
        var both = TestAudio.Encode(TestAudio.WriteWav(Path.Combine(dir, "ab.wav"), [.. a, .. b]), Path.Combine(dir, "ab.mp3"));

        // A second store over the same data folder: the library is loaded again (in memory: from SQLite at start).
        using var reopened = new FingerprintStore(Config(dir, backend), NullLoggerFactory.Instance);
        await WaitReady(reopened);
        // The 10 agrees with the chunk starts asserted below: 60 seconds split into six chunks at
        // 0, 10, 20, 30, 40 and 50, the first three inside A and the last three inside B.
        var result = await reopened.IdentifyChunkedInLibraryAsync(null, both, 10, 0, 4, 2, null, CancellationToken.None);

        Assert.Equal(60, result.DurationSeconds, 0);
        // FirstOrDefault yields null for a chunk without matches, which fails the comparison
        // instead of throwing.
        Assert.Equal(["A", "A", "A", "B", "B", "B"], result.Chunks.Select(c => c.Matches.FirstOrDefault()?.TrackId));
        Assert.Equal([0.0, 10, 20, 30, 40, 50], result.Chunks.Select(c => c.StartSecond));
    }

    private static async Task WaitReady(FingerprintStore store)
    {
        // Polls at most 200 times at 50 ms, about 10 seconds, then fails the test if loading has
        // not finished.
        for (var i = 0; i < 200 && !store.IsReady; i++)
            await Task.Delay(50);
        Assert.True(store.IsReady);
    }

    [Fact]
    public async Task FingerprintRunner_AddsFolder_ThenSkipsItWithoutOverwrite()
    {
        var dir = TestAudio.TempDir();
        var root = Path.Combine(dir, "lib");
        // One file sits in a subfolder and one at the root, showing how the relative path shapes
        // the track id and its metadata.
        var files = new[]
        {
            TestAudio.WriteWav(Path.Combine(root, "Album", "One.wav"), TestAudio.Melody(41, 8)),
            TestAudio.WriteWav(Path.Combine(root, "Two.wav"), TestAudio.Melody(42, 8)),
        };
        using var store = new FingerprintStore(Config(dir), NullLoggerFactory.Instance);
        var jobs = new FingerprintJobManager();

        // The first job runs two files at once; the second uses default options, so overwrite is
        // off and each file already known is expected to count as skipped.
        var first = jobs.StartNewJob(root, files.Length, new FingerprintJobOptions { IdPrefix = "lib/", Concurrency = 2 });
        await FingerprintFolderWorker.RunAsync(first, files, store);
        var second = jobs.StartNewJob(root, files.Length, new FingerprintJobOptions { IdPrefix = "lib/" });
        await FingerprintFolderWorker.RunAsync(second, files, store);

        Assert.Equal((2, 0, 0), (first.Added, first.Skipped, first.Failed));
        Assert.Equal((0, 2), (second.Added, second.Skipped));
        // Ids are the prefix plus the path relative to the root with forward slashes; Order makes
        // the check independent of which concurrent file finished first.
        Assert.Equal(["lib/Album/One.wav", "lib/Two.wav"], store.ListTracks(null).Select(t => t.Id).Order());
        var one = store.ListTracks(null).Single(t => t.Id == "lib/Album/One.wav");
        // The title is expected to come from the file name without its extension, and the artist
        // from the parent folder.
        Assert.Equal(("One", "Album"), (one.Title, one.Artist));
    }

    [Fact]
    public async Task FolderIdentify_StopsWithQuotaEvent_WhenLedgerIsAtTheCap()
    {
        var dir = TestAudio.TempDir();
        var config = Config(dir);
        var files = Enumerable.Range(0, 3)
            .Select(i => TestAudio.WriteWav(Path.Combine(dir, "scan", $"f{i}.wav"), TestAudio.Melody(50 + i, 5)))
            .ToList();
        var lic = new LicenseService();
        var usage = new OfflineIdentifyUsageService(config);
        // Fills the usage ledger with exactly the licence's offline allowance, MaxOfflineHours
        // times 3600 seconds, so no time is left when the job starts.
        usage.AddProcessedSeconds(lic.LicenseKey, lic.MaxOfflineHours * 3600);
        using var store = new FingerprintStore(config, NullLoggerFactory.Instance);
        var job = new IdentifyJobManager().StartNewJob(Path.Combine(dir, "scan"), files.Count, new IdentifyJobOptions());

        await IdentifyFolderWorker.RunAsync(job, files, Path.Combine(dir, "scan"), new FolderIdentifyRequest { Concurrency = 1 },
            store, new OfflineResultsRepository(config), lic, usage);

        // Events are read only after the run has ended, so the test expects Subscribe to hand back
        // events the job has already published.
        var events = new List<JobEvent>();
        var reader = job.Subscribe();
        while (reader.TryRead(out var e))
            events.Add(e);
        Assert.Contains(events, e => e.Event == "quota");
        // One item event and a Processed count of 1 mean the worker finishes the file in hand and
        // then stops at the quota before the other two.
        Assert.Single(events, e => e.Event == "item");
        Assert.Equal(1, job.Processed);
        Assert.True(job.QuotaExceeded);
    }

    [Fact]
    public async Task FolderIdentify_CancelledWhileAFileIsRead_NeitherCountsNorStoresItAsFailed()
    {
        var dir = TestAudio.TempDir();
        var config = Config(dir);
        var scan = Path.Combine(dir, "scan");
        Directory.CreateDirectory(scan);
        // A recording still being written: ffmpeg waits on it until the job is cancelled.
        var live = Path.Combine(scan, "live.mp3");
        // A named pipe with no writer makes any reader block on open, like a recording that never
        // finishes.
        using (var mkfifo = Process.Start("mkfifo", [live]))
            mkfifo.WaitForExit();
        using var store = new FingerprintStore(config, NullLoggerFactory.Instance);
        var offline = new OfflineResultsRepository(config);
        var job = new IdentifyJobManager().StartNewJob(scan, 1, new IdentifyJobOptions());

        var run = IdentifyFolderWorker.RunAsync(job, [live], scan, new FolderIdentifyRequest { ChunkSeconds = 10 }, store, offline,
            new LicenseService(), new OfflineIdentifyUsageService(config));
        // Waits up to about 10 seconds for the worker to take up the file, so the cancel lands
        // while ffmpeg is blocked on it rather than before the job starts.
        for (var i = 0; i < 200 && job.CurrentFile is null; i++)
            await Task.Delay(50);
        job.Cancel();
        await run;

        // A cancelled read must leave both counters at zero and must write no row to the offline
        // log for the scan root.
        Assert.Equal((0, 0), (job.Failed, job.Processed));
        Assert.Empty(offline.QueryByScanRoot(scan));
    }

    [Fact]
    public void OfflineLog_PastTheRowCap_MappingAndReportFindTheRecentWindow()
    {
        var dir = TestAudio.TempDir();
        var offline = new OfflineResultsRepository(Config(dir));
        // A log in use for long: 100000 rows of old scans, then two of a recent one.
        using (var conn = new SqliteConnection("Data Source=" + Path.Combine(dir, "data", "offline_results.db")))
        {
            conn.Open();
            // One transaction around the 100000 inserts keeps the setup fast; every insert reuses
            // the same command with the same values.
            using var tx = conn.BeginTransaction();
            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = "INSERT INTO offline_log (identified_at_utc, type, scan_root, source_file) " +
                "VALUES ('2020-01-01T00:00:00.0000000Z', 'nomatch', '/old', '/old/old.mp3')";
            for (var i = 0; i < 100000; i++)
                insert.ExecuteNonQuery();
            tx.Commit();
        }
        string[] recent = ["show_2026-12-02_10-00-00.mp3", "show_2026-12-02_11-00-00.mp3"];
        foreach (var name in recent)
            offline.InsertFromIdentify(Path.Combine(dir, "scan"), name, "unmatched", null, null, null, null, null);
        // The window starts at local midnight converted to UTC, so the one-day range follows the
        // machine's time zone.
        var from = new DateTime(2026, 12, 2, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();

        // Both queries must return the two recent rows in insertion order, even though 100000
        // older rows come before them in the table.
        Assert.Equal(recent, offline.QueryForMapping(from, from.AddDays(1), null, null).Select(e => e.SourceRelative));
        Assert.Equal(recent, offline.QueryForReport(from, from.AddDays(1), null).Select(e => e.SourceRelative));
    }

    [Fact]
    public void Report_SummaryHourlyAndTopSongs()
    {
        // Local factory: every row is on one stream with a 60-second query, and a match row may
        // carry a confidence and a coverage.
        MonitorLogEntry Row(string type, string time, string? track = null, double? conf = null, double? coverage = null) => new()
        {
            Type = type, TimeUtc = time, StreamId = "s1", StreamName = "Radio", TrackId = track, Title = track,
            Confidence = conf, CoverageSeconds = coverage, QueryLengthSeconds = 60
        };
        var rows = new[]
        {
            Row("match", "2026-12-01T10:00:00Z", "A", 0.9, 50),
            Row("match", "2026-12-01T10:01:00Z", "A", 0.7, 40),
            Row("match", "2026-12-01T11:00:00Z", "B", 0.8),
            Row("nomatch", "2026-12-01T11:01:00Z"),
            Row("error", "2026-12-01T12:00:00Z"),
        };

        // An offset of 60 minutes moves each UTC hour one hour later for the hourly buckets.
        var report = OfflineReportBuilder.BuildReport(rows, tzOffsetMinutes: 60);

        // Read as 5 rows: 3 matches, 1 nomatch and 1 error; average confidence (0.9+0.7+0.8)/3 =
        // 0.8; 2 distinct tracks; match seconds 50+40+60 = 150, where B has no coverage and counts
        // its 60-second query; 60 nomatch and 60 error seconds; 270 in all. Rounding removes
        // floating-point noise from the average before the record comparison.
        Assert.Equal(new ReportSummary(5, 3, 1, 1, 0.8, 2, 150, 60, 60, 270), report.Summary with { AvgConfidence = Math.Round(report.Summary.AvgConfidence, 6) });
        // With the offset, A's matches at 10:00 and 10:01 UTC land in hour 11 (50+40 = 90), and
        // B's match at 11:00 UTC lands in hour 12 (60).
        Assert.Equal((90L, 60L), (report.HourlyMatchSeconds[11], report.HourlyMatchSeconds[12]));
        // The nomatch at 11:01 UTC also lands in hour 12 and counts its 60-second query.
        Assert.Equal(60, report.HourlyNoMatchSeconds[12]);
        Assert.Equal(("A", 2L, 90L), (report.TopSongs[0].TrackId, report.TopSongs[0].Count, report.TopSongs[0].AirtimeSeconds));
        Assert.Equal(0.8, report.TopSongs[0].AvgConfidence, 6);
    }

    [Theory]
    [InlineData("root_2026-06-13_20-54-28_hits.txt", "2026-06-13T20:54:28")]
    [InlineData("Morning 13-06-2026 07-05-09.mp3", "2026-06-13T07:05:09")]
    [InlineData("show_21-30-00.mp3", "today 21:30:00")]
    [InlineData("no-time-here.mp3", null)]
    public void FileNameTime_ReadsTheThreePatterns(string name, string? expectedLocal)
    {
        // A folder is put in front of the name, so the patterns have to be found in the file-name
        // part.
        var ok = IdentifyFileNameTime.TryParseFileNameStartLocal(Path.Combine("scan", name), out var local);

        // A name carrying only a time is expected to take today's date, so the expectation is
        // built from DateTime.Now in the same invariant format as the other cases.
        var expected = expectedLocal?.Replace("today ", DateTime.Now.ToString("yyyy-MM-ddT", CultureInfo.InvariantCulture));
        Assert.Equal(expected != null, ok);
        if (expected != null)
            Assert.Equal(DateTime.Parse(expected, CultureInfo.InvariantCulture), local);
    }

    [Fact]
    public void FingerprintExport_WritesMetaColumnsOfTheLoadedCatalogue()
    {
        var dir = TestAudio.TempDir();
        using var catalogue = new XLWorkbook();
        var sheet = catalogue.AddWorksheet("Tracks");
        // Two catalogue rows share the title One, but only the second has an Album equal to the
        // folder in the track id; the test expects that row's Label, Right, in the export.
        string[][] cells = [["Title", "Album", "Label"], ["One", "Other", "Wrong"], ["One", "Album", "Right"]];
        for (var r = 0; r < cells.Length; r++)
            for (var c = 0; c < cells[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = cells[r][c];
        using var upload = new MemoryStream();
        catalogue.SaveAs(upload);
        upload.Position = 0;
        // One service instance saves the upload into the data folder and a fresh instance reads it
        // back below, so the catalogue must survive a reload.
        new TrackMetadataService(Config(dir), NullLogger<TrackMetadataService>.Instance).ReplaceFromUpload(upload);
        var meta = new TrackMetadataService(Config(dir), NullLogger<TrackMetadataService>.Instance);

        var bytes = FingerprintXlsxExport.Build(
            [new FingerprintExportRow { Status = "added", TrackId = "lib/Album/One.wav", Title = "One", TimestampIso = "2026-12-01T10:00:00Z" }],
            meta);

        using var wb = new XLWorkbook(new MemoryStream(bytes));
        var ws = wb.Worksheet(1);
        var headers = ws.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        // Each catalogue column is expected as a header prefixed with Meta:, in the catalogue's
        // own order.
        Assert.Equal(["Meta: Title", "Meta: Album", "Meta: Label"], headers.Where(h => h.StartsWith("Meta: ")));
        Assert.Equal("Right", ws.Cell(2, headers.IndexOf("Meta: Label") + 1).GetString());
        // The row status is expected upper-cased under a Type column.
        Assert.Equal("ADDED", ws.Cell(2, headers.IndexOf("Type") + 1).GetString());
    }
}
