/*
 * Groups an account's profile, tokens and settings, built either from login input or from existing
 * parts.
 */
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Data;

namespace Pelrevio.Core.Models.Domain;

public class Account
{

	/// <summary>
	/// Uses the username as both Username and Email; every other profile and token field, and
	/// EnvironmentUrls, stay unset.
	/// </summary>
	public Account(string username, string password, string passphrase, Region region, AccountType accountType, bool rememberMe)
	{
		Profile = new AccountProfile()
		{
			Username = username,
			Email = username
		};

		Tokens = new AccountTokens()
		{
			Password = password,
			Passphrase = passphrase
		};

		Settings = new AccountSettings()
		{
			Region = region,
			RememberMe = rememberMe,
			AccountType = accountType
		};
	}

	/// <summary>
	/// Keeps the given references without copying them, so later changes made through either side
	/// are shared.
	/// </summary>
	public Account(AccountProfile profile, AccountTokens tokens, AccountSettings settings)
	{
		Profile = profile;
		Tokens = tokens;
		Settings = settings;
	}

	public AccountProfile Profile;
	public AccountTokens Tokens;
	public AccountSettings Settings;
}
