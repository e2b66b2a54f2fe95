namespace RensaVel.Server;

/// <summary>
/// Licence state of this install. No licence can be checked here and no key may be made, so this stands
/// for an install whose licence is refused: no licence key, and offline identification limited to the
/// fixed trial allowance below. No setting, start or date changes it.
/// </summary>
public sealed class LicenseService
{
    private const double TrialOfflineHours = 1.0;

    /// <summary>Empty: no licence key is activated.</summary>
    public string LicenseKey => string.Empty;

    /// <summary>Offline identification hours allowed (the trial allowance).</summary>
    public double MaxOfflineHours => TrialOfflineHours;
}
