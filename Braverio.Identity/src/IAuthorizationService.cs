/*
 * Contract for checking a user's permission strings and listing them.
 */
using System.Collections.Generic;

namespace Braverio.Identity;

public interface IAuthorizationService
{
    bool HasPermission(User user, string permission);
    IList<string> GetPermissions(User user);
}
