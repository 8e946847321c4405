/*
 * Sync contract that raises OnVaultsLoaded, OnClientsLoaded and OnReset through
 * SyncService.DataLoadedHandler, exposes a cancellation token and load flags for the vault, client
 * and permission databases, and offers initialization, database sync, branding refresh, resets and
 * cancellation of activities.
 */
using Pelrevio.Core.Services;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions;

public interface ISyncService
{
    event SyncService.DataLoadedHandler OnVaultsLoaded;
    event SyncService.DataLoadedHandler OnClientsLoaded;
    event SyncService.DataLoadedHandler OnReset;
    CancellationToken SyncCancellationToken { get; }
    bool IsVaultDBLoaded { get; }
    bool IsClientDBLoaded { get; }
    bool IsPermissionDBLoaded { get; }

    Task InitializeData();

    Task SyncDatabaseAsync();
    void RefreshBranding();
    void Reset();
    void ResetDataServices();
    void CancelAllActivities();
}
