/*
 * Action to take on vault timeout: Lock (0, the default) or Logout (1).
 */
namespace Pelrevio.Core.Enums;

public enum VaultTimeoutAction
{
    Lock = 0,
    Logout = 1
}
