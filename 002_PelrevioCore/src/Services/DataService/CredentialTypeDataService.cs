using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps the organization's credential types. New types are created on the server first and then
/// stored under the id it returns.
/// </summary>
public class CredentialTypeDataService : BaseDataService<CredentialType>
{
    public CredentialTypeDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    #region Save
    /// <summary>
    /// Creates the credential type on the server and stores it under the id the server returns.
    /// Null when the server did not save it.
    /// </summary>
    public override async Task<long?> Add(CredentialType obj)
    {
        if (obj == null)
            return default;

        return await SaveAsync(() => _api.SaveCredentialType(obj), true, id => Store(obj, id), "credential type");
    }

    /// <summary>
    /// Saves the edited credential type on the server and then over the stored one. Null when the
    /// server did not save it.
    /// </summary>
    public override async Task<long?> Update(CredentialType obj)
    {
        if (obj == null || obj.Id < 1)
            return default;

        return await SaveAsync(() => _api.SaveCredentialType(obj), false, id => Store(obj, id), "credential type");
    }

    private async Task<long> Store(CredentialType obj, long id)
    {
        if (id > 0)
            obj.Id = id;

        await StoreAsync(obj);

        return obj.Id;
    }
    #endregion

    #region Sync
    /// <summary>
    /// Pulls the credential types and replaces the table: the new ones are upserted and the stored
    /// ones the server no longer sends are removed. Errors reach the caller, so a failed sync
    /// leaves the stored types as they were.
    /// </summary>
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var typeList = await Task.Run(() => _api.GetCredentialTypes(), cancellationToken);

        // A missing list means nothing was fetched, which is not the same as no types.
        if (typeList?.credential_types == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        await ReplaceStoredAsync(typeList.credential_types.Where(x => x != null).ToList(), x => x.Id, cancellationToken);
    }
    #endregion
}
