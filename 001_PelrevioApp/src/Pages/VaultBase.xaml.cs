/*
 * Base page that picks one vault client and starts credential loading for it once per load cycle.
 * Derived pages override the two vault flags to choose which client applies. The constructor
 * subscribes to sync events and runs the first selection. Later clients-loaded events redo the
 * selection only after a reset has set _firstLoad back. The chosen client's id, or -1, is passed
 * to InitializeCredentials on the main thread.
 */
using Microsoft.Maui.ApplicationModel;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using System;
using System.Linq;


namespace Pelrevio.App.Pages
{
    public partial class VaultBase : Credentials, IPage
    {
        /// <summary>
        /// Gates InitializePage so client selection runs once until a reset sets it back to true.
        /// </summary>
        private bool _firstLoad = true;
        private ILogger _loggerService;

        public VaultBase()
        {
            try
            {
                this.InitializeComponent();

                var syncService = ServiceContainer.Resolve<ISyncService>("syncService", false);
                syncService.OnClientsLoaded += DataStore_OnDataLoaded;
                syncService.OnReset += DataStore_OnReset;
                this._loggerService = ServiceContainer.Resolve<ILogger>("loggerService", false);

                InitializePage();
            }
            catch(Exception ex)
            {
                // The logger is resolved after the sync service, so it is still null here if an
                // earlier step threw.
                _loggerService?.WriteLog($"Pelrevio.VaultBase.VaultBase()", ex);
                throw;
            }

        }

        private void DataStore_OnReset(object sender, EventArgs e)
        {
            // Setting this back lets the next clients-loaded event select a client again.
            _firstLoad = true;
            this.BaseClient = null;
        }

        private void DataStore_OnDataLoaded(object sender, EventArgs e)
        {
            try
            {
                InitializePage();
            }
            catch(Exception ex)
            {
                _loggerService?.WriteLog($"Pelrevio.VaultBase.DataStore_OnDataLoaded()", ex);
                throw;
            }
        }

        private void InitializePage()
        {
            try
            {
                if (_firstLoad)
                {
                    var clientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService", false);
                    var permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService", false);
                    // Takes the first client whose two vault flags both equal this page's values;
                    // null when none matches.
                    this.BaseClient = clientDataService.All().FirstOrDefault(x => x.IsVault == IsPersonalVault &&
                                                                                  x.Is_Company_Vault == IsCompanyVault);

                    // A personal-only vault is dropped when MyVaultAccess is false, so the page
                    // takes the -1 path.
                    if (IsPersonalVault && !IsCompanyVault && !permissionDataService.MyVaultAccess)
                    {
                        this.BaseClient = null;
                    }

                    if (this.BaseClient != null)
                    {
                        // Credential loading is marshalled to the main thread because sync events
                        // may arrive on a background thread; the id is read now, as a reset may
                        // clear the client before the callback runs.
                        var baseClientId = this.BaseClient.Id;
                        MainThread.BeginInvokeOnMainThread(() => { InitializeCredentials(baseClientId); });
                    }
                    else
                    {
                        MainThread.BeginInvokeOnMainThread(() => { InitializeCredentials(-1); });
                    }

                    // Set only after the callback is queued; if an earlier step throws, the flag
                    // stays true and the next load retries.
                    _firstLoad = false;
                }
            }
            catch(Exception ex)
            {
                _loggerService.WriteLog($"Pelrevio.VaultBase.InitializePage()", ex);
                throw;
            }
        }

        /// <summary>
        /// Not overridden here, so both flags read false in this class.
        /// </summary>
        public virtual bool IsPersonalVault { get; }

        public virtual bool IsCompanyVault { get; }

        public Client BaseClient { get; set; }
    }
}
