// Stand-in for the SoundFingerprinting library (not served here): MediaType and TrackInfo.
namespace SoundFingerprinting.Data;

[Flags]
public enum MediaType
{
    Audio = 1,
    Video = 2,
}

public sealed class TrackInfo
{
    public TrackInfo(string id, string title, string artist, IDictionary<string, string>? metaFields = null, MediaType mediaType = MediaType.Audio)
    {
        Id = id;
        Title = title;
        Artist = artist;
        MetaFields = metaFields ?? new Dictionary<string, string>();
        MediaType = mediaType;
    }

    public string Id { get; }
    public string Title { get; }
    public string Artist { get; }
    public IDictionary<string, string> MetaFields { get; }
    public MediaType MediaType { get; }
}
