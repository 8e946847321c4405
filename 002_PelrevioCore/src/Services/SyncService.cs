/*
 * Coordinates refreshing the local data services from the API and tells listeners when a refresh
 * starts and ends. SyncDatabaseAsync runs a set of data-service syncs in parallel under one shared
 * cancellation source, broadcasts SYNC_STARTED and SYNC_COMPLETED, and marks the vault as loaded.
 * InitializeData raises the loaded events before and after it, so cached data can be shown first.
 * Broadcast messages also drive it: a network connection starts a sync and a disconnection cancels
 * one. Reset cancels activity, clears every data service and fires OnReset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;

namespace Pelrevio.Core.Services
{
    public class SyncService : ISyncService
    {
        public delegate void DataLoadedHandler(object sender, EventArgs e);

        /// <summary>
        /// Resolved from the service container under "deviceAction" each time it is read, not once
        /// at construction.
        /// </summary>
        private IDeviceAction _deviceAction => ServiceContainer.Resolve<IDeviceAction>("deviceAction");
        /// <summary>
        /// Shared by the running sync and by cancellation requests. Each SyncDatabaseAsync replaces
        /// it with a fresh source, so cancelling reaches only the most recent sync.
        /// </summary>
        private CancellationTokenSource CancelOnSync;        

        //these values will be updated when data is initialized; can use for validation
        private bool _isVaultLoaded;

        private readonly IApiService _apiService;
        private readonly IEnvironmentService _environmentService;
        private readonly IClientDataService _clientDataService;
        private readonly IDataService<Models.Credential> _credentialDataService;
        private readonly IDataService<Models.CredentialType> _credentialTypeDataService;
        private readonly IDataService<Models.Folder> _folderDataService;
        private readonly IDataService<Models.Legacy.Logo> _logoDataService;
        private readonly IDataService<Models.OrganizationBranding> _organizationBrandingDataService;
        private readonly IDataService<Models.UserAction> _userActionDataService;
        private readonly IPermissionDataService _permissionDataService;
        private readonly IAutofillDataService _autofillDataService;
        private readonly IDocumentDataService _documentDataService;
        private readonly ISearchDataService _searchDataService;
        private readonly IBroadcasterService _broadcasterService;
        private readonly ILogger _loggerService;

        public event DataLoadedHandler OnVaultsLoaded;
        public event DataLoadedHandler OnClientsLoaded;
        public event DataLoadedHandler OnReset;

        public SyncService(
            IEnvironmentService environmentService,
            IApiService apiService,
            IClientDataService clientDataService,
            IDataService<Models.Credential> credentialDataService,
            IDataService<Models.CredentialType> credentialTypeDataService,
            IDataService<Models.Folder> folderDataService,
            IDataService<Models.Legacy.Logo> logoDataService,
            IDataService<Models.OrganizationBranding> orgBrandingDataService,
            IDataService<Models.UserAction> userActionService,
            IPermissionDataService permissionDataService,
            IAutofillDataService autofillDataService,
            IDocumentDataService documentDataService,
            ISearchDataService searchDataService,
            IBroadcasterService broadcasterService,
            ILogger loggerService)
        {
            _environmentService = environmentService;
            _apiService = apiService;
            _clientDataService = clientDataService;
            _credentialDataService = credentialDataService;
            _credentialTypeDataService = credentialTypeDataService;
            _folderDataService = folderDataService;
            _permissionDataService = permissionDataService;
            _logoDataService = logoDataService;
            _organizationBrandingDataService = orgBrandingDataService;
            _userActionDataService = userActionService;
            _autofillDataService = autofillDataService;
            _documentDataService = documentDataService;
            _searchDataService = searchDataService;
            _broadcasterService = broadcasterService;
            _loggerService = loggerService;

            _broadcasterService.Subscribe("SyncService", ProcessBroadcastServiceMessage);
        }

        /// <summary>
        /// True once a sync has finished, when any credential is already cached, or when the
        /// network is down, so being offline counts as loaded.
        /// </summary>
        public bool IsVaultDBLoaded
        {
            get {
                return _isVaultLoaded || _credentialDataService.All().Count > 0 || !_environmentService.IsNetworkAvailable; 
            }
        }

        public bool IsClientDBLoaded
        {
            get {
                return _clientDataService.IsDBLoaded || !_environmentService.IsNetworkAvailable;
            }
        }

        public bool IsPermissionDBLoaded
        {
            get
            {
                return _permissionDataService.IsDBLoaded || !_environmentService.IsNetworkAvailable;
            }
        }

        public CancellationToken SyncCancellationToken
        {
            // Before any sync or broadcast message has made CancelOnSync, no sync can be cancelled.
            get { return CancelOnSync?.Token ?? CancellationToken.None; }
        }

        /// <summary>
        /// Raises the loaded events from cache, syncs, then raises them again. Offline,
        /// SyncDatabaseAsync throws NetworkException, which leaves this method before the second
        /// round of events. After a sync, OnClientsLoaded fires whatever IsClientDBLoaded says.
        /// </summary>
        public async Task InitializeData()
        {
            //ensures data is exposed from cache while sync from API occurs
            if (IsVaultDBLoaded && OnVaultsLoaded != null)
            {
                OnVaultsLoaded(null, new EventArgs());
            }

            if (IsClientDBLoaded && OnClientsLoaded != null)
            {
                OnClientsLoaded(null, new EventArgs());
            }

            await SyncDatabaseAsync();

            //allow UI to listen for changes on data when syncing occurs
            if (IsVaultDBLoaded && OnVaultsLoaded != null)
            {
                OnVaultsLoaded(null, new EventArgs());
            }

            if (OnClientsLoaded != null)
            {
                OnClientsLoaded(null, new EventArgs());
            }
        }

        /// <summary>
        /// Cancellation comes first so a running sync stops before its services are cleared.
        /// ResetDataServices is async void and returns at its first await, so OnReset may fire
        /// before the reset has finished.
        /// </summary>
        public void Reset()
        {
            CancelAllActivities();
            ResetDataServices();

            if (OnReset != null)
            {
                OnReset(null, new EventArgs());
            }
        }

        public void CancelAllActivities()
        {
            if (CancelOnSync != null)
            {
                CancelOnSync.Cancel();
            }
        }

        /// <summary>
        /// Resets all ten data services in parallel. A failure in any of them is logged rather than
        /// thrown. _isVaultLoaded is cleared either way because it sits outside the try.
        /// </summary>
        public async void ResetDataServices()
        {
            try
            {
                await Task.WhenAll(new List<Task>()
                {
                    _credentialDataService.Reset(),
                    _clientDataService.Reset(),
                    _folderDataService.Reset(),
                    _credentialTypeDataService.Reset(),
                    _permissionDataService.Reset(),
                    _organizationBrandingDataService.Reset(),
                    _autofillDataService.Reset(),
                    _documentDataService.Reset(),
                    _searchDataService.Reset(),
                    _userActionDataService.Reset()
                });

                //600 errors otherwise
                Task.Delay(1000).Wait();
            }
            catch (Exception ex)
            {
                _loggerService.WriteLog($"Pelrevio.{nameof(SyncService)}.{nameof(ResetDataServices)}()", ex);
            }

            _isVaultLoaded = false;
        }

        /// <summary>
        /// Sends SYNC_COMPLETED on every way out. When offline it is sent just before
        /// NetworkException is thrown. Otherwise it is sent after the parallel syncs, on
        /// cancellation, or on any other error, which is then rethrown.
        /// </summary>
        public async Task SyncDatabaseAsync()
        {
            _broadcasterService.Send("SYNC_STARTED");

            if (!_environmentService.IsNetworkAvailable)
            {
                _broadcasterService.Send("SYNC_COMPLETED");
                throw new NetworkException();
            }

            // A new source on each call; an earlier sync keeps its own token and is not cancelled
            // here.
            CancelOnSync = new CancellationTokenSource();

            try
            {
                // The token is also passed to Task.Run, so a cancellation before the delegate
                // starts skips it and comes out as OperationCanceledException.
                await Task.Run(async () =>
                {
                    // Seven data services sync alongside the autofill associations. If any of them
                    // throws, WhenAll faults and the completion message inside is skipped, leaving
                    // it to the catch blocks.
                    await Task.WhenAll(new List<Task>()
                    {
                        _organizationBrandingDataService.SyncFromApi(CancelOnSync.Token),
                        _clientDataService.SyncFromApi(CancelOnSync.Token),
                        _credentialDataService.SyncFromApi(CancelOnSync.Token),
                        _credentialTypeDataService.SyncFromApi(CancelOnSync.Token),
                        _folderDataService.SyncFromApi(CancelOnSync.Token),
                        _permissionDataService.SyncFromApi(CancelOnSync.Token),
                        _userActionDataService.SyncFromApi(CancelOnSync.Token),
                        _deviceAction.SyncAutofillAssociationsAsync()
                    });

                    _broadcasterService.Send("SYNC_COMPLETED");
                    // Set only after all eight tasks succeed; the document sync plays no part in
                    // this.
                    _isVaultLoaded = true;

                    //long load here which prevents UI binding, so let it run in background and update cache post sync of all other data
                    _documentDataService.SyncFromApi(CancelOnSync.Token);

                    // The document sync started just above is not awaited, so its errors are not
                    // seen here. If cancellation has been requested by this point, all data
                    // services are reset.
                    if (CancelOnSync.IsCancellationRequested)
                    {
                        ResetDataServices();
                    }
                }, CancelOnSync.Token);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation does not reach the caller as an error: listeners get the completion
                // message and the local data is cleared.
                _broadcasterService.Send("SYNC_COMPLETED");
                ResetDataServices();
            }
            catch (Exception)
            {
                // Listeners still hear that the sync ended; the caller gets the error.
                _broadcasterService.Send("SYNC_COMPLETED");
                throw;
            }
        }

        /// <summary>
        /// Queues the branding job: the app fetches the organization's branding, applies its colours
        /// and downloads the logo when it gets BRANDING_CHANGE.
        /// </summary>
        public void RefreshBranding()
        {
            _broadcasterService.Send(Commands.BRANDING_CHANGE);
        }

        /// <summary>
        /// Subscribed in the constructor. Errors, including NetworkException from an offline sync,
        /// are logged here rather than passed back to the broadcaster.
        /// </summary>
        private async void ProcessBroadcastServiceMessage(Message message)
        {
            try
            {
                // A source is made only when none exists yet, so on disconnect this cancels the one
                // a running sync is using.
                CancelOnSync ??= new CancellationTokenSource();

                switch (message.Command)
                {
                    case "NETWORK_CONNECTED":
                        // Each connect message starts a new sync, even while another is running.
                        await SyncDatabaseAsync();
                        break;
                    case "NETWORK_DISCONNECTED":
                        CancelOnSync.Cancel();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _loggerService.WriteLog($"Pelrevio.{nameof(SyncService)}.{nameof(ProcessBroadcastServiceMessage)}()", ex);
            }
        }
    }
}
