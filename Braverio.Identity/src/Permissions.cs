/*
 * Defines the permission identifiers as dotted Area.Action strings. SqliteUserRepository seeds
 * fifteen of them into its permissions table, using each string as both id and name, and grants
 * subsets of them to its roles.
 */
namespace Braverio.Identity;

public static class Permissions
{
    public const string UsersView = "Users.View";
    public const string UsersCreate = "Users.Create";
    public const string UsersEdit = "Users.Edit";
    public const string ValuationsCreate = "Valuations.Create";
    public const string ValuationsViewOwn = "Valuations.ViewOwn";
    public const string ValuationsViewAll = "Valuations.ViewAll";
    public const string ValuationsEditOwn = "Valuations.EditOwn";
    public const string ValuationsEditAll = "Valuations.EditAll";
    public const string ValuationsAssign = "Valuations.Assign";
    public const string ValuationsApprove = "Valuations.Approve";
    public const string ReportsGenerate = "Reports.Generate";
    public const string ReportsApprove = "Reports.Approve";
    public const string SourcesConfigure = "Sources.Configure";
    public const string SettingsEdit = "Settings.Edit";
    public const string AuditView = "Audit.View";
    /// <summary>
    /// These three Effectiveness values are not in SqliteUserRepository's seed list, so its seeding
    /// creates no row for them and grants them to no role.
    /// </summary>
    public const string EffectivenessViewSelf = "Effectiveness.ViewSelf";
    public const string EffectivenessViewTeam = "Effectiveness.ViewTeam";
    public const string EffectivenessViewOrganization = "Effectiveness.ViewOrganization";
}
