/*
 * Manages local user accounts on top of an IUserRepository. It creates the first chief
 * administrator, signs users in against locally stored password hashes, caches accounts returned
 * by a server, and lets administrators create, edit, block, reset and delete users. The repository
 * is the only shared state, and the constructor initializes it before any other method can run.
 * Each successful change or sign-in writes an AuditEvent after the data write. Input and
 * permission checks throw before the repository is written.
 */
namespace Braverio.Identity;

public sealed class IdentityService : IIdentityService
{
    private readonly IUserRepository repository;

    public IdentityService(IUserRepository repository)
    {
        // A null repository fails at once. Initialize runs here so that every later method can
        // assume the store is ready.
        this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
        this.repository.Initialize();
    }

    /// <summary>
    /// True only while no account named Admin exists and no user holds the chief administrator
    /// role; either one closes this path. It reads every user, so its cost grows with the user
    /// table.
    /// </summary>
    public bool RequiresInitialAdministrator =>
        repository.FindByUserName("Admin") is null
        && !repository.ListUsers().Any(x => x.RoleId == SystemRoles.ChiefAdministrator);

    public User CreateInitialAdministrator(string fullName, string userName, string password)
    {
        // Checked first, so a second call fails even with valid input. This method takes no acting
        // administrator, so it works only while the system has neither account.
        if (!RequiresInitialAdministrator)
            throw new InvalidOperationException("Первоначальный администратор уже создан.");
        if (string.IsNullOrWhiteSpace(fullName))
            throw new ArgumentException("Введите ФИО администратора.");
        // Length is measured after trimming, so "  ab " is rejected while " abc " is stored as
        // abc.
        if (string.IsNullOrWhiteSpace(userName) || userName.Trim().Length < 3)
            throw new ArgumentException("Логин должен содержать не менее 3 символов.");

        // Hash also enforces the password rule (not blank, at least 8 characters) and throws
        // ArgumentException before the user is stored.
        var credential = PasswordSecurity.Hash(password);
        var user = new User
        {
            Id = Guid.NewGuid().ToString("N"),
            FullName = fullName.Trim(),
            JobTitle = "Главный администратор системы",
            UserName = userName.Trim(),
            RoleId = SystemRoles.ChiefAdministrator,
            Status = UserStatus.Active,
            CreatedAt = DateTime.Now,
            PasswordHash = credential.Hash,
            PasswordSalt = credential.Salt,
            PasswordIterations = credential.Iterations
        };

        // The audit entry is added only after the user is stored, and it records the new login as
        // NewValue.
        repository.CreateUser(user);
        repository.AddAuditEvent(new AuditEvent
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = user.Id,
            OccurredAt = DateTime.Now,
            Action = "Identity.InitialAdministratorCreated",
            ObjectType = "User",
            ObjectId = user.Id,
            NewValue = user.UserName
        });

        return user;
    }

    public UserSession SignIn(string userName, string password)
    {
        var user = repository.FindByUserName(userName);
        // A missing user and a wrong password raise the same exception and message, so the caller
        // cannot tell which one failed. Accounts with an empty hash or salt, such as server
        // profiles cached without a password, always fail here because Verify returns false.
        if (user is null || !PasswordSecurity.Verify(password, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
            throw new UnauthorizedAccessException("Неверный логин или пароль.");
        // Status is checked only after the password matches, so the blocked message reaches only
        // someone who knows the password. Active and Vacation users both pass.
        if (user.Status is UserStatus.Blocked or UserStatus.Dismissed)
            throw new UnauthorizedAccessException("Учётная запись заблокирована.");

        var now = DateTime.Now;
        // The repository and the in-memory user get the same timestamp, which also becomes the
        // session's start and last-activity time.
        repository.UpdateLastLogin(user.Id, now);
        user.LastLoginAt = now;
        // The session is not passed to the repository. Its id appears in the audit event as both
        // ObjectId and SessionId.
        var session = new UserSession { Id = Guid.NewGuid().ToString("N"), User = user, StartedAt = now, LastActivityAt = now };
        repository.AddAuditEvent(new AuditEvent { Id = Guid.NewGuid().ToString("N"), UserId = user.Id, OccurredAt = now, Action = "Identity.SignIn", ObjectType = "UserSession", ObjectId = session.Id, SessionId = session.Id });
        return session;
    }

    /// <summary>
    /// Caches the server profile together with a local hash of the given password, then signs in
    /// through the normal local password check.
    /// </summary>
    public UserSession SignInFromServer(string serverUserId, string userName, string fullName, string roleId, string password, string? department = null)
    {
        return SignInFromServerCore(serverUserId, userName, fullName, roleId, password, true, department);
    }

    /// <summary>
    /// Caches the server profile without any password. A new account gets empty hash fields, an
    /// existing one keeps its stored hash, and the session is created without a local password
    /// check.
    /// </summary>
    public UserSession SignInFromServerProfile(string serverUserId, string userName, string fullName, string roleId, string? department = null)
    {
        return SignInFromServerCore(serverUserId, userName, fullName, roleId, null, false, department);
    }

    /// <summary>
    /// Shared body of both server paths. updateOfflinePassword chooses between rehashing the given
    /// password and leaving stored credentials untouched.
    /// </summary>
    private UserSession SignInFromServerCore(string serverUserId, string userName, string fullName, string roleId, string? password, bool updateOfflinePassword, string? department)
    {
        // Login and display name are trimmed. A blank value throws ArgumentException before any
        // lookup.
        var login = Required(userName, "Введите логин.");
        var displayName = Required(fullName, "Сервер не вернул имя пользователя.");
        // On the password path a blank password throws UnauthorizedAccessException here. A
        // non-blank password under 8 characters throws ArgumentException from Hash below.
        if (updateOfflinePassword && string.IsNullOrWhiteSpace(password)) throw new UnauthorizedAccessException("Введите пароль.");
        // Any role id outside the six constants falls back to Appraiser, including null or a
        // differently cased name, since the patterns compare exactly. Unlike CreateUser, the chief
        // administrator role is accepted from the server.
        if (roleId is not SystemRoles.ChiefAdministrator and not SystemRoles.Administrator and not SystemRoles.Director and not SystemRoles.Manager and not SystemRoles.SeniorAppraiser and not SystemRoles.Appraiser)
            roleId = SystemRoles.Appraiser;

        var user = repository.FindByUserName(login);
        // Hashed before any repository write, so a password rejected by Hash leaves the store
        // untouched.
        var credential = updateOfflinePassword ? PasswordSecurity.Hash(password!) : null;
        // The display name splits on spaces into surname, given name, then the rest. "A B C D"
        // gives LastName A, FirstName B and MiddleName "C D"; a single word fills only LastName.
        var pieces = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (user is null)
        {
            // A new account takes the trimmed server id when one is given, otherwise a fresh GUID.
            // A null department is stored as empty.
            user = new User
            {
                Id = string.IsNullOrWhiteSpace(serverUserId) ? Guid.NewGuid().ToString("N") : serverUserId.Trim(),
                UserName = login,
                FullName = displayName,
                LastName = pieces.Length > 0 ? pieces[0] : displayName,
                FirstName = pieces.Length > 1 ? pieces[1] : "",
                MiddleName = pieces.Length > 2 ? string.Join(" ", pieces.Skip(2)) : "",
                Department = (department ?? "").Trim(),
                RoleId = roleId,
                Status = UserStatus.Active,
                CreatedAt = DateTime.Now,
                PasswordHash = credential?.Hash ?? "",
                PasswordSalt = credential?.Salt ?? "",
                PasswordIterations = credential?.Iterations ?? 0
            };
            repository.CreateUser(user);
        }
        else
        {
            // Existing accounts are matched by login, not by server id, and keep their local Id.
            // Name fields are overwritten from the server every time.
            user.FullName = displayName;
            user.LastName = pieces.Length > 0 ? pieces[0] : displayName;
            user.FirstName = pieces.Length > 1 ? pieces[1] : "";
            user.MiddleName = pieces.Length > 2 ? string.Join(" ", pieces.Skip(2)) : "";
            // A null department keeps the stored one, while an empty string clears it.
            if (department is not null) user.Department = department.Trim();
            user.RoleId = roleId;
            // Status is forced back to Active, so a locally blocked or dismissed account becomes
            // usable again once the server returns it.
            user.Status = UserStatus.Active;
            // credential is null on the profile-only path, so hash, salt and iterations stay as
            // stored.
            if (credential is not null)
            {
                user.PasswordHash = credential.Hash;
                user.PasswordSalt = credential.Salt;
                user.PasswordIterations = credential.Iterations;
            }
            repository.UpdateUser(user);
        }
        // Logged on both paths before any session exists.
        repository.AddAuditEvent(new AuditEvent { Id = Guid.NewGuid().ToString("N"), UserId = user.Id, OccurredAt = DateTime.Now, Action = "Identity.ServerAccountCached", ObjectType = "User", ObjectId = user.Id, NewValue = user.UserName });
        // The password path returns through SignIn. SignIn reloads the user by login, verifies the
        // hash just stored and writes its own Identity.SignIn event.
        if (updateOfflinePassword) return SignIn(login, password!);

        // The profile-only path repeats SignIn's timestamping and session creation under a
        // different audit action, without password verification. The status check is not needed
        // because the account was just set Active.
        var now = DateTime.Now;
        repository.UpdateLastLogin(user.Id, now);
        user.LastLoginAt = now;
        var session = new UserSession { Id = Guid.NewGuid().ToString("N"), User = user, StartedAt = now, LastActivityAt = now };
        repository.AddAuditEvent(new AuditEvent { Id = Guid.NewGuid().ToString("N"), UserId = user.Id, OccurredAt = now, Action = "Identity.ServerProfileSignIn", ObjectType = "UserSession", ObjectId = session.Id, SessionId = session.Id });
        return session;
    }
    /// <summary>
    /// Returns the repository's list directly, with no permission check.
    /// </summary>
    public IList<User> ListUsers() => repository.ListUsers();

    /// <summary>
    /// Chief administrators and administrators may call this. The caller's role is checked before
    /// the request is examined.
    /// </summary>
    public User CreateUser(CreateUserRequest request, User administrator)
    {
        if (!CanCreateUsers(administrator)) throw new UnauthorizedAccessException("Создавать пользователей может только администратор системы.");
        if (request is null) throw new ArgumentNullException(nameof(request));

        var last = Required(request.LastName, "Введите фамилию.");
        var first = Required(request.FirstName, "Введите имя.");
        var middle = (request.MiddleName ?? "").Trim();
        var birth = request.BirthDate?.Date;
        // The birth date is compared by day. It must be on or after 1 January 1900 and strictly
        // before today.
        if (birth is not null && (birth < new DateTime(1900,1,1) || birth >= DateTime.Today)) throw new ArgumentException("Проверьте дату рождения.");
        var phone = (request.Phone ?? "").Trim();
        // A non-empty phone needs at least six digits anywhere in it. "+7 (12) 345" passes with
        // the digits 7,1,2,3,4,5, while "12-34" fails.
        if (phone.Length > 0 && phone.Count(char.IsDigit) < 6) throw new ArgumentException("Проверьте номер телефона.");
        var position = (request.JobTitle ?? "").Trim();
        var department = (request.Department ?? "").Trim();
        var email = (request.Email ?? "").Trim();
        if (email.Length > 0 && (email.IndexOf('@') < 1 || email.IndexOf('@') + 2 > email.Length || email.IndexOf('.', email.IndexOf('@') + 2) < 0)) throw new ArgumentException("Проверьте e-mail.");
        var userName = Required(request.UserName, "Введите логин.");
        if (userName.Length < 3) throw new ArgumentException("Логин должен содержать не менее 3 символов.");
        // Login uniqueness is whatever FindByUserName matches. E-mail uniqueness below ignores
        // case and scans all users.
        if (repository.FindByUserName(userName) is not null) throw new ArgumentException("Пользователь с таким логином уже существует.");
        if (email.Length > 0 && repository.ListUsers().Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Пользователь с таким e-mail уже существует.");
        var roleId = request.RoleId;
        // The chief administrator role is not in this list, so it can never be granted here.
        // Unknown or missing role ids become Appraiser.
        if (roleId is not SystemRoles.Administrator and not SystemRoles.Director and not SystemRoles.Manager and not SystemRoles.SeniorAppraiser and not SystemRoles.Appraiser) roleId = SystemRoles.Appraiser;
        // The pattern with "or" binds tighter than &&. So this reads: a plain administrator may
        // not assign Administrator or Director.
        if (administrator.RoleId == SystemRoles.Administrator && roleId is SystemRoles.Administrator or SystemRoles.Director)
            throw new UnauthorizedAccessException("Назначать роли «Администратор» и «Директор» может только главный администратор.");

        // Hash runs only after every other check has passed. A null, blank or short password
        // throws ArgumentException there.
        var credential = PasswordSecurity.Hash(request.Password);
        // FullName is "Last First", with " Middle" appended only when a middle name was given.
        var fullName = last + " " + first + (middle.Length>0 ? " "+middle : "");
        var user = new User { Id = Guid.NewGuid().ToString("N"), FullName = fullName, LastName = last, FirstName = first, MiddleName = middle, BirthDate = birth, Phone = phone, JobTitle = position, Department = department, Email = email, UserName = userName, RoleId = roleId, Status = UserStatus.Active, CreatedAt = DateTime.Now, PasswordHash = credential.Hash, PasswordSalt = credential.Salt, PasswordIterations = credential.Iterations };
        repository.CreateUser(user);
        // UserId records the creating administrator, and ObjectId records the new account.
        repository.AddAuditEvent(new AuditEvent { Id = Guid.NewGuid().ToString("N"), UserId = administrator.Id, OccurredAt = DateTime.Now, Action = "Identity.UserCreated", ObjectType = "User", ObjectId = user.Id, NewValue = user.UserName });
        return user;
    }

    /// <summary>
    /// Only the chief administrator may edit. The field rules match CreateUser, except that
    /// uniqueness checks skip the edited user and the password is optional.
    /// </summary>
    public User UpdateUser(string userId, CreateUserRequest request, User administrator)
    {
        DemandChief(administrator);
        var user = repository.FindById(userId) ?? throw new ArgumentException("Пользователь не найден.");
        if (request is null) throw new ArgumentNullException(nameof(request));
        var last = Required(request.LastName, "Введите фамилию.");
        var first = Required(request.FirstName, "Введите имя.");
        var middle = (request.MiddleName ?? "").Trim();
        var birth = request.BirthDate?.Date;
        if (birth is not null && (birth < new DateTime(1900,1,1) || birth >= DateTime.Today)) throw new ArgumentException("Проверьте дату рождения.");
        var phone = (request.Phone ?? "").Trim();
        if (phone.Length > 0 && phone.Count(char.IsDigit) < 6) throw new ArgumentException("Проверьте номер телефона.");
        var position = (request.JobTitle ?? "").Trim();
        var department = (request.Department ?? "").Trim();
        var email = (request.Email ?? "").Trim();
        if (email.Length > 0 && (email.IndexOf('@') < 1 || email.IndexOf('@') + 2 > email.Length || email.IndexOf('.', email.IndexOf('@') + 2) < 0)) throw new ArgumentException("Проверьте e-mail.");
        var userName = Required(request.UserName, "Введите логин.");
        if (userName.Length < 3) throw new ArgumentException("Логин должен содержать не менее 3 символов.");
        var existing = repository.FindByUserName(userName);
        // Keeping the same login passes, because the match is this same user.
        if (existing is not null && existing.Id != user.Id) throw new ArgumentException("Пользователь с таким логином уже существует.");
        if (email.Length > 0 && repository.ListUsers().Any(x => x.Id != user.Id && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Пользователь с таким e-mail уже существует.");
        var roleId = request.RoleId;
        if (roleId is not SystemRoles.Administrator and not SystemRoles.Director and not SystemRoles.Manager and not SystemRoles.SeniorAppraiser and not SystemRoles.Appraiser) roleId = SystemRoles.Appraiser;
        // This uses the stored login and role before they are overwritten below. The account named
        // Admin in any casing, or any current chief administrator, stays chief whatever role the
        // request asks for.
        if (string.Equals(user.UserName, "Admin", StringComparison.OrdinalIgnoreCase) || user.RoleId == SystemRoles.ChiefAdministrator) roleId = SystemRoles.ChiefAdministrator;

        user.LastName = last; user.FirstName = first; user.MiddleName = middle;
        user.FullName = last + " " + first + (middle.Length>0 ? " "+middle : "");
        user.BirthDate = birth; user.Phone = phone; user.JobTitle = position; user.Department = department; user.Email = email;
        user.UserName = userName; user.RoleId = roleId;
        // A null or empty password keeps the existing hash. A non-empty one must still satisfy
        // Hash's 8-character rule.
        if (!string.IsNullOrEmpty(request.Password))
        {
            var credential = PasswordSecurity.Hash(request.Password);
            user.PasswordHash = credential.Hash; user.PasswordSalt = credential.Salt; user.PasswordIterations = credential.Iterations;
        }
        repository.UpdateUser(user);
        // Audit writes the login as it is after the change as NewValue.
        Audit(administrator, "Identity.UserUpdated", user);
        return user;
    }

    public void SetUserStatus(string userId, UserStatus status, User administrator)
    {
        DemandChief(administrator);
        var user = repository.FindById(userId) ?? throw new ArgumentException("Пользователь не найден.");
        // Applies to every status value, not only blocking. The caller's own account and any chief
        // administrator cannot be changed; other users may be set to any status, including back to
        // Active.
        if (user.Id == administrator.Id || user.RoleId == SystemRoles.ChiefAdministrator) throw new InvalidOperationException("Нельзя заблокировать учётную запись главного администратора.");
        user.Status = status;
        repository.UpdateUser(user);
        Audit(administrator, "Identity.UserStatusChanged", user);
    }

    public void ResetPassword(string userId, string newPassword, User administrator)
    {
        DemandChief(administrator);
        var user = repository.FindById(userId) ?? throw new ArgumentException("Пользователь не найден.");
        // Any account may be reset, the caller's own included. Hash rejects passwords under 8
        // characters before the user is changed.
        var credential = PasswordSecurity.Hash(newPassword);
        user.PasswordHash = credential.Hash;
        user.PasswordSalt = credential.Salt;
        user.PasswordIterations = credential.Iterations;
        repository.UpdateUser(user);
        Audit(administrator, "Identity.PasswordReset", user);
    }

    public void DeleteUser(string userId, User administrator)
    {
        DemandChief(administrator);
        var user = repository.FindById(userId) ?? throw new ArgumentException("Пользователь не найден.");
        // The caller, any chief administrator and the Admin login in any casing are protected.
        if (user.Id == administrator.Id || user.RoleId == SystemRoles.ChiefAdministrator || string.Equals(user.UserName, "Admin", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Нельзя удалить главного администратора.");
        repository.DeleteUser(user.Id);
        // Built inline rather than through Audit so that the removed login goes into OldValue.
        repository.AddAuditEvent(new AuditEvent { Id = Guid.NewGuid().ToString("N"), UserId = administrator.Id, OccurredAt = DateTime.Now, Action = "Identity.UserDeleted", ObjectType = "User", ObjectId = user.Id, OldValue = user.UserName });
    }

    /// <summary>
    /// Shared audit record for administrator edits: the actor goes in UserId, the target account in
    /// ObjectId, and its current login in NewValue.
    /// </summary>
    private void Audit(User administrator, string action, User target)
    {
        repository.AddAuditEvent(new AuditEvent
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = administrator.Id,
            OccurredAt = DateTime.Now,
            Action = action,
            ObjectType = "User",
            ObjectId = target.Id,
            NewValue = target.UserName
        });
    }

    /// <summary>
    /// Throws ArgumentException with the given message for null, empty or whitespace input;
    /// otherwise returns the value trimmed.
    /// </summary>
    private static string Required(string? value, string message)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(message);
        return value.Trim();
    }

    /// <summary>
    /// True for chief administrators and administrators. A null user gives false rather than
    /// throwing.
    /// </summary>
    private static bool CanCreateUsers(User user) => user is not null && user.RoleId is SystemRoles.ChiefAdministrator or SystemRoles.Administrator;

    /// <summary>
    /// Throws UnauthorizedAccessException unless the user is non-null and has exactly the chief
    /// administrator role id.
    /// </summary>
    private static void DemandChief(User user)
    {
        if (user is null || user.RoleId != SystemRoles.ChiefAdministrator)
            throw new UnauthorizedAccessException("Действие доступно только главному администратору.");
    }

}
