/*
 * Drives a sign-in page where the user enters a username and passphrase, picks a datacenter and
 * hands the credentials to the authentication service. The constructor resolves the services,
 * fills the picker with production environment names and starts LoadData, which prefills LoginData
 * from stored remember-me data and binds it to the page. On login, the picker choice is copied
 * into LoginData, the fields and network are checked, a Local flag is written to AppSettings and
 * the resulting account is broadcast as SSO_LOGIN. Tapping the gesture target five times swaps the
 * picker to the full environment list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.App.Models;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages.Auth;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SSODatacenterSelector
{
    /// <summary>
    /// Set once the fifth tap has swapped in the full environment list, so later taps do nothing.
    /// </summary>
    private bool _godModeActivated;
    private int _tapCount;

    private const string EyeIcon = "\uf06e";
    private const string CloseEyeIcon = "\uf070";

    private readonly IBroadcasterService _broadcasterService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IEnvironmentService _environmentService;

    /// <summary>
    /// Names shown in ddlCountry; it starts as the production environments and AddStagingDomains
    /// replaces it.
    /// </summary>
    private List<string> _datacenterList;

    /// <summary>
    /// Returns the picker's text, or null when nothing is selected, because ToString on a null
    /// SelectedItem throws and the catch absorbs it.
    /// </summary>
    private string? SelectedDatacenter  {
        get
        {
            try
            {
                return ddlCountry.SelectedItem.ToString();
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }

    public SSODatacenterSelector()
    {
        _authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService", false);
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService", false);
        _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService", false);
        
        InitializeComponent();

        LoginData = new LoginData();
        _datacenterList = _environmentService.ProductionEnvironmentList.Select(x => x.Name).ToList();

        // LoadData is async void, so the constructor returns before the remember-me data arrives;
        // BindingContext is set only after those awaits finish.
        LoadData();
    }

    public LoginData LoginData { get; set; }

    private async void LoadData()
    {
        ddlCountry.ItemsSource = _datacenterList;

        var hasRememberMeData = await _authenticationService.HasRememberMe();

        if (!hasRememberMeData)
        {
            cbxRememberMe.IsToggled = false;
        }
        else
        {
            var account = await _authenticationService.GetLoginData();

            if (account is not null)
            {
                // Both Country and Datacenter take the country derived from the stored region, so
                // a remembered login starts with both filled.
                var country = _environmentService.GetCountry(account.Settings.Region);
                
                LoginData.Username = account.Profile.Email;
                LoginData.Passphrase = account.Tokens.Passphrase;
                LoginData.Country = country;
                LoginData.Datacenter = country;
                
                cbxRememberMe.IsToggled = true;
            }
        }

        BindingContext = LoginData;
    }

    private void AddStagingDomains()
    {
        _datacenterList = _environmentService.EnvironmentList.Select(x => x.Name).ToList();

        ddlCountry.ItemsSource = _datacenterList;
    }

    private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
    {
        // Example: taps one to four only count; the fifth swaps the list and sets the flag.
        _tapCount++;

        if (_tapCount < 5 || _godModeActivated)
            return;

        AddStagingDomains();
        _godModeActivated = true;
    }

    private bool ValidateFields()
    {
        if (string.IsNullOrEmpty(LoginData.Username))
        {
            DisplayAlert("No username selected", "Please insert an username", "OK");
            return false;
        }
        
        if (string.IsNullOrEmpty(LoginData.Passphrase))
        {
            DisplayAlert("No organization key inserted", "Please insert an organization key", "OK");
            return false;
        }

        // "Local" passes this check even when Datacenter is empty.
        if (string.IsNullOrEmpty(LoginData.Datacenter) 
            && (string?) ddlCountry.SelectedItem != "Local")
        {
            DisplayAlert("No country selected", "Please select a country", "OK");
            return false;
        }

        return true;
    }
    
    private async void BtnLogin_Clicked(object sender, EventArgs e)
    {
        // Overwrites any prefilled Datacenter with the current picker choice, so an empty picker
        // fails ValidateFields unless Local is chosen.
        LoginData.Datacenter = SelectedDatacenter;

        if (!ValidateFields())
            return;

        if (!_environmentService.IsNetworkAvailable)
        {
            await DisplayAlert("Authentication Error", "Network not available.", "OK");
            return;
        }

        AppSettings.IsLocalBox = (string?)ddlCountry.SelectedItem == "Local";

        // SetUser receives LoginData.Country, not the Datacenter chosen in the picker; the
        // remember-me toggle is passed along with the credentials.
        var account = await _authenticationService.SetUser(
            LoginData.Username, 
            null, 
            LoginData.Passphrase,
            LoginData.Country,
            AccountType.Branovik,
            cbxRememberMe.IsToggled);
        
        _broadcasterService.Send("SSO_LOGIN", account);
    }

    private async void BtnBack_Clicked(object sender, EventArgs e)
    {
        _broadcasterService.Send("LOGIN_CANCEL");
    }

    private void CbxShowPhrase_PropertyChanged(object? sender, EventArgs e)
    {
        // The icon is picked from the state before the flip, so a hidden passphrase gets
        // CloseEyeIcon as it is revealed.
        toglPhraseButton.Text = tbxPassphrase.IsPassword 
            ? CloseEyeIcon
            : EyeIcon;

        tbxPassphrase.IsPassword = !tbxPassphrase.IsPassword;
    }
}
