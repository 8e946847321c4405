/*
 * Holds the current security option, the last unlock and an unlock PIN as strings; the no-argument
 * constructor leaves all three null.
 */
namespace Pelrevio.Core.Models.Domain;

public class DeviceSecurity
{
	public DeviceSecurity() : this(null, null) { }

	public DeviceSecurity(string option, string unlock)
	{
		CurrentOption = option;
		LastUnlock = unlock;
	}

	public string CurrentOption;
	public string LastUnlock;
	public string UnlockPIN;
}
