/*
 * Shows one client's documents and folders for a template as a list, one folder level per page
 * instance. The constructor resolves its services, subscribes to broadcasts and loads the current
 * level through InitializePage, which calls UpdateDocumentList. Tapping a folder pushes a new
 * instance of the same page for that folder, and tapping a document opens its detail page.
 * Pull-to-refresh saves the documents through the data service, then clears and rebuilds the list.
 * Network messages and page events re-raise the network properties so the offline banner bindings
 * update.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Pelrevio.App.Controls;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Documents : BasePage
{
    /// <summary>
    /// Set once in the constructor; every data call on the page is scoped by this client and by
    /// Template.
    /// </summary>
    private long ClientId;
    /// <summary>
    /// Null at the top level; when it is a folder, it supplies both the page title and the folder
    /// id that the list is filtered by.
    /// </summary>
    private DocumentFolderView ParentFolder;
    private TemplateType Template;

    private readonly IApiService _apiService;
    private readonly ILogger _loggerService;
    private readonly IDocumentDataService _documentDataService;
    private readonly IEnvironmentService _environmentService;
    private readonly IBroadcasterService _broadcasterService;

    private bool _isRefreshing;
    /// <summary>
    /// Backs MyListView; UpdateDocumentList and Handle_PageChanged only append to it, so a reload
    /// must clear it first.
    /// </summary>
    private ObservableCollection<DocumentFolderView> DocumentFolderListView = new ObservableCollection<DocumentFolderView>();

    private DocumentFolderView ParentDocumentView { get; set; }

    public ICommand RefreshCommand { get; }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            _isRefreshing = value;
            OnPropertyChanged(nameof(IsRefreshing));
        }
    }

    public bool IsNetworkAvailable => _environmentService.IsNetworkAvailable;
    public bool IsNetworkUnavailable => !IsNetworkAvailable;
    public bool IsDocumentEmpty => DocumentFolderListView.Count == 0;
    /// <summary>
    /// Built from the current Title, so a folder page reads "&lt;folder title&gt; is empty" and a
    /// top-level page uses the template name.
    /// </summary>
    public string EmptyDocumentText => Title + " is empty";

    public Documents(TemplateType template, long clientId, DocumentFolderView parent = null)
    {
        _apiService = Core.Utilities.ServiceContainer.Resolve<IApiService>("apiService", false);
        _loggerService = Core.Utilities.ServiceContainer.Resolve<ILogger>("loggerService", false);
        _documentDataService = Core.Utilities.ServiceContainer.Resolve<IDocumentDataService>("documentDataService", false);
        _environmentService = Core.Utilities.ServiceContainer.Resolve<IEnvironmentService>("environmentService", false);
        _broadcasterService = Core.Utilities.ServiceContainer.Resolve<IBroadcasterService>("broadcasterService", false);
        // Handles "NETWORK_CONNECTED" and "NETWORK_DISCONNECTED" broadcasts only; see
        // ProcessBroadcastServiceMessage.
        _broadcasterService.Subscribe("Documents", ProcessBroadcastServiceMessage);

        ClientId = clientId;
        Template = template;
        ParentFolder = parent;
        
        string title = Template.Name;

        if (ParentFolder != null && ParentFolder.IsFolder)
        {
            title = ParentFolder.Title;
        }

        Title = title;

        // InitializeComponent must run before InitializePage, because UpdateDocumentList sets
        // properties on XAML elements such as MyListView and lblHelpText.
        InitializeComponent();
        InitializePage();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        UpdateNetworkStatus();
    }

    void InitializePage()
    {
        try
        {
            UpdateNetworkStatus();
            
            // A folder id of 0 selects the top level; it is used when there is no parent or the
            // parent is not a folder.
            var folderId = 0L;

            if (ParentFolder != null && ParentFolder.IsFolder)
            {
                folderId = ParentFolder.FolderId;
            }
            
            UpdateDocumentList(folderId);
        }
        catch (Exception ex)
        {
            Console.Write(ex.ToString());
        }
        UpdateNetworkStatus();
    }

    private void ProcessBroadcastServiceMessage(Message message)
    {
        try
        {
            var command = message.Command;

            // Both network commands only re-raise the bound properties, and any other command
            // falls through without effect.
            switch (command)
            {
                case "NETWORK_CONNECTED":
                case "NETWORK_DISCONNECTED":
                    UpdateNetworkStatus();
                    break;
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.Documents.ProcessBroadcastServiceMessage()", ex);
            // The exception is logged and then rethrown to the broadcaster.
            throw;
        }
    }

    private void UpdateNetworkStatus()
    {
        OnPropertyChanged(nameof(IsNetworkAvailable));
        OnPropertyChanged(nameof(IsNetworkUnavailable));
    }

    void UpdateDocumentList(long parentId)
    {
        try
        {
            var serverFolders = _documentDataService.GetClientDocumentFolder(ClientId, Template.FolderType);
            var docs = _documentDataService.GetAPIClientDocument(ClientId, Template.Id);

            // Folders sort first because true orders above false under OrderByDescending, then
            // items sort by title; for example, folder "B", document "A" and folder "C" come out
            // as B, C, A.
            var items = _apiService.GetDocumentFolderViews(ClientId, Template, parentId, docs, serverFolders)
                .OrderByDescending(x => x.IsFolder).ThenBy(x => x.Title).ToList();

            foreach (var item in items)
            {
                DocumentFolderListView.Add(item);
            }

            // IsDocumentEmpty is read after the items are added, so the empty-state labels track
            // the final count.
            MyListView.ItemsSource = DocumentFolderListView;
            OnPropertyChanged(nameof(IsDocumentEmpty));

            EmptyList.IsVisible = IsDocumentEmpty;
            lblemptylbl.IsVisible = IsDocumentEmpty;
            lblHelpText.IsVisible = IsDocumentEmpty;
            lblHelpText.Text = EmptyDocumentText;
            NetworkOfflineBanner.IsVisible = IsNetworkUnavailable;
        }
        catch (Exception ex)
        {
            // The failure is logged and the page shows its empty state.
            _loggerService.WriteLog("Pelrevio.Documents.UpdateDocumentList()", ex);
            EmptyList.IsVisible = lblemptylbl.IsVisible = lblHelpText.IsVisible = true;
            lblHelpText.Text = EmptyDocumentText;
        }
    }

    void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        UpdateNetworkStatus();

        if (e.Item == null)
            return;

        var selectedDocumentFolder = (DocumentFolderView)e.Item;

        // An inaccessible row is deselected and nothing opens.
        if (!selectedDocumentFolder.IsAccessible)
        {
            ((ListView)sender).SelectedItem = null;
            return;
        }

        if (selectedDocumentFolder.IsFolder)
        {
            // The nested page gets the same template and client, and the tapped folder becomes its
            // ParentFolder, so it lists only that folder's contents under the folder's title.
            var docs = new Documents(Template, ClientId, selectedDocumentFolder);
            Navigation.PushAsync(docs);
        }
        else
        {
            var page = new DocumentDetail(selectedDocumentFolder.DocumentItem);
            Navigation.PushAsync(page);
        }

        //Deselect Item
        ((ListView)sender).SelectedItem = null;
    }

    void Handle_PageChanged(object sender, PageEventArgs e)
    {
        UpdateNetworkStatus();

        var parentId = 0L;
        if (ParentFolder != null && ParentFolder.IsFolder)
        {
            parentId = ParentFolder.FolderId;
        }

        // Fetches the requested page of documents for the same folder and appends it to the list
        // that is already shown; a null result adds nothing.
        var items = _apiService.GetDocuments(ClientId, Template.Id, parentId, e.PageIndex);

        if (items == null)
            return;

        foreach (var item in items.ToList())
        {
            var documentView = new DocumentFolderView(item);
            DocumentFolderListView.Add(documentView);
        }
    }

    protected async void HideListViewRefreshing(object sender, EventArgs e)
    {
        UpdateNetworkStatus();
        // On iOS the sender is treated as a RefreshView, and on other platforms as a ListView; the
        // same split is used each time the indicator is set.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
            (sender as RefreshView).IsRefreshing = true;
        else
            (sender as ListView).IsRefreshing = true;
        
        try
        {
            UpdateNetworkStatus();
            // When offline, the save is skipped, and the NetworkException goes to the catch block
            // like any other error.
            if (!_environmentService.IsNetworkAvailable)
                throw new NetworkException();

            // The save runs on a thread-pool thread; the page waits for it before rebuilding the
            // list.
            await Task.Run(async () => await _documentDataService.SaveDocuments(ClientId, false, Template));
            
            // The list is cleared and the source detached because UpdateDocumentList appends
            // rather than replaces.
            DocumentFolderListView.Clear();
            MyListView.ItemsSource = null;
            InitializePage();
            
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                (sender as RefreshView).IsRefreshing = false;
            else
                (sender as ListView).IsRefreshing = false;
        }
        catch (Exception ex)
        {
            Console.Write(ex.ToString());
        }
        finally
        {
            // The indicator is cleared whether the refresh succeeds or fails.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                (sender as RefreshView).IsRefreshing = false;
            else
                (sender as ListView).IsRefreshing = false;
        }
    }
}
