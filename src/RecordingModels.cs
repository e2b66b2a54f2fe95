/*
 * Holds two plain records, one with a stream's recording state and its file and byte totals, one
 * with a single recorded file's details.
 */
namespace RensaVel.Server;

public sealed record RecordingStatus(
    string StreamId,
    string Name,
    string Url,
    string Category,
    bool Active,
    int SegmentSeconds,
    string? StartedUtc,
    string OutputDirectory,
    string? CurrentFile,
    int Files,
    long Bytes,
    string? Quality,
    string? VariantInfo);

public sealed record RecordingFile(
    string StreamId,
    string StreamName,
    string Date,
    string FileName,
    long SizeBytes,
    string CreatedUtc,
    string ModifiedUtc,
    string Url);
