namespace RensaVel.Server;

/// <summary>Signed-in LAN identity carried in the session cookie.</summary>
public sealed class LanSession
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public bool LegacyBreakGlass { get; set; }
}

/// <summary>LAN roles (admin, operator, viewer), their permissions and the UI tabs each may open.</summary>
public static class LanPermissions
{
    public static readonly string[] AllTabIds =
    [
        "overview", "fingerprint", "identify", "library", "streams", "monitor",
        "recording", "results", "report", "about", "settings"
    ];

    private static readonly HashSet<string> Roles = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin", "operator", "viewer"
    };

    private static readonly HashSet<string> OperatorPermissions = new(StringComparer.OrdinalIgnoreCase)
    {
        "manage:library", "manage:streams", "write:playkind"
    };

    private static readonly string[] ViewerTabs = ["report", "results", "about"];

    public static bool IsValidRole(string? role) => role is not null && Roles.Contains(role);

    public static bool RoleHasPermission(string? role, string permission)
    {
        if (string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(role, "operator", StringComparison.OrdinalIgnoreCase))
            return OperatorPermissions.Contains(permission);
        return false;
    }

    public static IReadOnlySet<string> AllowedTabsForRole(string? role, IEnumerable<string> publicTabs)
    {
        var tabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase))
        {
            tabs.UnionWith(AllTabIds);
        }
        else if (string.Equals(role, "operator", StringComparison.OrdinalIgnoreCase))
        {
            tabs.UnionWith(AllTabIds);
            tabs.Remove("settings");
        }
        else if (string.Equals(role, "viewer", StringComparison.OrdinalIgnoreCase))
        {
            tabs.UnionWith(publicTabs);
            tabs.UnionWith(ViewerTabs);
        }
        return tabs;
    }
}
