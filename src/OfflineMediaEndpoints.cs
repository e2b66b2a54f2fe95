/*
 * Looks up an imported recording's source file by id and runs ffmpeg to cut a time window from it.
 * The result is either a streamable playback segment or a downloadable clip. Start and duration
 * are normalised first, then the source extension and clip mode pick the ffmpeg output arguments
 * and the content type. The output goes to a preview cache file keyed by mode, id and window. A
 * cached copy is served when one is fresh; otherwise ffmpeg writes it before it is returned.
 */
using Microsoft.AspNetCore.Http;

namespace RensaVel.Server;

/// <summary>
/// Streaming and clip endpoints for offline (imported) environment video/audio.
/// </summary>
internal static class OfflineMediaEndpoints
{
    /// <summary>
    /// Streams a section of an imported recording for the offline player (web container path), or
    /// cuts a short clip starting at the offset with a -t duration capped at 600 seconds.
    /// </summary>
    public static async Task<IResult> PlayOrClipAsync(long id, double? start, double? duration,
        bool clip, OfflineResultsRepository repo, IConfiguration cfg, ILoggerFactory lf, string? format = null)
    {
        // An id with no resolvable source path yields 404 before any ffmpeg work.
        if (!repo.TryResolveSourcePath(id, out var path))
        {
            return Results.NotFound();
        }

        // A null or negative start becomes 0.
        var s = Math.Max(0, start ?? 0);
        // Duration defaults to 120 seconds and is forced into 5 to 600, so 2 becomes 5 and 1000
        // becomes 600.
        var t = Math.Clamp(duration ?? 120, 5, 600);
        var ffmpeg = cfg["Monitor:FfmpegPath"] ?? "ffmpeg";
        var ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
        var isVideoSource = ext is ".mkv" or ".mp4" or ".ts" or ".m4v" or ".webm" or ".mov";
        // Invariant culture keeps a dot decimal separator, so 12.5 is always passed as "12.500".
        // Placing -ss before -i makes ffmpeg seek the input.
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-ss", s.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), "-i", path, "-t", t.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) };

        string contentType, outExt;
        if (clip)
        {
            var fmt = (format ?? string.Empty).Trim().ToLowerInvariant();
            if (isVideoSource)
            {
                // Video is copied and audio is re-encoded to stereo AAC. The fragmented-MP4 flags
                // let the file be written without seeking back, and the trailing "?" on each map
                // tolerates a missing stream.
                args.AddRange(new[] { "-map", "0:v:0?", "-map", "0:a:0?", "-c:v", "copy", "-c:a", "aac", "-b:a", "128k", "-ac", "2",
                    "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-reset_timestamps", "1", "-f", "mp4" });
                contentType = "video/mp4";
                outExt = ".mp4";
            }
            else if (fmt == "wav" || ext == ".wav")
            {
                // A wav clip is produced when format is "wav" or the source is already wav. The
                // format argument affects only audio clips.
                args.AddRange(new[] { "-vn", "-map", "0:a:0?", "-c:a", "copy", "-f", "wav" });
                contentType = "audio/wav";
                outExt = ".wav";
            }
            else
            {
                // Any other audio clip is re-encoded to 192k MP3.
                args.AddRange(new[] { "-vn", "-map", "0:a:0?", "-c:a", "libmp3lame", "-b:a", "192k", "-f", "mp3" });
                contentType = "audio/mpeg";
                outExt = ".mp3";
            }
        }
        else
        {
            if (isVideoSource)
            {
                args.AddRange(new[] { "-map", "0:v:0?", "-map", "0:a:0?", "-c:v", "copy", "-c:a", "aac", "-b:a", "128k", "-ac", "2",
                    "-movflags", "+frag_keyframe+empty_moov+default_base_moof", "-reset_timestamps", "1", "-f", "mp4" });
                contentType = "video/mp4";
                outExt = ".mp4";
            }
            else if (ext == ".mp3")
            {
                // MP3 and WAV sources are stream-copied for playback.
                args.AddRange(new[] { "-vn", "-map", "0:a:0?", "-c:a", "copy", "-f", "mp3" });
                contentType = "audio/mpeg";
                outExt = ".mp3";
            }
            else if (ext == ".wav")
            {
                args.AddRange(new[] { "-vn", "-map", "0:a:0?", "-c:a", "copy", "-f", "wav" });
                contentType = "audio/wav";
                outExt = ".wav";
            }
            else
            {
                // Other audio sources are wrapped as AAC in MP4 for playback.
                args.AddRange(new[] { "-vn", "-map", "0:a:0?", "-c:a", "aac", "-b:a", "128k", "-ac", "2",
                    "-movflags", "+frag_keyframe+empty_moov", "-reset_timestamps", "1", "-f", "mp4" });
                contentType = "audio/mp4";
                outExt = ".mp4";
            }
        }

        var keyPrefix = clip ? "offline-clip" : "offline-play";
        // The mode prefix plus id keeps play and clip outputs of the same window in separate cache
        // entries.
        var cachePath = RecordingPreviewCache.PathFor(path, s, t, outExt, keyPrefix + id);
        if (RecordingPreviewCache.IsFresh(cachePath, path))
        {
            return clip
                ? Results.File(cachePath, contentType, $"{Path.GetFileNameWithoutExtension(path)}_clip_{s:0.0}s_{t:0.0}s{outExt}", enableRangeProcessing: true)
                : Results.File(cachePath, contentType, enableRangeProcessing: true);
        }

        var log = lf.CreateLogger(clip ? "OfflineClip" : "OfflinePlay");
        // A false result from the ffmpeg run is reported as HTTP 500.
        var ok = await RecordingPreviewCache.RunToFileAsync(ffmpeg, args, cachePath, log);
        if (!ok)
        {
            return Results.StatusCode(500);
        }

        return clip
            ? Results.File(cachePath, contentType, $"{Path.GetFileNameWithoutExtension(path)}_clip_{s:0.0}s_{t:0.0}s{outExt}", enableRangeProcessing: true)
            : Results.File(cachePath, contentType, enableRangeProcessing: true);
    }

}
