// Stand-in for the SoundFingerprinting library (not served here): one query/track sub-fingerprint match.
namespace SoundFingerprinting.LCS;

public sealed class MatchedWith
{
    public MatchedWith(uint querySequence, float queryAt, uint trackSequence, float trackAt, double score)
    {
        QuerySequence = querySequence;
        QueryAt = queryAt;
        TrackSequence = trackSequence;
        TrackAt = trackAt;
        Score = score;
    }

    public uint QuerySequence { get; }
    public float QueryAt { get; }
    public uint TrackSequence { get; }
    public float TrackAt { get; }
    public double Score { get; }
}
