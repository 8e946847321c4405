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
/// Holds the database, API and logger that the data services share.
/// </summary>
public abstract class BaseDataService
{
    private IDatabase _database;
    protected IApiService _api;
    protected readonly ILogger _loggerService;

    /// <summary>
    /// Asks the database for a connection on each access. It is null when no database is set.
    /// </summary>
    protected IDisposable db => _database?.GetConnection();

    public BaseDataService()
    {
    }

    protected BaseDataService(IDatabase database, IApiService api, ILogger logger)
    {
        _database = database;
        _api = api;
        _loggerService = logger;
    }

    public void SetDatabase(IDatabase database)
    {
        _database = database;
    }

    public void SetApi(IApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Opens a Realm instance on the same configuration as db, so db must be a Realm.
    /// </summary>
    public Realm GetRealmDB()
    {
        return Realm.GetInstance(((Realm)db).Config);
    }

    public void RemoveDeletedItems<T>(Realm realmDB, List<T> allPreviousItems, List<T> allNewItems)
    {
        // Items are compared with Equals. ReplaceStoredAsync has already picked these rows by Id.
        var deletedItems = allPreviousItems.Where(x => !allNewItems.Contains(x)).ToList();
        // All removals share one write. A removal that throws is logged, and the rest still run.
        realmDB.Write(() =>
        {
            foreach (var item in deletedItems)
            {
                try
                {
                    realmDB.Remove(item as RealmObject);
                }
                catch (Exception ex)
                {
                    _loggerService?.WriteLog("Failed to remove a deleted item", ex);
                }
            }
        });
    }
}

/// <summary>
/// A data service over one Realm table: the reads, writes and reset that each table does alike. What a table does
/// not support throws NotSupportedException.
/// </summary>
public abstract class BaseDataService<T> : BaseDataService, IDataService<T> where T : RealmObject
{
    protected CancellationToken _cancellationToken;

    protected BaseDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    public virtual List<T> All()
    {
        // Returns an empty list when the database is not a Realm instance.
        return (db as Realm)?.All<T>().ToList() ?? new List<T>();
    }

    public async Task<List<T>> AllAsync() => await Task.FromResult(All());

    public T Find(long id)
    {
        // Looks up by primary key. Null when db is not a Realm or no row has that key.
        return (db as Realm)?.Find<T>(id);
    }

    public async Task<T> FindAsync(long id) => await Task.FromResult(Find(id));

    public virtual List<T> FromClient(long clientId)
    {
        throw new NotSupportedException();
    }

    public async Task<List<T>> FromClientAsync(long clientId) => await Task.FromResult(FromClient(clientId));

    public virtual async Task<long?> Add(T obj)
    {
        throw new NotSupportedException();
    }

    public virtual async Task<long?> Update(T obj)
    {
        throw new NotSupportedException();
    }

    public virtual async Task<bool> Delete(T obj)
    {
        throw new NotSupportedException();
    }

    public Task WriteAsync(Action action)
    {
        if (db is Realm realm)
            return realm.WriteAsync(action, _cancellationToken);

        return Task.CompletedTask;
    }

    public abstract Task SyncFromApi(CancellationToken cancellationToken);

    public virtual async Task Reset()
    {
        var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<T>();
        });
    }

    /// <summary>
    /// Saves the item on the server and, once it is saved, hands the id the server returned to store (which keeps
    /// the item's own id when that is 0). Null when the server did not save it, or when a new item got no id.
    /// </summary>
    protected async Task<long?> SaveAsync(Func<Task<Results>> save, bool isNew, Func<long, Task<long>> store, string name)
    {
        var action = isNew ? "save" : "update";

        try
        {
            var result = await save();

            // An update accepts any returned Id, including 0. result?.Message lets a null result
            // still be logged.
            if (result == null || !result.Success || (isNew && result.Id < 1))
            {
                _loggerService.WriteLog($"Failed to {action} {name}: {result?.Message}");
                return default;
            }

            // Exceptions from store are caught below as well, so a failed local write is logged as
            // a failed save and gives null.
            return await store(result.Id);
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog($"Failed to {action} {name}", ex);
        }

        return default;
    }

    /// <summary>
    /// Upserts an item the server has saved; not tied to a sync's cancellation.
    /// </summary>
    protected async Task StoreAsync(T obj)
    {
        if (db is not Realm conn)
            return;

        await conn.WriteAsync(() =>
        {
            conn.Add(obj, update: true);
            conn.Refresh();
        });
    }

    /// <summary>
    /// Replaces the stored rows that stored picks (all of them without it) with the fetched ones: those are
    /// upserted, and the picked rows the server no longer sends are removed. The models do not override Equals,
    /// so the removed rows are chosen by Id.
    /// </summary>
    protected async Task ReplaceStoredAsync(List<T> newItems, Func<T, long> id, CancellationToken cancellationToken, Func<T, bool> stored = null)
    {
        // Stored rows whose Id is in this set are kept, e.g. fetched 1,2 with stored 1,2,3 removes
        // only 3.
        var newIds = new HashSet<long>(newItems.Select(id));

        var realmDB = GetRealmDB();
        // Removals are chosen before the upsert. Rows that stored rejects are never removed, even
        // when they were not fetched.
        var removedItems = realmDB.All<T>().ToList().Where(x => (stored == null || stored(x)) && !newIds.Contains(id(x))).ToList();

        await realmDB.WriteAsync(() =>
        {
            foreach (var item in newItems)
            {
                realmDB.Add(item, update: true);
            }
        }, cancellationToken);

        // This runs only after the upsert has completed.
        RemoveDeletedItems(realmDB, removedItems, newItems);
    }
}
