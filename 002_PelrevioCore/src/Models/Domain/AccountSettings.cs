/*
 * Holds per-account options: remember-me, an optional region, the account type and the environment
 * URLs.
 */
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Data;

namespace Pelrevio.Core.Models.Domain;

public class AccountSettings
{
	public AccountSettings() { RememberMe = false; }

	/// <summary>
	/// Copies the EnvironmentUrls reference, not its contents, so both objects share one
	/// EnvironmentUrlData; a null source leaves every member at its default.
	/// </summary>
	public AccountSettings(AccountSettings copy)
	{
		if (copy == null) { return; }

		Region = copy.Region;
		EnvironmentUrls = copy.EnvironmentUrls;
		RememberMe = copy.RememberMe;
		AccountType = copy.AccountType;
	}

	public bool RememberMe { get; set; }
	public Region? Region { get; set; }
	public AccountType AccountType;
	public EnvironmentUrlData EnvironmentUrls;
}
