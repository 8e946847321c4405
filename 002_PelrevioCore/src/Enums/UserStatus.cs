/*
 * User states in which Nope is 0 and so the default, followed by Authenticated, Locked and
 * Expired.
 */
namespace Pelrevio.Core.Enums;

public enum UserStatus
{
    Nope = 0,
    Authenticated = 1,
    Locked = 2,
    Expired = 3
}
