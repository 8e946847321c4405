using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using System.Runtime.InteropServices;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.App.Pages;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Models.Domain;
using NavigationPage = Microsoft.Maui.Controls.NavigationPage;
using Pelrevio.Core;

namespace Pelrevio.App;

public partial class MainPage : TabbedPage
{
    private readonly IClientDataService _clientDataService;
    private readonly ISecurityService _securityService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IEnvironmentService _environmentService;
    private readonly ILogger _loggerService;
    private readonly IApiService _apiService;
    private readonly IBroadcasterService _broadcasterService;
    private readonly IPermissionDataService _permissionDataService;
    private readonly ISyncService _syncService;
    private readonly IDeviceUtils _deviceUtils;

    public static bool DataLoaded;

    public MainPage()
    {
        _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
        _authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
        _clientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService");
        _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");
        _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
        _apiService = ServiceContainer.Resolve<IApiService>("apiService");
        _permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService");
        _syncService = ServiceContainer.Resolve<ISyncService>("syncService");
        _deviceUtils = ServiceContainer.Resolve<IDeviceUtils>("deviceUtils");

        DataLoaded = false;
        App.LoadedMainPage = this;

        InitializeComponent();

        _syncService.OnVaultsLoaded += DataStore_OnVaultsLoaded;
        _syncService.OnReset += DataStore_OnReset;

        _broadcasterService.Subscribe(nameof(MainPage), ProcessBroadcastServiceMessage);
    }

    protected override async void OnAppearing()
    {
    }

    private async void OnAuthenticated()
    {
        try
        {
            // Device Security Check
            if (CheckDeviceCompromised())
                return;

            if (!await _authenticationService.IsAuthenticated())
            {
                // Clear in-memory cache to ensure data is reloaded on next authentication
                DataLoaded = false;
                return;
            }

            if (DataLoaded)
                return;

            if (!DataLoaded)
            {
                // Shows the cached data at once, then syncs and raises the loaded events again.
                _ = _syncService.InitializeData();

                _ = ReloadMyVault();

                _ = ReloadCompanyVault();

                _ = LoadClientVault();
            }
            NavigationPage? page = GetNavigationPageByTitle("My Vault");
            if (page is not null)
                CurrentPage = page;

            DataLoaded = true;

            if (await _securityService.NeedsSetup())
                return;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MainPage.OnAuthenticated()", ex);
        }
    }

    private void DataStore_OnReset(object? sender, EventArgs e)
    {
        _syncService.OnVaultsLoaded -= DataStore_OnVaultsLoaded;
        _syncService.OnReset -= DataStore_OnReset;
    }

    private void DataStore_OnVaultsLoaded(object? sender, EventArgs e)
    {
        try
        {
            _ = LoadClientVault();

            IDeviceAction deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction");

            if (deviceAction.AutofillEnabled())
                deviceAction.SetAutofillSelectionOptions();
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MainPage.DataStore_OnVaultsLoaded()", ex);
            throw;
        }
    }

    private async Task ReloadMyVault()
    {
        try
        {
            NavigationPage? page = GetNavigationPageByTitle("My Vault");
            if (page is null)
                return;

            MyVault myVaultPage = (MyVault)page.CurrentPage;

            //Wait until the database is loaded.
            while (!_syncService.IsClientDBLoaded || !_syncService.IsPermissionDBLoaded)
            {
                await Task.Delay(500);
            }

            Core.Models.Client? myVaultClient = _clientDataService.GetMyVault();
            myVaultPage.BaseClient = myVaultClient;

            long myVaultId = _permissionDataService.MyVaultAccess ? myVaultClient?.Id ?? -1 : -1;

            myVaultPage.InitializeCredentials(myVaultId);
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MainPage.ReloadMyVault()", ex);
            throw;
        }
    }

    private async Task ReloadCompanyVault()
    {
        try
        {
            //Wait until the database is loaded.
            while (!_syncService.IsVaultDBLoaded || !_syncService.IsPermissionDBLoaded || !_syncService.IsClientDBLoaded)
            {
                await Task.Delay(500);
            }

            if (_permissionDataService.DocumentAccess)
            {
                Core.Models.Client? companyClient = _clientDataService.GetCompanyVault();
                if (companyClient is null)
                    return;

                ClientDocumentList documentList = new ClientDocumentList(companyClient.Id);

                NavigationPage? documentListPage = GetNavigationPageByTitle("Company Vault");
                if (documentListPage is not null)
                {
                    int indexOfPage = Children.IndexOf(documentListPage);
                    Children[indexOfPage] = new NavigationPage(documentList)
                    {
                        Title = @"Company Vault",
                        IconImageSource = @"vaultcompanyinactive.png"
                    };
                }
                else
                {
                    Children.Add(new NavigationPage(documentList)
                    {
                        Title = @"Company Vault",
                        IconImageSource = @"vaultcompanyinactive.png"
                    });
                }
            }
            else
            {
                NavigationPage? page = GetNavigationPageByTitle("Company Vault");
                if (page is null)
                    return;

                if (page.CurrentPage is CompanyVault cmpVaultPage)
                {
                    cmpVaultPage.BaseClient = _clientDataService.GetCompanyVault();

                    var companyVaultId = _clientDataService.GetCompanyVault()?.Id ?? -1;
                    cmpVaultPage.InitializeCredentials(companyVaultId);
                }
                else
                {
                    CompanyVault cmpVault = new CompanyVault();
                    var indexOfPage = Children.IndexOf(page);
                    Children[indexOfPage] = new NavigationPage(cmpVault)
                    {
                        Title = @"Company Vault",
                        IconImageSource = @"vaultcompanyinactive.png"
                    };
                }
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MainPage.ReloadCompanyVault()", ex);
            throw;
        }
    }

    private async Task LoadClientVault()
    {
        try
        {
            //Wait until the database is loaded.
            while (!_syncService.IsClientDBLoaded)
            {
                await Task.Delay(500);
            }

            if (_clientDataService.HasClients())
            {
                NavigationPage? page = GetNavigationPageByTitle("Clients");
                if (page is null)
                {
                    ClientVault clientVault = new ClientVault(_environmentService, _loggerService, _apiService);
                    Children.Insert(3, new NavigationPage(clientVault)
                    {
                        Title = @"Clients",
                        IconImageSource = @"client.png"
                    });
                }
                else
                {
                    ((ClientVault)page.CurrentPage).InitializePage();
                }
            }
            else
            {
                NavigationPage? page = GetNavigationPageByTitle("Clients");
                if (page != null)
                    Children.Remove(page);
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MainPage.LoadClientVault()", ex);
            throw;
        }
    }

    private async void ProcessBroadcastServiceMessage(Message message)
    {
        try
        {
            switch (message.Command)
            {
                case "LOGIN":
                case "SSO_DATACENTER":
                    CheckDeviceCompromised();
                    break;

                case "LOGOUT":
                case "FACTORY_RESET":
                    // The next user's data is synced and loaded afresh.
                    DataLoaded = false;
                    _syncService.Reset();
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        CurrentPage = Children[0];
                    });
                    break;

                case "UNLOCK_SUCCESS":
                case "AUTHENTICATION_SUCCESS":
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        OnAuthenticated();
                    });
                    break;
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.MainPage.ProcessBroadcastServiceMessage()", ex);
        }
    }
    private NavigationPage? GetNavigationPageByTitle(string title)
    {
        foreach (var page in Children)
        {
            if (page is NavigationPage navPage && navPage.Title == title)
            {
                return navPage;
            }
        }
        return null;
    }

    private bool CheckDeviceCompromised()
    {
        if (_deviceUtils.IsDeviceRooted())
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await DisplayAlert("Security Alert", "This device appears to be jailbroken or rooted. The app will now exit for security reasons.", "OK");
                CloseApp();
            });
            return true;
        }
        return false;
    }

    private void CloseApp()
    {
#if ANDROID
        // Close the app on Android
        Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
#elif IOS
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
#endif
    }
}
