/*
 * Keeps an in-memory copy of a spreadsheet catalogue and saves it as one fixed file in the data
 * folder. The constructor reloads that file if present and only logs when it cannot be read,
 * leaving the catalogue empty. Load builds fresh header and row lists and swaps both references
 * under one lock. Readers copy the references under that lock and then work unlocked, which holds
 * because a list is not modified after the swap.
 */
using ClosedXML.Excel;

namespace RensaVel.Server;

/// <summary>
/// The metadata catalogue: an uploaded .xlsx whose first sheet's header row names the columns. Kept in the data
/// folder and loaded again at start; exports look a track's row up by "Track ID", else by "Title".
/// </summary>
public sealed class TrackMetadataService
{
    private readonly string catalogueFile;
    private readonly object gate = new();
    private IReadOnlyList<string> headers = Array.Empty<string>();
    /// <summary>
    /// Each row maps every header (case-insensitively) to its cell text, so lookups by header name
    /// ignore case.
    /// </summary>
    private List<Dictionary<string, string>> rows = new();

    public TrackMetadataService(IConfiguration config, ILogger<TrackMetadataService> logger)
    {
        var dataRel = config["Storage:DataDirectory"] ?? "data";
        var dataDir = Path.IsPathRooted(dataRel) ? dataRel : Path.Combine(AppContext.BaseDirectory, dataRel);
        Directory.CreateDirectory(dataDir);
        catalogueFile = Path.Combine(dataDir, "track-metadata.xlsx");
        if (!File.Exists(catalogueFile))
            return;
        try
        {
            using var fs = File.OpenRead(catalogueFile);
            Load(fs);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not load the metadata catalogue {File}", catalogueFile);
        }
    }

    public IReadOnlyList<string> MetadataHeaders
    {
        get { lock (gate) return headers; }
    }

    public int RowCount
    {
        get { lock (gate) return rows.Count; }
    }

    /// <summary>Replace the catalogue with an uploaded workbook (throws when it can't be read).</summary>
    public void ReplaceFromUpload(Stream xlsx)
    {
        // The upload is buffered because it is read twice, once to parse and once to save, and the
        // incoming stream may not be seekable.
        using var ms = new MemoryStream();
        xlsx.CopyTo(ms);
        ms.Position = 0;
        // Load throws before the file is written, so an unreadable upload leaves both the memory
        // copy and the saved file as they were.
        Load(ms);
        File.WriteAllBytes(catalogueFile, ms.ToArray());
    }

    private void Load(Stream xlsx)
    {
        using var wb = new XLWorkbook(xlsx);
        var ws = wb.Worksheet(1);
        // The header is the first used row, which need not be row 1.
        var headerRow = ws.FirstRowUsed();
        var newHeaders = new List<string>();
        var columns = new List<int>();
        if (headerRow != null)
        {
            foreach (var cell in headerRow.CellsUsed())
            {
                var h = cell.GetString().Trim();
                // Blank headers and case-insensitive repeats are skipped, so the first occurrence
                // wins: with "Title" in column B and "title" in E, only B is read.
                if (h.Length == 0 || newHeaders.Contains(h, StringComparer.OrdinalIgnoreCase))
                    continue;
                newHeaders.Add(h);
                // columns stays parallel to newHeaders, giving the sheet column for each header
                // index.
                columns.Add(cell.Address.ColumnNumber);
            }
        }

        var newRows = new List<Dictionary<string, string>>();
        // Only rows below the header are read, and none when the sheet is empty. A used row whose
        // values all lie in skipped columns still adds an all-empty entry.
        foreach (var row in ws.RowsUsed().Where(r => headerRow != null && r.RowNumber() > headerRow.RowNumber()))
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < newHeaders.Count; i++)
                values[newHeaders[i]] = row.Cell(columns[i]).GetFormattedString().Trim();
            newRows.Add(values);
        }

        lock (gate)
        {
            headers = newHeaders;
            rows = newRows;
        }
    }

    /// <summary>The catalogue row for a track as header → value; empty when none matches.</summary>
    public IReadOnlyDictionary<string, string> MatchForExport(string? title, string? trackId, string? folder, string? artist)
    {
        List<Dictionary<string, string>> snapshot;
        IReadOnlyList<string> cols;
        lock (gate)
        {
            snapshot = rows;
            cols = headers;
        }

        // A blank catalogue value never matches, even against a blank track value; both sides are
        // trimmed and compared ignoring case.
        static bool Same(string? a, string? b) =>
            !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        static string? Get(Dictionary<string, string> row, string col) => row.TryGetValue(col, out var v) ? v : null;

        // When a Track ID column exists, only the id is used: a track with a matching title but an
        // unmatched id gets an empty result.
        if (cols.Contains("Track ID", StringComparer.OrdinalIgnoreCase))
            return snapshot.FirstOrDefault(r => Same(Get(r, "Track ID"), trackId)) ?? new Dictionary<string, string>();

        // Album or Folder matching the folder scores 1 and a matching Artist scores 1. Among two
        // "Intro" rows, the one whose Artist matches (1 against 0) is returned. OrderByDescending
        // is stable, so the earlier row wins a tie.
        return snapshot
            .Where(r => Same(Get(r, "Title"), title))
            .OrderByDescending(r => (Same(Get(r, "Album"), folder) || Same(Get(r, "Folder"), folder) ? 1 : 0)
                                    + (Same(Get(r, "Artist"), artist) ? 1 : 0))
            .FirstOrDefault() ?? new Dictionary<string, string>();
    }

    /// <summary>Parent folder name of a path-like track id (<c>prefix/Album/Song.mp3</c> → <c>Album</c>).</summary>
    public static string AlbumFolderFromTrackId(string? trackId)
    {
        // Both slash kinds separate parts and empty parts are dropped: "x\\Album//a.mp3" gives [x,
        // Album, a.mp3] and so "Album", while an id with one part gives an empty string.
        var parts = (trackId ?? string.Empty).Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[^2] : string.Empty;
    }
}
