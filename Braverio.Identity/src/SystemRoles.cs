/*
 * Defines the six role ids stored in User.RoleId and maps each one to its Russian display name.
 */
namespace Braverio.Identity;

/// <summary>
/// Системные роли, заложенные в модуль учётных записей.
/// </summary>
public static class SystemRoles
{
    public const string ChiefAdministrator = "ChiefAdministrator";
    public const string Administrator = "Administrator";
    public const string Director = "Director";
    public const string Manager = "Manager";
    public const string SeniorAppraiser = "SeniorAppraiser";
    public const string Appraiser = "Appraiser";

    /// <summary>
    /// Comparison is exact and case-sensitive. A null, unknown or differently cased id falls to the
    /// last name, the same one Appraiser gets.
    /// </summary>
    public static string Russian(string role)
    {
        if (role == ChiefAdministrator) return "Главный администратор";
        if (role == Administrator) return "Администратор";
        if (role == Director) return "Директор";
        if (role == Manager) return "Руководитель";
        if (role == SeniorAppraiser) return "Старший оценщик";
        return "Оценщик";
    }
}

public sealed class Role
{
    public string Id { get; set; }
    public string Name { get; set; }
    public IList<string> Permissions { get; set; }
}
