// Stand-in for the SoundFingerprinting library (not served here): the model and query service interfaces.
using SoundFingerprinting.Configuration;
using SoundFingerprinting.DAO;
using SoundFingerprinting.DAO.Data;
using SoundFingerprinting.Data;
using SoundFingerprinting.Query;

namespace SoundFingerprinting;

public interface IModelService
{
    IEnumerable<ModelServiceInfo> Info { get; }

    void Insert(TrackInfo track, AVHashes avHashes);

    void UpdateTrack(TrackInfo trackInfo);

    void DeleteTrack(string trackId);

    AVHashes ReadHashesByTrackId(string trackId);

    TrackInfo? ReadTrackById(string trackId);

    IEnumerable<string> GetTrackIds();
}

public interface IQueryService
{
    Candidates QueryEfficiently(Hashes hashes, QueryConfiguration config);

    IEnumerable<TrackData> ReadTracksByReferences(IEnumerable<IModelReference> refs);
}
