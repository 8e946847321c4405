using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps the permissions granted to the signed-in user. A permission is held when a row with its
/// PermissionConstants id is stored; each flag reads the constant of the same name.
/// </summary>
public class PermissionDataService : BaseDataService<Permission>, IPermissionDataService
{
    /// <summary>
    /// Set once a sync has stored the server's permission list, and cleared by Reset.
    /// </summary>
    private bool _isDBLoaded;

    public PermissionDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    #region Permissions
    public bool IsDBLoaded => _isDBLoaded;

    public bool FolderAddEdit => HasAccess(PermissionConstants.FolderAddEdit);

    public bool PasswordAdd => HasAccess(PermissionConstants.PasswordAdd);

    public bool PasswordEdit => HasAccess(PermissionConstants.PasswordEdit);

    public bool PasswordView => HasAccess(PermissionConstants.PasswordView);

    public bool PasswordArchive => HasAccess(PermissionConstants.PasswordArchive);

    public bool MyVaultAccess => HasAccess(PermissionConstants.VaultAccess);

    public bool CredentialTypesAddEdit => HasAccess(PermissionConstants.CredentialTypeAddEdit);

    public bool PasswordTotpAddRemove => HasAccess(PermissionConstants.PasswordTotpAddRemove);

    public bool DocumentAccess => HasAccess(PermissionConstants.DocumentView);

    public bool HasAccess(long permissionId)
    {
        return Find(permissionId) != null;
    }
    #endregion

    #region Sync
    /// <summary>
    /// Pulls the user's permissions and replaces the table: the new ones are upserted and the
    /// stored ones the server no longer grants are removed. Errors reach the caller, so a failed
    /// sync leaves the stored permissions as they were.
    /// </summary>
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var permissionList = await Task.Run(() => _api.GetPermissions(), cancellationToken);

        // A missing list means nothing was fetched, which is not the same as no permissions.
        if (permissionList?.data == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        await ReplaceStoredAsync(permissionList.data.Where(x => x != null).ToList(), x => x.Id, cancellationToken);

        _isDBLoaded = true;
    }
    #endregion

    #region Reset
    public override async Task Reset()
    {
        _isDBLoaded = false;

        await base.Reset();
    }
    #endregion
}
