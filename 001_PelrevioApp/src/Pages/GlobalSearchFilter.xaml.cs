/*
 * Shows a list of search history details and opens the matching detail page when one is picked.
 * The constructor resolves its data services from ServiceContainer by key and binds the page to a
 * GlobalSearchFilterViewModel built from the given details and search text. On selection, the
 * handler asks the search data service for the full object behind the item, chooses a detail page
 * by the object's runtime type, pushes it, and then clears the selection.
 */
using Microsoft.Maui.Controls;
using Pelrevio.App.ViewModel;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;


namespace Pelrevio.App.Pages
{
    public partial class GlobalSearchFilter : ContentPage
    {
        /// <summary>
        /// Built from the constructor arguments and set as BindingContext, so the list shown on the
        /// page comes from it.
        /// </summary>
        private readonly GlobalSearchFilterViewModel _viewModel;

        private readonly ISearchDataService _searchDataService;
        private readonly IClientDataService _clientDataService;
        private readonly IDocumentDataService _documentDataService;
        private readonly Core.Abstractions.ILogger _logger;

        public GlobalSearchFilter(List<SearchHistoryDetailViewModel> searchDetails, string searchText)
        {
            InitializeComponent();

            // Each service is looked up in ServiceContainer by its registration key string.
            _searchDataService = ServiceContainer.Resolve<ISearchDataService>("searchDataService");
            _clientDataService = ServiceContainer.Resolve<IClientDataService>("clientDataService");
            _documentDataService = ServiceContainer.Resolve<IDocumentDataService>("documentDataService");
            _logger = ServiceContainer.Resolve<Core.Abstractions.ILogger>("loggerService");
            _viewModel = new GlobalSearchFilterViewModel(searchDetails, searchText);
            BindingContext = _viewModel;
        }

        /// <summary>
        /// The handler takes only the first selected item; if nothing is selected or the lookup
        /// returns null, no page is pushed and the selection is still cleared.
        /// </summary>
        public async void GlobalFilterSearch_ItemSelected(object sender, SelectionChangedEventArgs e)
        {
            var currentSelection = e.CurrentSelection.FirstOrDefault() as SearchHistoryDetailViewModel;

            if (currentSelection != null)
            {
                // The item's ObjectId and Type together tell the search data service which full
                // object to load.
                var detailedObject = await _searchDataService.GetDetailedObjectAsync(currentSelection.ObjectId, currentSelection.Type);

                if (detailedObject != null)
                {
                    // Each supported type has its own check; an object of any other type opens no
                    // page.
                    if (detailedObject is Credential credential)
                    {
                        var detailPage = new CredentialDetail(credential);
                        await Navigation.PushAsync(detailPage);
                    }

                    if (detailedObject is Client client)
                    {
                        // Only the client's Id is passed on to the document list page.
                        var detailPage = new ClientDocumentList(client.Id);
                        await Navigation.PushAsync(detailPage);

                    }

                    if (detailedObject is APIDocument document)
                    {
                        // DocumentDetail takes an APIFolderDocument, so the listed fields are
                        // copied across from the APIDocument; any field not listed keeps its
                        // default.
                        var detailPage = new DocumentDetail(new APIFolderDocument()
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
                        });
                        await Navigation.PushAsync(detailPage);
                    }
                }
            }

            // Clears the selection
            SearchHistoryDetailCollectionView.SelectedItem = null;
        }

    }
}
