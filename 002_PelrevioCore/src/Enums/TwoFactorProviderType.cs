/*
 * Two-factor provider kinds stored as a byte, with OTP as the zero default.
 */
namespace Pelrevio.Core.Enums;

public enum TwoFactorProviderType : byte
{
    OTP = 0,
    Duo = 1,
    Remember = 2
}
