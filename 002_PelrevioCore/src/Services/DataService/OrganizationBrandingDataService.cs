using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps the organization's branding in AppSettings rather than in Realm, so the colours and logo
/// are known before the database is opened.
/// </summary>
public class OrganizationBrandingDataService : BaseDataService, IDataService<OrganizationBranding>
{
    private ILogger _logger;

    public OrganizationBrandingDataService(IApiService api, ILogger logger) : base(null, api, logger)
    {
        _logger = logger;
    }

    #region Load
    /// <summary>
    /// The stored branding as a single item, or an empty list when none is stored.
    /// </summary>
    public List<OrganizationBranding> All()
    {
        var branding = AppSettings.OrganizationBranding;

        return branding == null ? new List<OrganizationBranding>() : new List<OrganizationBranding> { branding };
    }

    public async Task<List<OrganizationBranding>> AllAsync() => await Task.FromResult(All());

    public OrganizationBranding Find(long id)
    {
        throw new NotSupportedException();
    }

    public async Task<OrganizationBranding> FindAsync(long id)
    {
        throw new NotSupportedException();
    }

    public List<OrganizationBranding> FromClient(long clientId)
    {
        throw new NotSupportedException();
    }

    public Task<List<OrganizationBranding>> FromClientAsync(long clientId)
    {
        throw new NotSupportedException();
    }
    #endregion

    #region Save
    public async Task<long?> Add(OrganizationBranding obj)
    {
        throw new NotSupportedException();
    }

    public async Task<long?> Update(OrganizationBranding obj)
    {
        throw new NotSupportedException();
    }

    public async Task<bool> Delete(OrganizationBranding obj)
    {
        throw new NotSupportedException();
    }

    public Task WriteAsync(Action action)
    {
        throw new NotSupportedException();
    }
    #endregion

    #region Sync
    /// <summary>
    /// Fetches the branding and stores it in AppSettings. Branding is cosmetic, so a failure keeps
    /// the branding from last time and is only logged; an expired session still reaches the
    /// caller.
    /// </summary>
    public async Task SyncFromApi(CancellationToken cancellationToken)
    {
        try
        {
            // The call is synchronous, so it runs on the thread pool to keep a calling UI thread
            // free.
            var branding = await Task.Run(() => _api.GetOrganizationBranding(), cancellationToken);

            if (branding != null)
                AppSettings.OrganizationBranding = branding;
        }
        catch (Exception ex) when (ex is not SessionException && ex is not OperationCanceledException)
        {
            _logger.WriteLog("Failed to sync organization branding", ex);
        }
    }
    #endregion

    #region Reset
    public async Task Reset()
    {
        AppSettings.OrganizationBranding = null;
    }
    #endregion
}
