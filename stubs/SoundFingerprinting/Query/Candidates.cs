// Stand-in for the SoundFingerprinting library (not served here): matches found per track.
using SoundFingerprinting.DAO;
using SoundFingerprinting.LCS;

namespace SoundFingerprinting.Query;

public sealed class Candidates
{
    private readonly Dictionary<IModelReference, List<MatchedWith>> matches = new();

    public void AddMatchesForTrack(IModelReference trackReference, IEnumerable<MatchedWith> matchedWith)
    {
        lock (matches)
        {
            if (!matches.TryGetValue(trackReference, out var list))
            {
                matches[trackReference] = list = [];
            }

            list.AddRange(matchedWith);
        }
    }

    public IReadOnlyList<IModelReference> GetTrackReferences()
    {
        lock (matches)
        {
            return matches.Keys.ToList();
        }
    }

    public IReadOnlyList<MatchedWith> GetMatchesForTrack(IModelReference trackReference)
    {
        lock (matches)
        {
            return matches.TryGetValue(trackReference, out var list) ? list.ToList() : [];
        }
    }
}
