/*
 * Code-behind for a page that lets the user pick a stored credential to autofill. The constructor
 * loads and sorts every credential, wraps each in a CredentialListView and builds four groups. The
 * "Current Application" group holds credentials whose URL matches the current domain tags or that
 * have a saved autofill association; the other three are vault groups. The groups are bound to
 * CredentialView, and search text rebuilds them through FilterBySearch. Choosing an item passes
 * its Credential to the device action's Autofill, while cancelling or failing to unlock calls
 * Quit. AppSettings.AutofillSession is cleared on selection, on quitting and whenever the page
 * disappears.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.App.Controls;
using Pelrevio.App.Interfaces;
using Pelrevio.App.Models;
using Pelrevio.App.Utilities;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Abstractions.Legacy;
using Pelrevio.Core.Models;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Realms;
using Pelrevio.Core.Helpers;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AutofillSelectionPage
{
    /// <summary>
    /// Holds one list view model per credential, in the sorted order from the constructor, and
    /// every group is filtered from it. It is only filled when at least one credential exists.
    /// </summary>
    private List<IListViewModel<RealmObject>> CredentialFolderViews;

    /// <summary>
    /// Listed first under "Current Application" with MatchedHeaderColor. It is rebuilt together
    /// with the three vault groups below on every filter pass.
    /// </summary>
    private ListGrouping<string, IListViewModel<RealmObject>> MatchedCredentials;
    private ListGrouping<string, IListViewModel<RealmObject>> MyVaultCredentials;
    private ListGrouping<string, IListViewModel<RealmObject>> CompanyVaultCredentials;
    private ListGrouping<string, IListViewModel<RealmObject>> ClientVaultCredentials;

    private Color MatchedHeaderColor;
    private Color NonMatchedHeaderColor;
    private ObservableCollection<ListGrouping<string, IListViewModel<RealmObject>>> GroupedCredentials;

    /// <summary>
    /// The domain tags passed in by the caller. They are matched by substring in both directions
    /// against credential and association URLs, and the first tag seeds the URL of a new
    /// credential.
    /// </summary>
    private List<string> CurrentDomainTags;

    /// <summary>
    /// Set in the constructor and used by SetMatchingCredentialsSection to decide which credentials
    /// count as matched.
    /// </summary>
    private Func<IListViewModel<RealmObject>, bool> MatchingPredicate;

    /// <summary>
    /// Stops OnAppearing from starting a second unlock while one is still awaiting the user.
    /// </summary>
    private bool _authenticating;

    /// <summary>
    /// True only when credentials were loaded, so the empty-state page never prompts for unlock.
    /// </summary>
    private bool _isLoggedIn;
    private readonly IAuthenticationService _authenticationService;
    private readonly IStateService _stateService;
    private readonly ISecurityService _securityService;
    private readonly IDataService<AutofillAssociation> _autofillDataService;
    private readonly IDataService<Credential> _credentialDataService;
    private readonly ILogger _loggerService;

    public AutofillSelectionPage(List<string> currentDomainTags)
    {
        // Header colours are read before the try block, so a failure here is not caught by the
        // logger below.
        MatchedHeaderColor = (Color)Application.Current.Resources["AutofillColorPrimary"];
        NonMatchedHeaderColor = (Color)Application.Current.Resources["AutofillGray"];

        try
        {
            InitializeComponent();
        
            _authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
            _stateService = ServiceContainer.Resolve<IStateService>("stateService");
            _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
            _autofillDataService = ServiceContainer.Resolve<IAutofillDataService>("autofillDataService");
            _credentialDataService = ServiceContainer.Resolve<IDataService<Credential>>("credentialDataService");
            _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");

            var credentialsToDisplay = _credentialDataService.All();
            // Sorting before the views are built fixes the order inside every group, since the
            // Where filters used later keep the source order.
            credentialsToDisplay = CredentialsUtil.SortCredentialList(credentialsToDisplay);
        
            // If user has credentials on device, build the list
            if (credentialsToDisplay.Count > 0)
            {
                CurrentDomainTags = currentDomainTags;
            
                MatchingPredicate = x =>
                    !string.IsNullOrEmpty(((Credential)x.Model).URL) &&
                    CurrentDomainTags.Any(tag => !string.IsNullOrEmpty(tag) &&
                                                 (((Credential)x.Model).URL.Contains(tag) ||
                                                  tag.Contains(((Credential)x.Model).URL)));

                _isLoggedIn = true;

                CredentialFolderViews = [];
                
                
                foreach (var credential in credentialsToDisplay)
                {

                    CredentialFolderViews.Add(new CredentialListView(credential));
                }

                // Builds the unfiltered groups and binds them once the list of views is complete.
                InitializeListViewItemSource();
            }
            else
            {
                // With no credentials, the list is hidden and the login prompt is shown instead.
                // The group fields are not built in this case.
                CredentialView.IsVisible = false;
                CallToLogin.IsVisible = true;
            }

            // Cancel is a tap gesture rather than a button click, which is why BtnCancel_Clicked
            // takes TappedEventArgs.
            var cancelTap = new TapGestureRecognizer();
            cancelTap.Tapped += BtnCancel_Clicked;
            BtnCancel.GestureRecognizers.Add(cancelTap);
        }
        catch (Exception e)
        {
            // Any failure in resolving services, loading or building views is only logged, and the
            // page still shows.
            _loggerService.WriteLog("Failed to load AutoFill Selection Page", e);
        }
    }

    protected override async void OnAppearing()
    {
        try
        {
            // Unlock is attempted only when the security service reports locked, no unlock is
            // already running and credentials were loaded.
            if (await _securityService.IsLocked() && !_authenticating && _isLoggedIn)
            {
                var unlockHelper = new UnlockHelper();
                _authenticating = true;
                if (!await unlockHelper.Unlock())
                {
                    // A failed unlock ends the whole autofill session after the alert.
                    // _authenticating is still reset afterwards.
                    await DisplayAlert("Not Authenticated", "You failed to authenticate", "OK");
                    QuitAutofillSession();
                }

                _authenticating = false;
            }
        }
        catch (Exception e)
        {
            _loggerService.WriteLog("Failed to OnAppear for AutoFill", e);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // In MAUI this also runs when another page, such as AddEditCredential, is pushed over this
        // one, so the flag is cleared then too.
        AppSettings.AutofillSession = false;
    }

    #region Methods

    private void InitializeListViewItemSource()
    {
        // Add in the Matching Credentials based on the url, as well as remaining Credentials
        SetVaultCredentialSections(false);
        // The two builders read CredentialFolderViews independently. UpdateCredentialListView
        // needs both to have run first.
        SetMatchingCredentialsSection(false);

        UpdateCredentialListView();
    }

    private List<IListViewModel<RealmObject>> GetAssociatedCredentials()
    {
        try
        {
            // The association URL is lowercased before the comparison, but the tags are compared
            // as given, in both substring directions.
            var associatedCredentials = _autofillDataService.All().Where(x => CurrentDomainTags.Any(tag =>
                !string.IsNullOrEmpty(tag) && (x.URL.ToLower().Contains(tag) || tag.Contains(x.URL.ToLower())))).ToList();

            // Get the ListViewModel of the associated Credentials
            var matchingCredentialListViewModels = new List<IListViewModel<RealmObject>>() { };
            foreach (var credential in associatedCredentials)
            {
                // An association links to a view through Password_Id equal to the view's Id, and
                // only CredentialListView entries are searched. An association whose credential
                // was not loaded is dropped.
                var matchingCredentialListViewModel = CredentialFolderViews.FirstOrDefault(x =>
                    x.GetType() == typeof(CredentialListView) && x.Id == credential.Password_Id);
                if (matchingCredentialListViewModel != null)
                    matchingCredentialListViewModels.Add(matchingCredentialListViewModel);
            }
            
            return matchingCredentialListViewModels;
        }
        catch (Exception err)
        {
            _loggerService.WriteLog("Failed to Get Associated Credentials for Autofill.", err);
            // Returning null makes the caller's AddRange throw. The caller's catch then logs it
            // and MatchedCredentials keeps its previous value.
            return null;
        }
    }

    #endregion

    #region Events

    // This is triggered when an item is selected
    private void CredentialView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // The session flag is cleared before the chosen credential is handed to the native layer.
        AppSettings.AutofillSession = false;

        // sends the selected credentials details back to the native android layer
        ServiceContainer.Resolve<IDeviceAction>("deviceAction")
            .Autofill((Credential)((IListViewModel<RealmObject>)e.SelectedItem).Model);
    }

    private async void btnSearch_Clicked(object sender, EventArgs e)
    {
        // Toggles the search bar. When it is shown, focus is requested after 600 ms; when it is
        // hidden, the keyboard is dismissed and the current text stays in place.
        SrbPasswords.IsVisible = !SrbPasswords.IsVisible;

        if (SrbPasswords.IsVisible)
        {
            await Task.Delay(600);
            SrbPasswords.Focus();
        }
        else
            ServiceContainer.Resolve<IKeyboardHelper>("keyboardHelper")
                .HideKeyboard();
    }

    private void SrbPasswords_SearchButtonPressed(object sender, EventArgs e)
    {
        FilterBySearch();
    }

    private void SrbPasswords_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterBySearch();
    }

    #endregion

    #region Private Methods

    private void FilterBySearch()
    {
        // Null or empty text rebuilds the unfiltered groups. Any other text filters every group
        // through SearchString.
        if (!string.IsNullOrEmpty(SrbPasswords.Text))
        {
            SetVaultCredentialSections(true);
            SetMatchingCredentialsSection(true);

            UpdateCredentialListView();
        }
        else
        {
            InitializeListViewItemSource();
        }
    }

    // Update Listview source
    private void UpdateCredentialListView()
    {
        // A new collection is built on each call. The matched group is always added, even when
        // empty, so its header still shows; vault groups are added only when they have items.
        GroupedCredentials = new ObservableCollection<ListGrouping<string, IListViewModel<RealmObject>>>();

        // Always add in the Matching Credentials
        GroupedCredentials.Add(MatchedCredentials);

        // Conditionally add the rest as needed
        if (MyVaultCredentials.Count > 0)
            GroupedCredentials.Add(MyVaultCredentials);
        if (CompanyVaultCredentials.Count > 0)
            GroupedCredentials.Add(CompanyVaultCredentials);
        if (ClientVaultCredentials.Count > 0)
            GroupedCredentials.Add(ClientVaultCredentials);

        CredentialView.ItemsSource = GroupedCredentials;
    }

    // Get the Current Users Vault credential sections
    private void SetVaultCredentialSections(bool useSearchtext)
    {
        try
        {
            // Items are split by two flags. My Vault has IsVault set without IsCompanyVault,
            // Company Vault has IsCompanyVault without IsVault, and Clients has neither. An item
            // with both flags set appears in none of the groups.
            if (useSearchtext)
            {
                MyVaultCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("My Vault",
                        CredentialFolderViews.Where(x => x.IsVault && x.IsCompanyVault == false)
                            .Where(x => x.SearchString(SrbPasswords.Text)).ToList(), NonMatchedHeaderColor);

                CompanyVaultCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("Company Vault",
                        CredentialFolderViews.Where(x => x.IsVault == false && x.IsCompanyVault)
                            .Where(x => x.SearchString(SrbPasswords.Text)).ToList(), NonMatchedHeaderColor);

                ClientVaultCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("Clients",
                        CredentialFolderViews.Where(x => x.IsVault == false && x.IsCompanyVault == false)
                            .Where(x => x.SearchString(SrbPasswords.Text)).ToList(), NonMatchedHeaderColor);
            }
            else
            {
                MyVaultCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("My Vault",
                        CredentialFolderViews.Where(x => x.IsVault && x.IsCompanyVault == false).ToList(), NonMatchedHeaderColor);

                CompanyVaultCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("Company Vault",
                        CredentialFolderViews.Where(x => x.IsVault == false && x.IsCompanyVault).ToList(), NonMatchedHeaderColor);

                ClientVaultCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("Clients",
                        CredentialFolderViews.Where(x => x.IsVault == false && x.IsCompanyVault == false).ToList(), NonMatchedHeaderColor);
            }
        }
        catch (Exception err)
        {
            _loggerService.WriteLog("Failed to set Vault Credential Sections for Autofill", err);
        }
    }

    // Get the the matched for the current URL credentials
    private void SetMatchingCredentialsSection(bool useSearchtext)
    {
        try
        {
            if (useSearchtext)
            {
                // Associated views are added without the search filter, so the second SearchString
                // check after Distinct filters them too.
                var associatedCredentials = GetAssociatedCredentials();

                var credentialsToShow = CredentialFolderViews
                    .Where(x => x.SearchString(SrbPasswords.Text))
                    .Where(MatchingPredicate).ToList();
                credentialsToShow.AddRange(associatedCredentials);

                // Distinct removes a view found both by the predicate and through an association,
                // because both lists hold instances taken from CredentialFolderViews.
                MatchedCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("Current Application", credentialsToShow
                            .Distinct()
                            .Where(x => x.SearchString(SrbPasswords.Text))
                            .ToList(),
                        MatchedHeaderColor);
            }
            else
            {
                // Same as above without search text: it takes predicate matches plus associated
                // views, with duplicates removed.
                var associatedCredentials = GetAssociatedCredentials();
                
                var credentialsToShow =
                    CredentialFolderViews.Where(MatchingPredicate).ToList();
                
                credentialsToShow.AddRange(associatedCredentials);
                
                MatchedCredentials =
                    new ListGrouping<string, IListViewModel<RealmObject>>("Current Application", credentialsToShow
                            .Distinct()
                            .ToList(), MatchedHeaderColor);
            }
        }
        catch (Exception err)
        {
            _loggerService.WriteLog("Failed to set Matching Credential Section for Autofill", err);
        }
    }

    #endregion

    #region Navigation

    private void BtnCancel_Clicked(object sender, TappedEventArgs tappedEventArgs)
    {
        QuitAutofillSession();
    }

    private static void QuitAutofillSession()
    {
        // Quit out of session
        AppSettings.AutofillSession = false;
        // Clears the session flag and asks the native layer to end the autofill session.
        ServiceContainer.Resolve<IDeviceAction>("deviceAction").Quit();
    }

    #endregion

    private async void BtnJumpSection_Clicked(object sender, EventArgs e)
    {
        var groupSelections = new List<string>();

        // Only non-empty groups are offered, so the [0] lookups in the switch below always have an
        // item to scroll to.
        if (MatchedCredentials.Count > 0)
            groupSelections.Add("Current Application");

        if (MyVaultCredentials.Count > 0)
            groupSelections.Add("My Vault");

        if (CompanyVaultCredentials.Count > 0)
            groupSelections.Add("Company Vault");

        if (ClientVaultCredentials.Count > 0)
            groupSelections.Add("Clients");

        // Choosing Cancel or dismissing the sheet returns a value that matches no case, so nothing
        // scrolls.
        var result = await DisplayActionSheet("Jump to group", "Cancel", null, groupSelections.ToArray());
        switch (result)
        {
            case "Current Application":
                CredentialView.ScrollTo(MatchedCredentials[0], MatchedCredentials, ScrollToPosition.Start, true);
                break;
            case "My Vault":
                CredentialView.ScrollTo(MyVaultCredentials[0], MyVaultCredentials, ScrollToPosition.Start, true);
                break;
            case "Company Vault":
                CredentialView.ScrollTo(CompanyVaultCredentials[0], CompanyVaultCredentials, ScrollToPosition.Start,
                    true);
                break;
            case "Clients":
                CredentialView.ScrollTo(ClientVaultCredentials[0], ClientVaultCredentials, ScrollToPosition.Start,
                    true);
                break;
        }
    }

    private void BtnAddCredential_Clicked(object sender, EventArgs e)
    {
        var credential = new Credential();
        // The first domain tag becomes the new credential's URL, and ".com" is appended when it
        // has no dot. For example, "mybank" becomes "mybank.com".
        var url = CurrentDomainTags.First();

        if (!url.Contains('.'))
            url += ".com";
        
        credential.URL = url;

        // The push is not awaited, so the handler returns before navigation completes.
        Navigation.PushAsync(new AddEditCredential(credential));
    }
}
