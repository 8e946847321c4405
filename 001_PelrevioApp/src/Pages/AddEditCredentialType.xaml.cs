/*
 * Creates a credential type: the constructor resolves a logger, an API service and a
 * credential-type data service from the service container, then binds the page to a new, empty
 * CredentialTypeView. On save, an empty name is rejected with an alert. Otherwise the view's Save
 * builds a CredentialType, which the data service adds; a null id is reported as a failure. On
 * success, the first AddEditCredentialType page in the navigation stack is removed, and the new id
 * is then passed to the calling page, if one was given.
 */
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using Pelrevio.App.Controls;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages;

using Microsoft.Maui.Controls;
using Pelrevio.App.Models;

public partial class AddEditCredentialType : BasePage
{
    private AddEditCredential _callingPage;
    private CredentialTypeView _credentialTypeView;

    private readonly ILogger _loggerService;
    private readonly IApiService _apiService;
    private IDataService<CredentialType> _dataService;

    public AddEditCredentialType(AddEditCredential callingPage = null)
    {
        _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
        _apiService = ServiceContainer.Resolve<IApiService>("apiService");
        _dataService = ServiceContainer.Resolve<IDataService<CredentialType>>("credentialTypeDataService");

        InitializeComponent();
        // SaveCredentialType later reads this same view object, so the user's edits reach the
        // saved entity through the binding.
        BindingContext = _credentialTypeView = new CredentialTypeView(new CredentialType());

        _callingPage = callingPage;
    }

    private async void btnSave_Clicked(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(tbtCredentialType.Text))
        {
            await DisplayAlert("Save Failed", "Credential Type name can not be empty!", "OK");
            return;
        }

        long? id = await SaveCredentialType();

        //if no id returned from create then display error and exit
        if (id == null)
        {
            // The button stays shown, so the user can try again.
            btnSave.IsVisible = true;
            lblStatus.Text = "Failed to save credential type.";
            lblStatus.IsVisible = true;
            return;
        }

        //else close thos page and back to the add credential page
        btnSave.IsVisible = !btnSave.IsVisible;

        UpdateUI();

        // The cast cannot fail here, because a null id returned earlier; with no calling page, the
        // id is not passed anywhere.
        _callingPage?.SetCredentialType((long)id);
    }

    private async Task<long?> SaveCredentialType()
    {
        CredentialType credentialType = _credentialTypeView.Save();

        return await _dataService.Add(credentialType);
    }


    private void UpdateUI()
    {
        foreach (Page page in Navigation.NavigationStack)
        {
            // Matching is by type alone, so the first AddEditCredentialType in the stack is the
            // one removed.
            if (page?.GetType() == typeof(AddEditCredentialType))
            {
                Navigation.RemovePage(page);
                break;
            }
        }
    }
}
