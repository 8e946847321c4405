/*
 * Login outcomes in which NoneOrFailed is 0, so an unset value reads as none or failed.
 */
namespace Pelrevio.Core.Enums;

public enum LoginStatus
{
    NoneOrFailed = 0,
    MFARequired = 1,
    Locked = 2,
    Authenticated = 3,
}
