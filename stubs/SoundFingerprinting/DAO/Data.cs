// Stand-in for the SoundFingerprinting library (not served here): TrackData, SubFingerprintData and ModelServiceInfo.
using ProtoBuf;
using SoundFingerprinting.Data;

namespace SoundFingerprinting.DAO.Data;

[ProtoContract]
public sealed class TrackData
{
    [ProtoMember(5)] private uint trackReference;
    [ProtoMember(6)] private Dictionary<string, string>? metaFields;

    private TrackData()
    {
    }

    public TrackData(string id, string artist, string title, double length, IModelReference trackReference,
        IDictionary<string, string> metaFields, MediaType mediaType)
    {
        Id = id;
        Artist = artist;
        Title = title;
        Length = length;
        this.trackReference = trackReference.Get<uint>();
        this.metaFields = new Dictionary<string, string>(metaFields);
        MediaType = mediaType;
    }

    [ProtoMember(1)] public string Id { get; private set; } = string.Empty;

    [ProtoMember(2)] public string Artist { get; private set; } = string.Empty;

    [ProtoMember(3)] public string Title { get; private set; } = string.Empty;

    /// <summary>Seconds.</summary>
    [ProtoMember(4)] public double Length { get; private set; }

    [ProtoMember(7)] public MediaType MediaType { get; private set; }

    public IModelReference TrackReference => new ModelReference<uint>(trackReference);

    public IDictionary<string, string> MetaFields => metaFields ??= new Dictionary<string, string>();
}

[ProtoContract]
public sealed class SubFingerprintData
{
    [ProtoMember(1, IsPacked = true)] private int[]? hashes;
    [ProtoMember(4)] private uint subFingerprintReference;
    [ProtoMember(5)] private uint trackReference;

    private SubFingerprintData()
    {
    }

    public SubFingerprintData(int[] hashes, uint sequenceNumber, float sequenceAt, IModelReference subFingerprintReference,
        IModelReference trackReference, byte[]? originalPoint = null)
    {
        this.hashes = hashes;
        SequenceNumber = sequenceNumber;
        SequenceAt = sequenceAt;
        this.subFingerprintReference = subFingerprintReference.Get<uint>();
        this.trackReference = trackReference.Get<uint>();
        OriginalPoint = originalPoint;
    }

    public int[] Hashes => hashes ?? [];

    [ProtoMember(2)] public uint SequenceNumber { get; private set; }

    /// <summary>Seconds from the start of the track.</summary>
    [ProtoMember(3)] public float SequenceAt { get; private set; }

    [ProtoMember(6)] public byte[]? OriginalPoint { get; private set; }

    public IModelReference SubFingerprintReference => new ModelReference<uint>(subFingerprintReference);

    public IModelReference TrackReference => new ModelReference<uint>(trackReference);
}

public sealed class ModelServiceInfo
{
    public ModelServiceInfo(string id, int tracks, int subFingerprints, int[] hashCountsPerTable)
    {
        Id = id;
        Tracks = tracks;
        SubFingerprints = subFingerprints;
        HashCountsPerTable = hashCountsPerTable;
    }

    public string Id { get; }
    public int Tracks { get; }
    public int SubFingerprints { get; }
    public int[] HashCountsPerTable { get; }
}
