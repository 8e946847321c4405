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
/// Keeps the clients the user can reach, including the personal vault and the company vault, which
/// the server sends as clients with IsVault or Is_Company_Vault set. Clients are only read here;
/// the table is replaced by each sync.
/// </summary>
public class ClientDataService : BaseDataService, IClientDataService
{
    private ILogger _logger;
    private CancellationToken _cancellationToken;

    /// <summary>
    /// Set once a sync has stored the server's client list, and cleared by Reset.
    /// </summary>
    private bool _isDBLoaded;

    public ClientDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
        _logger = logger;
    }

    public bool IsDBLoaded => _isDBLoaded;

    #region Load
    public List<Client> All()
    {
        // Returns an empty list when the database is not a Realm instance.
        return (db as Realm)?.All<Client>().ToList() ?? new List<Client>();
    }

    public async Task<List<Client>> AllAsync() => await Task.FromResult(All());

    public Client Find(long id)
    {
        return (db as Realm)?.Find<Client>(id);
    }

    public async Task<Client> FindAsync(long id) => await Task.FromResult(Find(id));

    /// <summary>
    /// Clients of the Clients tab: those that are neither the personal vault nor the company
    /// vault.
    /// </summary>
    public bool HasClients()
    {
        return All().Any(x => !x.IsVault && !x.Is_Company_Vault);
    }

    /// <summary>
    /// The personal vault is the client with IsVault set and Is_Company_Vault not set.
    /// </summary>
    public Client GetMyVault()
    {
        return All().FirstOrDefault(x => x.IsVault && !x.Is_Company_Vault);
    }

    /// <summary>
    /// The company vault is the client with Is_Company_Vault set and IsVault not set.
    /// </summary>
    public Client GetCompanyVault()
    {
        return All().FirstOrDefault(x => !x.IsVault && x.Is_Company_Vault);
    }

    public List<Client> FromClient(long clientId)
    {
        throw new NotSupportedException();
    }

    public Task<List<Client>> FromClientAsync(long clientId)
    {
        throw new NotSupportedException();
    }
    #endregion

    #region Save
    public async Task<long?> Add(Client obj)
    {
        throw new NotSupportedException();
    }

    public async Task<long?> Update(Client obj)
    {
        throw new NotSupportedException();
    }

    public async Task<bool> Delete(Client obj)
    {
        throw new NotSupportedException();
    }

    public Task WriteAsync(Action action)
    {
        if (db is Realm realm)
            return realm.WriteAsync(action, _cancellationToken);

        return Task.CompletedTask;
    }
    #endregion

    #region Sync
    /// <summary>
    /// Pulls every client (vaults included, so isVault is not filtered) and replaces the table:
    /// the new clients are upserted and the stored ones the server no longer sends are removed.
    /// Errors reach the caller, so a failed sync leaves the stored clients as they were.
    /// </summary>
    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var clients = await Task.Run(() => _api.GetListOfClients(null, cancellationToken), cancellationToken);

        // A null list means nothing was fetched, which is not the same as no clients.
        if (clients == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        var newClients = clients.Where(x => x != null).ToList();
        var newIds = new HashSet<long>(newClients.Select(x => x.Id));

        var realmDB = GetRealmDB();
        // The models do not override Equals, so the removed clients are chosen by Id here.
        var removedClients = realmDB.All<Client>().ToList().Where(x => !newIds.Contains(x.Id)).ToList();

        await realmDB.WriteAsync(() =>
        {
            foreach (var client in newClients)
            {
                realmDB.Add(client, update: true);
            }
        }, cancellationToken);

        RemoveDeletedItems(realmDB, removedClients, newClients);

        _isDBLoaded = true;
    }
    #endregion

    #region Reset
    public async Task Reset()
    {
        _isDBLoaded = false;

        var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<Client>();
        });
    }
    #endregion
}
