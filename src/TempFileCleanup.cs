namespace RensaVel.Server;

/// <summary>Best-effort removal of monitor capture temp files.</summary>
internal static class TempFileCleanup
{
    public static bool TryDeleteFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Delete files matching <paramref name="pattern"/> under <paramref name="dir"/> last written before the cutoff and not in flight.</summary>
    public static int PurgeDirectory(string dir, string pattern, DateTime cutoffUtc, Func<string, bool> isInFlight)
    {
        if (!Directory.Exists(dir))
            return 0;
        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories))
        {
            if (isInFlight(file) || File.GetLastWriteTimeUtc(file) >= cutoffUtc)
                continue;
            if (TryDeleteFile(file))
                deleted++;
        }
        return deleted;
    }
}
