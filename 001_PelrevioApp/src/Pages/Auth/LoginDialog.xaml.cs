/*
 * Shows a sign-in form, fills it from a remembered login when one is stored, and checks and
 * submits the entered credentials. The constructor resolves services, builds the page and starts
 * LoadData, which sets the region list and binds LoginData once any saved values are in.
 * BtnLogin_Clicked copies the chosen region into LoginData, validates it, shows a loading page and
 * reports the outcome through broadcaster messages rather than by navigating itself. Five taps on
 * the country label widen the region list to every environment, and five taps on the password
 * label write a test exception to the log.
 */
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Pelrevio.App.Models;
using Pelrevio.App.Utilities;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Utilities;
using UIModalPresentationStyle = Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle;

namespace Pelrevio.App.Pages.Auth;

public partial class LoginDialog : ContentPage
{
    private const string PRIVACYNOTICEURL = "https://www.vendor.example/legal/privacy";
    private const string SOFTWARESERVICESAGREEMENTURL = "https://www.vendor.example/legal/software-services-agreement";
    private const string EyeIcon = "\uF06E";
    private const string CloseEyeIcon = "\uF070";
    private readonly IBroadcasterService _broadcasterService;

    private readonly IEnvironmentService _environmentService;
    private readonly ILogger _loggerService;
    private bool _godModeActivated;
    private readonly IAuthenticationService _authenticationService;
    private int _countryLabelTapCount;
    private List<string> _datacenterList;
    private int _passwordLabelTapCount;

    /// <summary>
    /// Calling ToString on a null SelectedItem throws, so with nothing selected this yields null,
    /// which ValidateFields then rejects as a missing country.
    /// </summary>
    private string SelectedDatacenter
    {
        get
        {
            try
            {
                return ddlCountry.SelectedItem.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public LoginData LoginData { get; set; }

    public LoginDialog()
    {
        // Services are resolved before InitializeComponent, and LoginData is created before
        // LoadData so that LoadData has an object to write into.
        _authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
        _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");
        _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
        InitializeComponent();
        LoginData = new LoginData();
        _datacenterList =
            _environmentService.ProductionEnvironmentList.Select(x => x.Name).ToList();
        // LoadData is async void and not awaited, so the constructor returns and the tap handlers
        // below are attached before any saved login data is read.
        LoadData();

        var privacyLink = new TapGestureRecognizer();
        privacyLink.Tapped += (s, e) => { Launcher.OpenAsync(new Uri(PRIVACYNOTICEURL)); };
        lblPrivacyNotice.GestureRecognizers.Add(privacyLink);
        var agreementLink = new TapGestureRecognizer();
        agreementLink.Tapped += (s, e) => { Launcher.OpenAsync(new Uri(SOFTWARESERVICESAGREEMENTURL)); };
        lblSoftwareServiceAgreement.GestureRecognizers.Add(agreementLink);
    }

    private async void LoadData()
    {
        ddlCountry.ItemsSource = _datacenterList;

        // The fields are filled only when a remembered login exists; otherwise the switch is
        // turned off and LoginData stays empty.
        if (!await _authenticationService.HasRememberMe())
        {
            cbxRememberMe.IsToggled = false;
        }
        else
        {
            var loginInfo = await _authenticationService.GetLoginData();

            if (loginInfo != null)
            {
                // The stored region is mapped to a country name that fills both Country and
                // Datacenter, so the picker value and the value later passed to Login start out
                // equal.
                var country = _environmentService.GetCountry(loginInfo.Settings.Region);

                LoginData.Username = loginInfo.Profile.Username;
                LoginData.Password = loginInfo.Tokens.Password;
                LoginData.Passphrase = loginInfo.Tokens.Passphrase;
                LoginData.Country = country;
                LoginData.Datacenter = country;
                cbxRememberMe.IsToggled = true;
            }
        }

        // The binding context is set last, after the awaits, so bound fields show the loaded
        // values at once instead of blanks.
        BindingContext = LoginData;
    }

    private bool ValidateFields()
    {
        // Checks run in this order and stop at the first empty field, so only one message shows;
        // DisplayAlert is not awaited, so false returns while the alert is still open.
        if (string.IsNullOrEmpty(LoginData.Username))
        {
            lblStatus.Text = "Username is required";
            DisplayAlert("Failed to Authenticate", lblStatus.Text, "OK");
            lblStatus.IsVisible = true;
            return false;
        }

        if (string.IsNullOrEmpty(LoginData.Password))
        {
            lblStatus.Text = "Password is required";
            DisplayAlert("Failed to Authenticate", lblStatus.Text, "OK");
            lblStatus.IsVisible = true;
            return false;
        }

        if (string.IsNullOrEmpty(LoginData.Passphrase))
        {
            lblStatus.Text = "Organization Key is required";
            DisplayAlert("Failed to Authenticate", lblStatus.Text, "OK");
            lblStatus.IsVisible = true;
            return false;
        }

        if (string.IsNullOrEmpty(LoginData.Datacenter))
        {
            lblStatus.Text = "Country is required";
            DisplayAlert("Failed to Authenticate", lblStatus.Text, "OK");
            lblStatus.IsVisible = true;
            return false;
        }

        return true;
    }

    private void AddStagingDomains()
    {
        // Replaces the production-only list with every environment name and rebinds the picker, so
        // an earlier selection may no longer match an item.
        _datacenterList =
            _environmentService.EnvironmentList.Select(x => x.Name).ToList();
        ddlCountry.ItemsSource = _datacenterList;
    }

    private async void CbxShowPassword_PropertyChanged(object sender, EventArgs e)
    {
        var securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
        var hasSession = await _authenticationService.IsAuthenticated();
        var isLocked = await securityService.IsLocked();

        // When a session exists and the app is locked, revealing the field first requires Unlock
        // to return true; a false result leaves the field as it was.
        if (hasSession && isLocked && !string.IsNullOrEmpty(tbxPassphrase.Text))
        {
            var unlockHelper = new UnlockHelper();

            if (!await unlockHelper.Unlock())
            {
                return;
            }
        }

        // The icon is chosen from the state before the flip: a hidden field becomes visible with
        // CloseEyeIcon, and a visible one is hidden again with EyeIcon.
        toglPassButton.Text = tbxPassword.IsPassword ? CloseEyeIcon : EyeIcon;
        tbxPassword.IsPassword = !tbxPassword.IsPassword;
    }

    private async void CbxShowPhrase_PropertyChanged(object sender, EventArgs e)
    {
        var securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
        var hasSession = await _authenticationService.IsAuthenticated();
        var isLocked = await securityService.IsLocked();

        // Same unlock gate as the password toggle, applied before the passphrase is revealed or
        // hidden.
        if (hasSession && isLocked && !string.IsNullOrEmpty(tbxPassphrase.Text))
        {
            var unlockHelper = new UnlockHelper();

            if (!await unlockHelper.Unlock())
            {
                return;
            }
        }

        toglPhraseButton.Text = tbxPassphrase.IsPassword ? CloseEyeIcon : EyeIcon;
        tbxPassphrase.IsPassword = !tbxPassphrase.IsPassword;
    }


    private async void BtnLogin_Clicked(object sender, EventArgs e)
    {
        lblStatus.IsVisible = true;
        // The picker value is copied in before validation so the Datacenter check sees the current
        // selection.
        LoginData.Datacenter = SelectedDatacenter;
        // IsLocalBox is set from the selection even when validation then fails.
        AppSettings.IsLocalBox = (string)ddlCountry.SelectedItem == "Local";

        if (!ValidateFields()) return;
        // The loading page is pushed on the main thread without being awaited, so the login call
        // below starts while it appears.
        MainThread.BeginInvokeOnMainThread(async () => { await Navigation.PushModalAsync(new LoadingData()); });
        var authenticationHelper = new AuthenticationHelper(
            ServiceContainer.Resolve<IAuthenticationService>("authenticationService"),
            ServiceContainer.Resolve<IApiService>("apiService"),
            ServiceContainer.Resolve<ISyncService>("syncService"));
        
        var loginResults = await authenticationHelper.Login(LoginData.Username, LoginData.Password, LoginData.Passphrase, LoginData.Country,    AccountType.Pelrevio, cbxRememberMe.IsToggled);

        switch (loginResults.LoginStatus)
        {
            case LoginStatus.Authenticated:
            // A locked login (its unlock comes next) is broadcast the same as a success.
            case LoginStatus.Locked:
                _broadcasterService.Send("LOGIN_SUCCESS");
                break;
            case LoginStatus.MFARequired:
                // Only this case attaches the login results to the success message, so the
                // receiver gets them for the MFA step.
                _broadcasterService.Send("LOGIN_SUCCESS", loginResults);
                break;
            case LoginStatus.NoneOrFailed:
            default:
                // Any other status, NoneOrFailed included, waits for the user to dismiss the error
                // before LOGIN_FAILURE is broadcast.
                await DisplayAlert("Authentication error", loginResults.Message, "OK");
                _broadcasterService.Send("LOGIN_FAILURE");
                break;
        }

        // The status label is hidden after every login outcome, but not after a validation
        // failure, which returns early and leaves it shown.
        lblStatus.IsVisible = false;
    }

    private async void BtnBack_Clicked(object sender, EventArgs e)
    {
        _broadcasterService.Send("LOGIN_CANCEL");
    }

    private void CountryLabel_OnTapped(object sender, EventArgs e)
    {
        _countryLabelTapCount++;

        // The full list is loaded once: the flag stops later taps from reloading it, while the
        // counter keeps rising and is never reset.
        if (_countryLabelTapCount >= 5 && !_godModeActivated)
        {
            AddStagingDomains();
            _godModeActivated = true;
        }
    }

    private void PasswordLabel_OnTapped(object sender, EventArgs e)
    {
        _passwordLabelTapCount++;

        // The counter never resets, so the fifth tap and every later tap each log a new test
        // exception; nothing is thrown.
        if (_passwordLabelTapCount >= 5)
        {
            var exception = new Exception("Throwing test exception from login dialog");
            _loggerService.WriteLog("Pelrevio.App.LoginDialog()", exception);
        }
    }
}
