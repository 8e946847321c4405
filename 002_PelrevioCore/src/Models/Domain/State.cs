/*
 * Bundles the account profile, tokens and settings with device security; all four start out null.
 */
namespace Pelrevio.Core.Models.Domain;


public class State
{
	public AccountProfile AccountProfile { get; set; }

	public AccountTokens AccountTokens { get; set; }

	public AccountSettings AccountSettings { get; set; }

	public DeviceSecurity Security { get; set; }

}
