/*
 * Holds an account's credentials and session data as strings: user id, access, refresh and legacy
 * tokens, MFA key, expiry time, auth code, password, passphrase and encrypted passphrase.
 */
namespace Pelrevio.Core.Models.Domain;

public class AccountTokens
{
	public AccountTokens() { }

	/// <summary>
	/// Copies all ten fields; a null source gives an object with every field null.
	/// </summary>
	public AccountTokens(AccountTokens copy)
	{
		if (copy == null) { return; }

		UserId = copy.UserId;
		AccessToken = copy.AccessToken;
		RefreshToken = copy.RefreshToken;
		LegacyToken = copy.LegacyToken;
		MFAKey = copy.MFAKey;
		TokenExpirationTime = copy.TokenExpirationTime;
		AuthCode = copy.AuthCode;
		Password = copy.Password;
		Passphrase = copy.Passphrase;
		EncryptedPassphrase = copy.EncryptedPassphrase;
	}

	public string UserId;
	public string AccessToken;
	public string RefreshToken;
	public string LegacyToken;
	public string MFAKey;
	/// <summary>
	/// Expiry is kept as a string, so comparing times needs it parsed first.
	/// </summary>
	public string TokenExpirationTime;
	public string AuthCode;
	public string Password;
	public string Passphrase;
	public string EncryptedPassphrase;
}
