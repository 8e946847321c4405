/*
 * Holds an SSO authentication result as a success flag plus strings: a message, legacy, access and
 * refresh tokens, the expiry time, MFA key and type, the encrypted passphrase, and the user's
 * email and id.
 */
namespace Pelrevio.Core.Models.ApiV2;

internal class APISsoAuthentication
{
	public bool Success { get; set; }
	public string Legacy_Token { get; set; }
	public string Access_Token { get; set; }
	public string Refresh_Token { get; set; }
	public string Expiry_Time { get; set; }
	public string Mfa_Key { get; set; }
	public string Mfa_Type { get; set; }
	public string Encrypted_Passphrase { get; set; }
	public string User_Email { get; set; }
	public string User_Id { get; set; }
	public string Message { get; set; }
}
