/*
 * Account states. SqliteUserRepository stores them as their integer values 0–3, so their
 * declaration order matters.
 */
namespace Braverio.Identity;

public enum UserStatus
{
    Active,
    Vacation,
    Blocked,
    Dismissed
}
