// Stand-in for the SoundFingerprinting library (not served here): query settings and the match score algorithm.
using SoundFingerprinting.DAO.Data;
using SoundFingerprinting.Data;

namespace SoundFingerprinting.Configuration;

public sealed class QueryConfiguration
{
    public int ThresholdVotes { get; set; } = 4;
    public IScoreAlgorithm ScoreAlgorithm { get; set; } = new EqualHashBinsScore();
    public IDictionary<string, string> YesMetaFieldsFilters { get; set; } = new Dictionary<string, string>();
    public IDictionary<string, string> NoMetaFieldsFilters { get; set; } = new Dictionary<string, string>();
}

public interface IScoreAlgorithm
{
    double GetScore(HashedFingerprint queried, SubFingerprintData matched, QueryConfiguration config);
}

/// <summary>Score = number of LSH tables whose hash bins are equal.</summary>
public sealed class EqualHashBinsScore : IScoreAlgorithm
{
    public double GetScore(HashedFingerprint queried, SubFingerprintData matched, QueryConfiguration config)
    {
        var a = queried.HashBins;
        var b = matched.Hashes;
        var n = System.Math.Min(a.Length, b.Length);
        var equal = 0;
        for (var i = 0; i < n; i++)
        {
            if (a[i] == b[i])
            {
                equal++;
            }
        }

        return equal;
    }
}
