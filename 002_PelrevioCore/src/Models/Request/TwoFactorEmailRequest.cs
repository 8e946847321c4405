/*
 * Carries the email, master password hash, device identifier and SSO session token for a
 * two-factor email request.
 */
namespace Pelrevio.Core.Models.Request;

public class TwoFactorEmailRequest
{
    public string Email { get; set; }
    public string MasterPasswordHash { get; set; }
    public string DeviceIdentifier { get; set; }
    public string SsoEmail2FaSessionToken { get; set; }
}
