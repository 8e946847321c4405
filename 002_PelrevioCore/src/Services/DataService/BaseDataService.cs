using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrevio.Core.Services.DataService;

public abstract class BaseDataService
{
    private IDatabase _database;
    protected IApiService _api;
    protected readonly ILogger _loggerService;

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

    public Realm GetRealmDB()
    {
        return Realm.GetInstance(((Realm)db).Config);
    }

    public void RemoveDeletedItems<T>(Realm realmDB, List<T> allPreviousItems, List<T> allNewItems)
    {
        var deletedItems = allPreviousItems.Where(x => !allNewItems.Contains(x)).ToList();
        realmDB.Write(() =>
        {
            foreach (var item in deletedItems)
            {
                try
                {
                    realmDB.Remove(item as RealmObject);
                }
                catch
                {

                }
            }
        });
    }
}
