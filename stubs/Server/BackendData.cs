// Stand-in for the product's backend: the records it keeps, read from the seed file at each start
// and changed in memory only.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelrevio.Server;

public class BackendData
{
    public List<Organization> Organizations { get; set; } = new();
    public List<PermissionRecord> Permissions { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<ClientRecord> Clients { get; set; } = new();
    public List<CredentialTypeRecord> CredentialTypes { get; set; } = new();
    public List<FolderRecord> Folders { get; set; } = new();
    public List<CredentialRecord> Credentials { get; set; } = new();
    public List<TemplateRecord> Templates { get; set; } = new();
    public List<FolderRecord> DocumentFolders { get; set; } = new();
    public List<DocumentRecord> Documents { get; set; } = new();

    /// <summary>
    /// Filled while the server runs: what the app posts to user-actions and to the Atom logs.
    /// </summary>
    public List<UserActionRecord> UserActions { get; set; } = new();
    public List<LogRecord> Logs { get; set; } = new();

    public static BackendData Load(string path)
    {
        return JsonSerializer.Deserialize<BackendData>(File.ReadAllText(path));
    }

    /// <summary>
    /// Credential and document folders end up in the same table on the phone, so they share one
    /// id sequence.
    /// </summary>
    public long NextFolderId()
    {
        return Folders.Concat(DocumentFolders).Select(f => f.Id).DefaultIfEmpty().Max() + 1;
    }

    public User FindUser(string username)
    {
        return Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The organization's clients, without the other users' My Vaults.
    /// </summary>
    public IEnumerable<ClientRecord> ClientsOf(User user)
    {
        return Clients.Where(c => c.OrganizationId == user.OrganizationId && (c.OwnerUserId == null || c.OwnerUserId == user.Id))
            .OrderBy(c => c.SortOrderId).ThenBy(c => c.Id);
    }

    public ClientRecord ClientOf(User user, long clientId)
    {
        return ClientsOf(user).FirstOrDefault(c => c.Id == clientId);
    }

    public CredentialRecord CredentialOf(User user, long id)
    {
        var credential = Credentials.FirstOrDefault(c => c.Id == id && !c.Disabled);
        return credential != null && ClientOf(user, credential.ClientId) != null ? credential : null;
    }
}

public class Organization
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Key { get; set; }
    public Dictionary<string, string> Branding { get; set; } = new();
}

public class PermissionRecord
{
    public long Id { get; set; }
    public string Name { get; set; }
}

public class User
{
    public long Id { get; set; }
    public long OrganizationId { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string MfaMethod { get; set; }
    public string TotpSecret { get; set; }
    public string SsoPassword { get; set; }
    public List<long> PermissionIds { get; set; } = new();
}

public class ClientRecord
{
    public long Id { get; set; }
    public long OrganizationId { get; set; }
    /// <summary>
    /// Set only on a My Vault: the user it belongs to.
    /// </summary>
    public long? OwnerUserId { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public bool IsVault { get; set; }
    public bool Is_Company_Vault { get; set; }
    public int SortOrderId { get; set; }
}

public class CredentialTypeRecord
{
    public long Id { get; set; }
    public long OrganizationId { get; set; }
    public string Name { get; set; }
}

public class FolderRecord
{
    public long Id { get; set; }
    public long ClientId { get; set; }
    public long? ParentId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Document folders only: the document type they hold.
    /// </summary>
    public string Type { get; set; }
}

public class CredentialRecord
{
    public long Id { get; set; }
    public long ClientId { get; set; }
    public long CredentialTypeId { get; set; }
    public long FolderId { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Description { get; set; }
    public string Url { get; set; }
    public string Notes { get; set; }
    public string TotpSecret { get; set; }
    public bool Disabled { get; set; }
}

public class TemplateRecord
{
    public long Id { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }
}

public class DocumentRecord
{
    public long Id { get; set; }
    public long ClientId { get; set; }
    public string Type { get; set; }
    public long FolderId { get; set; }
    public string Label { get; set; }
    public string Description { get; set; }
    public bool Accessible { get; set; } = true;
    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Attribute key to { Name, Description, Value { Type, Text, Id } }; Value.Type is "string",
    /// "html", or the linked item's type.
    /// </summary>
    public JsonObject Fields { get; set; } = new();
}

public class UserActionRecord
{
    public long UserId { get; set; }
    public string Id { get; set; }
    public long ItemId { get; set; }
    public string ItemType { get; set; }
    public string Action { get; set; }
    public DateTimeOffset ActionDate { get; set; }
}

public class LogRecord
{
    public string Type { get; set; }
    public string RequestId { get; set; }
    public string Payload { get; set; }
    public DateTime Received { get; set; }
}
