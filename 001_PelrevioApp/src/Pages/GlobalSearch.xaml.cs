/*
 * Code-behind for a global search page. It resolves its data, sync and logging services, then
 * builds a view model that loads the search history the page binds to. A search press runs the
 * search through the view model and keeps only results whose Name contains the typed text. It then
 * opens a filter page with those results, or shows an alert when none match. Tapping a history
 * term puts it back into the search bar, while tapping a recent item fetches that object and opens
 * a page for its type. A sync reset clears the history.
 */
using Pelrevio.App.ViewModel;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages
{
    public partial class GlobalSearch : ContentPage
    {
        private readonly ISearchDataService _searchDataService;
        private readonly IClientDataService _clientDataService;
        private readonly IDocumentDataService _documentDataService;
        private readonly ILogger _logger;
        private readonly GlobalSearchViewModel _viewModel;
        /// <summary>
        /// Guards against overlapping searches. It is set before the first await and cleared in the
        /// finally block, so repeat presses during a search are ignored and the guard is released
        /// even after an exception.
        /// </summary>
        private bool _searchInProgress = false;
        private readonly ISyncService _syncService;
        public GlobalSearch()
        {
            InitializeComponent();
            _searchDataService = ServiceContainer.Resolve<ISearchDataService>("searchDataService", false);
            _clientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService", false);
            _documentDataService = ServiceContainer.Resolve<IDocumentDataService>("documentDataService", false);
            _syncService = ServiceContainer.Resolve<ISyncService>("syncService", false);
            _logger = ServiceContainer.Resolve<ILogger>("loggerService", false);
            _viewModel = new GlobalSearchViewModel(_searchDataService, _logger);
            // Subscribes to the sync service's reset event so the page's search history is cleared
            // when a reset is raised.
            _syncService.OnReset += DataStore_OnReset;
            BindingContext = _viewModel;
        }

        public async void srbGlobalSearch_SearchButtonPressed(Object sender, EventArgs e)
        {
            SearchBar searchBar = sender as SearchBar;
            // Senders that are not a SearchBar are ignored, as are presses that arrive while a
            // search is still running.
            if (searchBar != null && !_searchInProgress)
            {
                _searchInProgress = true;
                // The text is captured before the bar is cleared below, because the filter and the
                // next page both still need it.
                string searchText = searchBar.Text;

                loadingIndicator.IsVisible = true;
                loadingIndicator.IsRunning = true;
                try
                {
                    var searchResults = await _viewModel.PerformSearchAsync(searchText);
                    // Narrows the results with a case-insensitive substring match on Name, and
                    // items with a null Name are dropped. For example, "ann" keeps "Joanna" but
                    // not "Jon". A null search text throws here and lands in the catch below.
                    searchResults = searchResults.Where(x => x.Name != null && x.Name.ToLower().Contains(searchText.ToLower())).ToList();
                    if (searchResults.Count > 0)
                    {
                        srchHistory.IsVisible = true;
                        rcntItems.IsVisible = true;
                        // The filter page receives the narrowed list and the original term, and
                        // the bar is cleared before navigating.
                        var nextPage = new GlobalSearchFilter(searchResults, searchText);
                        searchBar.Text = string.Empty;
                        await Navigation.PushAsync(nextPage);
                    }
                    else
                    {
                        searchBar.Text = string.Empty;
                        await DisplayAlert("No Results", "No results found for the search term", "OK");
                        // Reloads the history list through the view model after the no-results
                        // alert is dismissed.
                        _viewModel.LoadSearchHistoryAsync(true);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the search, the filtering or the navigation is shown to
                    // the user as its message.
                    await DisplayAlert("Error", ex.Message, "OK");
                }
                finally
                {
                    loadingIndicator.IsVisible = false;
                    loadingIndicator.IsRunning = false;
                    _searchInProgress = false;
                }
            }
        }

        public async void SearchHistory_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only the first selected item is used. A selection that is not a SearchHistory
            // becomes null and is skipped.
            var selectedSearchHistory = e.CurrentSelection.FirstOrDefault() as SearchHistory;

            if (selectedSearchHistory != null)
            {
                var searchTerm = selectedSearchHistory.SearchTerm;
                if (!string.IsNullOrEmpty(searchTerm))
                {
                    // Fills the bar with the stored term and focuses it, but does not run the
                    // search.
                    searchBar.Text = searchTerm;
                    searchBar.Focus();
                }
            }

            // Clear the selection if needed, to allow for re-selection of the same item
            SearchHistoryCollectionView.SelectedItem = null;
        }
        public async void SearchHistoryDetail_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            var selectedSearchHistoryDetail = e.CurrentSelection.FirstOrDefault() as SearchHistoryDetailViewModel;
            if (selectedSearchHistoryDetail != null)
            {
                // Re-fetches the object by id and type. A null result is treated as deleted and
                // shown as an alert below.
                var detailedObject = await _searchDataService.GetDetailedObjectAsync(selectedSearchHistoryDetail.ObjectId, selectedSearchHistoryDetail.Type);
                if (detailedObject != null)
                {
                    // Chooses the page by the object's runtime type. Any other type opens nothing.
                    if (detailedObject is Credential credential)
                    {
                        var credentialDetailPage = new CredentialDetail(credential);
                        await Navigation.PushAsync(credentialDetailPage);

                    }
                    else if (detailedObject is Client client)
                    {
                        var clientDocumentList = new ClientDocumentList(client.Id);
                        await Navigation.PushAsync(clientDocumentList);
                    }
                    else if (detailedObject is APIDocument document)
                    {
                        // Copies the fetched document's fields into an APIFolderDocument, the type
                        // that DocumentDetail is constructed with.
                        var localFolderDocument = new APIFolderDocument
                        {
                            Id = document.Id,
                            Client_Id = document.Client_Id,
                            Label = document.Label,
                            Client_Name = document.Client_Name,
                            Description = document.Description,
                            TemplateId = document.TemplateId,
                            Folder_Id = document.Folder_Id,
                            Type = document.Type,
                            TemplateName = document.TemplateName,
                            TemplateTypeId = document.TemplateTypeId,
                            Accessible = document.Accessible
                        };
                        var documentDetail = new DocumentDetail(localFolderDocument);
                        await Navigation.PushAsync(documentDetail);
                    }
                }
                else
                {
                    await DisplayAlert("Item Deleted", "Item no longer exixts", "OK");
                }
            }
            // Clearing the selection on every path lets the same item be tapped again.
            SearchHistoryDetailCollectionView.SelectedItem = null;
        }

        protected override void OnAppearing()
        {

            // Call the base method
            base.OnAppearing();
            // Runs each time the page shows, including on return from a pushed page, so the bar
            // and the loading indicator start fresh.
            searchBar.Focus();
            searchBar.Text = string.Empty;
            loadingIndicator.IsVisible = false;
            loadingIndicator.IsRunning = false;
            // Focus the SearchBar to request input

            if (!searchBar.IsSoftInputShowing())
            {
                // Requests the keyboard only when it is not already showing. The call is not
                // awaited.
                searchBar.ShowSoftInputAsync(CancellationToken.None);
            }

            _viewModel.LoadSearchHistoryAsync(true);
            // Section visibility comes from the stored counts, so a count of 0 hides that section.
            var searchHistory = _searchDataService.All();
            var searchHistoryDetail = _searchDataService.AllSearchHistoryDetail();
            srchHistory.IsVisible = searchHistory.Count > 0;
            rcntItems.IsVisible = searchHistoryDetail.Count > 0;
        }
        private void SearchBar_Unfocused(object sender, FocusEventArgs e)
        {
            if (searchBar.IsSoftInputShowing())
            {
                // Hides the keyboard when the bar loses focus, if the keyboard is showing.
                searchBar.HideSoftInputAsync(CancellationToken.None);
            }
        }

        private void OnBackgroundTapped(object sender, EventArgs e)
        {
            // Tapping the background removes focus from the search bar.
            searchBar.Unfocus(); // Unfocus the SearchBar
        }


        private void DataStore_OnReset(object sender, EventArgs e)
        {
            // Forwards the sync reset event subscribed in the constructor.
            ResetPage();
        }

        /// <summary>
        /// Public, so it can also be called directly, not only through the reset event.
        /// </summary>
        public void ResetPage()
        {
            // Clear the search history
            _viewModel.ClearSearchHistory();

        }

        private void ScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Unfocus the SearchBar when scrolling
            searchBar.Unfocus();
        }
    }
}
