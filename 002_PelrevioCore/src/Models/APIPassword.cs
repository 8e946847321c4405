/*
 * Password record exchanged with the API, holding credential, client and folder ids alongside the
 * password, username, url, notes, flags and expiry settings. Id is nullable while the other ids
 * are not, so an unset Id is null whereas an unset Credential_id or Client_id reads as 0.
 * Date_password_expires is held as text, not a date.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models;

public class APIPassword : APIBase
{
	#region Properties

	public string Token { get; set; }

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

	#endregion
}
