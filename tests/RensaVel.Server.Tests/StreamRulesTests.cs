/*
 * Covers rules that the stream monitor and recorder depend on: filling the capture grid with gap
 * rows, deciding when a stream edit needs a worker restart, reading monitor settings with their
 * defaults, and finding the recording segment for a given instant. Each test uses a fresh
 * temporary folder, and Config takes its data and recording paths from that folder.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace RensaVel.Server.Tests;

/// <summary>Rules the monitor and recorder rest on: the capture grid, restarts and recording lookup.</summary>
public class StreamRulesTests
{
    private static IConfiguration Config(string dir) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DataDirectory"] = Path.Combine(dir, "data"),
            ["Storage:DatabaseFile"] = Path.Combine(dir, "data", "fingerprints.db"),
            ["Recording:DefaultDirectory"] = Path.Combine(dir, "rec"),
        })
        .Build();

    [Fact]
    public void GapFill_AddsGapRowPerMissingSlot_AndNonePast72Hours()
    {
        var repo = new MonitorRepository(Config(TestAudio.TempDir()));
        repo.SaveStream(new StreamEntry { Id = "s1", Name = "Radio", Url = "http://x/a.mp3", CaptureSeconds = 60 });
        // With 60-second captures, rows at 10:00:05, 10:03:02 and 10:04:00 leave the 10:01 and
        // 10:02 slots empty.
        foreach (var t in new[] { "10:00:05", "10:03:02", "10:04:00" })
            repo.InsertLog(new MonitorLogEntry { TimeUtc = $"2026-12-01T{t}Z", Type = "nomatch", StreamId = "s1" });
        var from = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        var rows = repo.QueryLog(from, from.AddHours(2), "s1");

        // The three logged rows plus two gap rows give the five asserted below.
        var filled = ComplianceGridGapFill.Fill(rows, from, from.AddHours(2), repo, "s1");
        // A 73-hour range is past the 72-hour limit, so the same list instance comes back
        // unfilled.
        var tooWide = ComplianceGridGapFill.Fill(rows, from, from.AddHours(73), repo, "s1");

        Assert.Equal(["10:01:00", "10:02:00"], filled.Where(r => r.Type == "gap")
            .Select(r => DateTime.Parse(r.TimeUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToString("HH:mm:ss")));
        Assert.Equal(5, filled.Count);
        Assert.Same(rows, tooWide);
    }

    /// <summary>
    /// The same video id in short-link form, or with only the name changed, must not restart the
    /// worker; a different video id must.
    /// </summary>
    [Theory]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", "Radio", false)]
    [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQ", "Renamed", false)]
    [InlineData("https://www.youtube.com/watch?v=oHg5SJYRHA0", "Radio", true)]
    public void NeedsWorkerRestart_OnChangedUrl_NotOnNameOrSameUrlInAnotherForm(string url, string name, bool restart)
    {
        var before = new StreamEntry { Id = "s1", Name = "Radio", Url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ", MinConfidence = 0.5 };
        var after = new StreamEntry { Id = "s1", Name = name, Url = url, MinConfidence = 0.5 };

        Assert.Equal(restart, StreamWorkerCoordinator.NeedsWorkerRestart(before, after));
    }

    [Fact]
    public void MonitorSettings_NeedMinConfidence_AndFallBackToDefaults()
    {
        var stream = new StreamEntry { Id = "s1", Name = "Radio", Url = "http://x", CaptureSeconds = 30 };
        // Without a MinConfidence the settings are refused.
        Assert.False(stream.TryGetMonitorSettings(out _, out _, out _, out _));

        stream.MinConfidence = 0.4;
        Assert.True(stream.TryGetMonitorSettings(out var interval, out var capture, out var minConf, out var votes));
        // The interval falls back to the capture length of 30, and the votes fall back to the
        // default.
        Assert.Equal((30, 30, 0.4, MonitorDefaults.DefaultThresholdVotes), (interval, capture, minConf, votes));
    }

    [Fact]
    public void FindFileForTimestamp_PicksTheSegmentHoldingTheTime()
    {
        var dir = TestAudio.TempDir();
        var config = Config(dir);
        var repo = new MonitorRepository(config);
        repo.SaveStream(new StreamEntry { Id = "s1", Name = "Radio", Url = "http://x/a.mp3" });
        var recordings = new RecordingService(repo, config, NullLogger<RecordingService>.Instance, new ChildProcessReaper(),
            new JioTvService(config), new RecordingDirectorySettings(config));
        var day = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Local);
        // Pairs of day offset and hour: three hourly segments on the first day and one on the
        // next, each last written 59 minutes after its start.
        foreach (var (offset, hour) in new[] { (0, 10), (0, 11), (0, 12), (1, 11) })
        {
            var start = day.AddDays(offset).AddHours(hour);
            // Folder and file names follow the recorder's layout: stream name, then a date folder,
            // then the name with the date and time.
            var folder = Path.Combine(dir, "rec", "Radio", start.ToString("dd-MM-yyyy"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"Radio {start:dd-MM-yyyy HH-mm-ss}.mp3");
            File.WriteAllBytes(file, new byte[10]);
            File.SetLastWriteTime(file, start.AddMinutes(59));
        }

        // 11:30 local lies inside the segment that starts at 11:00 and was last written at 11:59,
        // not in the next day's 11:00 segment.
        var found = recordings.FindFileForTimestamp("s1", null, day.AddHours(11.5).ToUniversalTime());

        Assert.Equal(("01-12-2026", "Radio 01-12-2026 11-00-00.mp3"), (found?.Date, found?.FileName));
        // Three days later no segment covers the time, so null is expected.
        Assert.Null(recordings.FindFileForTimestamp("s1", null, day.AddDays(3).ToUniversalTime()));
    }
}
