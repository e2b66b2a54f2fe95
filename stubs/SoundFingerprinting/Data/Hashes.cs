// Stand-in for the SoundFingerprinting library (not served here): HashedFingerprint, Hashes and AVHashes (protobuf-serializable).
using System.Collections;
using ProtoBuf;

namespace SoundFingerprinting.Data;

[ProtoContract]
public sealed class HashedFingerprint
{
    [ProtoMember(1, IsPacked = true)] private int[]? hashBins;
    [ProtoMember(4)] private byte[]? originalPoint;

    private HashedFingerprint()
    {
    }

    public HashedFingerprint(int[] hashBins, uint sequenceNumber, float startsAt, byte[] originalPoint)
    {
        this.hashBins = hashBins;
        SequenceNumber = sequenceNumber;
        StartsAt = startsAt;
        this.originalPoint = originalPoint;
    }

    public int[] HashBins => hashBins ?? [];

    [ProtoMember(2)] public uint SequenceNumber { get; private set; }

    /// <summary>Seconds from the start of the fingerprinted samples.</summary>
    [ProtoMember(3)] public float StartsAt { get; private set; }

    public byte[] OriginalPoint => originalPoint ?? [];
}

[ProtoContract(IgnoreListHandling = true)]
public sealed class Hashes : IEnumerable<HashedFingerprint>
{
    [ProtoMember(1)] private List<HashedFingerprint> fingerprints = [];

    private Hashes()
    {
    }

    public Hashes(IEnumerable<HashedFingerprint> fingerprints, double durationInSeconds, MediaType mediaType)
    {
        this.fingerprints = fingerprints.ToList();
        DurationInSeconds = durationInSeconds;
        MediaType = mediaType;
    }

    [ProtoMember(2)] public double DurationInSeconds { get; private set; }

    [ProtoMember(3)] public MediaType MediaType { get; private set; }

    public int Count => fingerprints.Count;

    public IEnumerator<HashedFingerprint> GetEnumerator() => fingerprints.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[ProtoContract]
public sealed class AVHashes
{
    private AVHashes()
    {
    }

    public AVHashes(Hashes? audio, Hashes? video)
    {
        Audio = audio;
        Video = video;
    }

    public static AVHashes Empty { get; } = new(null, null);

    [ProtoMember(1)] public Hashes? Audio { get; private set; }

    [ProtoMember(2)] public Hashes? Video { get; private set; }

    public double DurationInSeconds => System.Math.Max(Audio?.DurationInSeconds ?? 0, Video?.DurationInSeconds ?? 0);

    public void Deconstruct(out Hashes? audio, out Hashes? video)
    {
        audio = Audio;
        video = Video;
    }
}
