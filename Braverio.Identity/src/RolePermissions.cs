/*
 * Answers permission questions from a fixed in-memory table that maps each of the six system role
 * ids to its list of permission names. GetPermissions looks up the user's role, matching role keys
 * while ignoring case, and HasPermission tests membership in the resulting list. A null user,
 * blank role or unknown role gets no permissions at all. Each service instance builds its own
 * table.
 */
namespace Braverio.Identity;

public sealed class AuthorizationService : IAuthorizationService
{
    /// <summary>
    /// Roles do not inherit from one another, so each list is complete on its own. Administrator
    /// has Users.Create but lacks Users.View and Users.Edit.
    /// </summary>
    private readonly Dictionary<string, IList<string>> rolePermissions = new(StringComparer.OrdinalIgnoreCase)
    {
        [SystemRoles.ChiefAdministrator] = new[]
        {
            "Users.View", "Users.Create", "Users.Edit", "Valuations.Create",
            "Valuations.ViewOwn", "Valuations.ViewAll", "Valuations.EditOwn",
            "Valuations.EditAll", "Valuations.Assign", "Valuations.Approve",
            "Reports.Generate", "Reports.Approve", "Sources.Configure",
                        "Settings.Edit", "Audit.View", "Effectiveness.ViewSelf"
        },
        [SystemRoles.Administrator] = new[]
        {
            "Users.Create",
                        "Valuations.Create",
                        "Valuations.ViewOwn", "Valuations.EditOwn",
                        "Valuations.Assign",
                        "Reports.Generate",
                        "Effectiveness.ViewSelf"
        },
        [SystemRoles.Director] = new[]
        {
                        "Valuations.Create", "Valuations.ViewOwn",
                        "Valuations.ViewAll", "Valuations.EditOwn", "Valuations.Assign",
                        "Valuations.Approve", "Reports.Generate", "Reports.Approve",
                        "Effectiveness.ViewSelf", "Effectiveness.ViewOrganization"
        },
        [SystemRoles.Manager] = new[]
        {
                        "Valuations.Create", "Valuations.ViewOwn", "Valuations.EditOwn", "Valuations.Assign",
                        "Reports.Generate",
                        "Effectiveness.ViewSelf", "Effectiveness.ViewTeam"
        },
        [SystemRoles.SeniorAppraiser] = new[]
        {
                        "Valuations.Create", "Valuations.ViewOwn", "Valuations.EditOwn", "Valuations.Approve",
                        "Reports.Generate",
                        "Effectiveness.ViewSelf"
        },
        [SystemRoles.Appraiser] = new[]
        {
                        "Valuations.Create", "Valuations.ViewOwn", "Valuations.EditOwn",
                        "Reports.Generate",
                        "Effectiveness.ViewSelf"
        }
    };

    public bool HasPermission(User? user, string permission)
    {
        // A null user short-circuits to false before any lookup.
        return user is not null && GetPermissions(user).Contains(permission);
    }

    public IList<string> GetPermissions(User? user)
    {
        // An unknown role such as "Guest" falls through to the empty array, so every permission
        // test for it is false.
        if (user is null || string.IsNullOrWhiteSpace(user.RoleId)
            || !rolePermissions.TryGetValue(user.RoleId, out var permissions))
        {
            return Array.Empty<string>();
        }

        // Returns the dictionary's own array, not a copy.
        return permissions;
    }
}

internal static class PermissionListExtensions
{
    /// <summary>
    /// Linear search that compares ordinally while ignoring case. An empty list returns false.
    /// </summary>
    public static bool Contains(this IList<string> values, string value)
    {
        foreach (var item in values)
            if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
