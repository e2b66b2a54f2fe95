/*
 * Works out where recordings go by default and stores the folder chosen in the UI in a one-line
 * text file in the data folder. A saved relative folder is kept as typed and resolved against
 * AppContext.BaseDirectory on every load, so it follows the app folder rather than the working
 * directory. Every read and write of that file goes through one lock, so a load never runs during
 * a save or reset.
 */
namespace RensaVel.Server;

/// <summary>
/// Configured is the trimmed saved text, or null when nothing is saved, even if the config supplies
/// a folder; Effective is the full path actually in use.
/// </summary>
public sealed record RecordingDirectoryInfo(string? Configured, string Effective);

/// <summary>
/// The default recording folder: the one saved from the UI (kept in the data folder), else
/// <c>Recording:DefaultDirectory</c>, else <c>Recordings</c> under the app folder.
/// </summary>
public sealed class RecordingDirectorySettings
{
    private readonly IConfiguration config;
    private readonly string settingFile;
    private readonly object gate = new();

    public RecordingDirectorySettings(IConfiguration config)
    {
        this.config = config;
        var dataRel = config["Storage:DataDirectory"] ?? "data";
        var dataDir = Path.IsPathRooted(dataRel) ? dataRel : Path.Combine(AppContext.BaseDirectory, dataRel);
        Directory.CreateDirectory(dataDir);
        settingFile = Path.Combine(dataDir, "recording-directory.txt");
    }

    private string? LoadSaved()
    {
        lock (gate)
        {
            // A missing, empty or whitespace-only file gives null, so the caller falls through to
            // the config value.
            var saved = File.Exists(settingFile) ? File.ReadAllText(settingFile).Trim() : string.Empty;
            return saved.Length > 0 ? saved : null;
        }
    }

    /// <summary>
    /// GetFullPath also collapses segments, so "../rec" becomes a normalized absolute path next to
    /// the app folder.
    /// </summary>
    private static string Resolve(string dir) =>
        Path.GetFullPath(Path.IsPathRooted(dir) ? dir : Path.Combine(AppContext.BaseDirectory, dir));

    public string LoadBaseDirectory()
    {
        var configured = LoadSaved() ?? config["Recording:DefaultDirectory"];
        return Resolve(string.IsNullOrWhiteSpace(configured) ? "Recordings" : configured);
    }

    public RecordingDirectoryInfo GetInfo() => new(LoadSaved(), LoadBaseDirectory());

    /// <summary>Save the default folder; an empty value goes back to the configured default.</summary>
    public (bool Ok, string Message, string Effective, string? Error) TrySaveDefaultDirectory(string? directory)
    {
        // Validation runs before taking the lock; on failure the current effective folder is still
        // returned so the caller can show it.
        var error = RecordingService.ValidateRecordingDirectoryInput(directory);
        if (error != null)
            return (false, error, LoadBaseDirectory(), error);

        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                // File.Delete does not throw when the file is absent, so resetting twice is
                // harmless.
                File.Delete(settingFile);
                // LoadBaseDirectory takes the same lock again, which works because Monitor locks
                // are reentrant.
                return (true, "Recording folder reset to the default.", LoadBaseDirectory(), null);
            }

            var effective = Resolve(directory.Trim());
            try
            {
                // The folder is created before the setting is written, so a failed creation leaves
                // the previously saved folder in effect.
                Directory.CreateDirectory(effective);
            }
            catch (Exception ex)
            {
                return (false, "Recording folder could not be created: " + ex.Message, LoadBaseDirectory(), ex.Message);
            }
            File.WriteAllText(settingFile, directory.Trim());
            return (true, "Recording folder saved.", effective, null);
        }
    }
}
