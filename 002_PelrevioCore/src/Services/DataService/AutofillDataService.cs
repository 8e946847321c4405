/*
 * Stores autofill associations in the local Realm database that the base class connects to. Reads
 * load every row into a list and filter it in memory, matching on Password_Id rather than on the
 * row's own Id. Add assigns the next Id itself, while Update and Delete work only on rows that
 * already have an Id of 1 or more. Failed writes are logged and reported as null or false.
 * SyncFromApi records its cancellation token, and Delete and WriteAsync pass that token to Realm.
 */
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

public class AutofillDataService : BaseDataService, IAutofillDataService
{
    private ILogger _loggerService;
    /// <summary>
    /// Holds the default token until SyncFromApi sets it, so Delete and WriteAsync cannot be
    /// cancelled before then.
    /// </summary>
    private CancellationToken _cancellationToken;

    public AutofillDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
        _loggerService = logger;
    }

    #region Load
    public List<AutofillAssociation> All()
    {
        return ((Realm)db).All<AutofillAssociation>()?.ToList() ?? new List<AutofillAssociation>();
    }

    public async Task<List<AutofillAssociation>> AllAsync()
    {
        return await Task.FromResult(All());
    }

    public AutofillAssociation Find(long id)
    {
        // Matches on Password_Id, so the id here belongs to the linked password; the first
        // matching row is returned, or null.
        return All().FirstOrDefault(x => x.Password_Id == id);
    }

    public async Task<AutofillAssociation> FindAsync(long id)
    {
        return (await AllAsync()).FirstOrDefault(x => x.Password_Id == id);
    }

    public List<AutofillAssociation> FromClient(long clientId)
    {
        throw new NotSupportedException();
    }

    public Task<List<AutofillAssociation>> FromClientAsync(long clientId)
    {
        throw new NotSupportedException();
    }

    public async Task<AutofillAssociation> FindAsync(long id, string url)
    {
        // Both conditions must hold: the same Password_Id, and a stored URL that contains url as
        // an ordinal, case-sensitive substring.
        return (await AllAsync()).FirstOrDefault(x => x.Password_Id == id && x.URL.Contains(url));
    }
    #endregion

    #region Save
    public async Task<long?> Add(AutofillAssociation obj)
    {
        var conn = db as Realm;

        if (conn == null) return default;

        // A positive Id means the row is already stored, so Add returns null without writing;
        // Update covers that case.
        if (obj.Id > 0) return default;

        // The new Id is one past the last row's Id, e.g. a last Id of 7 gives 8; an empty table
        // gives 1.
        var lastId = conn.All<AutofillAssociation>().LastOrDefault()?.Id ?? 0;

        try
        {
            var id = await conn.WriteAsync(() =>
            {
                obj.Id = lastId + 1;
                conn.Add(obj, update: false);
                conn.Refresh();

                return obj.Id;
            });

            return id;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to save autofill", ex);
        }

        return default;
    }

    public async Task<long?> Update(AutofillAssociation obj)
    {
        var conn = db as Realm;

        if (conn == null) return default;

        // Update needs an Id assigned by Add or by the server; an Id of 0 or below returns null
        // without writing.
        if (obj.Id < 1) return default;

        try
        {
            await conn.WriteAsync(() =>
            {
                conn.Add(obj, update: true);
                conn.Refresh();
            });

            return obj.Id;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to update autofill", ex);
        }

        return default;
    }

    public async Task<bool> Delete(AutofillAssociation obj)
    {
        var conn = db as Realm;

        if (conn == null) return false;

        if (obj.Id < 1) return false;

        try
        {
            await conn.WriteAsync(() =>
            {
                conn.Remove(obj);
            }, _cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to delete autofill credential", ex);
        }

        return false;
    }

    public Task WriteAsync(Action action)
    {
        var conn = db as Realm;

        return conn?.WriteAsync(action, _cancellationToken) ?? Task.CompletedTask;
    }
    #endregion

    #region Sync
    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }
    #endregion

    #region Reset
    public async Task Reset()
    {
        var realmDB = GetRealmDB();
        // Removes every autofill row through a fresh Realm instance opened with the connection's
        // configuration.
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<AutofillAssociation>();
        });
    }
    #endregion
}
