// Stand-in for the SoundFingerprinting library (not served here): counting LSH table votes per sub-fingerprint id.
namespace SoundFingerprinting.Math;

public interface IGroupingCounter
{
    IEnumerable<uint> GroupByAndCount(List<uint>[] perTableHits, int thresholdVotes);
}

public sealed class StandardGroupingCounter : IGroupingCounter
{
    /// <summary>Ids found in at least <paramref name="thresholdVotes"/> tables, ascending.</summary>
    public IEnumerable<uint> GroupByAndCount(List<uint>[] perTableHits, int thresholdVotes)
    {
        var votes = new Dictionary<uint, int>();
        foreach (var hits in perTableHits)
        {
            foreach (var id in hits.Distinct())
            {
                votes[id] = votes.GetValueOrDefault(id) + 1;
            }
        }

        return votes.Where(kv => kv.Value >= thresholdVotes).Select(kv => kv.Key).Order().ToList();
    }
}
