/*
 * Tests IdentityService and AuthorizationService on a fresh temporary user database for each test.
 * They cover setting up the first administrator, signing in, the rights of the chief compared with
 * an ordinary administrator, and changes across a user's lifecycle. They also cover how a stored
 * legacy role and an unreadable database file are handled. Request builds a user request whose
 * default password is one the service accepts.
 */
using Braverio.Identity;
using Xunit;

namespace Braverio.Tests;

public sealed class IdentityTests : IDisposable
{
    private readonly string path = TestSupport.TempFile(".db");
    private readonly SqliteUserRepository repository;
    private readonly IdentityService identity;
    private readonly AuthorizationService authorization = new();

    public IdentityTests() { repository = new SqliteUserRepository(path); identity = new IdentityService(repository); }
    public void Dispose() => repository.Dispose();

    private static CreateUserRequest Request(string userName, string role, string password = "Employee!2345") =>
        new() { LastName = "Тестов", FirstName = userName, UserName = userName, RoleId = role, Password = password };

    [Fact]
    public void FirstAdministratorSignsInAndNoDefaultCredentialWorks()
    {
        // A new store has no users, so it asks for an initial administrator and refuses
        // admin/admin.
        Assert.True(identity.RequiresInitialAdministrator);
        Assert.Throws<UnauthorizedAccessException>(() => identity.SignIn("admin", "admin"));
        // The initial administrator gets the ChiefAdministrator role.
        identity.CreateInitialAdministrator("Проверка", "Admin", "Smoke!2345");
        Assert.False(identity.RequiresInitialAdministrator);
        var session = identity.SignIn("Admin", "Smoke!2345");
        Assert.Equal("ChiefAdministrator", session.User.RoleId);
        Assert.Throws<UnauthorizedAccessException>(() => identity.SignIn("Admin", "wrong"));
    }

    [Fact]
    public void ChiefManagesUsersAndOrdinaryAdministratorIsLimited()
    {
        var chief = identity.CreateInitialAdministrator("Проверка", "Admin", "Smoke!2345");
        var employee = identity.CreateUser(Request("employee", "Appraiser"), chief);
        Assert.Equal(employee.Id, identity.SignIn("employee", "Employee!2345").User.Id);
        // An empty password on update keeps the old one.
        var edited = Request("employee", "Appraiser", ""); edited.Phone = "+7 900 111-22-33";
        Assert.Equal("+7 900 111-22-33", identity.UpdateUser(employee.Id, edited, chief).Phone);
        Assert.Equal(employee.Id, identity.SignIn("employee", "Employee!2345").User.Id);

        // An ordinary Administrator may create users but neither edit them nor see all valuations.
        // It cannot create a Director or change a user's status, yet it can create an Appraiser.
        var admin = identity.CreateUser(Request("admin2", "Administrator", "AdminTwo!2345"), chief);
        Assert.True(authorization.HasPermission(admin, "Users.Create"));
        Assert.False(authorization.HasPermission(admin, "Users.Edit"));
        Assert.False(authorization.HasPermission(admin, "Valuations.ViewAll"));
        Assert.Throws<UnauthorizedAccessException>(() => identity.CreateUser(Request("denied", "Director"), admin));
        var created = identity.CreateUser(Request("createdbyadmin", "Appraiser", "Created!2345"), admin);
        Assert.Throws<UnauthorizedAccessException>(() => identity.SetUserStatus(created.Id, UserStatus.Blocked, admin));

        // Blocking stops sign-in. After reactivation the reset password works, and a deleted user
        // no longer appears in the list.
        identity.SetUserStatus(created.Id, UserStatus.Blocked, chief);
        Assert.ThrowsAny<Exception>(() => identity.SignIn("createdbyadmin", "Created!2345"));
        identity.SetUserStatus(created.Id, UserStatus.Active, chief);
        identity.ResetPassword(created.Id, "Reset!23456", chief);
        Assert.Equal(created.Id, identity.SignIn("createdbyadmin", "Reset!23456").User.Id);
        identity.DeleteUser(created.Id, chief);
        Assert.DoesNotContain(identity.ListUsers(), x => x.Id == created.Id);
    }

    [Fact]
    public void LegacyAdministratorRoleIsRaisedToChief()
    {
        var hash = PasswordSecurity.Hash("Legacy!2345");
        // A user with the plain Administrator role is written straight to the store, bypassing
        // IdentityService.
        repository.CreateUser(new User { Id = Guid.NewGuid().ToString("N"), FullName = "Старый", UserName = "Admin", RoleId = "Administrator", Status = UserStatus.Active, CreatedAt = DateTime.Now, PasswordHash = hash.Hash, PasswordSalt = hash.Salt, PasswordIterations = hash.Iterations });
        // After the file is closed and reopened, signing in through a new service reports
        // ChiefAdministrator.
        repository.Dispose();
        using var reopened = new SqliteUserRepository(path);
        Assert.Equal("ChiefAdministrator", new IdentityService(reopened).SignIn("Admin", "Legacy!2345").User.RoleId);

        // A store that failed to open (here a file that is no database) opens afresh once the file is gone.
        var broken = TestSupport.TempFile(".db");
        File.WriteAllText(broken, "Это не база данных SQLite, а обычный текстовый файл.");
        using var store = new SqliteUserRepository(broken);
        // Initialize on a file that is not a database throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(store.Initialize);
        File.Delete(broken);
        Assert.Equal(0, store.CountUsers());
    }
}
