/*
 * Builds and runs the web server. It registers singleton services and a watchdog, runs startup
 * housekeeping and puts a LAN access gate in front of every request. It then maps the HTTP API for
 * libraries and fingerprinting, identification with its offline quota, streams, monitoring,
 * recording, EPG lookup, LAN accounts and help. Many endpoints first call Denied with a permission
 * and return an empty result when it refuses. Folder fingerprinting and folder identification
 * start as background tasks, reply at once with the job status, and report progress as server-sent
 * events written by WriteSseAsync.
 */
using System.Text.Json;
using System.Threading.Channels;
using RensaVel.Server;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
services.AddSingleton<FingerprintStore>();
services.AddSingleton<MonitorRepository>();
services.AddSingleton<OfflineResultsRepository>();
services.AddSingleton<OfflineIdentifyUsageService>();
services.AddSingleton<LicenseService>();
services.AddSingleton<FingerprintJobManager>();
services.AddSingleton<IdentifyJobManager>();
services.AddSingleton<TrackMetadataService>();
services.AddSingleton<JioTvService>();
services.AddHttpClient();
services.AddSingleton<JioTvEpgService>();
services.AddSingleton<ChildProcessReaper>();
services.AddSingleton<RecordingDirectorySettings>();
services.AddSingleton<RecordingService>();
services.AddSingleton<StreamMonitorService>();
services.AddSingleton<LanUserRepository>();
services.AddSingleton<LanAccessService>();
services.AddHostedService<StreamWatchdog>();

var app = builder.Build();
var config = app.Configuration;
// Shared temporary folder for every upload; SaveUploadAsync creates it on demand and callers
// delete the files it hands back.
var uploadDir = Path.Combine(Path.GetTempPath(), "rensavel-uploads");

// Runs synchronously before the server starts listening, so requests only ever see migrated
// recording folders.
app.Services.GetRequiredService<RecordingService>().MigrateAllLegacyRecordingFolders();
// Fire-and-forget, so startup does not wait for the EPG channel list to load.
_ = app.Services.GetRequiredService<JioTvEpgService>().WarmChannelsCacheAsync();

// Runs before every endpoint, including the help and status routes. A request that IsLanAllowed
// rejects gets a bodiless 403, and next() is never called.
app.Use(async (ctx, next) =>
{
    if (!ctx.RequestServices.GetRequiredService<LanAccessService>().IsLanAllowed(ctx))
    {
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    await next();
});

// ---------------------------------------------------------------- library and fingerprinting

app.MapGet("/api/info", (FingerprintStore store) =>
{
    // Passing null asks for counts without naming a library.
    var (tracks, subFingerprints) = store.GetLibraryCounts(null);
    return new
    {
        libraries = store.ListLibraries(), active = store.ActiveLibrary, tracks, subFingerprints,
        isReady = store.IsReady, indexLoadStage = store.IndexLoadStage,
        indexLoadDone = store.IndexLoadDone, indexLoadTotal = store.IndexLoadTotal
    };
});

// BadLibraryNameIs400 turns an ArgumentException from the store, such as a name that is not a
// plain folder name, into a 400 reply.
app.MapPut("/api/libraries/active", (HttpContext ctx, LibraryRequest body, FingerprintStore store) =>
{
    // When Denied returns true the handler returns Results.Empty, which writes no body or status
    // of its own.
    if (Denied(ctx, "manage:library")) return Results.Empty;
    if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "Library name required." });
    store.SetActiveLibrary(body.Name);
    return Results.Ok(new { active = store.ActiveLibrary });
}).AddEndpointFilter(BadLibraryNameIs400);

app.MapGet("/api/library/tracks", (string? library, FingerprintStore store) =>
    store.ListTracks(library).Select(t => new { t.Id, t.Title, t.Artist })).AddEndpointFilter(BadLibraryNameIs400);

app.MapDelete("/api/library/tracks", (HttpContext ctx, string? library, string id, FingerprintStore store) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    return store.DeleteTrack(library, id) ? Results.Ok(new { deleted = id }) : Results.NotFound();
}).AddEndpointFilter(BadLibraryNameIs400);

// Each uploaded file is handled on its own: one failure adds a "failed" entry to the list and does
// not stop the rest.
app.MapPost("/api/fingerprint/upload", async (HttpContext ctx, FingerprintStore store) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files.Count == 0) return Results.BadRequest(new { error = "No files uploaded." });
    // Only the form value "true", in any letter case, turns overwrite on; a missing or other value
    // leaves it off.
    var overwrite = string.Equals(form["overwrite"], "true", StringComparison.OrdinalIgnoreCase);
    var results = new List<object>();
    foreach (var file in form.Files)
    {
        var name = Path.GetFileName(file.FileName);
        var (path, error, temp) = await SaveUploadAsync(file, uploadDir);
        try
        {
            // The title comes from the upload's file name without its extension, and the artist is
            // empty; e.g. "Song A.mp3" becomes title "Song A".
            var status = path is null
                ? "failed"
                : await store.FingerprintFileAsync(path, name, Path.GetFileNameWithoutExtension(name), string.Empty, overwrite);
            results.Add(new { file = name, status, error });
        }
        catch (Exception ex)
        {
            results.Add(new { file = name, status = "failed", error = ex.Message });
        }
        finally
        {
            // Deletes the saved upload and any rewritten WAV whether fingerprinting succeeded or
            // threw.
            temp.ForEach(f => File.Delete(f));
        }
    }
    return Results.Ok(results);
});

app.MapPost("/api/fingerprint/jobs", (HttpContext ctx, FingerprintJobRequest req, FingerprintJobManager jobs, FingerprintStore store) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    if (string.IsNullOrWhiteSpace(req.Root) || !Directory.Exists(req.Root))
        return Results.BadRequest(new { error = $"Folder not found: {req.Root}" });
    // The file list is built before the job starts, so the job's total count is fixed at start
    // time.
    var files = FindMediaFiles(req.Root, req.Extensions);
    var options = new FingerprintJobOptions
    {
        Extensions = req.Extensions ?? Array.Empty<string>(), Overwrite = req.Overwrite, IdPrefix = req.IdPrefix,
        ChunkSeconds = req.ChunkSeconds ?? 0, OverlapSeconds = req.OverlapSeconds ?? 0, Concurrency = req.Concurrency ?? 1
    };
    FingerprintJob job;
    try { job = jobs.StartNewJob(req.Root, files.Count, options); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    // Not awaited: the response returns right away while the worker processes the files in the
    // background.
    _ = Task.Run(() => FingerprintFolderWorker.RunAsync(job, files, store));
    return Results.Ok(job.ToStatusDto());
});

app.MapGet("/api/fingerprint/jobs/current", (FingerprintJobManager jobs) =>
    jobs.Current is { } job ? Results.Ok(job.ToStatusDto()) : Results.NoContent());

// Any job that GetJob still knows can be streamed, not only the current one.
app.MapGet("/api/fingerprint/jobs/{id}/events", async (HttpContext ctx, string id, FingerprintJobManager jobs) =>
{
    if (jobs.GetJob(id) is not { } job) { ctx.Response.StatusCode = 404; return; }
    await WriteSseAsync(ctx, job.Subscribe(), e => (e.Event, e.Payload));
});

app.MapPost("/api/fingerprint/jobs/{id}/cancel", (HttpContext ctx, string id, FingerprintJobManager jobs) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    if (jobs.GetJob(id) is not { } job) return Results.NotFound();
    job.Cancel();
    return Results.Ok(job.ToStatusDto());
});

app.MapGet("/api/fingerprint/jobs/{id}/export.xlsx", (string id, FingerprintJobManager jobs, TrackMetadataService meta) =>
{
    if (jobs.GetJob(id) is not { } job) return Results.NotFound();
    var rows = new List<FingerprintExportRow>();
    // Takes only the events that can be read at once, without waiting; non-"item" events and other
    // payload types are skipped.
    var events = job.Subscribe();
    while (events.TryRead(out var e))
    {
        if (e.Event == "item" && e.Payload is FingerprintExportRow row) rows.Add(row);
    }
    return Results.File(FingerprintXlsxExport.Build(rows, meta),
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"fingerprint-{id}.xlsx");
});

app.MapPost("/api/metadata", async (HttpContext ctx, TrackMetadataService meta) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files.Count == 0) return Results.BadRequest(new { error = "No .xlsx uploaded." });
    try
    {
        // Only the first uploaded file is read. Any exception while opening or parsing it becomes
        // a 400 with the exception text.
        await using var stream = form.Files[0].OpenReadStream();
        meta.ReplaceFromUpload(stream);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = "Not a readable .xlsx: " + ex.Message });
    }
    return Results.Ok(new { headers = meta.MetadataHeaders, rows = meta.RowCount });
});

app.MapGet("/api/metadata", (TrackMetadataService meta) => new { headers = meta.MetadataHeaders, rows = meta.RowCount });

// ---------------------------------------------------------------- identify and offline results

app.MapPost("/api/identify", async (HttpContext ctx, FingerprintStore store, LicenseService lic, OfflineIdentifyUsageService usage) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files.Count == 0) return Results.BadRequest(new { error = "No file uploaded." });
    var (path, error, temp) = await SaveUploadAsync(form.Files[0], uploadDir);
    try
    {
        if (path is null) return Results.BadRequest(new { error });
        // The duration is measured before identifying, so the quota check covers this file too;
        // WouldExceed refuses when adding these seconds would pass the licensed hours.
        var seconds = store.TryGetMediaDurationSeconds(path);
        if (usage.WouldExceed(lic.LicenseKey, lic.MaxOfflineHours, seconds))
            return QuotaExceeded(lic, usage);
        // Missing, unparsable or non-positive vote counts fall back to
        // MonitorDefaults.DefaultThresholdVotes.
        var votes = int.TryParse(form["thresholdVotes"], out var v) && v > 0 ? v : MonitorDefaults.DefaultThresholdVotes;
        // Parsed with the invariant culture, so "0.5" reads the same on any server locale; an
        // unparsable value becomes 0, which keeps every match.
        var minConfidence = double.TryParse(form["minConfidence"], System.Globalization.CultureInfo.InvariantCulture, out var mc) ? mc : 0;
        // topN defaults to 5 when it is missing or not positive.
        var topN = int.TryParse(form["topN"], out var n) && n > 0 ? n : 5;
        var result = await store.IdentifyInLibraryAsync(form["library"].FirstOrDefault(), path, votes);
        // Usage is recorded only after identification returns, so a throwing identify adds no
        // seconds to the quota.
        usage.AddProcessedSeconds(lic.LicenseKey, seconds);
        return Results.Ok(new
        {
            durationSeconds = seconds,
            matches = result.Matches.Where(m => m.Confidence >= minConfidence).Take(topN)
        });
    }
    finally
    {
        temp.ForEach(f => File.Delete(f));
    }
}).AddEndpointFilter(BadLibraryNameIs400);

app.MapPost("/api/identify/folder", (HttpContext ctx, FolderIdentifyRequest req, IdentifyJobManager jobs, FingerprintStore store,
    OfflineResultsRepository offline, LicenseService lic, OfflineIdentifyUsageService usage) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    if (string.IsNullOrWhiteSpace(req.Folder) || !Directory.Exists(req.Folder))
        return Results.BadRequest(new { error = $"Folder not found: {req.Folder}" });
    // Per-file durations are not known yet, so this check only refuses a folder job once the used
    // hours have already reached the limit.
    if (usage.IsAtOrOverLimit(lic.LicenseKey, lic.MaxOfflineHours))
        return QuotaExceeded(lic, usage);
    var files = FindMediaFiles(req.Folder, req.Extensions);
    var options = new IdentifyJobOptions
    {
        LibraryName = req.LibraryName, TopN = req.TopN, MinConfidence = req.MinConfidence, ThresholdVotes = req.ThresholdVotes,
        Concurrency = req.Concurrency, ChunkSeconds = req.ChunkSeconds, OverlapSeconds = req.OverlapSeconds,
        Extensions = req.Extensions ?? Array.Empty<string>()
    };
    IdentifyJob job;
    try { job = jobs.StartNewJob(req.Folder, files.Count, options); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
    // Not awaited; the worker receives the usage service, so it can record usage as files are
    // processed.
    _ = Task.Run(() => IdentifyFolderWorker.RunAsync(job, files, req.Folder, req, store, offline, lic, usage));
    return Results.Ok(job.ToStatusDto());
});

app.MapGet("/api/identify/jobs/current", (IdentifyJobManager jobs) =>
    jobs.Current is { } job ? Results.Ok(job.ToStatusDto()) : Results.NoContent());

app.MapGet("/api/identify/jobs/{id}/events", async (HttpContext ctx, string id, IdentifyJobManager jobs) =>
{
    // Unlike fingerprint jobs, only the current identify job can be streamed or cancelled; any
    // other id returns 404.
    if (jobs.Current is not { } job || job.Id != id) { ctx.Response.StatusCode = 404; return; }
    await WriteSseAsync(ctx, job.Subscribe(), e => (e.Event, e.Payload));
});

app.MapPost("/api/identify/jobs/{id}/cancel", (HttpContext ctx, string id, IdentifyJobManager jobs) =>
{
    if (Denied(ctx, "manage:library")) return Results.Empty;
    if (jobs.Current is not { } job || job.Id != id) return Results.NotFound();
    job.Cancel();
    return Results.Ok(job.ToStatusDto());
});

app.MapGet("/api/offline/usage", (LicenseService lic, OfflineIdentifyUsageService usage) =>
    new { usedHours = usage.GetUsedHours(lic.LicenseKey), maxHours = lic.MaxOfflineHours });

app.MapGet("/api/offline/roots", (OfflineResultsRepository offline) => offline.ListScanRoots());

app.MapGet("/api/offline/results", (string root, OfflineResultsRepository offline) => offline.QueryByScanRoot(root));

app.MapGet("/api/offline/mapping", (DateTime from, DateTime to, string? root, string? type, OfflineResultsRepository offline) =>
    offline.QueryForMapping(Utc(from)!.Value, Utc(to)!.Value, root, type));

app.MapPut("/api/offline/{id:long}/play-details", (HttpContext ctx, long id, PlayDetailsRequest body,
    OfflineResultsRepository offline, LanAccessService lan) =>
{
    // Checks a single permission through LanAccessService instead of Denied, returning an explicit
    // 403.
    if (!lan.HasPermission(ctx, "write:playkind")) return Results.StatusCode(StatusCodes.Status403Forbidden);
    var by = lan.ResolvePlayKindAttribution(ctx, body.ClientLabel);
    // Both update flags default to true when omitted; a count of 0 updated rows is reported as
    // 404.
    var updated = offline.UpdatePlayDetails(id, body.PlayKind, body.EpgProgram, by, body.UpdatePlayKind ?? true, body.UpdateEpg ?? true);
    return updated == 0 ? Results.NotFound() : Results.Ok(offline.GetById(id));
});

app.MapGet("/api/offline/{id:long}/play", (long id, double? start, double? duration, OfflineResultsRepository offline, ILoggerFactory lf) =>
    OfflineMediaEndpoints.PlayOrClipAsync(id, start, duration, false, offline, config, lf));

app.MapGet("/api/offline/{id:long}/clip", (long id, double? start, double? duration, string? format, OfflineResultsRepository offline,
    ILoggerFactory lf) =>
    OfflineMediaEndpoints.PlayOrClipAsync(id, start, duration, true, offline, config, lf, format));

app.MapGet("/api/report", (string? source, DateTime? from, DateTime? to, string? stream, string? root, int? tzOffsetMinutes,
    OfflineResultsRepository offline, MonitorRepository repo) =>
{
    // source "offline", in any letter case, converts offline results into monitor log entries so
    // one report builder serves both kinds of data; any other value reads the monitor log filtered
    // by stream.
    IReadOnlyList<MonitorLogEntry> rows = string.Equals(source, "offline", StringComparison.OrdinalIgnoreCase)
        ? offline.QueryForReport(Utc(from), Utc(to), root).Select(OfflineReportBuilder.ToMonitorLogEntry).ToList()
        : repo.QueryLog(Utc(from), Utc(to), stream);
    // A missing time zone offset means minutes east of UTC are taken as 0.
    return OfflineReportBuilder.BuildReport(rows, tzOffsetMinutes ?? 0);
});

// ---------------------------------------------------------------- streams, monitor, recording

app.MapGet("/api/streams", (MonitorRepository repo, RecordingService rec) =>
    repo.ListStreams().Select(s => new { stream = s, recordingPath = rec.ResolveEffectivePathForStream(s) }));

app.MapPost("/api/streams", (HttpContext ctx, StreamEntry body, MonitorRepository repo, IServiceScopeFactory scopes, ILoggerFactory lf) =>
    SaveStream(ctx, body, isNew: true, repo, scopes, lf));

app.MapPut("/api/streams/{id}", (HttpContext ctx, string id, StreamEntry body, MonitorRepository repo, IServiceScopeFactory scopes,
    ILoggerFactory lf) =>
{
    // The route id overrides any id sent in the body.
    body.Id = id;
    return SaveStream(ctx, body, isNew: false, repo, scopes, lf);
});

app.MapDelete("/api/streams/{id}", async (HttpContext ctx, string id, MonitorRepository repo, StreamMonitorService mon, RecordingService rec) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    if (repo.GetStream(id) is null) return Results.NotFound();
    // Monitoring and recording are both stopped before the entry is deleted.
    await mon.StopAsync(id);
    await rec.StopAsync(id);
    repo.DeleteStream(id);
    return Results.Ok(new { deleted = id });
});

app.MapGet("/api/monitor/status", (MonitorRepository repo, StreamMonitorService mon) =>
    mon.GetStatusesForAllStreams(repo.ListStreams()).ToList());

app.MapPost("/api/monitor/{id}/start", async (HttpContext ctx, string id, MonitorRepository repo, StreamMonitorService mon) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    if (repo.GetStream(id) is not { } stream) return Results.NotFound();
    // A stream without valid monitor settings cannot start; the caller must save it with a minimum
    // confidence first.
    if (!stream.TryGetMonitorSettings(out var interval, out var capture, out var minConf, out var votes))
        return Results.BadRequest(new { error = "Save the stream with Min confidence before starting its monitor." });
    return Results.Ok(await mon.StartAsync(stream, interval, capture, minConf, votes));
});

app.MapPost("/api/monitor/{id}/stop", async (HttpContext ctx, string id, StreamMonitorService mon) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    return Results.Ok(new { stopped = await mon.StopAsync(id) });
});

app.MapPost("/api/monitor/start-all", async (HttpContext ctx, MonitorRepository repo, StreamMonitorService mon) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    var started = 0;
    // Streams without valid monitor settings are skipped silently, and the reply counts only the
    // monitors actually started.
    foreach (var s in repo.ListStreams())
    {
        if (!s.TryGetMonitorSettings(out var interval, out var capture, out var minConf, out var votes)) continue;
        await mon.StartAsync(s, interval, capture, minConf, votes);
        started++;
    }
    return Results.Ok(new { started });
});

app.MapPost("/api/monitor/stop-all", async (HttpContext ctx, StreamMonitorService mon) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    await mon.StopAllAsync();
    return Results.Ok(new { stopped = true });
});

app.MapGet("/api/monitor/live", async (HttpContext ctx, StreamMonitorService mon) =>
{
    // A fresh id per connection gives each SSE client its own subscription, and finally releases
    // it even when the client disconnects.
    var id = Guid.NewGuid();
    try { await WriteSseAsync(ctx, mon.Subscribe(id), e => ("log", e)); }
    finally { mon.Unsubscribe(id); }
});

app.MapGet("/api/monitor/log", (DateTime? from, DateTime? to, string? stream, MonitorRepository repo) =>
    ComplianceGridGapFill.Fill(repo.QueryLog(Utc(from), Utc(to), stream), Utc(from), Utc(to), repo, stream));

app.MapGet("/api/recording/status", (RecordingService rec) => rec.GetStatuses().ToList());

app.MapPost("/api/recording/{id}/start", async (HttpContext ctx, string id, int? segmentSeconds, MonitorRepository repo, RecordingService rec) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    if (repo.GetStream(id) is not { } stream) return Results.NotFound();
    // Segments default to 3600 seconds, one hour per file.
    return Results.Ok(await rec.StartAsync(stream, segmentSeconds ?? 3600));
});

app.MapPost("/api/recording/{id}/stop", async (HttpContext ctx, string id, RecordingService rec) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    return Results.Ok(new { stopped = await rec.StopAsync(id) });
});

app.MapPost("/api/recording/clear-finished", (HttpContext ctx, RecordingService rec) =>
    Denied(ctx, "manage:streams") ? Results.Empty : Results.Ok(new { removed = rec.ClearFinished() }));

app.MapGet("/api/recording/files", (RecordingService rec) => rec.ListFiles().ToList());

app.MapGet("/api/recording/file/{streamId}/{date}/{file}", (string streamId, string date, string file, RecordingService rec) =>
    rec.ResolveFilePath(streamId, date, file) is { } path
        ? Results.File(path, ContentTypeFor(path), enableRangeProcessing: true)
        : Results.NotFound());

app.MapDelete("/api/recording/file/{streamId}/{date}/{file}", (HttpContext ctx, string streamId, string date, string file, RecordingService rec) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    return rec.DeleteFile(streamId, date, file) ? Results.Ok(new { deleted = file }) : Results.NotFound();
});

app.MapDelete("/api/recording/files", async (HttpContext ctx, RecordingService rec) =>
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    var (deleted, freedBytes) = await rec.DeleteAllAsync();
    return Results.Ok(new { deleted, freedBytes });
});

app.MapGet("/api/recording/at", (string stream, DateTime utc, RecordingService rec) =>
    rec.FindFileForTimestamp(stream, null, Utc(utc)!.Value) is { } file ? Results.Ok(file) : Results.NotFound());

app.MapGet("/api/recording/{id}/live", (string id, RecordingService rec) =>
    rec.TryGetActiveSegmentPath(id, out var path)
        ? Results.File(path, ContentTypeFor(path), enableRangeProcessing: true)
        : Results.NotFound());

app.MapGet("/api/recording/directory", (RecordingService rec) => rec.GetDirectoryInfo());

app.MapPut("/api/recording/directory", (HttpContext ctx, DirectoryRequest body, RecordingService rec) =>
{
    if (Denied(ctx, "manage:settings")) return Results.Empty;
    var (ok, message, effective, error) = rec.TrySetDefaultDirectory(body.Directory);
    return ok ? Results.Ok(new { message, effective }) : Results.BadRequest(new { error, effective });
});

app.MapGet("/api/epg", async (string url, DateTime? at, JioTvEpgService epg, CancellationToken ct) =>
    await epg.GetCurrentProgramAsync(url, Utc(at) ?? DateTime.UtcNow, ct) is { } program ? Results.Ok(program) : Results.NotFound());

// ---------------------------------------------------------------- LAN and help

app.MapPost("/api/lan/login", (HttpContext ctx, LoginRequest body, LanAccessService lan) =>
{
    // A false result or a null session both give a 401 with a JSON error.
    if (!lan.TryAuthenticate(body.Username, body.Password, out var session) || session is null)
        return Results.Json(new { error = "Wrong username or password." }, statusCode: StatusCodes.Status401Unauthorized);
    // The cookie is issued before the audit entry is written and the session is returned.
    lan.IssueSessionCookie(ctx, session);
    lan.AppendAudit(ctx, "login", session.Username);
    return Results.Ok(session);
});

app.MapPost("/api/lan/logout", (HttpContext ctx, LanAccessService lan) =>
{
    lan.ClearCookie(ctx);
    return Results.Ok();
});

app.MapGet("/api/lan/session", (HttpContext ctx, LanAccessService lan) =>
    new { session = lan.GetSession(ctx), isAdmin = lan.IsAdmin(ctx), allowedTabs = lan.AllowedTabsFor(ctx) });

app.MapGet("/api/lan/settings", (HttpContext ctx, LanAccessService lan) =>
    Denied(ctx, "manage:settings")
        ? Results.Empty
        : Results.Ok(new
        {
            enabled = lan.LanEnabled, username = lan.Username, publicTabs = lan.PublicTabs,
            hostAddresses = lan.GetHostLanAddresses(), lanListening = LanAccessService.IsLanListeningEnabled(config)
        }));

app.MapPut("/api/lan/settings", (HttpContext ctx, LanSettingsRequest body, LanAccessService lan) =>
{
    if (Denied(ctx, "manage:settings")) return Results.Empty;
    // Each setting is optional; only fields present in the body change.
    if (body.Enabled is { } enabled) lan.SetLanEnabled(enabled);
    if (body.PublicTabs is { } tabs) lan.SetPublicTabs(tabs);
    // Credentials change only when both username and password are non-blank, so sending just one
    // leaves both as they were.
    if (!string.IsNullOrWhiteSpace(body.Username) && !string.IsNullOrWhiteSpace(body.Password))
        lan.SetCredentials(body.Username, body.Password);
    // An audit entry is appended even when the body changed nothing.
    lan.AppendAudit(ctx, "lan-settings", "lan");
    return Results.Ok(new { enabled = lan.LanEnabled, username = lan.Username, publicTabs = lan.PublicTabs });
});

app.MapPost("/api/lan/users", (HttpContext ctx, NewUserRequest body, LanUserRepository users, LanAccessService lan) =>
{
    if (Denied(ctx, "manage:settings")) return Results.Empty;
    try
    {
        var user = users.CreateUser(body.Username, body.Password, body.Role, body.DisplayName);
        lan.AppendAudit(ctx, "create-user", body.Username);
        return Results.Ok(new { user.Id, user.Username, user.DisplayName, user.Role });
    }
    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapGet("/api/help/ask", (string? q) => HelpAssistantService.Answer(q));
app.MapGet("/api/help/catalog", (string? tab, string? kind) => HelpAssistantService.GetCatalog(tab, kind));
app.MapGet("/api/help/suggestions", () => HelpAssistantService.SuggestedQuestions);

// Blocks until the host shuts down. The static local functions below are still in scope for the
// handlers above, because top-level statements allow that.
app.Run();

// ---------------------------------------------------------------- helpers

static bool Denied(HttpContext ctx, string permission) =>
    ctx.RequestServices.GetRequiredService<LanAccessService>().RequirePermissionOr403(ctx, permission);

// FingerprintStore refuses a library name that is no plain folder name (ArgumentException): the caller's mistake.
static async ValueTask<object?> BadLibraryNameIs400(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
{
    // Exception subtypes such as ArgumentNullException derive from ArgumentException, so they
    // become 400 as well; all other exceptions pass through.
    try { return await next(ctx); }
    catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
}

// The "code" field lets clients tell a quota refusal apart from a permission 403. Hours use
// "0.##", e.g. 12.5 used of 20 prints "12.5 / 20".
static IResult QuotaExceeded(LicenseService lic, OfflineIdentifyUsageService usage) => Results.Json(new
{
    code = "offline_identify_quota_exceeded",
    error = $"Offline identification quota reached ({usage.GetUsedHours(lic.LicenseKey):0.##} / {lic.MaxOfflineHours:0.##} hours)."
}, statusCode: StatusCodes.Status403Forbidden);

// Local times convert to UTC. Unspecified or UTC values keep their clock reading and are marked
// UTC, e.g. an unspecified 10:00 stays 10:00 UTC. Null stays null.
static DateTime? Utc(DateTime? value) =>
    value is { Kind: DateTimeKind.Local } local ? local.ToUniversalTime() : value is { } v ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : null;

// The extension is lowercased first, so ".MP3" maps to audio/mpeg; any other type is served as a
// generic binary stream.
static string ContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
{
    ".mp3" => "audio/mpeg",
    ".wav" => "audio/wav",
    ".mp4" => "video/mp4",
    _ => "application/octet-stream"
};

static List<string> FindMediaFiles(string root, string[]? extensions)
{
    // An empty or null list uses the default set. Each entry is trimmed, a leading dot is removed,
    // it is lowercased and one dot is put back, so " MP3", ".mp3" and "mp3" all become ".mp3".
    var wanted = (extensions is { Length: > 0 } ? extensions : new[] { "wav", "mp3", "flac", "m4a", "aac", "ogg", "mp4", "mkv", "ts" })
        .Select(e => "." + e.Trim().TrimStart('.').ToLowerInvariant())
        .ToHashSet();
    // Searches every subfolder and sorts by ordinal path, so repeated scans of the same tree list
    // files in the same order.
    return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(f => wanted.Contains(Path.GetExtension(f).ToLowerInvariant()))
        .OrderBy(f => f, StringComparer.Ordinal)
        .ToList();
}

// Saves an upload to a temp file; a .wav goes through WavSanitizer, whose refusal comes back as the error.
static async Task<(string? Path, string? Error, List<string> Temp)> SaveUploadAsync(IFormFile file, string dir)
{
    Directory.CreateDirectory(dir);
    var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
    // A random name avoids clashes between uploads in the shared folder; the original extension is
    // kept because the WAV check depends on it.
    var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);
    await using (var fs = File.Create(path))
        await file.CopyToAsync(fs);
    // The raw upload is always in the list, so the caller deletes it even when sanitizing fails.
    var temp = new List<string> { path };
    if (ext != ".wav")
        return (path, null, temp);
    try
    {
        var canonical = WavSanitizer.EnsureCanonicalPcm(path, dir, out var reason, out var rewritten);
        // A rewritten copy is added to the list so the caller deletes it too.
        if (rewritten != null)
            temp.Add(rewritten);
        return (canonical, reason, temp);
    }
    catch (Exception ex) when (ex is IOException or FormatException or InvalidDataException)
    {
        // On these errors the path is null, which callers treat as a failed upload, and the
        // message becomes the error.
        return (null, ex.Message, temp);
    }
}

static async Task WriteSseAsync<T>(HttpContext ctx, ChannelReader<T> reader, Func<T, (string Event, object Payload)> map)
{
    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
    try
    {
        // The loop ends normally when the writer completes the channel, and ends on cancellation
        // when the client disconnects.
        await foreach (var item in reader.ReadAllAsync(ctx.RequestAborted))
        {
            var (name, payload) = map(item);
            // Each item becomes one SSE frame of an event line, a data line with the JSON payload
            // and a blank line.
            await ctx.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(payload, SseJson.Options)}\n\n", ctx.RequestAborted);
            // Flushing after every frame makes each event reach the client at once instead of
            // waiting in a buffer.
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
        }
    }
    catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
    {
        // client left
    }
}

static IResult SaveStream(HttpContext ctx, StreamEntry body, bool isNew, MonitorRepository repo, IServiceScopeFactory scopes, ILoggerFactory lf)
{
    if (Denied(ctx, "manage:streams")) return Results.Empty;
    if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.Url))
        return Results.BadRequest(new { error = "Stream name and URL are required." });
    // An update must target an existing stream. The stored copy is kept so later code can compare
    // old and new settings.
    var before = isNew ? null : repo.GetStream(body.Id);
    if (!isNew && before is null) return Results.NotFound();
    var others = repo.ListStreams();
    // On update the stream's own id is excluded, so keeping its own URL or name is not a
    // duplicate; the URL is checked before the name.
    var duplicate = StreamDuplicateChecker.FindDuplicateByUrl(others, isNew ? null : body.Id, body.Url)
                    ?? StreamDuplicateChecker.FindDuplicateByName(others, isNew ? null : body.Id, body.Name);
    if (duplicate != null)
        return Results.Conflict(new { error = "A stream with this URL or name already exists.", existing = duplicate });
    // Any id the client sent for a new stream is cleared, and the stream's id is taken from the
    // returned saved entry.
    if (isNew) body.Id = string.Empty;
    var saved = repo.SaveStream(body);
    // A worker restart is queued only when the saved stream has valid monitor settings;
    // NeedsWorkerRestart compares the stored copy with the saved one.
    if (saved.TryGetMonitorSettings(out var interval, out var capture, out var minConf, out var votes))
        StreamWorkerCoordinator.QueueRestart(scopes, saved, interval, capture, minConf, votes, isNew,
            StreamWorkerCoordinator.NeedsWorkerRestart(before, saved), lf);
    return Results.Ok(saved);
}

internal sealed record LibraryRequest(string? Name);
internal sealed record FingerprintJobRequest(string? Root, string[]? Extensions, bool Overwrite, string? IdPrefix,
    int? ChunkSeconds, int? OverlapSeconds, int? Concurrency);
internal sealed record PlayDetailsRequest(string? PlayKind, string? EpgProgram, bool? UpdatePlayKind, bool? UpdateEpg, string? ClientLabel);
internal sealed record DirectoryRequest(string? Directory);
internal sealed record LoginRequest(string? Username, string? Password);
internal sealed record LanSettingsRequest(bool? Enabled, string[]? PublicTabs, string? Username, string? Password);
internal sealed record NewUserRequest(string Username, string Password, string Role, string? DisplayName);

internal static class SseJson
{
    /// <summary>
    /// Web defaults give camelCase property names; the one shared instance is reused for every SSE
    /// frame.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// <summary>Every 30 s: restarts dead monitor and recording workers and ensures a monitor for each configured stream.</summary>
internal sealed class StreamWatchdog(StreamMonitorService monitor, RecordingService recordings, MonitorRepository repo,
    ILogger<StreamWatchdog> logger) : BackgroundService
{
    /// <summary>
    /// The first pass runs 30 s after startup, not at once. Dead monitor and recording workers
    /// restart before missing monitors are ensured. A failed pass is logged and the loop continues;
    /// stopping the host ends the wait with a cancellation.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                monitor.RestartDeadWorkers();
                recordings.RestartDeadWorkers();
                await monitor.EnsureWorkersForStreamsAsync(repo.ListStreams());
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Watchdog pass failed");
            }
        }
    }
}
