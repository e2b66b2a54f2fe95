/*
 * Keeps the server's LAN access settings: whether LAN clients are allowed, a break-glass admin
 * username and password hash, and which tabs anonymous visitors may see. It saves them as
 * camel-case JSON in the data directory and decides, per request, who the caller is and what they
 * may do. The constructor merges configuration defaults with the saved file and may add a first
 * admin to the user repository. GetSession prefers a signed session cookie and otherwise gives
 * loopback callers an implicit host admin session; permission, tab and attribution checks all
 * build on its result. Mutable state sits behind one lock, and each setter rewrites the file while
 * holding it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RensaVel.Server;

public sealed class LanAccessService
{
    /// <summary>
    /// The cookie holds either "v1.&lt;expiry&gt;.&lt;sig&gt;" or seven dot-separated parts,
    /// "v2.&lt;userId&gt;.&lt;username&gt;.&lt;role&gt;.&lt;0|1&gt;.&lt;expiry&gt;.&lt;sig&gt;",
    /// where sig is the hex HMAC of everything before it.
    /// </summary>
    public const string AuthCookieName = "rensavel_admin";

    /// <summary>
    /// Guards _lanEnabled, _username, _passwordHash, _publicTabs and the host address cache;
    /// SaveStateLocked runs under it except during construction.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly string _stateFile;
    private bool _lanEnabled;
    private string _username = "admin";
    private string _passwordHash = string.Empty;
    /// <summary>
    /// Entries are stored trimmed and lower-cased with empties dropped, and compared
    /// case-insensitively.
    /// </summary>
    private HashSet<string> _publicTabs = new(StringComparer.OrdinalIgnoreCase);
    private readonly TimeSpan _cookieLifetime = TimeSpan.FromHours(8);
    /// <summary>
    /// HMAC-SHA256 key for cookie signatures. With no configured key a random 32-byte key is made
    /// per process, so cookies issued before a restart fail verification afterwards.
    /// </summary>
    private readonly byte[] _signingKey;
    private readonly string[] _advertiseAddresses;
    private readonly string[] _routeProbeTargets;
    private readonly LanUserRepository _users;

    public IReadOnlySet<string> PublicTabs
    {
        // Returns a fresh copy taken under the lock, so callers can enumerate it while setters
        // replace the live set.
        get { lock (_stateLock) return new HashSet<string>(_publicTabs, StringComparer.OrdinalIgnoreCase); }
    }

    public bool LanEnabled
    {
        get { lock (_stateLock) return _lanEnabled; }
    }

    public string Username
    {
        get { lock (_stateLock) return _username; }
    }

    public LanAccessService(IConfiguration config, LanUserRepository users, ILogger<LanAccessService> logger)
    {
        _users = users;
        var dataDir = Path.Combine(AppContext.BaseDirectory, config["Storage:DataDirectory"] ?? "data"); // a rooted setting stays as is
        // A failed create is ignored; later reads and writes of the state file then fail inside
        // their own catch blocks and the service runs from memory.
        try { Directory.CreateDirectory(dataDir); } catch { }
        _stateFile = Path.Combine(dataDir, "lanaccess.json");

        var defaultPassword = config["LanAccess:Password"] ?? string.Empty; // no password set: no seeded admin, no break-glass login
        var defaultUsername = config["LanAccess:Username"] ?? "admin";
        var defaultEnabled = config.GetValue<bool?>("LanAccess:Enabled") ?? true;
        var defaultTabs = config.GetSection("LanAccess:PublicTabs").Get<string[]>() ?? new[] { "report", "results", "about" };
        _advertiseAddresses = config.GetSection("LanAccess:AdvertiseAddresses").Get<string[]>() ?? Array.Empty<string>();
        // Targets for the outbound-route probe; an entry that does not parse as an IP address is
        // skipped there.
        _routeProbeTargets = config.GetSection("LanAccess:RouteProbeTargets").Get<string[]>() ?? new[] { "8.8.8.8", "1.1.1.1", "208.67.222.222" };
        var cookieKey = config["LanAccess:CookieKey"];
        // A configured key is used as its UTF-8 bytes, whatever its length.
        _signingKey = !string.IsNullOrWhiteSpace(cookieKey)
            ? Encoding.UTF8.GetBytes(cookieKey)
            : RandomNumberGenerator.GetBytes(32);

        // A loaded file wins for every field it carries; configuration fills in only a blank
        // username, a blank hash and a null or empty tab list.
        if (TryLoadState(out var persisted))
        {
            _lanEnabled = persisted.Enabled;
            // With no configured password, a blank persisted hash becomes the hash of the empty
            // string, and CheckCredentials rejects empty passwords before comparing.
            _username = string.IsNullOrWhiteSpace(persisted.Username) ? defaultUsername : persisted.Username;
            _passwordHash = string.IsNullOrWhiteSpace(persisted.PasswordHash)
                ? HashPassword(defaultPassword)
                : persisted.PasswordHash;
            // An explicitly-empty persisted list is treated as a missing/corrupt file:
            // re-seed from appsettings so the LAN page never silently goes dark.
            var fromDisk = persisted.PublicTabs;
            var resolvedTabs = fromDisk is { Length: > 0 }
                ? fromDisk
                : defaultTabs;
            // Example: [" Report ", null, "results"] becomes {"report", "results"}, because null
            // turns into an empty string and is dropped.
            _publicTabs = new HashSet<string>(
                resolvedTabs
                    .Select(t => (t ?? string.Empty).Trim().ToLowerInvariant())
                    .Where(t => t.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // Same test as the fallback above, so the file is rewritten only when defaults
            // replaced the tab list; a file with no publicTabs key gets the empty-array default
            // and lands here too.
            if (fromDisk is null or { Length: 0 })
            {
                SaveStateLocked();
                logger.LogWarning(
                    "LanAccess publicTabs empty in {File}; re-seeded from appsettings.",
                    _stateFile);
            }
            logger.LogInformation(
                "LanAccess state loaded from {File} (enabled={Enabled}, user={User}, tabs={Tabs})",
                _stateFile, _lanEnabled, _username, string.Join(",", _publicTabs));
        }
        else
        {
            _lanEnabled = defaultEnabled;
            _username = defaultUsername;
            _passwordHash = HashPassword(defaultPassword);
            _publicTabs = new HashSet<string>(
                defaultTabs
                    .Select(t => (t ?? string.Empty).Trim().ToLowerInvariant())
                    .Where(t => t.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_stateFile)) // a locked or unreadable file is kept, not overwritten with defaults
                SaveStateLocked();
            logger.LogInformation("LanAccess state initialised at {File} from appsettings defaults.", _stateFile);
        }

        // Seeding needs both an empty repository and a configured password, and uses the resolved
        // username, which may come from the state file. A failing CreateUser is logged and
        // construction continues.
        if (_users.CountUsers() == 0 && defaultPassword.Length > 0)
        {
            try
            {
                _users.CreateUser(_username, defaultPassword, "admin", "Administrator");
                logger.LogInformation("Seeded initial LAN admin user '{User}' from lanaccess defaults (change password after first login).", _username);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not seed initial LAN admin user.");
            }
        }
    }

    public static bool IsLoopback(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        // A connection with no remote address is treated as loopback, which also gives it the
        // implicit host session in GetSession.
        if (ip is null) return true;
        if (System.Net.IPAddress.IsLoopback(ip)) return true;
        return ip.IsIPv4MappedToIPv6 && System.Net.IPAddress.IsLoopback(ip.MapToIPv4());
    }

    /// <summary>Loopback or source IP is one of this host's adapter IPv4 addresses (host monitor not fixed 127.0.0.1).</summary>
    public bool IsHostClient(HttpContext ctx)
    {
        // Matching is by exact IPv4 string, so non-loopback IPv6 callers fail here. The compared
        // set includes configured advertise addresses and route-probe results, so a request from
        // any of those addresses counts as the host.
        if (IsLoopback(ctx))
            return true;

        var remote = NormalizeRemoteIpv4(ctx.Connection.RemoteIpAddress);
        if (remote is null)
            return false;

        return GetHostOwnIpv4Set().Contains(remote);
    }

    private HashSet<string> GetHostOwnIpv4Set()
    {
        lock (_stateLock)
        {
            // The cache is reused for up to 20 seconds, but only when non-empty, so a machine with
            // no usable address repeats the full lookup on each call. The lookup runs under the
            // state lock, so concurrent callers wait for one refresh.
            if (DateTime.UtcNow - _hostIpv4CacheUtc < TimeSpan.FromSeconds(20) && _hostIpv4Cache.Count > 0)
                return _hostIpv4Cache;

            _hostIpv4Cache = new HashSet<string>(GetHostLanAddresses(), StringComparer.Ordinal);
            _hostIpv4CacheUtc = DateTime.UtcNow;
            return _hostIpv4Cache;
        }
    }

    private DateTime _hostIpv4CacheUtc = DateTime.MinValue;
    private HashSet<string> _hostIpv4Cache = new(StringComparer.Ordinal);

    private static string? NormalizeRemoteIpv4(System.Net.IPAddress? addr)
    {
        if (addr is null) return null;
        if (addr.IsIPv4MappedToIPv6) addr = addr.MapToIPv4();
        if (addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
        return addr.ToString();
    }

    public bool IsAdmin(HttpContext ctx)
    {
        var session = GetSession(ctx);
        if (session is null) return false;
        // The implicit host session counts as admin only while the request still comes from
        // loopback; a cookie session needs break-glass or the role "admin", compared
        // case-insensitively.
        return IsImplicitHostSession(session, ctx)
            || session.LegacyBreakGlass
            || string.Equals(session.Role, "admin", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsAuthenticated(HttpContext ctx)
    {
        return GetSession(ctx) is not null;
    }

    public LanSession? GetSession(HttpContext ctx)
    {
        var raw = ctx.Request.Cookies[AuthCookieName];
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // A valid cookie wins even on loopback, so a host user who signs in acts with the
            // cookie's role; an invalid or expired cookie is handled as if absent.
            var parsed = TryParseSessionCookie(raw);
            if (parsed is not null) return parsed;
        }

        // Host machine uses the built-in UI without logging in.
        if (IsLoopback(ctx))
            return new LanSession
            {
                UserId = "host",
                Username = "host",
                DisplayName = "Host",
                Role = "admin"
            };

        return null;
    }

    private static bool IsImplicitHostSession(LanSession? s, HttpContext ctx)
    {
        return s is not null && s.UserId == "host" && IsLoopback(ctx);
    }

    public bool HasPermission(HttpContext ctx, string permission)
    {
        // The play-kind write permission ignores roles: once LAN access is allowed, any session,
        // including the implicit host one, may write. Signed-in users are still refused when LAN
        // access is not allowed.
        if (string.Equals(permission, "write:playkind", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsLanAllowed(ctx))
                return false;
            return GetSession(ctx) is not null || TryResolveUserIdFromCookie(ctx, out _);
        }

        var session = GetSession(ctx);
        if (session is null) return false;
        // Break-glass and implicit host sessions skip the role table; other sessions are checked
        // by LanPermissions against the role from their cookie.
        if (session.LegacyBreakGlass || IsImplicitHostSession(session, ctx))
            return true;
        return LanPermissions.RoleHasPermission(session.Role, permission);
    }

    public IReadOnlySet<string> AllowedTabsFor(HttpContext ctx)
    {
        var session = GetSession(ctx);
        if (session is null)
        {
            var anon = new HashSet<string>(PublicTabs, StringComparer.OrdinalIgnoreCase);
            // Anonymous visitors never get these tabs, even if listed as public.
            anon.Remove("overview");
            anon.Remove("recording");
            return anon;
        }

        if (IsImplicitHostSession(session, ctx))
            return new HashSet<string>(LanPermissions.AllTabIds, StringComparer.OrdinalIgnoreCase);

        // Signed-in users get what LanPermissions derives from their role and the public list;
        // overview and recording are not removed on this path.
        return LanPermissions.AllowedTabsForRole(session.Role, PublicTabs);
    }

    public bool TryAuthenticate(string? username, string? password, out LanSession? session)
    {
        session = null;
        // An empty password is refused before either the repository or the break-glass hash is
        // consulted.
        if (string.IsNullOrEmpty(password))
            return false;

        var user = _users.TryValidate(username, password);
        if (user is not null)
        {
            session = new LanSession
            {
                UserId = user.Id,
                Username = user.Username,
                DisplayName = user.DisplayName,
                Role = user.Role
            };
            return true;
        }

        // Break-glass credentials are checked only when the repository returns no user; the
        // session carries the current break-glass username and LegacyBreakGlass.
        if (CheckCredentials(username, password))
        {
            session = new LanSession
            {
                UserId = "break-glass",
                Username = Username,
                DisplayName = "Break-glass admin",
                Role = "admin",
                LegacyBreakGlass = true
            };
            return true;
        }

        return false;
    }

    public bool IsLanAllowed(HttpContext ctx)
    {
        // Host clients pass regardless of LanEnabled, so switching LAN access off never locks out
        // loopback callers.
        if (IsHostClient(ctx))
            return true;
        return LanEnabled;
    }

    /// <summary>Constant-time comparison for username + password to prevent timing attacks.</summary>
    public bool CheckCredentials(string? username, string? password)
    {
        // candidateHash is always 64 hex characters. FixedTimeEquals returns false for unequal
        // lengths, as with a username of a different length. Both comparisons run before
        // combining, so a wrong username does not skip the password check.
        if (string.IsNullOrEmpty(password)) return false;
        var candidateHash = HashPassword(password);
        string storedHash, expectedUser;
        lock (_stateLock)
        {
            storedHash = _passwordHash;
            expectedUser = _username;
        }
        var userOk = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(username ?? string.Empty),
            Encoding.UTF8.GetBytes(expectedUser));
        var passOk = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(candidateHash),
            Encoding.UTF8.GetBytes(storedHash));
        return userOk && passOk;
    }

    public string IssueSessionCookie(HttpContext ctx, LanSession session)
    {
        // The same instant goes into the signed payload and the cookie's Expires attribute, eight
        // hours after issue.
        var expires = DateTimeOffset.UtcNow.Add(_cookieLifetime);
        var userPart = Uri.EscapeDataString(session.UserId);
        var namePart = Uri.EscapeDataString(session.Username);
        var rolePart = Uri.EscapeDataString(session.Role);
        var legacy = session.LegacyBreakGlass ? "1" : "0";
        // Example: user id "u1", username "alice", role "viewer", no break-glass give
        // "v2.u1.alice.viewer.0.<expiry>", and the signature is added as a seventh part. Fields
        // are percent-escaped by Uri.EscapeDataString.
        var payload = $"v2.{userPart}.{namePart}.{rolePart}.{legacy}.{expires.ToUnixTimeSeconds()}";
        var signature = Sign(payload);
        var cookieValue = payload + "." + signature;
        AppendCookie(ctx, cookieValue, expires);
        return cookieValue;
    }

    /// <summary>Legacy API: break-glass admin session.</summary>
    public string IssueCookie(HttpContext ctx)
    {
        // The "legacy" id with LegacyBreakGlass makes the parser skip the repository lookup and
        // the role check and force the role "admin".
        return IssueSessionCookie(ctx, new LanSession
        {
            UserId = "legacy",
            Username = Username,
            DisplayName = "Legacy",
            Role = "admin",
            LegacyBreakGlass = true
        });
    }

    public void ClearCookie(HttpContext ctx)
    {
        // Path "/" matches the path AppendCookie sets, so the browser removes that same cookie.
        ctx.Response.Cookies.Delete(AuthCookieName, new CookieOptions
        {
            Path = "/",
            SameSite = SameSiteMode.Lax,
            Secure = ctx.Request.IsHttps,
            HttpOnly = true
        });
    }

    public void SetLanEnabled(bool enabled)
    {
        lock (_stateLock)
        {
            // An unchanged value returns early, so repeated calls do not rewrite the file.
            if (_lanEnabled == enabled) return;
            _lanEnabled = enabled;
            SaveStateLocked();
        }
    }

    /// <summary>Update LAN admin username and password (persisted).</summary>
    public void SetCredentials(string username, string newPassword)
    {
        // Only the break-glass credentials change; repository accounts, a seeded admin included,
        // keep their own passwords. The username is trimmed, but the password is hashed exactly as
        // given.
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("username required");
        if (string.IsNullOrWhiteSpace(newPassword))
            throw new ArgumentException("password required");
        lock (_stateLock)
        {
            _username = username.Trim();
            _passwordHash = HashPassword(newPassword);
            SaveStateLocked();
        }
    }

    public void SetPublicTabs(IEnumerable<string> tabs)
    {
        lock (_stateLock)
        {
            // An empty sequence persists an empty list, which the constructor re-seeds from
            // configuration on the next start.
            _publicTabs = new HashSet<string>(
                tabs.Select(t => (t ?? string.Empty).Trim().ToLowerInvariant()).Where(t => t.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            SaveStateLocked();
        }
    }

    /// <summary>IPv4 addresses of a host network adapter (excludes loopback, link-local).</summary>
    public List<string> GetHostLanAddresses()
    {
        // Sources are merged into one list without duplicates, then sorted so 192.168 addresses
        // come first, then 10, then 172.16 to 172.31, then the rest.
        var list = new List<string>();
        CollectLanAddressesFromInterfaces(list);
        CollectLanAddressesFromDns(list);
        CollectLanAddressFromOutboundRoute(list, _routeProbeTargets);
        foreach (var addr in _advertiseAddresses)
            AddLanAddress(list, addr);
        SortLanAddresses(list);
        return list;
    }

    /// <summary>False when Kestrel only binds to localhost.</summary>
    public static bool IsLanListeningEnabled(IConfiguration config)
    {
        var url = config["Kestrel:Endpoints:Http:Url"] ?? string.Empty;
        if (string.IsNullOrWhiteSpace(url)) return true;
        return !(url.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || url.Contains("127.0.0.1", StringComparison.Ordinal)
            || url.Contains("[::1]", StringComparison.Ordinal));
    }

    private static void CollectLanAddressesFromInterfaces(List<string> list)
    {
        try
        {
            // Loopback, down and not-present adapters are skipped. A failing adapter skips only
            // itself, while a failure listing adapters ends this step with what was already
            // collected.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Down
                    || ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.NotPresent)
                    continue;
                try
                {
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        AddLanAddress(list, ua.Address.ToString());
                    }
                }
                catch { /* skip adapter */ }
            }
        }
        catch { }
    }

    private static void CollectLanAddressesFromDns(List<string> list)
    {
        try
        {
            // The DNS host name and the machine name are looked up in separate try blocks, so one
            // failing lookup does not skip the other; AddLanAddress drops repeated addresses.
            foreach (var addr in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    AddLanAddress(list, addr.ToString());
            }
        }
        catch { }
        try
        {
            var name = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                foreach (var addr in System.Net.Dns.GetHostAddresses(name))
                {
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        AddLanAddress(list, addr.ToString());
                }
            }
        }
        catch { }
    }

    private static void CollectLanAddressFromOutboundRoute(List<string> list, string[] targets)
    {
        // UDP connect does not send packets; it reports the source IP the OS would use on your LAN.
        foreach (var target in targets)
        {
            try
            {
                using var socket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.Udp);
                // Port 80 only completes the connect call. A malformed target makes
                // IPAddress.Parse throw and that target is skipped. LocalEndPoint then holds the
                // source address the OS picked for the route.
                socket.Connect(System.Net.IPAddress.Parse(target), 80);
                if (socket.LocalEndPoint is System.Net.IPEndPoint ep)
                    AddLanAddress(list, ep.Address.ToString());
            }
            catch { /* no route */ }
        }
    }

    private static bool IsUsableLanIPv4(string ip)
    {
        // The checks are textual prefixes and the string is not otherwise parsed, so configured
        // advertise entries pass unless they match one of these prefixes.
        if (string.IsNullOrWhiteSpace(ip)) return false;
        if (ip.StartsWith("127.", StringComparison.Ordinal)) return false;   // loopback
        if (ip.StartsWith("169.254.", StringComparison.Ordinal)) return false; // link-local
        if (ip == "0.0.0.0") return false;
        return true;
    }

    private static void AddLanAddress(List<string> list, string ip)
    {
        if (!IsUsableLanIPv4(ip)) return;
        // Duplicates are found by ordinal string comparison.
        if (!list.Contains(ip, StringComparer.Ordinal))
            list.Add(ip);
    }

    private static void SortLanAddresses(List<string> list)
    {
        // Only the range key is compared, so addresses in the same range have no defined order
        // after the sort.
        list.Sort((a, b) => AddressSortKey(a).CompareTo(AddressSortKey(b)));
    }

    public bool RequireAdminOr403(HttpContext ctx)
    {
        // Any role granted manage:settings passes, as do break-glass and implicit host sessions.
        return RequirePermissionOr403(ctx, "manage:settings");
    }

    public bool RequirePermissionOr403(HttpContext ctx, string permission)
    {
        // The result is inverted: true means a 403 JSON body was written and the caller should
        // stop; false means go on. The write is awaited synchronously before returning.
        if (HasPermission(ctx, permission))
            return false;
        ctx.Response.StatusCode = 403;
        ctx.Response.ContentType = "application/json";
        ctx.Response
            .WriteAsync("{\"error\":\"Permission denied. Sign in with an account that has the required role, or use the host machine.\"}")
            .GetAwaiter().GetResult();
        return true;
    }

    public void AppendAudit(HttpContext ctx, string action, string target, string? detailJson = null)
    {
        // Callers without a session are logged with a null user id and the name "anonymous". The
        // IP is the direct connection address from ClientIpString.
        var session = GetSession(ctx);
        var ip = ClientIpString(ctx);
        _users.AppendAudit(
            session?.UserId,
            session?.Username ?? "anonymous",
            action,
            target,
            detailJson,
            ip);
    }

    public static string ClientIpString(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is null) return string.Empty;
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : ip.ToString();
    }

    /// <summary>
    /// Name or identity for who initiated a play-kind mutation. Falls back to the sanitized client label.
    /// </summary>
    public string ResolvePlayKindAttribution(HttpContext ctx, string? clientLabel = null)
    {
        var session = GetSession(ctx);
        if (session is not null)
        {
            // The built-in ids host, legacy and break-glass have no repository record, so they use
            // the session's own label. Real users are looked up to get their current display name.
            if (!string.IsNullOrWhiteSpace(session.UserId) && session.UserId is not "host" and not "legacy" and not "break-glass")
            {
                var record = _users.GetById(session.UserId);
                if (record is not null)
                    return FormatAttributionLabel(record.DisplayName, record.Username);
            }

            var fromSession = PlayKindAttributionFor(session);
            if (fromSession != "unknown")
                return fromSession;
        }

        // Reached with no session, or when the session label resolved to "unknown".
        if (TryResolveUserIdFromCookie(ctx, out var userId))
        {
            var record = _users.GetById(userId);
            if (record is not null)
                return FormatAttributionLabel(record.DisplayName, record.Username);
        }

        // A client-supplied label is the last choice before "unknown".
        var fromClient = SanitizeAttributionLabel(clientLabel);
        if (fromClient.Length > 0)
            return fromClient;

        return "unknown";
    }

    /// <summary>Display name, or LAN username if display name is empty.</summary>
    public static string PlayKindAttributionFor(LanSession? session)
    {
        if (session is null)
            return "unknown";
        return FormatAttributionLabel(session.DisplayName, session.Username);
    }

    public static string FormatAttributionLabel(string? displayName, string? username)
    {
        // Example: display "  " and username " bob " give "bob"; if both are blank the result is
        // "unknown".
        var display = (displayName ?? string.Empty).Trim();
        if (display.Length > 0)
            return display;
        var user = (username ?? string.Empty).Trim();
        return user.Length > 0 ? user : "unknown";
    }

    public static string SanitizeAttributionLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return string.Empty;
        var t = label.Trim();
        // Example: "  Field A  " becomes "Field A". Longer labels are cut to 120 characters after
        // trimming. Any control character left inside, such as a tab, empties the whole label
        // instead of being removed.
        if (t.Length > 120)
            t = t[..120];
        return t.All(c => !char.IsControl(c)) ? t : string.Empty;
    }

    private bool TryResolveUserIdFromCookie(HttpContext ctx, out string userId)
    {
        userId = string.Empty;
        var raw = ctx.Request.Cookies[AuthCookieName];
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var parts = raw.Split('.');
        if (!TryParseV2CookieParts(parts, out userId, out _, out _, out _))
            return false;
        // The user id has passed the signature and expiry checks; TryParseSessionCookie further
        // requires a valid role and an existing, enabled record, unless the cookie is break-glass.
        return userId.Length > 0 && TryParseSessionCookie(raw) is not null;
    }

    private LanSession? TryParseSessionCookie(string raw)
    {
        var parts = raw.Split('.');
        // v1 needs exactly three parts and v2 exactly seven; any other count or version tag
        // returns null.
        if (parts.Length < 3) return null;

        if (parts[0] == "v1" && parts.Length == 3)
        {
            // v1 cookies carry no identity, so a valid one becomes a break-glass admin session
            // with the current break-glass username.
            if (!long.TryParse(parts[1], out var v1Expiry)) return null;
            var v1Expires = DateTimeOffset.FromUnixTimeSeconds(v1Expiry);
            if (v1Expires <= DateTimeOffset.UtcNow) return null;
            var payload = parts[0] + "." + parts[1];
            if (!VerifySig(payload, parts[2]))
                return null;
            return new LanSession
            {
                UserId = "legacy",
                Username = Username,
                DisplayName = "Legacy session",
                Role = "admin",
                LegacyBreakGlass = true
            };
        }

        if (parts[0] == "v2" && TryParseV2CookieParts(parts, out var userId, out var username, out var role, out var legacyBreakGlass))
        {
            // Role and identity come from the signed cookie. The record supplies only the enabled
            // flag and the display name, so its role is not read here.
            if (!LanPermissions.IsValidRole(role) && !legacyBreakGlass)
                return null;
            var record = _users.GetById(userId);
            if (!legacyBreakGlass && (record is null || !record.Enabled))
                return null;

            return new LanSession
            {
                UserId = userId,
                Username = username,
                DisplayName = record?.DisplayName ?? username,
                Role = legacyBreakGlass ? "admin" : role,
                LegacyBreakGlass = legacyBreakGlass
            };
        }

        return null;
    }

    private bool TryParseV2CookieParts(
        string[] parts,
        out string userId,
        out string username,
        out string role,
        out bool legacyBreakGlass)
    {
        userId = string.Empty;
        username = string.Empty;
        role = string.Empty;
        legacyBreakGlass = false;
        // Checks run in this order: part count, expiry, then signature. Fields are unescaped only
        // after the signature matches. An expired seven-part cookie returns false without
        // computing the HMAC.
        if (parts.Length != 7 || !string.Equals(parts[0], "v2", StringComparison.Ordinal))
            return false;
        if (!long.TryParse(parts[5], out var expiry))
            return false;
        var expires = DateTimeOffset.FromUnixTimeSeconds(expiry);
        if (expires <= DateTimeOffset.UtcNow)
            return false;
        // The signed payload is the first six parts joined with dots, matching the string built in
        // IssueSessionCookie.
        var payload = string.Join('.', parts.Take(6));
        if (!VerifySig(payload, parts[6]))
            return false;
        userId = Uri.UnescapeDataString(parts[1]);
        username = Uri.UnescapeDataString(parts[2]);
        role = Uri.UnescapeDataString(parts[3]);
        // Any value other than "1" reads as no break-glass.
        legacyBreakGlass = parts[4] == "1";
        return userId.Length > 0 && username.Length > 0;
    }

    private string Sign(string payload)
    {
        // Gives 64 uppercase hex characters; VerifySig compares the bytes exactly, so a lowercase
        // copy of the signature does not match.
        return Convert.ToHexString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>Constant-time signature check so timing attacks cannot recover the cookie-signing key.</summary>
    private bool VerifySig(string payload, string sigHex)
    {
        // FixedTimeEquals returns false for unequal lengths; signatures of equal length are
        // compared in full.
        var expected = Sign(payload);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(sigHex));
    }

    private void AppendCookie(HttpContext ctx, string cookieValue, DateTimeOffset expires)
    {
        // HttpOnly hides the cookie from page scripts; Secure is set only when the current request
        // is HTTPS.
        ctx.Response.Cookies.Append(AuthCookieName, cookieValue, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Secure = ctx.Request.IsHttps,
            Expires = expires,
            Path = "/"
        });
    }

    internal static string HashPassword(string s)
    {
        // A single SHA-256 of the UTF-8 bytes, written as 64 uppercase hex characters; this form
        // is stored in the state file and compared by CheckCredentials.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(bytes);
    }

    /// <summary>JSON shape persisted to data/lanaccess.json.</summary>
    private sealed class PersistedState
    {
        /// <summary>
        /// These defaults apply to keys missing from the file: with no "enabled" key the state
        /// loads as enabled, and with no "publicTabs" key the empty array triggers the re-seed.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string Username { get; set; } = "admin";
        public string PasswordHash { get; set; } = string.Empty;
        public string[] PublicTabs { get; set; } = Array.Empty<string>();
    }

    private bool TryLoadState(out PersistedState state)
    {
        state = new PersistedState();
        try
        {
            // Any failure returns false and the constructor uses configuration defaults: a missing
            // or unreadable file, invalid JSON, or a literal null. The defaults are written back
            // only when no file exists.
            if (!File.Exists(_stateFile)) return false;
            var json = File.ReadAllText(_stateFile);
            var parsed = JsonSerializer.Deserialize<PersistedState>(json, JsonOpts);
            if (parsed is null) return false;
            state = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void SaveStateLocked()
    {
        try
        {
            // Callers hold _stateLock, so the four values come from one consistent state.
            var data = new PersistedState
            {
                Enabled = _lanEnabled,
                Username = _username,
                PasswordHash = _passwordHash,
                PublicTabs = _publicTabs.ToArray()
            };
            var json = JsonSerializer.Serialize(data, JsonOpts);
            // The JSON goes to a temporary file that is then moved over the target with overwrite,
            // so the state file is replaced whole and never left half-written.
            var tmp = _stateFile + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _stateFile, overwrite: true);
        }
        catch
        {
            // Persistence failures are non-fatal — the service keeps its in-memory state.
        }
    }

    /// <summary>
    /// Reads use the same options, so keys such as "passwordHash" and "publicTabs" must be in camel
    /// case to be picked up.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // Prefer home/office ranges (192.168 → 10 → 172.16-31).
    internal static int AddressSortKey(string ip)
    {
        if (ip.StartsWith("192.168.", StringComparison.Ordinal)) return 0;
        if (ip.StartsWith("10.", StringComparison.Ordinal)) return 1;
        if (ip.StartsWith("172.", StringComparison.Ordinal))
        {
            var parts = ip.Split('.');
            if (parts.Length > 1 && int.TryParse(parts[1], out var second)
                && second is >= 16 and <= 31) return 2;
        }
        return 3;
    }
}
