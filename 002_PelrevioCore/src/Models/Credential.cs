/*
 * Holds one stored credential as a Realm object, filled from JSON through the mapped property
 * names and searchable through ISearchable. Most properties carry DoNotNotify, so no change
 * notification is woven into them. The client object is kept out of Realm, and its id and name are
 * copied into stored fields instead.
 */
using PropertyChanged;
using Realms;
using System.Text.Json.Serialization;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Models.ApiV2;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class Credential :
    RealmObject, ISearchable
{
    /// <summary>
    /// Realm primary key, so it must be unique among stored credentials.
    /// </summary>
    [PrimaryKey, JsonPropertyName("id"), DoNotNotify]
    [Realms.Preserve]
    public long Id { get; set; }


    [DoNotNotify]
    [Realms.Preserve]
    public long Pass_Id { get; set; }

    [JsonPropertyName("password"), DoNotNotify]
    [Realms.Preserve]
    public string Password { get; set; }

    [JsonPropertyName("username"), DoNotNotify]
    [Realms.Preserve]
    public string Username { get; set; }

    [JsonPropertyName("description"), DoNotNotify]
    [Realms.Preserve]
    public string Description { get; set; }

    [JsonPropertyName("credentialTypeName"), DoNotNotify]
    [Realms.Preserve]
    public string Credential_Name { get; set; }

    //Credential Type ID
    [JsonPropertyName("credentialTypeId"), DoNotNotify]
    [Realms.Preserve]
    public long CredentialId { get; set; }

    [JsonPropertyName("totp"), DoNotNotify]
    [Realms.Preserve]
    public bool Totp { get; set; }

    [JsonPropertyName("folderId"), DoNotNotify]
    [Realms.Preserve]
    public long Folder_Id { get; set; }

    [JsonPropertyName("url"), DoNotNotify]
    [Realms.Preserve]
    public string URL { get; set; }

    [JsonPropertyName("notes"), DoNotNotify]
    [Realms.Preserve]
    public string Notes { get; set; }

    [JsonPropertyName("isInMyVault"), DoNotNotify]
    [Realms.Preserve]
    public bool IsVault { get; set; }


    [JsonPropertyName("client")]
    [Ignored]
    public PasswordListClient client
    {
        get => _client;
        set
        {
            // client is Ignored by Realm and is never stored, so its id and name are copied into
            // Client_Id and Client_Name, which are stored. After the object is reloaded from
            // Realm, only those two values remain.
            _client = value;
            Client_Id = value.id;
            Client_Name = value.name;
        }
    }

    PasswordListClient _client;

    [DoNotNotify]
    [Realms.Preserve]
    public bool Is_Company_Vault { get; set; }

    [DoNotNotify]
    [Realms.Preserve]
    public string Display_URL { get; set; }

    [DoNotNotify]
    [Realms.Preserve]
    public string Formatted_URL { get; set; }

    [DoNotNotify]
    [Realms.Preserve]
    public long Client_Id { get; set; }

    [DoNotNotify]
    [Realms.Preserve]
    public string Client_Name { get; set; }

}
