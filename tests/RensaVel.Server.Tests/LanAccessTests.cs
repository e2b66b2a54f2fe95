/*
 * Checks the LAN access service and its user repository: signed session cookies, user state at
 * each request, salted passwords, break-glass credentials, role permissions, visible tabs and the
 * LAN on/off switch. Each test instance gets its own data folder, where the repository keeps
 * lan_users.db. It also gets the same cookie key that Signed uses, so tests can build correctly
 * signed cookies by hand. CookieFor creates a user, signs in and issues a cookie. Client wraps a
 * remote address and that cookie in a request context, and OnUsers edits the user table directly
 * behind the service.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace RensaVel.Server.Tests;

public sealed class LanAccessTests : IDisposable
{
    /// <summary>
    /// The key the service signs cookies with, configured below and reused by Signed.
    /// </summary>
    private const string CookieKey = "lan-access-tests-key";
    private const string HostIp = "127.0.0.1";
    // TEST-NET-2: never one of this machine's own addresses.
    private const string LanIp = "198.51.100.7";
    private const string LanIpv6 = "2001:db8::7";

    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "rensavel-lan-" + Guid.NewGuid().ToString("N"));
    private readonly LanUserRepository _users;
    private readonly LanAccessService _lan;

    public LanAccessTests()
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Storage:DataDirectory"] = _dataDir,
                ["LanAccess:CookieKey"] = CookieKey,
                ["LanAccess:RouteProbeTargets:0"] = "127.0.0.1",
            })
            .Build();
        _users = new LanUserRepository(config);
        _lan = new LanAccessService(config, _users, NullLogger<LanAccessService>.Instance);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make deleting the
        // folder fail.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dataDir, recursive: true); } catch { }
    }

    [Fact]
    public void IssuedCookie_IsReadBackWithItsRole()
    {
        var cookie = CookieFor("olga", "operator");

        var session = _lan.GetSession(Client(LanIp, cookie));

        Assert.NotNull(session);
        Assert.Equal(("olga", "operator"), (session.Username, session.Role));
    }

    [Fact]
    public void TamperedOrExpiredCookie_IsRefused()
    {
        // The cookie splits on dots. The rebuilt payload keeps the version tag and the first two
        // fields, then adds a role, a zero field and an expiry in Unix seconds before signing.
        var parts = CookieFor("olga", "operator").Split('.');
        var payload = $"v2.{parts[1]}.{parts[2]}";
        var fresh = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var past = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds();

        // A payload signed with the configured key and an expiry an hour ahead is accepted, so the
        // check is an HMAC over the payload text.
        Assert.NotNull(_lan.GetSession(Client(LanIp, Signed($"{payload}.operator.0.{fresh}"))));
        // Swapping the role inside an issued cookie without signing it again breaks the signature,
        // so the cookie is refused.
        Assert.Null(_lan.GetSession(Client(LanIp, string.Join('.', parts).Replace(".operator.", ".admin."))));
        // This cookie is signed correctly but expired a minute ago, and it is still refused.
        Assert.Null(_lan.GetSession(Client(LanIp, Signed($"{payload}.operator.0.{past}"))));
    }

    [Fact]
    public void DisabledOrDeletedUser_IsRefused()
    {
        var cookie = CookieFor("olga", "operator");
        var deleted = CookieFor("dora", "viewer");
        Assert.NotNull(_lan.GetSession(Client(LanIp, cookie)));

        // RETURNING id makes ExecuteScalar non-null only when a row changed, which proves the user
        // existed.
        Assert.NotNull(OnUsers("UPDATE lan_users SET enabled = 0 WHERE username = 'olga' RETURNING id"));
        Assert.NotNull(OnUsers("DELETE FROM lan_users WHERE username = 'dora' RETURNING id"));

        // The cookie is still validly signed, so this refusal shows that the user's enabled state
        // and existence are looked up on each request.
        Assert.Null(_lan.GetSession(Client(LanIp, cookie)));
        Assert.False(_lan.HasPermission(Client(LanIp, cookie), "write:playkind"));
        Assert.False(_lan.TryAuthenticate("olga", "pw-olga", out _));
        Assert.Null(_lan.GetSession(Client(LanIp, deleted)));
        Assert.False(_lan.HasPermission(Client(LanIp, deleted), "write:playkind"));
    }

    [Fact]
    public void SamePassword_IsStoredUnderTwoSaltedHashes()
    {
        _users.CreateUser("ann", "same-pw", "viewer", null);
        _users.CreateUser("ben", "same-pw", "viewer", null);

        // password_hash is read straight from the table to compare exactly what is stored.
        var ann = (string)OnUsers("SELECT password_hash FROM lan_users WHERE username = 'ann'")!;
        var ben = (string)OnUsers("SELECT password_hash FROM lan_users WHERE username = 'ben'")!;

        Assert.NotEqual(ann, ben);
        // The stored value is expected to differ from an unsalted SHA-256 hex of the password, yet
        // validation still succeeds.
        Assert.NotEqual(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("same-pw"))), ann);
        Assert.NotNull(_users.TryValidate("ben", "same-pw"));
    }

    [Fact]
    public void TryAuthenticate_TakesStoredUserThenBreakGlass_AndRefusesWrongPassword()
    {
        // No LanAccess:Password is configured: no built-in admin or break-glass password answers.
        Assert.False(_lan.TryAuthenticate("admin", "rensavel-admin", out _));
        _lan.SetCredentials("rescue", "rescue-pw");

        // With no stored user of that name, SetCredentials lets the pair sign in as a break-glass
        // session.
        Assert.True(_lan.TryAuthenticate("rescue", "rescue-pw", out var breakGlass));
        Assert.True(breakGlass!.LegacyBreakGlass);

        _users.CreateUser("rescue", "rescue-pw", "viewer", "Rescue desk");
        // Once a stored user has the same name, that user is tried first, and its viewer role wins
        // over break-glass.
        Assert.True(_lan.TryAuthenticate("rescue", "rescue-pw", out var stored));
        Assert.False(stored!.LegacyBreakGlass);
        Assert.Equal("viewer", stored.Role);

        // A wrong password yields false and a null session.
        Assert.False(_lan.TryAuthenticate("rescue", "wrong", out var refused));
        Assert.Null(refused);
    }

    [Theory]
    [InlineData("viewer", "manage:settings", false)]
    [InlineData("operator", "manage:streams", true)]
    [InlineData("operator", "manage:settings", false)]
    [InlineData("admin", "manage:settings", true)]
    public void SignedInUser_HasOnlyItsRolesPermissions(string role, string permission, bool expected)
    {
        var ctx = Client(LanIp, CookieFor("user", role));

        Assert.Equal(expected, _lan.HasPermission(ctx, permission));
    }

    [Fact]
    public void Viewer_GetsA403ForSettings()
    {
        var ctx = Client(LanIp, CookieFor("vera", "viewer"));

        // Returns true when the request was refused and the 403 has already been written.
        Assert.True(_lan.RequireAdminOr403(ctx));
        Assert.Equal(403, ctx.Response.StatusCode);
    }

    [Theory]
    [InlineData("admin", "settings", true)]
    [InlineData("operator", "settings", false)]
    [InlineData("operator", "recording", true)]
    [InlineData("viewer", "results", true)]
    [InlineData("viewer", "library", true)]
    [InlineData("viewer", "streams", false)]
    public void SignedInUser_SeesOnlyItsRolesTabs(string role, string tab, bool expected)
    {
        // library is public, which is why the viewer case for library expects true whatever the
        // role grants.
        _lan.SetPublicTabs(["library"]);
        var ctx = Client(LanIp, CookieFor("user", role));

        Assert.Equal(expected, _lan.AllowedTabsFor(ctx).Contains(tab));
    }

    [Fact]
    public void AnonymousVisitor_NeverGetsOverviewOrRecording()
    {
        // Even when listed as public, overview and recording are expected to stay hidden from a
        // visitor without a cookie.
        _lan.SetPublicTabs(["overview", "recording", "report"]);

        var tabs = _lan.AllowedTabsFor(Client(LanIp));

        Assert.Contains("report", tabs);
        Assert.DoesNotContain("overview", tabs);
        Assert.DoesNotContain("recording", tabs);
    }

    [Fact]
    public void LanDisabled_RefusesLanClientButNotHost()
    {
        Assert.True(_lan.IsLanAllowed(Client(LanIp)));

        // With the LAN off, outside IPv4 and IPv6 addresses are refused, while loopback, being the
        // host itself, still passes.
        _lan.SetLanEnabled(false);

        Assert.False(_lan.IsLanAllowed(Client(LanIp)));
        Assert.False(_lan.IsLanAllowed(Client(LanIpv6)));
        Assert.True(_lan.IsLanAllowed(Client(HostIp)));
    }

    private string CookieFor(string username, string role)
    {
        // The password is always pw- plus the username, so a test can sign the same user in again.
        _users.CreateUser(username, "pw-" + username, role, null);
        Assert.True(_lan.TryAuthenticate(username, "pw-" + username, out var session));
        // A throwaway context receives the Set-Cookie; only the returned value is kept.
        return _lan.IssueSessionCookie(new DefaultHttpContext(), session!);
    }

    private object? OnUsers(string sql)
    {
        using var conn = new SqliteConnection("Data Source=" + Path.Combine(_dataDir, "lan_users.db"));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    private static string Signed(string payload) =>
        payload + "." + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(CookieKey), Encoding.UTF8.GetBytes(payload)));

    private static DefaultHttpContext Client(string ip, string? cookie = null)
    {
        var ctx = new DefaultHttpContext();
        ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        if (cookie is not null)
            ctx.Request.Headers.Cookie = LanAccessService.AuthCookieName + "=" + cookie;
        return ctx;
    }
}
