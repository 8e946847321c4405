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
public class ClientDataService : BaseDataService<Client>, IClientDataService
{
    /// <summary>
    /// Set once a sync has stored the server's client list, and cleared by Reset.
    /// </summary>
    private bool _isDBLoaded;

    public ClientDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    public bool IsDBLoaded => _isDBLoaded;

    #region Load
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
    #endregion

    #region Sync
    /// <summary>
    /// Pulls every client (vaults included, so isVault is not filtered) and replaces the table:
    /// the new clients are upserted and the stored ones the server no longer sends are removed.
    /// Errors reach the caller, so a failed sync leaves the stored clients as they were.
    /// </summary>
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
        // The call is synchronous, so it runs on the thread pool to keep a calling UI thread free.
        var clients = await Task.Run(() => _api.GetListOfClients(null, cancellationToken), cancellationToken);

        // A null list means nothing was fetched, which is not the same as no clients.
        if (clients == null)
            return;

        cancellationToken.ThrowIfCancellationRequested();

        await ReplaceStoredAsync(clients.Where(x => x != null).ToList(), x => x.Id, cancellationToken);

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
