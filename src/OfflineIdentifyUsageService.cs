/*
 * Tracks the seconds of offline identification processed under one license key and persists that
 * total as JSON in the configured data directory. A single lock guards the shared state. Every
 * read or update first normalizes the key. A key that differs from the stored one replaces the
 * ledger with a zeroed one and saves it. Limit checks compare the total in hours against a cap,
 * and a cap of zero or less disables the limit.
 */
using System.Text.Json;

namespace RensaVel.Server;

/// <summary>
/// Per-machine offline identification time ledger (plugin cap), stored under the server data directory.
/// </summary>
public sealed class OfflineIdentifyUsageService
{
    private readonly string _usageFile;
    private readonly object _lock = new();
    private UsageState _state = new();

    public OfflineIdentifyUsageService(IConfiguration config)
    {
        var dataRel = config["Storage:DataDirectory"] ?? "data";
        // A relative setting, including the default, resolves under the application's base
        // directory rather than the working directory.
        var dataDir = Path.IsPathRooted(dataRel) ? dataRel : Path.Combine(AppContext.BaseDirectory, dataRel);
        Directory.CreateDirectory(dataDir);
        _usageFile = Path.Combine(dataDir, "offline-identify-usage.json");
        Load();
    }

    public double GetUsedSeconds(string licenseKey)
    {
        lock (_lock)
        {
            // Even this read resets and saves the counter when the key differs from the stored
            // one.
            EnsureLicenseKey(licenseKey);
            return _state.UsedSeconds;
        }
    }

    public double GetUsedHours(string licenseKey) => GetUsedSeconds(licenseKey) / 3600.0;

    public void AddProcessedSeconds(string licenseKey, double seconds)
    {
        // Zero, negative, NaN and infinite amounts are dropped, so the stored total never
        // decreases for a given key.
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
            return;

        lock (_lock)
        {
            EnsureLicenseKey(licenseKey);
            _state.UsedSeconds += seconds;
            _state.UpdatedUtc = DateTimeOffset.UtcNow.ToString("o");
            SaveLocked();
        }
    }

    public bool IsAtOrOverLimit(string licenseKey, double maxOfflineHours)
    {
        if (maxOfflineHours <= 0)
            return false;
        // Example: 7200 s used against a 2-hour cap gives 2.0, which is at least 2 - 1e-9, so the
        // limit counts as reached.
        return GetUsedHours(licenseKey) >= maxOfflineHours - 1e-9;
    }

    /// <summary>
    /// True if adding <paramref name="additionalSeconds"/> would exceed the allowance (strictly greater than cap).
    /// </summary>
    public bool WouldExceed(string licenseKey, double maxOfflineHours, double additionalSeconds)
    {
        if (maxOfflineHours <= 0)
            return false;
        // Negative additions are clamped to zero. Example: 3600 s used plus 3600 s against a
        // 2-hour cap gives 2.0, which is not above 2 + 1e-9, so exactly reaching the cap is
        // allowed.
        var nextSeconds = GetUsedSeconds(licenseKey) + Math.Max(0, additionalSeconds);
        return (nextSeconds / 3600.0) > maxOfflineHours + 1e-9;
    }

    private void EnsureLicenseKey(string licenseKey)
    {
        var normalized = NormalizeKey(licenseKey);
        if (_state.LicenseKey == normalized)
            return;

        // Only one key is tracked at a time, so switching keys discards the previous total.
        _state = new UsageState { LicenseKey = normalized, UsedSeconds = 0 };
        SaveLocked();
    }

    private static string NormalizeKey(string? licenseKey)
    {
        var trimmed = (licenseKey ?? "").Trim();
        // Null, empty and whitespace-only keys all share one fallback entry.
        return trimmed.Length > 0 ? trimmed : "__unspecified__";
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_usageFile))
                return;
            var json = File.ReadAllText(_usageFile);
            var loaded = JsonSerializer.Deserialize<UsageState>(json);
            // A null result keeps the fresh default state.
            if (loaded is not null)
                _state = loaded;
        }
        catch
        {
            // Fail open: missing or corrupt file starts a fresh ledger.
        }
    }

    /// <summary>
    /// The caller must hold _lock, because this serializes the shared _state.
    /// </summary>
    private void SaveLocked()
    {
        try
        {
            var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_usageFile, json);
        }
        catch
        {
            // Best-effort persistence; in-memory counter still enforces the current session.
        }
    }

    private sealed class UsageState
    {
        public string LicenseKey { get; set; } = "";
        public double UsedSeconds { get; set; }
        public string? UpdatedUtc { get; set; }
    }
}
