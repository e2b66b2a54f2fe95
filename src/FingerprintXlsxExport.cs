/*
 * Turns fingerprint export rows into an in-memory Excel workbook with a single sheet. Build writes
 * the header row: the fixed headers, one "Meta:" column per metadata header from the track
 * metadata service, then two trailing columns. It then fills one sheet row per export row, in the
 * same column order, from BuildRowCells. Metadata values are looked up only for rows whose status
 * is "added", and the result is the saved workbook's bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace RensaVel.Server;

internal static class FingerprintXlsxExport
{
    /// <summary>
    /// BuildRowCells starts each row with one value per entry here (28), so any header added or
    /// removed needs the same change there, or every later column shifts.
    /// </summary>
    private static readonly string[] BaseHeaders =
    {
        "Date", "Time", "End Date", "End Time", "Plays", "Channel Name", "Type", "Play Kind",
        "Track ID", "Title", "Album / Folder", "Confidence", "Score",
        "Coverage (HH:MM:SS)", "Query length (HH:MM:SS)",
        "Track match start (HH:MM:SS)", "Track match end (HH:MM:SS)",
        "Match duration (HH:MM:SS)",
        "Message",
        "EPG Channel", "EPG Program", "EPG Timing", "EPG Description",
        "EPG Genre", "EPG Start Date", "EPG Start Time", "EPG End Date", "EPG End Time",
    };

    public static byte[] Build(IReadOnlyList<FingerprintExportRow> rows, TrackMetadataService trackMeta)
    {
        // Read once and passed to every row, so the header count and cell count stay equal.
        var metaHeaders = trackMeta.MetadataHeaders;
        var headers = BaseHeaders.ToList();
        foreach (var h in metaHeaders)
            headers.Add($"Meta: {h}");
        headers.Add("Source File");
        headers.Add("Scan Timestamp");

        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Fingerprints");
        for (var i = 0; i < headers.Count; i++)
            ws.Cell(1, i + 1).Value = headers[i];
        var headerRange = ws.Range(1, 1, 1, headers.Count);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1E40AF");
        headerRange.Style.Font.FontColor = XLColor.White;

        // Row 1 holds the headers, so data starts at row 2 (ClosedXML rows and columns are
        // 1-based).
        var row = 2;
        foreach (var r in rows)
        {
            var cells = BuildRowCells(r, trackMeta, metaHeaders);
            for (var i = 0; i < cells.Count; i++)
                ws.Cell(row, i + 1).Value = cells[i];
            row++;
        }

        // Column sizing runs after all cells are written so it measures the data as well as the
        // headers.
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(1);

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    private static string FingerprintDisplayType(string? status)
    {
        // Matching trims and ignores case, so " Failed " shows as "ERROR"; any other value goes to
        // the shared helper unchanged.
        return (status ?? "").Trim().ToLowerInvariant() switch
        {
            "added" => "ADDED",
            "skipped" => "SKIPPED",
            "failed" => "ERROR",
            _ => AirplayExportHelpers.DisplayType(status),
        };
    }

    private static List<string> BuildRowCells(
        FingerprintExportRow r,
        TrackMetadataService trackMeta,
        IReadOnlyList<string> metaHeaders)
    {
        var type = FingerprintDisplayType(r.Status);
        var isFpAdd = string.Equals(r.Status, "added", StringComparison.OrdinalIgnoreCase);
        var trackId = r.TrackId ?? string.Empty;
        var title = r.Title ?? string.Empty;
        // A blank artist falls back to the folder derived from the track ID.
        var artist = !string.IsNullOrWhiteSpace(r.Artist) ? r.Artist : AirplayExportHelpers.FolderOf(trackId);
        // A missing timestamp becomes the current UTC time in round-trip format, and that same
        // string fills both the Date/Time cells and the Scan Timestamp column.
        var timestamp = r.TimestampIso ?? DateTime.UtcNow.ToString("o");
        var (date, time) = AirplayExportHelpers.ToLocalDateTime(timestamp);
        var row = new List<string>
        {
            date, time,
            string.Empty, string.Empty, string.Empty,
            string.Empty,
            type,
            string.Empty,
            trackId, title,
            artist,
            string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty,
            r.Error ?? string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
        };

        if (metaHeaders.Count > 0 && isFpAdd)
        {
            var folder = TrackMetadataService.AlbumFolderFromTrackId(trackId);
            // Matching prefers the album folder from the track ID and falls back to the artist
            // value.
            if (string.IsNullOrEmpty(folder))
                folder = artist;
            var m = trackMeta.MatchForExport(title, trackId, folder, r.Artist);
            foreach (var h in metaHeaders)
                row.Add(m.TryGetValue(h, out var v) ? v ?? string.Empty : string.Empty);
        }
        else if (metaHeaders.Count > 0)
        {
            // Other rows get one blank per metadata header, keeping Source File and Scan Timestamp
            // under their headers.
            for (var i = 0; i < metaHeaders.Count; i++)
                row.Add(string.Empty);
        }

        row.Add(r.File ?? string.Empty);
        row.Add(timestamp);
        return row;
    }
}
