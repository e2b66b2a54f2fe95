// Stand-in for the SoundFingerprinting library (not served here): model references and the uint reference tracker.
using SoundFingerprinting.DAO.Data;
using SoundFingerprinting.Data;

namespace SoundFingerprinting.DAO;

public interface IModelReference
{
    T Get<T>();
}

/// <summary>A model reference with value equality.</summary>
public sealed class ModelReference<TId> : IModelReference, IEquatable<ModelReference<TId>>
    where TId : notnull
{
    public ModelReference(TId id) => Id = id;

    public TId Id { get; }

    public T Get<T>() => (T)(object)Id;

    public bool Equals(ModelReference<TId>? other) => other is not null && EqualityComparer<TId>.Default.Equals(Id, other.Id);

    public override bool Equals(object? obj) => obj is ModelReference<TId> other && Equals(other);

    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>Hands out track and sub-fingerprint references, continuing after the given maxima.</summary>
public sealed class UIntModelReferenceTracker
{
    private readonly object gate = new();
    private uint lastTrackRef;
    private uint lastSubRef;

    /// <param name="reserved">Accepted for compatibility; not used.</param>
    public UIntModelReferenceTracker(uint maxTrackRef, uint maxSubFingerprintRef, int reserved)
    {
        lastTrackRef = maxTrackRef;
        lastSubRef = maxSubFingerprintRef;
    }

    public (TrackData TrackData, IEnumerable<SubFingerprintData> SubFingerprints) AssignModelReferences(TrackInfo track, Hashes hashes)
    {
        lock (gate)
        {
            var trackRef = new ModelReference<uint>(++lastTrackRef);
            var trackData = new TrackData(track.Id, track.Artist, track.Title, hashes.DurationInSeconds, trackRef,
                new Dictionary<string, string>(track.MetaFields), track.MediaType);
            var subs = hashes
                .Select(h => new SubFingerprintData(h.HashBins, h.SequenceNumber, h.StartsAt,
                    new ModelReference<uint>(++lastSubRef), trackRef, h.OriginalPoint))
                .ToList();
            return (trackData, subs);
        }
    }
}

public interface IMetaFieldsFilter
{
    bool PassesFilters(IDictionary<string, string> metaFields, IDictionary<string, string> yes, IDictionary<string, string> no);
}

public sealed class MetaFieldsFilter : IMetaFieldsFilter
{
    public bool PassesFilters(IDictionary<string, string> metaFields, IDictionary<string, string> yes, IDictionary<string, string> no) =>
        yes.All(p => metaFields.TryGetValue(p.Key, out var v) && v == p.Value) &&
        !no.Any(p => metaFields.TryGetValue(p.Key, out var v) && v == p.Value);
}
