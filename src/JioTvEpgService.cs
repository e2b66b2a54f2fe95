using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace RensaVel.Server;

public sealed class JioTvEpgService
{
    public sealed record EpgProgram(
        string? ShowName,
        string? EpisodeDescription,
        long? StartEpochMs,
        long? EndEpochMs,
        string? EpisodeNum,
        string? Genre,
        string? ChannelId
    );

    private sealed record RawProgram(
        long StartMs,
        long EndMs,
        string? ShowName,
        string? Description,
        string? Poster
    );

    private sealed record CacheEntry(
        List<RawProgram> Programs,
        DateTime FetchedUtc,
        long BoundaryMs,
        DateTime LastRefetchUtc);
    private sealed record ChannelInfo(string? Name, string? Category, string? Language);
    private sealed record ChannelsCache(Dictionary<string, ChannelInfo> Map, DateTime FetchedUtc);

    /// <summary>
    /// The lazy id stops at the first listed suffix or the end of the string. Example:
    /// "/live/143.m3u8" and "/play/143/index.m3u8" both give "143".
    /// </summary>
    private static readonly Regex ChannelIdRegex = new(
        @"/(?:live|play|catchup|stream)/(?<id>[0-9A-Za-z_-]+?)(?:\.m3u8|\.mpd|/index\.m3u8|/master\.m3u8|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CatchupLinkRegex = new(
        @"href=""/catchup/play/[^""?]+\?(?<qs>[^""]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Live-card markup, two layouts:
    //   alt="Show" … <span>7:30 AM - 9:30 AM</span> … <p class="episode-desc">Desc</p> … href="/play/X?live=true"
    //   <span>7:30 AM - 9:30 AM</span> … href="/play/X?live=true"            (no thumbnail, blank title/desc)
    private static readonly Regex LiveCardRegex = new(
        @"alt=""(?<show>[^""]*)""[\s\S]*?<h2[^>]*>[^<]*</h2>[\s\S]*?<span>\s*(?<t1>\d{1,2}:\d{2}\s*[AP]M)\s*-\s*(?<t2>\d{1,2}:\d{2}\s*[AP]M)\s*</span>[\s\S]*?<p[^>]*>(?<desc>[\s\S]*?)</p>[\s\S]*?href=""/play/[^""]*\?live=true""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The 2000-character cap keeps a time span from pairing with a live link far away in the page.
    /// </summary>
    private static readonly Regex LiveCardTimeRegex = new(
        @"<span[^>]*>\s*(?<t1>\d{1,2}:\d{2}\s*[AP]M)\s*-\s*(?<t2>\d{1,2}:\d{2}\s*[AP]M)\s*</span>[\s\S]{0,2000}?href=""/play/[^""]*\?live=true""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly HttpClient http;
    private readonly JioTvService jioTv;
    private readonly ILogger<JioTvEpgService> logger;
    private readonly string catchupPathTemplate;
    private readonly TimeSpan cacheTtl;
    // Minimum gap between two HTTP fetches for the same cached entry. The
    // boundary can be crossed by several lookups back-to-back; without this
    // guard each one would re-fetch the whole day even though the program
    // hasn't actually changed.
    private readonly TimeSpan refetchCooldown;

    // Per-cache-entry state (programs + fetched timestamp).
    private readonly ConcurrentDictionary<string, CacheEntry> cache = new();
    // Last observed JioTV rollover hour per channel. JioTV publishes its daily
    // EPG shifted relative to 00:00, and the shift differs per channel. We learn
    // the rollover hour from the first program of any response we see and use it
    // to pick the right yesterday/today URL offset on the next fetch. Defaults
    // to 07:00 for channels we haven't seen yet.
    private readonly ConcurrentDictionary<string, int> rolloverHourByChannel = new();
    // Channel directory (channel_id → name/category/language).
    private ChannelsCache? channelsCache;
    private readonly TimeSpan channelsCacheTtl = TimeSpan.FromHours(1);
    private readonly SemaphoreSlim channelsLock = new(1, 1);

    public JioTvEpgService(IHttpClientFactory httpFactory, JioTvService jioTv, IConfiguration cfg, ILogger<JioTvEpgService> logger)
    {
        this.http = httpFactory.CreateClient("jiotv-epg");
        // Bounds each EPG and directory request on this client to 5 seconds.
        this.http.Timeout = TimeSpan.FromSeconds(5);
        this.jioTv = jioTv;
        this.logger = logger;
        this.catchupPathTemplate = cfg["JioTv:CatchupPath"] ?? "/catchup/{0}?offset={1}";
        var ttlMin = int.TryParse(cfg["JioTv:EpgCacheMinutes"], out var m) ? m : 10;
        // A missing or non-numeric setting gives 10 minutes. Values below 1 are raised to 1.
        this.cacheTtl = TimeSpan.FromMinutes(Math.Max(1, ttlMin));
        // Short enough that a stale entry is refetched soon, but long enough to
        // absorb a flurry of lookups around a program boundary.
        this.refetchCooldown = TimeSpan.FromSeconds(45);
    }

    /// <summary>Best-effort extraction of the JioTV channel id from a stream URL.</summary>
    public static string? TryExtractChannelId(string? streamUrl)
    {
        if (string.IsNullOrWhiteSpace(streamUrl)) return null;
        var m = ChannelIdRegex.Match(streamUrl);
        if (!m.Success) return null;
        return m.Groups["id"].Value;
    }

    /// <summary>
    /// Returns the program airing at <paramref name="atUtc"/> for the channel
    /// the stream URL points to. Best-effort: returns null on any failure or
    /// when neither a program nor the channel name is known.
    ///
    /// Reads from a per-channel cached daily EPG. A cached entry is refetched once
    /// the next program boundary it contains has passed.
    /// </summary>
    public async Task<EpgProgram?> GetCurrentProgramAsync(string streamUrl, DateTime atUtc, CancellationToken ct)
    {
        var channelId = TryExtractChannelId(streamUrl);
        if (channelId is null) return null;

        try
        {
            var programs = await GetProgramsForDayAsync(channelId, atUtc, ct).ConfigureAwait(false);
            if (programs is { Count: > 0 })
            {
                // SpecifyKind makes atUtc count as UTC whatever its Kind is.
                var nowMs = new DateTimeOffset(DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
                RawProgram? match = null;
                foreach (var p in programs)
                {
                    // End is exclusive, so at an exact boundary the following program matches. The
                    // first match in start order wins.
                    if (nowMs >= p.StartMs && nowMs < p.EndMs) { match = p; break; }
                }

                // Gap fallback: between broadcasts no program covers `nowMs`. Stretching
                // the previous program up to the next one's start is the closest
                // approximation the data can give us.
                if (match is null)
                {
                    RawProgram? prev = null, next = null;
                    foreach (var p in programs)
                    {
                        if (p.StartMs <= nowMs)
                        {
                            // prev is the latest start at or before nowMs; next is the earliest
                            // start after it.
                            if (prev is null || p.StartMs > prev.StartMs) prev = p;
                        }
                        if (p.StartMs > nowMs)
                        {
                            if (next is null || p.StartMs < next.StartMs) next = p;
                        }
                    }
                    if (prev is not null)
                    {
                        // Example: prev 10:00-10:30, next at 11:00, now 10:45 gives 10:00-11:00.
                        // With no later program, prev keeps its own end even though now is past
                        // it.
                        var stretchedEnd = next?.StartMs ?? prev.EndMs;
                        if (stretchedEnd <= prev.StartMs) stretchedEnd = prev.EndMs;
                        match = new RawProgram(prev.StartMs, stretchedEnd, prev.ShowName, prev.Description, prev.Poster);
                    }
                    else if (next is not null)
                    {
                        // Better to show the upcoming show than nothing.
                        match = next;
                    }
                }

                if (match is not null)
                {
                    var show = match.ShowName;
                    if (string.IsNullOrWhiteSpace(show))
                    {
                        // The directory is consulted only for blank show names. This may cost an
                        // HTTP request when that cache has expired.
                        var info = await GetChannelInfoAsync(channelId, ct).ConfigureAwait(false);
                        if (info is not null && !string.IsNullOrWhiteSpace(info.Name)) show = info.Name;
                    }
                    return new EpgProgram(
                        ShowName: show,
                        EpisodeDescription: match.Description,
                        StartEpochMs: match.StartMs,
                        EndEpochMs: match.EndMs,
                        EpisodeNum: null,
                        Genre: null,
                        ChannelId: channelId);
                }
            }

            // Fallback: no EPG match — at least show the channel's own name.
            var fallback = await GetChannelInfoAsync(channelId, ct).ConfigureAwait(false);
            if (fallback is not null && !string.IsNullOrWhiteSpace(fallback.Name))
            {
                // No EPG entry → no temporal data; just the channel name.
                return new EpgProgram(
                    ShowName: fallback.Name,
                    EpisodeDescription: null,
                    StartEpochMs: null,
                    EndEpochMs: null,
                    EpisodeNum: null,
                    Genre: fallback.Category,
                    ChannelId: channelId);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation through ct, ends here and the method returns
            // null instead of throwing.
            logger.LogDebug(ex, "EPG lookup failed for channel {Channel}", channelId);
        }
        return null;
    }

    /// <summary>
    /// Returns the full program list for the channel's current day (from cache or fresh fetch).
    /// JioTV's day runs over a per-channel rollover hour rather than midnight, so before
    /// that hour the live day's file is yesterday's. The predicted day's file is tried
    /// first, then the other one if the first doesn't cover this instant.
    /// </summary>
    private async Task<List<RawProgram>?> GetProgramsForDayAsync(string channelId, DateTime atUtc, CancellationToken ct)
    {
        // Per-channel rollover hour: defaults to 07:00 but learns the actual rollover
        // from any EPG response. Hitting the right day's file on the first try saves
        // a second request.
        var nowLocalForOffset = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(atUtc, DateTimeKind.Utc), TimeZoneInfo.Local);
        // Example: with rollover 7, local 05:00 picks offset 1 (yesterday's file) and local 08:00
        // picks offset 0.
        var rollover = rolloverHourByChannel.TryGetValue(channelId, out var learned) ? learned : 7;
        // Before this channel's rollover hour, the live day's file is yesterday's.
        var offset = nowLocalForOffset.Hour < rollover ? 1 : 0;
        var nowMs = new DateTimeOffset(DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        List<RawProgram>? best = null;
        // Two attempts: the predicted offset, then the alternate (in case the rollover
        // guess was off and the right-day file doesn't actually cover this instant).
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The key combines the local date and the offset, so both day files fetched on one
            // local date are cached separately. Every key changes at local midnight.
            var dayToken = nowLocalForOffset.ToString("yyyyMMdd") + "o" + offset;
            var cacheKey = channelId + "|" + dayToken;

            List<RawProgram>? programs = null;
            if (cache.TryGetValue(cacheKey, out var entry)
                && (DateTime.UtcNow - entry.FetchedUtc) < cacheTtl
                && nowMs < entry.BoundaryMs)
            {
                programs = entry.Programs;
            }
            else
            {
                // Reaching here with an unexpired TTL means only the program boundary has passed.
                // Within the cooldown since the last refetch, the old list is served as is. Once
                // the TTL has expired, a refetch always happens.
                var stale = entry is not null && (DateTime.UtcNow - entry.FetchedUtc) < cacheTtl;
                if (stale && entry is not null && (DateTime.UtcNow - entry.LastRefetchUtc) < refetchCooldown)
                {
                    programs = entry.Programs;
                }
                else
                {
                    programs = await FetchProgramsAsync(channelId, offset, nowLocalForOffset, ct).ConfigureAwait(false);
                    if (programs is { Count: > 0 })
                    {
                        var fetchedUtc = DateTime.UtcNow;
                        // The boundary is computed from the fetch time, not from atUtc. Example:
                        // programs 10:00-10:30 and 10:30-11:00 fetched at 10:12 give a boundary of
                        // 10:30. If nothing starts or ends after the fetch, long.MaxValue is
                        // stored and only the TTL expires the entry.
                        var nextBoundaryMs = ComputeNextBoundaryMs(programs, fetchedUtc);
                        cache[cacheKey] = new CacheEntry(programs, fetchedUtc, nextBoundaryMs, fetchedUtc);
                        // Learn the rollover hour from the earliest program in this day's
                        // data: each day's first program starts at the rollover hour.
                        var dayStartMs = programs[0].StartMs;
                        var dayStartLocal = TimeZoneInfo.ConvertTimeFromUtc(
                            DateTimeOffset.FromUnixTimeMilliseconds(dayStartMs).UtcDateTime,
                            TimeZoneInfo.Local);
                        var learnedHour = dayStartLocal.Hour;
                        if (learnedHour >= 0 && learnedHour <= 23)
                        {
                            rolloverHourByChannel[channelId] = learnedHour;
                        }
                    }
                    else if (entry is not null)
                    {
                        // Refetch yielded nothing. Don't churn the cache every lookup —
                        // keep serving the prior payload but bump LastRefetchUtc so we
                        // back off for `refetchCooldown`.
                        cache[cacheKey] = entry with { LastRefetchUtc = DateTime.UtcNow };
                        // The old payload is served even when its TTL has expired. The new
                        // LastRefetchUtc only throttles refetches while the TTL is still running.
                        programs = entry.Programs;
                    }
                }
            }

            if (programs is { Count: > 0 })
            {
                // The first non-empty list is kept even when it does not cover nowMs, so a day
                // file that misses this instant still beats returning null. The predicted offset
                // wins over the alternate.
                best ??= programs;
                if (programs.Any(p => nowMs >= p.StartMs && nowMs < p.EndMs))
                {
                    return programs;
                }
            }

            // Flips 0↔1 so the second attempt reads the other day's file.
            offset = 1 - offset;
        }

        return best;
    }

    private static long ComputeNextBoundaryMs(List<RawProgram> programs, DateTime fromUtc)
    {
        var fromMs = new DateTimeOffset(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        long next = long.MaxValue;
        foreach (var p in programs)
        {
            if (p.StartMs > fromMs && p.StartMs < next) next = p.StartMs;
            if (p.EndMs > fromMs && p.EndMs < next) next = p.EndMs;
        }
        return next;
    }

    private async Task<List<RawProgram>?> FetchProgramsAsync(string channelId, int offset, DateTime nowLocal, CancellationToken ct)
    {
        // The configured template must take the channel id as {0} and the offset as {1}. Invariant
        // culture keeps the number format fixed.
        var path = string.Format(CultureInfo.InvariantCulture, catchupPathTemplate, channelId, offset);
        var url = jioTv.Url.TrimEnd('/') + path;

        using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        var html = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(html)) return null;

        var programs = ExtractFromCatchupHtml(html);

        // HTML catchup playlist sometimes omits the live-right-now program — merge it in
        // so we don't return null between broadcasts.
        var live = ExtractLiveProgram(html, nowLocal);
        if (live is not null)
        {
            programs ??= new List<RawProgram>();
            // Only an exact start/end pair counts as a duplicate; an overlapping card with
            // different times is still added.
            if (!programs.Any(p => p.StartMs == live.StartMs && p.EndMs == live.EndMs))
            {
                programs.Add(live);
                // The list is re-sorted so programs[0] stays the earliest, which the rollover
                // learning relies on.
                programs.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
            }
        }

        // An empty list becomes null, so callers treat it as no data and do not cache it.
        return programs is { Count: > 0 } ? programs : null;
    }

    /// <summary>Parses <c>alt="..." … X:XX AM - Y:YY PM …</c> block to build a synthetic "now" program.</summary>
    private static RawProgram? ExtractLiveProgram(string html, DateTime nowLocal)
    {
        string? showName = null;
        string? description = null;

        var m = LiveCardRegex.Match(html);
        if (m.Success)
        {
            showName = System.Net.WebUtility.HtmlDecode(m.Groups["show"].Value).Trim();
            description = System.Net.WebUtility.HtmlDecode(m.Groups["desc"].Value).Trim();
        }
        else
        {
            // No-thumbnail variant: only the time range and the live link are present.
            m = LiveCardTimeRegex.Match(html);
            if (!m.Success) return null;
        }

        if (!TryParseClockTime(m.Groups["t1"].Value, out var t1)) return null;
        if (!TryParseClockTime(m.Groups["t2"].Value, out var t2)) return null;

        // Build epoch ms in the server's local zone.
        var localDate = nowLocal.Date;
        var start = localDate + t1;
        var end = localDate + t2;
        if (end <= start)  // wrap past midnight
        {
            // Cards that cross midnight are placed using the current local time. For "11:30 PM -
            // 1:00 AM" seen at 00:30, the end (01:00 today) is still ahead, so the start moves to
            // 23:30 yesterday. Seen at 23:45, the end moves to 01:00 tomorrow. Equal start and end
            // times also take this path.
            if (nowLocal < end) start = start.AddDays(-1);  // already past midnight: it began yesterday
            else end = end.AddDays(1);
        }

        var tz = TimeZoneInfo.Local;
        // Each instant gets its own UTC offset, so a card that spans a DST change still converts
        // both ends correctly.
        var startMs = new DateTimeOffset(start, tz.GetUtcOffset(start)).ToUnixTimeMilliseconds();
        var endMs = new DateTimeOffset(end, tz.GetUtcOffset(end)).ToUnixTimeMilliseconds();

        return new RawProgram(
            StartMs: startMs,
            EndMs: endMs,
            ShowName: string.IsNullOrWhiteSpace(showName) ? null : showName,
            Description: string.IsNullOrWhiteSpace(description) ? null : description,
            Poster: null);
    }

    private static bool TryParseClockTime(string s, out TimeSpan ts)
    {
        ts = default;
        // Accepts both "7:30 PM" and "07:30 PM". Only the time of day is kept.
        if (DateTime.TryParseExact(s.Trim(),
            new[] { "h:mm tt", "hh:mm tt" },
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var dt))
        {
            ts = dt.TimeOfDay;
            return true;
        }
        return false;
    }

    /// <summary>Parses <c>&lt;a href="/catchup/play/…?start=…&amp;end=…&amp;showname=…"&gt;</c> blocks.</summary>
    private static List<RawProgram> ExtractFromCatchupHtml(string html)
    {
        var result = new List<RawProgram>();
        foreach (Match m in CatchupLinkRegex.Matches(html))
        {
            var qs = m.Groups["qs"].Value;
            // HTML-decoding must come before the split on '&'. Otherwise "&amp;" in the href would
            // break the pairs apart. Each value is then URL-decoded separately.
            var decoded = WebUtility.HtmlDecode(qs);
            var pairs = decoded.Split('&', StringSplitOptions.RemoveEmptyEntries);

            string? startRaw = null, endRaw = null, showname = null, description = null, poster = null;
            foreach (var pair in pairs)
            {
                var eq = pair.IndexOf('=');
                if (eq < 0) continue;
                var k = pair[..eq];
                var v = HttpUtility.UrlDecode(pair[(eq + 1)..]);
                switch (k)
                {
                    case "start":       startRaw = v; break;
                    case "end":         endRaw = v; break;
                    case "showname":    showname = v; break;
                    case "description": description = v; break;
                    case "poster":      poster = v; break;
                }
            }

            // Links lacking a numeric start or end are dropped. These values are compared to epoch
            // milliseconds elsewhere.
            if (long.TryParse(startRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) &&
                long.TryParse(endRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var e))
            {
                result.Add(new RawProgram(s, e, showname, description, poster));
            }
        }
        result.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return result;
    }

    // ---- Channel directory ---------------------------------------------------

    /// <summary>
    /// Pre-fetches the JioTV channel directory so a later <see cref="GetCurrentProgramAsync"/>
    /// call can fall back to the channel's name without a blocking HTTP round-trip.
    /// </summary>
    public Task WarmChannelsCacheAsync(CancellationToken ct = default)
    {
        // The id is only a trigger for the refresh, and the lookup result is discarded. Failures
        // here are not caught and reach the caller.
        return GetChannelInfoAsync("__warm__", ct); // map miss is fine; warms the cache
    }

    /// <summary>Synchronous, cheap lookup — returns whatever channel name is currently in cache (or null).</summary>
    public string? TryGetChannelNameFromCache(string channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId)) return null;
        // The reference is read once, so a concurrent swap cannot change the snapshot between the
        // null check and the lookup.
        var snap = channelsCache;
        if (snap is null) return null;
        return snap.Map.TryGetValue(channelId, out var info) ? info.Name : null;
    }

    private async Task<ChannelInfo?> GetChannelInfoAsync(string channelId, CancellationToken ct)
    {
        var snap = channelsCache;
        // Within the TTL, a channel missing from the map yields null without any refetch.
        if (snap is not null && (DateTime.UtcNow - snap.FetchedUtc) < channelsCacheTtl)
        {
            return snap.Map.TryGetValue(channelId, out var info) ? info : null;
        }

        await channelsLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            snap = channelsCache;
            // The state is checked again under the lock, so callers that queued behind a refresh
            // reuse its result instead of fetching again.
            if (snap is null || (DateTime.UtcNow - snap.FetchedUtc) >= channelsCacheTtl)
            {
                var url = jioTv.Url.TrimEnd('/') + "/channels";
                using var resp = await http.GetAsync(url, ct).ConfigureAwait(false);
                // On an HTTP or parse failure the old snapshot stays in place, even if expired.
                // The next call retries, and this call returns null even if the old map knew the
                // channel.
                if (!resp.IsSuccessStatusCode) return null;
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var map = ParseChannels(json);
                if (map is null) return null;
                snap = new ChannelsCache(map, DateTime.UtcNow);
                channelsCache = snap;
            }
        }
        finally
        {
            // Released in finally because the early returns above leave while the lock is held.
            channelsLock.Release();
        }

        return snap.Map.TryGetValue(channelId, out var found) ? found : null;
    }

    private static Dictionary<string, ChannelInfo>? ParseChannels(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement arr = default;
            var root = doc.RootElement;
            // Both a bare array and an object wrapping the array under "result" are accepted; any
            // other shape yields null.
            if (root.ValueKind == JsonValueKind.Array)
            {
                arr = root;
            }
            else if (root.ValueKind == JsonValueKind.Object
                     && root.TryGetProperty("result", out var rs)
                     && rs.ValueKind == JsonValueKind.Array)
            {
                arr = rs;
            }
            else
            {
                return null;
            }

            var dict = new Dictionary<string, ChannelInfo>(StringComparer.Ordinal);
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Several key spellings are accepted, and the first one present wins. Numeric ids
                // are turned into strings. A repeated id keeps the last entry.
                var id = TryGetString(item, "channel_id") ?? TryGetString(item, "channelId") ?? TryGetString(item, "id");
                if (string.IsNullOrEmpty(id)) continue;
                var name = TryGetString(item, "channel_name") ?? TryGetString(item, "channelName") ?? TryGetString(item, "name");
                var category = TryGetString(item, "channelCategoryName") ?? TryGetString(item, "channel_category_name") ?? TryGetString(item, "category");
                var language = TryGetString(item, "channelLanguageName") ?? TryGetString(item, "channel_language_name") ?? TryGetString(item, "language");
                dict[id] = new ChannelInfo(name, category, language);
            }
            return dict;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetString(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.ToString(),
            _ => null
        };
    }
}
