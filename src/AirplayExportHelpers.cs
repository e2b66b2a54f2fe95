/*
 * Formats values for export spreadsheet cells. It turns status codes into upper-case labels, track
 * ids into folder names, and UTC ISO timestamps into separate local date and time strings.
 */
using System.Globalization;

namespace RensaVel.Server;

/// <summary>Cell formatting shared by the Excel exports.</summary>
internal static class AirplayExportHelpers
{
    /// <summary>
    /// The status is trimmed and matched case-insensitively, so " Match " gives "MATCH" and
    /// "nomatch" gives "NO MATCH". Any other value is only trimmed and upper-cased, and null gives
    /// an empty string.
    /// </summary>
    public static string DisplayType(string? status) =>
        (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "match" => "MATCH",
            "nomatch" => "NO MATCH",
            "error" => "ERROR",
            "gap" => "GAP",
            _ => (status ?? string.Empty).Trim().ToUpperInvariant(),
        };

    public static string FolderOf(string? trackId) => TrackMetadataService.AlbumFolderFromTrackId(trackId);

    /// <summary>UTC ISO time → (dd-MM-yyyy, HH:mm:ss) in local time; empty strings when it doesn't parse.</summary>
    public static (string Date, string Time) ToLocalDateTime(string? utcIso)
    {
        // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
        // returns UTC kind so ToLocalTime converts it. Null or unparsable input yields two empty
        // strings.
        if (!DateTime.TryParse(utcIso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
            return (string.Empty, string.Empty);
        var local = utc.ToLocalTime();
        return (local.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), local.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
    }
}
