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
public class CredentialTypeDataService : BaseDataService, IDataService<CredentialType>
{
    private ILogger _logger;
    private CancellationToken _cancellationToken;

    public CredentialTypeDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
        _logger = logger;
    }

    #region Load
    public List<CredentialType> All()
    {
        // Returns an empty list when the database is not a Realm instance.
        return (db as Realm)?.All<CredentialType>().ToList() ?? new List<CredentialType>();
    }

    public async Task<List<CredentialType>> AllAsync() => await Task.FromResult(All());

    public CredentialType Find(long id)
    {
        return (db as Realm)?.Find<CredentialType>(id);
    }

    public async Task<CredentialType> FindAsync(long id) => await Task.FromResult(Find(id));

    public List<CredentialType> FromClient(long clientId)
    {
        throw new NotSupportedException();
    }

    public Task<List<CredentialType>> FromClientAsync(long clientId)
    {
        throw new NotSupportedException();
    }
    #endregion

    #region Save
    /// <summary>
    /// Creates the credential type on the server and stores it under the id the server returns.
    /// Null when the server did not save it.
    /// </summary>
    public async Task<long?> Add(CredentialType obj)
    {
        if (obj == null)
            return default;

        try
        {
            var result = await _api.SaveCredentialType(obj);

            if (result == null || !result.Success || result.Id < 1)
            {
                _logger.WriteLog($"Failed to save credential type: {result?.Message}");
                return default;
            }

            obj.Id = result.Id;
            await Store(obj);

            return obj.Id;
        }
        catch (Exception ex)
        {
            _logger.WriteLog("Failed to save credential type", ex);
        }

        return default;
    }

    /// <summary>
    /// Saves the edited credential type on the server and then over the stored one. Null when the
    /// server did not save it.
    /// </summary>
    public async Task<long?> Update(CredentialType obj)
    {
        if (obj == null || obj.Id < 1)
            return default;

        try
        {
            var result = await _api.SaveCredentialType(obj);

            if (result == null || !result.Success)
            {
                _logger.WriteLog($"Failed to update credential type: {result?.Message}");
                return default;
            }

            if (result.Id > 0)
                obj.Id = result.Id;

            await Store(obj);

            return obj.Id;
        }
        catch (Exception ex)
        {
            _logger.WriteLog("Failed to update credential type", ex);
        }

        return default;
    }

    public async Task<bool> Delete(CredentialType obj)
    {
        throw new NotSupportedException();
    }

    public Task WriteAsync(Action action)
    {
        if (db is Realm realm)
            return realm.WriteAsync(action, _cancellationToken);

        return Task.CompletedTask;
    }

    private async Task Store(CredentialType obj)
    {
        if (db is not Realm conn)
            return;

        // Not tied to a sync's cancellation: the server has already saved it.
        await conn.WriteAsync(() =>
        {
            conn.Add(obj, update: true);
            conn.Refresh();
        });
    }
    #endregion

    #region Sync
    /// <summary>
    /// Pulls the credential types and replaces the table: the new ones are upserted and the stored
    /// ones the server no longer sends are removed. Errors reach the caller, so a failed sync
    /// leaves the stored types as they were.
    /// </summary>
    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var typeList = await Task.Run(() => _api.GetCredentialTypes(), cancellationToken);

        // A missing list means nothing was fetched, which is not the same as no types.
        if (typeList?.credential_types == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        var newTypes = typeList.credential_types.Where(x => x != null).ToList();
        var newIds = new HashSet<long>(newTypes.Select(x => x.Id));

        var realmDB = GetRealmDB();
        // The models do not override Equals, so the removed types are chosen by Id here.
        var removedTypes = realmDB.All<CredentialType>().ToList().Where(x => !newIds.Contains(x.Id)).ToList();

        await realmDB.WriteAsync(() =>
        {
            foreach (var credentialType in newTypes)
            {
                realmDB.Add(credentialType, update: true);
            }
        }, cancellationToken);

        RemoveDeletedItems(realmDB, removedTypes, newTypes);
    }
    #endregion

    #region Reset
    public async Task Reset()
    {
        var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<CredentialType>();
        });
    }
    #endregion
}
