using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;
using ClientHelper = Pelrevio.Core.Utilities.Legacy.ClientHelper;

namespace Pelrevio.App.Pages
{
    /// <summary>
    /// Represents the ClientDocumentList page for the Pelrevio application.
    /// </summary>
    public partial class ClientDocumentList : Controls.BasePage
    {
        /// <summary>
        ///  The client ID.
        /// </summary>
        private long ClientId;

        /// <summary>
        ///  The client helper class.
        /// </summary>
        private ClientHelper ClientHelper;

        /// <summary>
        /// The logger service.
        /// </summary>
        private readonly ILogger _loggerService;

        /// <summary>
        /// The document data service.
        /// </summary>
        private readonly IDocumentDataService _documentDataService;

        /// <summary>
        /// The environment service.
        /// </summary>
        private readonly IEnvironmentService _environmentService;

        /// <summary>
        /// The broadcaster service.
        /// </summary>
        private readonly IBroadcasterService _broadcasterService;

        /// <summary>
        /// Gets a value indicating whether the network is available.
        /// </summary>
        public bool IsNetworkAvailable => _environmentService.IsNetworkAvailable;

        /// <summary>
        /// Gets a value indicating whether the network is unavailable.
        /// </summary>
        public bool IsNetworkUnavailable => !IsNetworkAvailable;

        /// <summary>
        /// Initializes a new instance of the ClientDocumentList class.
        /// </summary>
        public ClientDocumentList(long clientId)
        {
            _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
            _documentDataService = ServiceContainer.Resolve<IDocumentDataService>("documentDataService");
            _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");
            _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");

            ClientId = clientId;
            // InitializeComponent must run before anything touches DocumentView, and
            // BindingContext is set to the page itself so the banner's IsVisible binding reads
            // IsNetworkUnavailable from here.
            InitializeComponent();
            BindingContext = this;

            ClientHelper = new ClientHelper(clientId, ServiceContainer.Resolve<IDataService<Client>>("clientDataService"));
            Title = ClientHelper.Name;

            // Messages arrive under the "ClientDocumentList" key; only NETWORK_CONNECTED and
            // NETWORK_DISCONNECTED are acted on, and any other command is ignored.
            _broadcasterService.Subscribe("ClientDocumentList", ProcessBroadcastServiceMessage);

            InitializePage();
        }

        /// <summary>
        /// Initializes the page by populating the document view.
        /// </summary>
        private void InitializePage()
        {
            DocumentView.ItemsSource = _documentDataService.GetTemplateTypes();
        }

        /// <summary>
        /// Processes the broadcast service message.
        /// </summary>
        /// <param name="message">The message.</param>
        private void ProcessBroadcastServiceMessage(Message message)
        {
            try
            {
                switch (message.Command)
                {
                    case "NETWORK_CONNECTED":
                    case "NETWORK_DISCONNECTED":
                        UpdateNetworkStatus();
                        break;
                }
            }
            catch (Exception exception)
            {
                // The exception is logged and then rethrown, so a failure here still reaches the
                // broadcaster's caller.
                _loggerService.WriteLog("Pelrevio.ClientDocumentList.ProcessBroadcastServiceMessage()", exception);
                throw;
            }
        }

        /// <summary>
        /// Updates the network status.
        /// </summary>
        private void UpdateNetworkStatus()
        {
            // Both names are raised because the banner binds to the negated property, which has no
            // change notification of its own.
            OnPropertyChanged(nameof(IsNetworkAvailable));
            OnPropertyChanged(nameof(IsNetworkUnavailable));
        }

        /// <summary>
        /// Handles the ItemTapped event of the DocumentView control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Microsoft.Maui.Controls.ItemTappedEventArgs"/> instance containing the event data.</param>
        private void DocumentView_ItemTapped(object sender, Microsoft.Maui.Controls.ItemTappedEventArgs e)
        {
            // The status is refreshed on every tap so the banner is current before and after
            // navigation, even if no broadcast arrived.
            UpdateNetworkStatus();

            // The cast assumes the list holds only TemplateType items, as set in InitializePage;
            // any other item type throws here.
            TemplateType templateType = (TemplateType)e.Item;
            // Template type 70 opens the client's credentials page; every other type opens the
            // documents list filtered to that type.
            if (templateType.Id == 70)
            {
                Credentials page = new Credentials(ClientId);
                // PushAsync is not awaited, so the code below runs before the new page finishes
                // appearing.
                Navigation.PushAsync(page);
            }
            else
            {
                Documents page = new Documents(templateType, ClientId);
                Navigation.PushAsync(page);
            }

            ((Microsoft.Maui.Controls.ListView)sender).SelectedItem = null;
            UpdateNetworkStatus();
        }
    }
}
