/*
 * Describes one stored credential in the v2 API shape: its client and folder as ids and names and
 * as nested objects, login fields, expiry, notes, flags, TOTP and vault markers, and the password
 * itself.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2Password
{
	public string Token { get; set; }
	public APIV2Client client;
	public object folder;
	/// <summary>
	/// Nullable, so a missing id stays distinct from an id of 0.
	/// </summary>
	public long? Id { get; set; }
	public long Credential_id { get; set; }
	public long Client_id { get; set; }
	public string Credential_name { get; set; }
	public string Client_name { get; set; }
	public int Complexity_id { get; set; }
	public string State_id { get; set; }
	public string Username { get; set; }
	public string Description { get; set; }
	public string Url { get; set; }
	public string AD { get; set; }
	public bool Expires { get; set; }
	public string Date_password_expires { get; set; }
	public string Password { get; set; }
	public bool IsVault { get; set; }
	public string Folder_Name { get; set; }
	public long Folder_Id { get; set; }
	public string Notes { get; set; }
	public List<int> Flags { get; set; }
	public bool Initialize { get; set; }
	public bool Totp { get; set; }
	public bool Is_Company_Vault { get; set; }
	public bool TotpAdded;
}
