/*
 * Shows the credentials and folders of one client vault, or of one folder inside it, and sends
 * taps, searches and create actions to other pages. The default constructor resolves services,
 * subscribes to broadcast messages and Realm change notifications, and starts in a disabled
 * syncing state. The client and folder constructors then call InitializePage, which sets ClientId
 * and ClientHelper for later handlers to read. Database changes, sort changes and manual refreshes
 * all call UpdateFromDB. UpdateUIWithStatus then sets the help text and button states from
 * _isLoading, _isEmpty, permissions and network state, and a sync reset clears the page and
 * detaches it.
 */
using Pelrevio.App.Controls;
using Pelrevio.App.Interfaces;
using Pelrevio.App.Models;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Abstractions.Legacy;
using Pelrevio.Core;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Legacy;
using Realms;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows.Input;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Credentials : BasePage
{

    #region Variables
    /// <summary>
    /// Credential Popup Item
    /// </summary>
    MenuCredential _menuCredential;
    /// <summary>
    /// Raises a property change on every set, even when the value is unchanged; RefreshCommand sets
    /// it true at the start and false in its finally block.
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set { _isRefreshing = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Read from the service on each get, so bindings only see a new value after
    /// UpdateNetworkStatus raises change notifications for this pair.
    /// </summary>
    public bool IsNetworkAvailable => _environmentService.IsNetworkAvailable;
    public bool IsNetworkUnavailable => !IsNetworkAvailable;
    /// <summary>
    /// Stores the Client Id
    /// </summary>
    private long ClientId {
        get;
        set;
    }

    /// <summary>
    /// Set only by the folder constructor. While it is null the page shows a whole client vault;
    /// when it holds a FolderListView, new credentials and folders are created inside that folder.
    /// </summary>
    private IListViewModel<RealmObject> ParentCredentialView { get; set; }
    /// <summary>
    /// Built in InitializePage; UpdateUIWithStatus and the add toolbar handler call IsMyVault on
    /// it, so they expect InitializePage to have run first.
    /// </summary>
    private ClientHelper ClientHelper { get; set; }
    /// <summary>
    /// Cleared by ResetView; CloseSearch rebuilds the unfiltered list from it, ordered by SortOrder
    /// then Title.
    /// </summary>
    private ObservableCollection<IListViewModel<RealmObject>> _credentialListView = [];

    /// <summary>
    /// Per-instance key for the broadcaster subscription, so each pushed Credentials page receives
    /// messages under its own id.
    /// </summary>
    private readonly string _uniqueId;
    /// <summary>
    /// UpdateUIWithStatus fills in the empty-vault help text and add and refresh button states only
    /// while this is true.
    /// </summary>
    private bool _isEmpty = true;
    private bool _isRefreshing;
    /// <summary>
    /// Set by SYNC_STARTED and cleared by SYNC_COMPLETED broadcasts; while true, UpdateUIWithStatus
    /// shows only the syncing state.
    /// </summary>
    private bool _isLoading;

    // Ref to the real realm db subscriptions
    IDisposable _notificationCredentialChanged;
    /// <summary>
    /// Disposing one of these tokens ends its Realm subscription; they stay null when the database
    /// connection is not a Realm.
    /// </summary>
    IDisposable _notificationFolderChanged;
    IDisposable _notificationClientChanged;
    IDisposable _notificationPermissionChanged;

    #endregion

    #region Services
    private readonly ILogger _loggerService;
    private readonly IApiService _apiService;
    private readonly IDatabase _database;
    protected readonly IClientDataService ClientDataService;
    private readonly IDataService<Credential> _credentialDataService;
    private readonly IDataService<Folder> _folderDataService;
    private readonly IEnvironmentService _environmentService;
    private readonly IPermissionDataService _permissionDataService;
    private readonly ISyncService _syncService;
    private readonly IBroadcasterService _broadcasterService;
    #endregion

    #region Constructor

        public Credentials()
        {
            // A fresh GUID per page instance, used below as the broadcaster subscription key.
            _uniqueId = Guid.NewGuid().ToString();
            _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
            _apiService = ServiceContainer.Resolve<IApiService>("apiService");
            _database = ServiceContainer.Resolve<IDatabase>("databaseService");
            ClientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService");
            _credentialDataService = ServiceContainer.Resolve<IDataService<Credential>>("credentialDataService");
            _folderDataService = ServiceContainer.Resolve<IDataService<Folder>>("folderDataService");
            _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");
            _permissionDataService = ServiceContainer.Resolve<IPermissionDataService>("permissionDataService");
            _syncService = ServiceContainer.Resolve<ISyncService>("syncService");
            _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
            // Messages for this page arrive in ProcessBroadcastServiceMessage under the
            // per-instance id.
            _broadcasterService.Subscribe(_uniqueId, ProcessBroadcastServiceMessage);
            
            // Must run before anything that touches named elements; ApplySyncingUI below sets
            // lblHelpText and disables buttons that exist only after this call.
            InitializeComponent();

            //Set Binding Context to self
            BindingContext = this;
            var authResult = new TaskCompletionSource<bool>();
            // One MenuCredential is created per page and reused by ShowSlideupMenu, which replaces
            // its credential and task source before each push.
            _menuCredential = new MenuCredential(this,authResult, _loggerService,_apiService);



            // From here on, any change to credentials, clients, folders or permissions calls
            // UpdateFromDB.
            WireUpDBListeners();

            // Watch for changes in credential sorting settings
            AppSettings.CredentialSortChanged += CredentialSortChanged;
            
            UpdateNetworkStatus();
            // The page starts with the syncing text and the add and refresh buttons disabled;
            // InitializePage or a SYNC_COMPLETED broadcast later calls UpdateUIWithStatus to
            // recompute them.
            ApplySyncingUI();
        }

    /// <summary>
    /// Constructor used when coming from client modal.
    /// </summary>
    public Credentials(long clientId) : this() {
        // A missing client leaves the title as "No Client", but the page is still initialized with
        // the given id.
        var client = ClientDataService.Find(clientId);

        var title = "No Client";

        // Need to Decode to handle "&"
        if (client != null) {
            // Client names may arrive HTML-encoded, for example "A &amp; B" becomes "A & B".
            title = WebUtility.HtmlDecode(ClientDataService.Find(clientId)?.Name);
        }

        Title = title;

        InitializePage(clientId);
    }

    /// <summary>
    /// Constructor used when drilling down in to folder
    /// </summary>
    public Credentials(IListViewModel<RealmObject> parent) : this()
    {
        ParentCredentialView = parent;
        // The folder's description becomes the title, and the client id comes from the folder view
        // rather than from a separate lookup.
        Title = parent.Description;

        InitializePage(parent.ClientId);

    }
    #endregion

    /// <summary>
    /// Commands other than the four below are ignored. Network messages re-raise the network
    /// properties and recompute the buttons. Sync messages set or clear _isLoading before the UI
    /// update, so the syncing state is shown or cleared.
    /// </summary>
    private void ProcessBroadcastServiceMessage(Message message) {
        try
        {
            switch (message.Command)
            {
                case "NETWORK_CONNECTED":
                case "NETWORK_DISCONNECTED":
                    UpdateNetworkStatus();
                    UpdateUIWithStatus();
                    break;
                case "SYNC_STARTED":
                    _isLoading = true;
                    UpdateUIWithStatus();
                    break;
                case "SYNC_COMPLETED":
                    _isLoading = false;
                    UpdateUIWithStatus();
                    break;
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog($"Pelrevio.{nameof(Credentials)}.{nameof(ProcessBroadcastServiceMessage)}()", ex);
            // The exception is logged with the page and method name, then rethrown to the
            // broadcaster.
            throw;
        }
    }

    /// <summary>
    /// Both properties come from one service flag, so they are raised together to keep bindings on
    /// either one in step.
    /// </summary>
    private void UpdateNetworkStatus()
    {
        OnPropertyChanged(nameof(IsNetworkAvailable));
        OnPropertyChanged(nameof(IsNetworkUnavailable));
    }

    /// <summary>
    /// Remove open popups when navigating back
    /// </summary>
    protected override bool OnBackButtonPressed() {
        // Drops a MenuCredential left in the navigation stack before the normal back navigation
        // runs.
        CleanupPopups();

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Event handler for when credential sort order changes
    /// </summary>
    private void CredentialSortChanged(object sender, EventArgs e)
    {
        // A sort setting change is handled only by calling UpdateFromDB.
        UpdateFromDB();
    }

    /// <summary>
    /// Cleanup modal on moving away from page
    /// </summary>
    private async Task CleanupPopups()
    {
        // Only the first MenuCredential found is removed; the loop returns right after RemovePage,
        // so it never continues over the changed stack.
        foreach (var page in Navigation.NavigationStack)
        {
            if (page != null && page.GetType() == typeof(MenuCredential))
            {
                Navigation.RemovePage(page);
                return;
            }
        }
    }

    /// <summary>
    /// Each read builds a new Command; the refresh button handler below uses the same flow.
    /// </summary>
    public ICommand RefreshCommand
    {
        get
        {
            return new Command(async () =>
            {
                IsRefreshing = true;

                try
                {
                    UpdateNetworkStatus();

                    // When offline, the refresh ends at the "No Network" alert without calling
                    // either sync.
                    if (!_environmentService.IsNetworkAvailable)
                        throw new NetworkException();

                    var cSvc = ServiceContainer.Resolve<IDataService<Credential>>("credentialDataService");
                    var fSvc = ServiceContainer.Resolve<IDataService<Folder>>("folderDataService");

                    // Credentials sync before folders, one after the other, both with the sync
                    // service's cancellation token; an exception in the first skips the second.
                    await cSvc.SyncFromApi(_syncService.SyncCancellationToken);

                    await fSvc.SyncFromApi(_syncService.SyncCancellationToken);
                }
                catch (NetworkException)
                {
                    await DisplayAlert("No Network", "Network not available.", "OK");
                }
                catch (SessionException)
                {
                    // An expired session shows an alert, then logs out through
                    // AuthenticationHelper.
                    await DisplayAlert("Session Expired", "Please login again.", "OK");

                    var auth = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
                    await new AuthenticationHelper(auth, _apiService, _syncService).Logout();
                }

                catch (Exception ex)
                {
                    // WriteLog returns an id that is shown in the alert, so a reported error can
                    // be matched to its log entry.
                    var id = _loggerService.WriteLog("Failed to load data", ex);

                    await DisplayAlert("Sync Error", $"There was an error syncing. Pull down to refresh. \n\nRequest Id : {id}", "OK");
                }
                finally
                {
                    // Runs after success or any caught error, so the refresh indicator stops and
                    // UpdateFromDB and UpdateUIWithStatus run even when the sync failed.
                    IsRefreshing = false;

                    await UpdateFromDB();
                    await UpdateUIWithStatus();
                }
            });
        }
    }

    private void WireUpDBListeners()
    {

        // If the connection is not a Realm, the cast gives null, and the null-conditional calls
        // leave all four tokens null with no listeners.
        var connection = _database.GetConnection() as Realm;

        // Subscribe to collection changes
        _notificationCredentialChanged = connection?.All<Credential>().SubscribeForNotifications((sender, changes) =>
        {

            // Realm sends a first callback with null changes for the initial state; skipping it
            // avoids a reload at subscription time.
            if (changes != null)
            {
                UpdateFromDB();
            }
        });

        _notificationClientChanged = connection?.All<Pelrevio.Core.Models.Client>().SubscribeForNotifications((sender, changes) =>
        {

            if (changes != null)
            {
                UpdateFromDB();
            }
        });

        _notificationFolderChanged = connection?.All<Folder>().SubscribeForNotifications((sender, changes) =>
        {
            if (changes != null)
            {
                UpdateFromDB();
            }
        });

        _notificationPermissionChanged = connection?.All<Permission>().SubscribeForNotifications((sender, changes) =>
        {
            if (changes != null)
            {
                UpdateFromDB();
            }
        });

        // Unlike the Realm tokens, this handler is removed again in ResetPage.
        _syncService.OnReset += DataStore_OnReset;
    }

    /// <summary>
    /// A reset clears this page, and a page opened for a folder also pops the navigation stack so
    /// it does not stay open after its data is reset.
    /// </summary>
    private void DataStore_OnReset(object sender, EventArgs e)
    {
        ResetPage();

        if (ParentCredentialView != null && Navigation.NavigationStack.Count > 0)
        {
            Navigation.PopAsync();
        }
    }

    /// <summary>
    /// Initalize collection view with credential list items
    /// </summary>
    /// <param name="clientId"></param>
    public async Task InitializeCredentials(long clientId){

        BindingContext = this;

        // A client id of -1 selects the no-access view instead of loading data.
        if (clientId == -1) {
            InitializeNoAccessPage();
        }
        else {
            await InitializePage(clientId);
        }
    }

    private void ResetPage() {
        // ClientId 0 and a null BindingContext detach the page; removing the OnReset handler means
        // a later reset does not reach it again.
        ClientId = 0;
        ResetView();
        BindingContext = null;
        _syncService.OnReset -= DataStore_OnReset;
    }

    private void InitializeNoAccessPage() {
        CredentialsContainer.IsVisible = false;
        IsNoAccess.IsVisible = true;
        lblNoAccessText.Text = "You do not have access to this vault.";
        // Both toolbar items are removed here, and OnAppearing leaves them out while the page
        // shows no access.
        ToolbarItems.Remove(BtnSearch);
        ToolbarItems.Remove(BtnAdd);
    }

    private async Task InitializePage(long clientId) {
        // Switches back from the no-access view, so the same page can move between the two states.
        CredentialsContainer.IsVisible = true;
        IsNoAccess.IsVisible = false;
        ClientId = clientId;
        // Rebuilt on each call so the permission checks follow the current client id.
        ClientHelper = new ClientHelper(clientId, ClientDataService);

        //Clear Slide-up page if not going back.
        if (_menuCredential == null) {
            var authResult = new TaskCompletionSource<bool>();
            _menuCredential = new MenuCredential(this, authResult, _loggerService,_apiService);

        }

        // If either toolbar item is missing, both are added again.
        if (!ToolbarItems.Contains(BtnSearch) || !ToolbarItems.Contains(BtnAdd)) {
            ToolbarItems.Add(BtnSearch);
            ToolbarItems.Add(BtnAdd);
        }

        // UpdateFromDB completes before UpdateUIWithStatus reads _isEmpty and sets the buttons.
        await UpdateFromDB();
        UpdateUIWithStatus();
    }
    
    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        UpdateNetworkStatus();
        
        // While the no-access view is shown, the toolbar stays without Add and Search. Otherwise,
        // items removed by RemoveToolBarItems are restored on return, each checked separately so
        // neither is added twice.
        if (IsNoAccess.IsVisible)
            return;
        if (!ToolbarItems.Contains(BtnAdd))
        {
            ToolbarItems.Add(BtnAdd);
        }
        if (!ToolbarItems.Contains(BtnSearch))
        {
            ToolbarItems.Add(BtnSearch);
        }
    }

    /// <summary>
    /// Slide up credential detail modal
    /// </summary>
    /// <param name="credential"></param>
    private void ShowSlideupMenu(Credential credential, TaskCompletionSource<bool> authResult) {

        // The shared menu is refilled on each tap, replacing its previous credential and task
        // source.
        _menuCredential.CredentialItem = credential;
        _menuCredential.TaskSource = authResult;
        _menuCredential.InitializeMenu();
        Navigation.PushAsync(_menuCredential);
        UpdateNetworkStatus();
    }

    private void ApplySyncingUI()
    {
        lblHelpText.Text = $"Syncing Your Vaults...";

        // Each of the three action buttons is disabled and dimmed while syncing.
        DisableButton(BtnAddCredential)
        ;
        DisableButton(BtnAddFolder);
        DisableButton(BtnRefreshList);
    }

    private async Task UpdateUIWithStatus()
    {

        // This method can be called from multiple threads, make sure to call on the main thread.
        // Otherwise whenever this is called after an `await` it will crash.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // Show loading state if syncing
            if (_isLoading)
            {
                ApplySyncingUI();
                return;
            }

            if (_isEmpty)
            {
                // Title holds the client name or folder description set by the constructors.
                lblHelpText.Text = $"Looks like {Title} is empty";

                // An own vault enables both add buttons regardless of permissions. For example, in
                // another client's vault with PasswordAdd true and FolderAddEdit false, Add
                // Credential is enabled, Add Folder disabled and Refresh enabled.
                var myVault = ClientHelper.IsMyVault();

                //Add Item Button
                if (myVault || _permissionDataService.PasswordAdd)
                {
                    EnableButton(BtnAddCredential);
                }
                else
                {
                    DisableButton(BtnAddCredential);
                }

                //Add Folder Button
                if (myVault || _permissionDataService.FolderAddEdit)
                {
                    EnableButton(BtnAddFolder);
                }
                else
                {
                    DisableButton(BtnAddFolder);
                }

                //Refresh Button
                EnableButton(BtnRefreshList);
            }

            // Disable all actions if network is unavailable, even if the vault isn't empty
            if (IsNetworkUnavailable)
            {
                // Runs after the empty branch, so being offline wins: in the example above, all
                // three buttons end up disabled.
                DisableButton(BtnAddCredential);
                DisableButton(BtnAddFolder);
                DisableButton(BtnRefreshList);
            }
        });
    }

    private void DisableButton(Button button)
    {
        button.IsEnabled = false;
        // Half opacity is the visual sign of the disabled state; EnableButton restores full
        // opacity.
        button.Opacity = 0.5;
    }

    private void EnableButton(Button button)
    {
        button.IsEnabled = true;
        button.Opacity = 1.0;
    }


    #region [Events]


    /// <summary>
    /// Handle when item tapped in collection view
    /// </summary>
    private void CredentialView_ItemSelected(object sender, SelectionChangedEventArgs e)
    {
        // Credential?
        var cfv = e.CurrentSelection.FirstOrDefault() as IListViewModel<RealmObject>;

        // No Credential?
        if (cfv == null)
            // Probably from unselecting the listview item below
            return;

        // Tap Credential after query
        HandleTap(cfv, false);
    }

    /// <summary>
    /// Event handler for credential detail slide up or folder access
    /// </summary>
    private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        // The tapped row's view model arrives as the gesture's parameter; any other parameter type
        // throws on this cast.
        var cfv = (IListViewModel<RealmObject>)((TappedEventArgs)e).Parameter;
        HandleTap(cfv, true);
    }

    /// <summary>
    /// Handle taps from various methods
    /// </summary>
    /// <param name="cfv"></param>
    /// <param name="actionItemTapped"></param>
    private void HandleTap(IListViewModel<RealmObject> cfv, bool actionItemTapped)
    {
        // These are exact type checks. Only a CredentialListView tapped through its action item
        // opens the slide-up menu. A FolderListView opens a nested Credentials page for that
        // folder, and any other item is cast to Credential and opens its detail page.
        if (actionItemTapped && cfv.GetType() == typeof(CredentialListView))
        {
            var authResult = new TaskCompletionSource<bool>();
            ShowSlideupMenu((Credential)cfv.Model, authResult);
        }
        else
        {
            if (cfv.GetType() == typeof(FolderListView))
            {
                var folderPage = new Credentials(cfv);

                Navigation.PushAsync(folderPage);
            }
            else
            {
                var detailPage = new CredentialDetail((Credential)cfv.Model);

                Navigation.PushAsync(detailPage);
            }
            // Clearing the selection lets the same row be selected again; the resulting
            // SelectionChanged with no item returns early in CredentialView_ItemSelected.
            CredentialView.SelectedItem = null;
        }
        UpdateNetworkStatus();
    }
    #endregion

    /// <summary>
    /// Perform search and update items when return key is pressed
    /// </summary>
    private void srbPasswords_SearchButtonPressed(object sender, EventArgs e)
    {
        FilterListBySearch();
    }

    /// <summary>
    /// Close the search bar when cancled or filter when text is changed
    /// </summary>
    private async void srbPasswords_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every text change filters the list again; a null new value also closes the search.
        FilterListBySearch();

        if (e.NewTextValue == null)
            await CloseSearch();
    }

    /// <summary>
    /// Closes the search box and repopulates the list
    /// </summary>
    private async Task CloseSearch()
    {
        try
        {
            //hide keyboard 
            var keyboard = ServiceContainer.Resolve<IKeyboardHelper>("keyboardHelper");
            keyboard.HideKeyboard();
            // Restores the full list, ordered by SortOrder then Title, in place of any filtered
            // results.
            CredentialView.ItemsSource = _credentialListView.OrderBy(x => x.SortOrder).ThenBy(x => x.Title);

            // Hide the search bar
            srbPasswords.IsVisible = false;
        }
        catch (Exception ex)
        {
            // Errors from hiding the keyboard or resetting the list are shown in an alert rather
            // than thrown from the handler.
            await DisplayAlert("Whoops", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Open the search bar
    /// </summary>
    private async void ToolbarItem_Clicked_Search(object sender, EventArgs e)
    {
        //Toggle the search box
        srbPasswords.IsVisible = !srbPasswords.IsVisible;

        if (srbPasswords.IsVisible)
        {
            //Give a second and focus the box so the keyboard opens
            await Task.Delay(600);
            srbPasswords.Focus();
        }
        else
        {
            //Hide the keyboard 
            var keyboard = ServiceContainer.Resolve<IKeyboardHelper>("keyboardHelper");
            keyboard.HideKeyboard();
        }
    }

    /// <summary>
    /// General method for credential creation
    /// </summary>
    private async void CreateCredential(long clientId)
    {
        // The new credential is tied to this page's client; inside a folder, AddEditCredential
        // also receives the folder id.
        var credential = new Credential
        {
            Client_Id = clientId
        };

        AddEditCredential add;

        if (ParentCredentialView != null && ParentCredentialView.GetType() == typeof(FolderListView))
        {
            add = new AddEditCredential(credential, ParentCredentialView.FolderId);
        }
        else
        {
            add = new AddEditCredential(credential);
        }

        // Toolbar items are removed before the editor is pushed and come back through OnAppearing
        // on return.
        RemoveToolBarItems();

        await Navigation.PushAsync(add);
    }

    protected void ResetView()
    {
        _credentialListView.Clear();
    }

    /// <summary>
    /// Event handler for add toolbar
    /// </summary>
    private async void ToolbarItem_Clicked_Add(object sender, EventArgs e)
    {
        var isMyVault = ClientHelper.IsMyVault();

        try
        {
            // && binds tighter than ||, so the chooser appears for an own vault or when both
            // permissions are held. For example, in another client's vault with FolderAddEdit true
            // and PasswordAdd false, the chooser is skipped and folder creation opens directly.
            if (isMyVault || _permissionDataService.FolderAddEdit && _permissionDataService.PasswordAdd)
            {
                var result = await DisplayActionSheet("Create New:", "Cancel", null, "Credential", "Folder");

                switch (result)
                {
                    case "Credential":
                        CreateCredential(ClientId);
                        break;

                    case "Folder":
                        CreateFolder();
                        break;
                    case "Credential Type":
                        CreateCredentialType();
                        break;
                }
            }
            else if (_permissionDataService.FolderAddEdit)
            {
                CreateFolder();
            }
            else if (_permissionDataService.PasswordAdd)
            {
                CreateCredential(ClientId);
            }
            else
            {
                await DisplayAlert("Permission Denied",
                    "You do not have access to create folders or credentials", "OK");
            }
        }
        catch (Exception exc)
        {
            // Same logging pattern as the refresh: the returned id is shown with the exception
            // message.
            var id = _loggerService.WriteLog("Failed to open creation dialog", exc);
            await DisplayAlert("Create Failed", $"{exc.Message} \n\nRequest Id: {id}", "OK");
        }
    }

    private void CreateCredentialType()
    {
        var addCredentialType = new AddEditCredentialType(null);
        RemoveToolBarItems();
        Navigation.PushAsync(addCredentialType);
    }

    private void CreateFolder()
    {
        // At client level the new folder has no Parent_Id, and its parent name is the client name
        // when the client exists. Inside a folder, both the Parent_Id and the parent name come
        // from the parent folder.
        var folder = new Folder
        {
            Client_Id = ClientId
        };
        if (ParentCredentialView != null && ParentCredentialView.GetType() == typeof(FolderListView))
        {
            folder.Parent_Id = ParentCredentialView.FolderId;

            // The cast expects the model of a FolderListView to be a Folder.
            var f = (Folder)ParentCredentialView.Model;
            folder.ParentFolderName = f.Name;
        }
        else
        {
            //Check for parent folder
            var client = ClientDataService.Find(ClientId);
            if (client != null)
            {
                folder.ParentFolderName = client.Name;
            }
        }

        var add = new AddEditFolder(folder);
        RemoveToolBarItems();

        Navigation.PushAsync(add);
    }

    /// <summary>
    /// Add Credential Event
    /// </summary>
    private void AddCredential_Clicked_Add(object sender, EventArgs e)
    {
        CreateCredential(ClientId);
    }

    /// <summary>
    /// Add Folder Event
    /// </summary>
    private void AddFolder_Clicked_Add(object sender, EventArgs e)
    {
        CreateFolder();
    }

    private void BtnRefreshList_Clicked(object sender, EventArgs e)
    {
        // Runs the same sync flow as RefreshCommand, through a new command instance built for this
        // call.
        RefreshCommand.Execute(null);
    }

    private void RemoveToolBarItems()
    {
        // Each item is checked before removal, so an item that is already gone is left alone.
        if (ToolbarItems.Contains(BtnSearch))
        {
            ToolbarItems.Remove(BtnSearch);
        }
        if (ToolbarItems.Contains(BtnAdd))
        {
            ToolbarItems.Remove(BtnAdd);
        }
    }
    
}
