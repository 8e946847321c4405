/*
 * Keeps user actions in a local Realm database and pushes them to the API in batches. Add skips an
 * action when a stored one with the same item, type and action falls within ten seconds of its
 * date, and otherwise writes it under a new Guid. SyncFromApi runs one at a time under a static
 * semaphore. It sends every stored action and then deletes each one. While it runs, its token is
 * shared through a field with Add and WriteAsync. Lookup, update, delete and per-client queries
 * throw NotSupportedException.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Realms;
using Exception = System.Exception;

namespace Pelrevio.Core.Services.DataService;

public class UserActionDataService : BaseDataService, IDataService<UserAction>
{
    IApiService _apiService;
    ILogger _logger;

    /// <summary>
    /// Holds the default, never-cancelled token except while SyncFromApi runs; Add and WriteAsync
    /// pass it to their Realm writes.
    /// </summary>
    CancellationToken _cancellationToken;

    public UserActionDataService(
        IDatabase database,
        IEnvironmentService environmentService,
        IApiService api,
        ILogger logger)
        : base(database, api, logger)
    {
        _apiService = api;
        _logger = logger;
    }

    /// <summary>
    /// Clears the stored user actions in a single write transaction.
    /// </summary>
    public async Task Reset()
    {
        using var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<UserAction>();
        });
    }
    
    public List<UserAction> All()
    {
        // Returns an empty list when db is not a Realm.
        return (db as Realm)?.All<UserAction>().ToList () ?? new List<UserAction>();
    }

    public async Task<List<UserAction>> AllAsync() => await Task.FromResult(All());

    public UserAction Find(long id)
    {
        throw new NotSupportedException();
    }

    public async Task<UserAction> FindAsync(long id)
    {
        throw new NotSupportedException();
    }

    public async Task<long?> Update(UserAction obj)
    {
        throw new NotSupportedException();
    }

    List<UserAction> IDataService<UserAction>.FromClient(long clientId)
    {
        throw new NotSupportedException();
    }

    Task<List<UserAction>> IDataService<UserAction>.FromClientAsync(long clientId)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Explicit interface Add delegates to the Guid-returning Add and always returns null, so
    /// interface callers never receive an id.
    /// </summary>
    async Task<long?> IDataService<UserAction>.Add(UserAction obj)
    {
        await Add(obj);
        return default;
    }

    public async Task<bool> Delete(UserAction obj)
    {
        throw new NotSupportedException();
    }

    public async Task<Guid?> Add(UserAction obj)
    {
        try
        {
            // Returns null without writing when db is not a Realm or _api is null.
            if (db is not Realm conn || _api is null )
                return null;

            // Example: an action at t=100s is skipped if a matching action exists anywhere from
            // 90s to 110s inclusive.
            var minDate = obj.ActionDate.AddSeconds(-10);
            var maxDate = obj.ActionDate.AddSeconds(10);
            
            if (conn.All<UserAction>().Any(x => x.ItemId == obj.ItemId && x.ItemType == obj.ItemType &&
                                                    x.Action == obj.Action && 
                                                    x.ActionDate >= minDate && 
                                                    x.ActionDate <= maxDate))
                return null;


            // Any Id the caller set is overwritten with a fresh Guid.
            obj.Id = Guid.NewGuid();

            Guid actionId = await conn.WriteAsync(() =>
            {
                // update is false, so Realm inserts the object rather than upserting it.
                conn.Add(obj, false);

                return obj.Id;
            }, _cancellationToken);

            return actionId;
        }
        catch (Exception ex)
        {
            // Any failure, including a cancelled write, is logged and turns into a null result.
            _logger.WriteLog("Failed to save user action", ex);
        }
        return null;
    }
    
    public Task WriteAsync(Action action)
    {
        // When db is not a Realm, this is a completed no-op.
        if (db is Realm realm)
            return realm.WriteAsync(action, _cancellationToken);

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The semaphore is static, so syncs are serialized across all instances of this service.
    /// </summary>
    private static readonly SemaphoreSlim _syncLock = new(1, 1);
    
    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            // Add writes made during this sync pick up its token, so cancelling the sync also
            // cancels them; the finally below frees later writes from it.
            _cancellationToken = cancellationToken;
            
            using var realmDB = GetRealmDB();
            // Every stored action counts as unsent; the list is a snapshot taken before the send.
            var unloggedActions = realmDB.All<UserAction>().ToList();
            if (unloggedActions.Count == 0)
                return;
            
            // Nothing is deleted if SaveUserAction throws, so the next sync resends the same
            // actions.
            await _apiService.SaveUserAction(unloggedActions);
            
            foreach (var userAction in unloggedActions)
            {
                // Stopping early leaves the remaining actions stored, and they are sent again on
                // the next sync.
                if (cancellationToken.IsCancellationRequested)
                    break;

                await realmDB.WriteAsync(() =>
                {
                    // The row is looked up again by Id inside the write; if it is missing, it is
                    // skipped.
                    var userActionDB = realmDB.Find<UserAction>(userAction.Id);
                    if(userActionDB != null)
                        realmDB.Remove(userActionDB);
                });
            }
        }
        catch (Exception ex)
        {
            _logger.WriteLog("Failed to log user actions during UserActionDataService.SyncFromApi()", ex);
        }
        finally
        {
            _cancellationToken = default;
            _syncLock.Release();
        }
    }
}
