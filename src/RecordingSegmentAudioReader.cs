/*
 * Decodes one interval of a recording segment to 16-bit mono WAV at a chosen rate with ffmpeg. A
 * zero exit code alone is not enough: the output must also be about as long as requested before
 * the slice counts as read. Cancellation kills the whole ffmpeg process tree and is passed on to
 * the caller.
 */
using System.Diagnostics;
using System.Globalization;

namespace RensaVel.Server;

/// <summary>Cuts an interval of a recording segment (possibly still being written) into a mono PCM WAV for the monitor.</summary>
internal static class RecordingSegmentAudioReader
{
    public static async Task<(bool Ok, string? Error)> ExtractIntervalToWavAsync(
        string segmentPath,
        string wavPath,
        double offsetSeconds,
        int seconds,
        int sampleRate,
        string ffmpegPath,
        ChildProcessReaper reaper,
        ILogger logger,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -ss before -i seeks in the input, -t caps the output length, -vn drops any video and -ac
        // 1 downmixes to mono.
        foreach (var a in new[]
                 {
                     "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                     "-ss", offsetSeconds.ToString("0.000", CultureInfo.InvariantCulture), "-i", segmentPath,
                     "-t", seconds.ToString(CultureInfo.InvariantCulture), "-vn", "-ac", "1",
                     "-ar", sampleRate.ToString(CultureInfo.InvariantCulture), "-acodec", "pcm_s16le", "-f", "wav", wavPath
                 })
            psi.ArgumentList.Add(a);

        using var proc = new Process { StartInfo = psi };
        try
        {
            proc.Start();
            reaper.Assign(proc);
        }
        catch (Exception ex)
        {
            // A start failure comes back as an error tuple, not an exception.
            return (false, "failed to start ffmpeg: " + ex.Message);
        }

        // Reading starts before the wait so the stderr pipe keeps draining. It uses
        // CancellationToken.None so the reader still finishes when ct fires.
        var stderrTask = proc.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill errors are ignored because the process may already have exited; the
            // cancellation still propagates.
            try { proc.Kill(entireProcessTree: true); } catch { /* gone */ }
            throw;
        }

        var stderr = (await stderrTask.ConfigureAwait(false)).Trim();
        // 44-byte header, then 16-bit mono: the slice must hold the whole interval (within 0.5 s), or the recording
        // did not hold it yet.
        var minBytes = 44 + 2L * (long)((seconds - 0.5) * sampleRate);
        // For 10 s at 5512 Hz: minBytes = 44 + 2 × (long)(9.5 × 5512) = 44 + 104728 = 104772. The
        // 1024-byte floor applies when the interval is so short that this is smaller.
        var ok = proc.ExitCode == 0 && File.Exists(wavPath) && new FileInfo(wavPath).Length >= Math.Max(1024, minBytes);
        if (!ok)
            logger.LogDebug("Segment slice {Segment} @ {Offset}s gave too little audio: {Err}", segmentPath, offsetSeconds, stderr);
        // ffmpeg's error text is preferred; when it is silent, the message explains that the audio
        // ran short.
        return ok ? (true, null) : (false, stderr.Length > 0 ? stderr : "the recording does not hold the whole interval at that offset");
    }
}
