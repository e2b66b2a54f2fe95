/*
 * Gives each ffmpeg cut a fixed cache path and writes it without exposing partial files. A caller
 * gets the path from PathFor, reuses the file when IsFresh holds, and otherwise calls
 * RunToFileAsync. That method renders into a uniquely named .part file and renames it onto the
 * cache path only when ffmpeg exits with code 0.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RensaVel.Server;

/// <summary>ffmpeg-cut previews and clips, cached under the temp folder and reused while newer than their source.</summary>
internal static class RecordingPreviewCache
{
    private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "rensavel-preview-cache");

    public static string PathFor(string sourcePath, double start, double duration, string ext, string keyPrefix)
    {
        // Times are rounded to milliseconds with the invariant culture, so starts of 12.3456 and
        // 12.3459 both become "12.346" and share one file; keyPrefix only names the file and is
        // not hashed.
        var key = string.Join('|', sourcePath, start.ToString("0.000", CultureInfo.InvariantCulture),
            duration.ToString("0.000", CultureInfo.InvariantCulture), ext);
        // Only the first 24 hex digits (96 bits) of the SHA-256 are kept.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24].ToLowerInvariant();
        Directory.CreateDirectory(CacheDir);
        return Path.Combine(CacheDir, $"{keyPrefix}-{hash}{ext}");
    }

    public static bool IsFresh(string cachePath, string sourcePath)
    {
        var cached = new FileInfo(cachePath);
        // An empty file never counts, and any later rewrite of the source makes the cached cut
        // stale.
        return cached.Exists && cached.Length > 0 && cached.LastWriteTimeUtc > File.GetLastWriteTimeUtc(sourcePath);
    }

    /// <summary>Run ffmpeg with <paramref name="args"/> into a file beside the cache path, then move it into place.</summary>
    public static async Task<bool> RunToFileAsync(string ffmpeg, IEnumerable<string> args, string cachePath, ILogger log)
    {
        // A GUID per run lets concurrent cuts of the same key write separate files; the last
        // successful move wins because of overwrite.
        var partial = cachePath + "." + Guid.NewGuid().ToString("N") + ".part";
        var psi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // "-y" and the output path are appended after the caller's arguments, so args must end
        // with output options and name no output file.
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add(partial);

        try
        {
            using var proc = Process.Start(psi)!;
            // Standard error is drained before waiting, so a full pipe cannot stall ffmpeg.
            var stderr = await proc.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await proc.WaitForExitAsync().ConfigureAwait(false);
            if (proc.ExitCode != 0)
            {
                log.LogWarning("ffmpeg exited {Code} cutting {Path}: {Err}", proc.ExitCode, cachePath, stderr.Trim());
                File.Delete(partial);
                return false;
            }
            File.Move(partial, cachePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "ffmpeg failed cutting {Path}", cachePath);
            File.Delete(partial);
            return false;
        }
    }
}
