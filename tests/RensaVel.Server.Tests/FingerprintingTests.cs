/*
 * Tests the fingerprint stores directly, with no HTTP layer. The first test stores two generated
 * tracks in a RocksDB store and queries a 10 s cut of one of them, then deletes it. The second
 * stores an audio track and a video track and queries with the video hashes. The third round-trips
 * one track's hashes and metadata through the SQLite repository, then deletes it.
 */
using SoundFingerprinting;
using SoundFingerprinting.Configuration;
using SoundFingerprinting.Data;
using SoundFingerprinting.Query;

namespace RensaVel.Server.Tests;

/// <summary>The fingerprint stores with the SoundFingerprinting replacement.</summary>
public class FingerprintingTests
{
    /// <summary>
    /// Melody and the slice bounds below count in samples at this rate, so seconds times Rate gives
    /// a sample index.
    /// </summary>
    private const int Rate = AudioFingerprinter.SampleRate;

    [Fact]
    public void RocksDb_FindsCutClipAtItsOffset_AndNothingAfterDelete()
    {
        var dir = TestAudio.TempDir();
        using var db = new RocksDbModelService(Path.Combine(dir, "rocks"));
        var track = TestAudio.Melody(21, 60, Rate);
        db.Insert(new TrackInfo("t1", "Song", "Artist"), new AVHashes(AudioFingerprinter.Fingerprint(track), null));
        db.Insert(new TrackInfo("t2", "Other", "Artist"), new AVHashes(AudioFingerprinter.Fingerprint(TestAudio.Melody(22, 60, Rate)), null));
        // The cut runs from a little past 23 s to a little past 33 s of the t1 track, because of
        // the extra 1234 samples. So the true start falls inside the 22.2–24.2 s range checked
        // below, and is not a whole second.
        var clip = AudioFingerprinter.Fingerprint(track[(23 * Rate + 1234)..(33 * Rate + 1234)]);
        var config = new QueryConfiguration { ThresholdVotes = MonitorDefaults.DefaultThresholdVotes };

        // Indexing [0] fails the test at once if the query returns no result at all.
        var top = QueryMatcher.Query(clip, db, config)[0];
        Assert.Equal("t1", top.Track.Id);
        Assert.True(top.Confidence >= 0.5, $"confidence {top.Confidence}");
        Assert.InRange(top.TrackMatchStartsAt, 22.2, 24.2);

        db.DeleteTrack("t1");
        // DoesNotContain, not Empty, because t2 may still come back as a weaker candidate after t1
        // is gone.
        Assert.DoesNotContain(QueryMatcher.Query(clip, db, config), r => r.Track.Id == "t1");
        Assert.Null(db.ReadTrackById("t1"));
    }

    [Fact]
    public void RocksDb_VideoQuery_NamesTheVideoTrack_ThoughAnAudioTrackHasTheSameReference()
    {
        using var db = new RocksDbModelService(Path.Combine(TestAudio.TempDir(), "rocks"));
        db.Insert(new TrackInfo("song", "Song", "Artist"), new AVHashes(AudioFingerprinter.Fingerprint(TestAudio.Melody(24, 20, Rate)), null));
        var fingerprints = AudioFingerprinter.Fingerprint(TestAudio.Melody(25, 20, Rate));
        // Audio fingerprints are relabelled as Video and stored in the video slot of AVHashes,
        // with the audio slot null. The query below then uses exactly the stored video hashes.
        var video = new Hashes(fingerprints, fingerprints.DurationInSeconds, MediaType.Video);
        db.Insert(new TrackInfo("clip", "Clip", "Artist", null, MediaType.Video), new AVHashes(null, video));

        var top = QueryMatcher.Query(video, db, new QueryConfiguration { ThresholdVotes = MonitorDefaults.DefaultThresholdVotes })[0];

        // Comparing a tuple checks the id and the media type in one assertion, so a hit on the
        // audio track "song" fails either way.
        Assert.Equal(("clip", MediaType.Video), (top.Track.Id, top.Track.MediaType));
    }

    [Fact]
    public void Sqlite_RoundTripsTrackHashes()
    {
        var repo = new SqliteFingerprintRepository(Path.Combine(TestAudio.TempDir(), "fp.db"));
        var hashes = AudioFingerprinter.Fingerprint(TestAudio.Melody(23, 20, Rate));
        // The track id contains a slash, and one metadata field is set, so both must survive the
        // store and come back unchanged.
        repo.Upsert(new TrackInfo("a/b.mp3", "B", "A", new Dictionary<string, string> { ["label"] = "L" }), new AVHashes(hashes, null));

        // LoadOne gives a nullable tuple, and the ! with .Value asserts that the row exists before
        // it is unpacked.
        var (track, loaded) = repo.LoadOne("a/b.mp3")!.Value;
        Assert.Equal(("B", "A", "L"), (track.Title, track.Artist, track.MetaFields["label"]));
        // Hashes are compared in order, as pairs of start time and comma-joined hash bins. This
        // catches reordering as well as changed values.
        Assert.Equal(hashes.Select(h => (h.StartsAt, string.Join(',', h.HashBins))),
            loaded.Audio!.Select(h => (h.StartsAt, string.Join(',', h.HashBins))));
        // The duration only has to match to 3 decimal places.
        Assert.Equal(hashes.DurationInSeconds, loaded.DurationInSeconds, 3);
        Assert.Equal(["a/b.mp3"], repo.LoadAll().Select(x => x.track.Id));

        // Delete returns true when a row was removed. Afterwards, both the single lookup and the
        // full listing must find nothing.
        Assert.True(repo.Delete("a/b.mp3"));
        Assert.Null(repo.LoadOne("a/b.mp3"));
        Assert.Empty(repo.LoadAll());
    }
}
