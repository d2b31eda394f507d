/*
 * Plain data classes for the identity module: stored user accounts, the input for creating or
 * editing one, employee profiles, sign-in sessions and audit records. They hold no validation of
 * their own; IdentityService fills and checks them.
 */
namespace Braverio.Identity;

public sealed class User
{
    public string Id { get; set; }
    public string FullName { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public DateTime? BirthDate { get; set; }
    public string JobTitle { get; set; }
    public string Department { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public string UserName { get; set; }
    public string RoleId { get; set; }
    public UserStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    /// <summary>
    /// Base64 hash and salt from PasswordSecurity.Hash. A server profile cached without a password
    /// has empty values and zero iterations, so local password checks for it fail.
    /// </summary>
    public string PasswordHash { get; set; }
    public string PasswordSalt { get; set; }
    public int PasswordIterations { get; set; }
    public string RoleName => SystemRoles.Russian(RoleId);
    /// <summary>
    /// Any status other than the first three, Dismissed included, maps to the last label.
    /// </summary>
    public string StatusName => Status switch
    {
        UserStatus.Active => "Активен",
        UserStatus.Vacation => "Отпуск",
        UserStatus.Blocked => "Заблокирован",
        _ => "Уволен"
    };

}

public sealed class CreateUserRequest
{
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public DateTime? BirthDate { get; set; }
    public string Phone { get; set; }
    public string JobTitle { get; set; }
    public string Department { get; set; }
    public string Email { get; set; }
    public string UserName { get; set; }
    public string RoleId { get; set; }
    /// <summary>
    /// Optional on edit, where null or empty keeps the current password. On create it must have at
    /// least 8 characters.
    /// </summary>
    public string? Password { get; set; }
}

public sealed class EmployeeProfile
{
    public string UserId { get; set; }
    public string? AvatarPath { get; set; }
    public string Position { get; set; }
    public string Department { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
}

public sealed class UserSession
{
    public string Id { get; set; }
    public User User { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
}

public sealed class AuditEvent
{
    public string Id { get; set; }
    /// <summary>
    /// IdentityService puts the acting user here and the affected record's id in ObjectId. It puts
    /// a login in NewValue, or in OldValue for deletions.
    /// </summary>
    public string UserId { get; set; }
    public DateTime OccurredAt { get; set; }
    public string Action { get; set; }
    public string ObjectType { get; set; }
    public string ObjectId { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? SessionId { get; set; }
}
