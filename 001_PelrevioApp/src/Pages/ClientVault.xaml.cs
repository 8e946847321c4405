/*
 * Shows the clients that are neither a personal vault nor a company vault, read from the client
 * data service and wrapped as ClientView items. The list is rebuilt when the page is built, when
 * the sync service reports clients loaded, after an authentication broadcast and after a
 * pull-to-refresh sync. A sync reset drops the list and trims the navigation stack. The search bar
 * filters the same set of clients by name. Selecting a client, or pressing add, opens a page
 * chosen by the user's permissions, and the network properties are re-raised after several of
 * these steps so that bound views update.
 */
using Microsoft.Maui.ApplicationModel;
using System.Windows.Input;
using Pelrevio.App.Controls;
using Pelrevio.App.Models;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Abstractions.Legacy;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages;

public partial class ClientVault : BasePage, IPage
{
    readonly ILogger _loggerService;
    protected readonly IClientDataService ClientDataService;
    protected readonly IEnvironmentService _environmentService;
    protected readonly IApiService _apiService;
    private readonly IBroadcasterService _broadcasterService;
    private readonly ISyncService _syncService;
    private readonly IPermissionDataService _permissionDataService;

    /// <summary>
    /// Holds the list last given to ClientsView. It is a deferred Select, so each time it is
    /// enumerated, new ClientView objects are built.
    /// </summary>
    IEnumerable<ClientView> dataSource;


    /// <summary>
    /// Both flags are false, so every filter below keeps only clients whose IsVault and
    /// Is_Company_Vault are both false.
    /// </summary>
    public bool IsPersonalVault => false;
    public bool IsCompanyVault => false;

    private bool _isRefreshing;
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            _isRefreshing = value;
            OnPropertyChanged(nameof(IsRefreshing));
        }
    }

    /// <summary>
    /// Read live from the environment service; bindings only see a new value when
    /// UpdateNetworkStatus raises the change.
    /// </summary>
    public bool IsNetworkAvailable => _environmentService.IsNetworkAvailable;
    public bool IsNetworkUnavailable => !IsNetworkAvailable;

    public ClientVault(IEnvironmentService environmentService, ILogger loggerService, IApiService apiService)
    {
        try
        {
            _loggerService = loggerService;
            // These services are resolved by key from ServiceContainer rather than passed in. They
            // must be set before the subscriptions and InitializePage below use them.
            ClientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService");
            _environmentService = environmentService;
            _apiService = apiService;
            _permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService");
            _syncService = ServiceContainer.Resolve<ISyncService>("syncService");
            _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");

            InitializeComponent();

            BindingContext = this;

            // The handler is attached before the first InitializePage, so a clients-loaded event
            // raised while that fetch runs also reloads the list.
            _syncService.OnClientsLoaded += DataStore_OnDataLoaded;

            InitializePage();

            _syncService.OnReset += DataStore_OnReset;

            // Messages on the "ClientView" channel drive re-authentication and network-status
            // updates; see ProcessBroadcastServiceMessage.
            _broadcasterService.Subscribe("ClientView", ProcessBroadcastServiceMessage);

            UpdateNetworkStatus();

        }
        catch (Exception ex)
        {
            _loggerService?.WriteLog("Pelrevio.ClientVault.ClientVault()", ex);
            // The exception is rethrown after logging, so a failure while building the page still
            // reaches the code that creates it.
            throw;
        }
    }

    private bool FirstLoad = true;

    private async void OnAuthenticated()
    {
        try
        {
            // The list is rebuilt only when ClientsView has never been given an ItemsSource.
            if (ClientsView.ItemsSource == null)
            {
                InitializePage();
            }

            // This calls the base class directly, not the override, so UpdateNetworkStatus does
            // not run here.
            base.OnAppearing();
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.ClientVault.OnAuthenticated()", ex);
            throw;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        UpdateNetworkStatus();
    }


    private async void ProcessBroadcastServiceMessage(Message message)
    {
        try
        {
            switch (message.Command)
            {
                case "AUTHENTICATION_SUCCESS":
                    
                    // OnAuthenticated touches ClientsView, so the call is marshalled to the main
                    // thread.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                       OnAuthenticated();
                    });
                    break;

                case "NETWORK_CONNECTED":
                case "NETWORK_DISCONNECTED":
                    // Both commands only re-raise the network properties. Any other command is
                    // ignored.
                    UpdateNetworkStatus();
                    break;

            }

        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.ClientVault.ProcessBroadcastServiceMessage()", ex);
            throw;
        }
    }

    private void UpdateNetworkStatus()
    {
        OnPropertyChanged(nameof(IsNetworkAvailable));
        OnPropertyChanged(nameof(IsNetworkUnavailable));
    }

    public ICommand RefreshCommand
    {
        get
        {
            // Every read of this property builds a new Command.
            return new Command(async () =>
            {
                IsRefreshing = true;

                try
                {
                    UpdateNetworkStatus();

                    // Checking first turns a missing network into NetworkException, which shows an
                    // alert and then reloads the list from local data without syncing.
                    if (!_environmentService.IsNetworkAvailable)
                        throw new NetworkException();

                    await _syncService.SyncDatabaseAsync();

                    InitializePage();
                }
                catch (NetworkException ex)
                {
                    await DisplayAlert("No Network", "Network not available.", "OK");
                    InitializePage();
                }
                catch (SessionException ex)
                {
                    await DisplayAlert("Session Expired", "Please login again.", "OK");
                    // The indicator is stopped before the logout runs. The finally block sets it
                    // to false again.
                    IsRefreshing = false;
                    await new AuthenticationHelper(ServiceContainer.Resolve<IAuthenticationService>("authenticationService"), _apiService, _syncService).Logout();
                }
                catch (Exception ex)
                {
                    // WriteLog returns an id, which the alert shows so that the user's report can
                    // be matched to the log entry.
                    string id = _loggerService.WriteLog("Failed to load data", ex);
                    await DisplayAlert("Sync Error", "There was an error syncing. Pull down to refresh. \n\nRequest Id : " + id, "OK");
                    InitializePage();
                }
                finally
                {
                    IsRefreshing = false;
                }

                UpdateNetworkStatus();
            });
        }
    }

    private void DataStore_OnReset(object sender, EventArgs e)
    {
        ResetPage();
    }

    private void DataStore_OnDataLoaded(object sender, EventArgs e)
    {
        InitializePage();
    }

    public async void InitializePage()
    {
        try
        {
            // Keeps clients whose two flags match the page's, ordered by SortOrderId. A client
            // with IsVault true, for example, is dropped.
            var clients = (await ClientDataService.AllAsync()).Where(x => x.IsVault == IsPersonalVault && x.Is_Company_Vault == IsCompanyVault).OrderBy(x => x.SortOrderId).ToList();

            dataSource = clients.Select(x => new ClientView(x));

            ClientsView.ItemsSource = dataSource;
        }
        catch (Exception ex)
        {
            _loggerService?.WriteLog("Pelrevio.ClientVault.InitializePage()", ex);
            throw;
        }
    }

    private void ClientView_ItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not ClientView item)
            return;

        // With DocumentAccess the client's document list opens; otherwise its credentials open.
        // Both use item.Id, and the push is not awaited.
        if (_permissionDataService.DocumentAccess)
        {
            var clientDocumentList = new ClientDocumentList(item.Id);
            Navigation.PushAsync(clientDocumentList);
        }
        else
        {
            var clientCredentials = new Credentials(item.Id);
            Navigation.PushAsync(clientCredentials);
        }

        // Clearing the selection lets the same client be tapped again, because re-selecting the
        // current item raises no SelectionChanged.
        ClientsView.SelectedItem = null;

        UpdateNetworkStatus();
    }

    void srbVault_SearchButtonPressed(object sender, EventArgs e)
    {
        FilterListBySearch();
    }

    void srbVault_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterListBySearch();

        // When the text becomes null, the filter has already run with "", and CloseSearch then
        // reloads the list and hides the bar.
        if (e.NewTextValue == null)
            CloseSearch();
    }

    public void ResetPage()
    {
        try
        {
            dataSource = null;

            ResetStack();
        }
        catch (Exception ex)
        {
            _loggerService?.WriteLog("Pelrevio.ClientVault.ResetPage()", ex);
            throw;
        }
    }

    private async void FilterListBySearch()
    {
        var clients = await ClientDataService.AllAsync();
        string searchText = srbVault.Text ?? "";
        // This is a case-insensitive substring match, so "acm" keeps "Acme Ltd", and empty text
        // keeps every client. Results are sorted by Name, unlike InitializePage, which sorts by
        // SortOrderId.
        var filteredClients = clients.Where(x => x.IsVault == IsPersonalVault && x.Is_Company_Vault == IsCompanyVault && x.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Name).ToList();

        dataSource = filteredClients.Select(x => new ClientView(x));
        ClientsView.ItemsSource = dataSource;
    }

    private async void CloseSearch()
    {
        // Restores the unfiltered list, still ordered by Name rather than SortOrderId.
        var clients = (await ClientDataService.AllAsync()).Where(x => x.IsVault == IsPersonalVault && x.Is_Company_Vault == IsCompanyVault).OrderBy(x => x.Name).ToList();

        dataSource = clients.Select(x => new ClientView(x));
        ClientsView.ItemsSource = dataSource;

        srbVault.IsVisible = false;
    }

    private async void ToolbarItem_Clicked_Search(object sender, EventArgs e)
    {
        srbVault.IsVisible = !srbVault.IsVisible;

        if (srbVault.IsVisible)
        {
            // The search bar is made visible first, and focus is requested only after a 600 ms
            // wait.
            await Task.Delay(600);
            srbVault.Focus();
        }
        else
        {
            // Hiding the bar also dismisses the on-screen keyboard.
            ServiceContainer.Resolve<IKeyboardHelper>("keyboardHelper").HideKeyboard();
        }
    }

    private async void CreateCredential()
    {
        var clients = await ClientDataService.AllAsync();

        Client targetVault;

        // With MyVault access a new credential goes to the personal vault; otherwise it goes to
        // the company vault, or to the first client if there is none. With no vault found the form
        // opens with no client chosen, and the user picks one.
        if (_permissionDataService.MyVaultAccess)
        {
            targetVault = clients.FirstOrDefault(x => x.IsVault && !x.Is_Company_Vault);
        }
        else
        {
            targetVault = clients.FirstOrDefault(x => !x.IsVault && x.Is_Company_Vault) ?? clients.FirstOrDefault();
        }

        var credEditPage = new AddEditCredential(new Credential() { Client_Id = targetVault?.Id ?? 0 });
        await Navigation.PushAsync(credEditPage);
    }

    public void ResetStack()
    {
        // ToList copies the stack, so pages can be removed while looping without changing the
        // collection being enumerated.
        foreach (var page in Navigation.NavigationStack.ToList())
        {
            // Pages other than the three vault pages are removed from the navigation stack.
            // CompanyVault and MyVault pages are instead removed from App.LoadedMainPage's
            // Children, and ClientVault pages stay.
            if (page.GetType() != typeof(CompanyVault) && page.GetType() != typeof(MyVault) && page.GetType() != typeof(ClientVault))
            {
                Navigation.RemovePage(page);
            }
            else if (page.GetType() != typeof(ClientVault))
            {
                var mainPage = App.LoadedMainPage;
                mainPage.Children.Remove(page);
            }
        }
    }

    private void ToolbarItem_Clicked_Add(object sender, EventArgs e)
    {
        // Without PasswordAdd only an alert is shown, and it is not awaited.
        if (_permissionDataService.PasswordAdd)
        {
            CreateCredential();
        }
        else
        {
            DisplayAlert("Permission Denied", "You do not have access to create credentials", "OK");
        }
    }
}
