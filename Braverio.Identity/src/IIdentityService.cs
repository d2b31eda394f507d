/*
 * Declares two contracts: an identity service that bootstraps the first administrator, manages
 * accounts on an administrator's behalf and signs users in, and a storage interface for users,
 * their last-login times and audit events.
 */
using System;
using System.Collections.Generic;

namespace Braverio.Identity;

public interface IIdentityService
{
    bool RequiresInitialAdministrator { get; }
    User CreateInitialAdministrator(string fullName, string userName, string password);
    User CreateUser(CreateUserRequest request, User administrator);
    User UpdateUser(string userId, CreateUserRequest request, User administrator);
    void SetUserStatus(string userId, UserStatus status, User administrator);
    void ResetPassword(string userId, string newPassword, User administrator);
    void DeleteUser(string userId, User administrator);
    IList<User> ListUsers();
    UserSession SignIn(string userName, string password);
    UserSession SignInFromServer(string serverUserId,string userName,string fullName,string roleId,string password,string department=null);
    UserSession SignInFromServerProfile(string serverUserId,string userName,string fullName,string roleId,string department=null);
}

public interface IUserRepository
{
    /// <summary>
    /// In SqliteUserRepository, Initialize can be called repeatedly, and each data method calls it
    /// first, so callers need not call it themselves.
    /// </summary>
    void Initialize();
    int CountUsers();
    void CreateUser(User user);
    void UpdateUser(User user);
    void DeleteUser(string userId);
    User FindById(string userId);
    User FindByUserName(string userName);
    IList<User> ListUsers();
    void UpdateLastLogin(string userId, DateTime value);
    /// <summary>
    /// SqliteUserRepository ignores a null event instead of throwing.
    /// </summary>
    void AddAuditEvent(AuditEvent value);
}
