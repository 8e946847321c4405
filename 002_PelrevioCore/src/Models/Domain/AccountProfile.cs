/*
 * Holds an account's identity strings. The copy constructor duplicates every field, and a null
 * source leaves all fields null. Because the fields are strings, a copy does not change when its
 * source does.
 */
namespace Pelrevio.Core.Models.Domain;

public class AccountProfile
{
	public AccountProfile() { }

	public AccountProfile(AccountProfile copy)
	{
		if (copy == null) { return; }

		Username = copy.Username;
		Email = copy.Email;
		Name = copy.Name;
		PelrevioId = copy.PelrevioId;
		Stamp = copy.Stamp;
		OrgIdentifier = copy.OrgIdentifier;
		AvatarColor = copy.AvatarColor;
	}

	public string Username;
	public string Email;
	public string Name;
	public string PelrevioId;
	public string Stamp;
	public string OrgIdentifier;
	public string AvatarColor;
}
