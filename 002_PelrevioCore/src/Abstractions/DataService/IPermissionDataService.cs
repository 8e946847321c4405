/*
 * Extends the generic Permission data service with a load flag, read-only boolean flags for named
 * capabilities such as folder, password, vault and document access, and a general HasAccess check
 * that takes a numeric permission id.
 */
using Pelrevio.Core.Models;

namespace Pelrevio.Core.Abstractions.DataService;

public interface IPermissionDataService : IDataService<Permission>
{
    bool IsDBLoaded { get; }
    bool FolderAddEdit { get; }
    bool PasswordAdd { get;  }
    bool PasswordEdit { get;  }
    bool PasswordView { get; }
    bool PasswordArchive { get; }
    bool MyVaultAccess { get; }
    bool CredentialTypesAddEdit { get; }
    bool PasswordTotpAddRemove { get; }
    bool DocumentAccess { get; }
    bool HasAccess(long permissionId);
}
