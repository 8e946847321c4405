using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages.Auth;

/// <summary>
///     SSO Login Web Page.
/// </summary>
public partial class SSOWebPage
{
    #region Members

    /// <summary>
    ///     User account.
    /// </summary>
    private readonly Account _userInfo;

    /// <summary>
    ///     Service for authentication.
    /// </summary>
    private readonly IAuthenticationService _authenticationService;

    /// <summary>
    ///     Broadcaster service.
    /// </summary>
    private readonly IBroadcasterService _broadcasterService;

    /// <summary>
    ///     API service instance.
    /// </summary>
    private readonly IApiService _apiService;

    /// <summary>
    ///     Synchronization service instance.
    /// </summary>
    private readonly ISyncService _syncService;

    /// <summary>
    ///     Interface for environment service operations.
    /// </summary>
    private readonly IEnvironmentService _environmentService;

    /// <summary>
    ///     SSO Redirect URL.
    /// </summary>
    private string _redirectUrl = null!;

    /// <summary>
    ///     SSO Login page URL.
    /// </summary>
    private string _ssoLoginPageUrl = null!;

    #endregion Members

    #region Properties

    /// <summary>
    ///     Application login page logo.
    /// </summary>
    public long LogoId => AppSettings.LogoId;

    #endregion Properties

    #region Constructor

    /// <summary>
    ///     Initializes a new instance of the <see cref="SSOWebPage" /> class.
    /// </summary>
    public SSOWebPage(Account userInfo)
    {
        InitializeComponent();

        // Initialize dependencies.
        _authenticationService =
            ServiceContainer.Resolve<IAuthenticationService>("authenticationService");

        _broadcasterService =
            ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");

        _apiService =
            ServiceContainer.Resolve<IApiService>("apiService");

        _syncService =
            ServiceContainer.Resolve<ISyncService>("syncService");

        _environmentService =
            ServiceContainer.Resolve<IEnvironmentService>("environmentService");

        // User account.
        _userInfo = userInfo;

        // Initialize binding context.
        BindingContext = this;

        // LoadPage is async void, so this call returns once the first await is reached and the
        // constructor does not wait for the URL to load; any exception thrown inside LoadPage is
        // not observed here.
        MainThread.InvokeOnMainThreadAsync(LoadPage);
    }

    #endregion Constructor

    #region Methods

    /// <summary>
    ///     Loads the SSO page.
    /// </summary>
    private async void LoadPage()
    {
        // Get datacenter.
        var datacenter =
            _environmentService.GetDatacenter(
            _environmentService.GetCountry(_userInfo.Settings.Region));

        // Get SSO login page url; without one the sign-in is cancelled with an alert.
        try
        {
            _ssoLoginPageUrl = await _apiService.GetSSOLoginPage(datacenter);
        }
        catch (Exception)
        {
            _ssoLoginPageUrl = null;
        }
        if (string.IsNullOrEmpty(_ssoLoginPageUrl))
        {
            await DisplayAlert("Failed to Authenticate", "The sign-in page could not be loaded.", "OK");
            _broadcasterService.Send("SSO_LOGIN_CANCEL");
            return;
        }

        // Get Redirect URL.
        _redirectUrl = SSOHelper.GetRedirectURL(_ssoLoginPageUrl);

        // w/o this the Login email may ask MSFA for the identity provide.
        if (_userInfo.Profile.Username != null)
        {
            // The username is URL-encoded, and the base URL must already carry a query string for
            // "&" to form a valid parameter.
            _ssoLoginPageUrl += $"&login_hint={Uri.EscapeDataString(_userInfo.Profile.Username)}";
        }

        webPage.Source = _ssoLoginPageUrl;

        // The handler is attached after Source is set, so it is only guaranteed to see navigations
        // raised after this point; the redirect comes later, after the user signs in.
        webPage.Navigating += SSOWebView_Navigating;
    }

    /// <summary>
    ///     Watch for navigation events on the WebView control.
    /// </summary>
    private async void SSOWebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        // This is a substring match, so any URL that merely contains the redirect URL also counts
        // as the redirect.
        if (!e.Url.Contains(_redirectUrl))
        {
            return;
        }

        // Stop the web page from loading the redirect url.
        e.Cancel = true;

        // Parse Code from the URL.
        var authCode = SSOHelper.GetSSOCode(e.Url);

        // Only continue if there is a code.
        if (string.IsNullOrEmpty(authCode))
        {
            // Navigation is already cancelled at this point, so a redirect without a code leaves
            // the page idle; nothing is broadcast.
            return;
        }

        try
        {
            // Login reads the code from the account tokens, so it must be stored before the call.
            _userInfo.Tokens.AuthCode = authCode;

            // A fresh IAuthenticationService is resolved here rather than using
            // _authenticationService.
            var loginStatus =
                await new AuthenticationHelper(
                    ServiceContainer.Resolve<IAuthenticationService>("authenticationService"),
                    _apiService, _syncService).Login(_userInfo);

            // Validated
            switch (loginStatus.LoginStatus)
            {
                case LoginStatus.Authenticated:
                {
                    // Notify that the user has logged in.
                    _broadcasterService.Send("MFA_SUCCESS");

                    break;
                }

                // Error logging in with new account.
                default:
                {
                    // Every status other than Authenticated, including MFARequired and Locked, is
                    // treated as a failure.
                    await DisplayAlert("Failed to Authenticate", "Account error", "OK");

                    _broadcasterService.Send("SSO_LOGIN_CANCEL");
                    break;
                }
            }
        }
        catch (Exception)
        {
            // Any exception during login is reported as a cancellation, with no alert shown to the
            // user.
            _broadcasterService.Send("SSO_LOGIN_CANCEL");
        }
    }

    /// <summary>
    ///     Handles the back button press.
    /// </summary>
    private async void BtnBack_Clicked(object sender, EventArgs e)
    {
        // Back only broadcasts cancellation; closing the page is left to whoever receives the
        // message.
        _broadcasterService.Send("SSO_LOGIN_CANCEL");
    }

    #endregion Methods
}
