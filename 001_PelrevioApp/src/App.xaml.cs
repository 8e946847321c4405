/*
 * Acts as the application root: it resolves its services by name from ServiceContainer, subscribes
 * to the broadcaster under "App", and steers login, multi-factor, unlock, logout and factory-reset
 * flows by pushing and popping modal pages in answer to broadcast commands. Startup runs through
 * Init, which resets or restores state and then sends UNLOCK or LOGIN_CHOICE, and those messages
 * come back through ProcessBroadcastServiceMessage. Several handlers send further commands, such
 * as MFA_SUCCESS or FACTORY_RESET_SUCCESS, so one message can start a chain of them. State is
 * shared through AppSettings and the static SystemDialog flag.
 */
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Models.Legacy;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App;

public partial class App : Application
{
    /// <summary>
    /// When true, UnlockingAsync shows no lock screen unless the security service reports the app
    /// as locked or the caller forces a challenge.
    /// </summary>
    public static bool SystemDialog = false;

    public static MainPage LoadedMainPage;
    private readonly IStateService _stateService;
    private readonly ISecurityService _securityService;
    private readonly IBroadcasterService _broadcasterService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ILogger _loggerService;
    private readonly IApiService _apiService;
    private readonly IEnvironmentService _environmentService;
    private readonly ITokenService _tokenService;
    private readonly IDatabase _databaseService;
    private readonly ISyncService _syncService;

    private static bool IsUpgrading => AppSettings.CurrentVersion != AppSettings.LastRanVersion;

    public App()
    {
        try
        {
            // Attached before any service is resolved, so the handler has to cope with
            // _loggerService still being null.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
            // Subscribing before the other services are resolved and before Init runs means the
            // UNLOCK or LOGIN_CHOICE message that Init sends reaches
            // ProcessBroadcastServiceMessage.
            _broadcasterService.Subscribe("App", ProcessBroadcastServiceMessage);

            _stateService = ServiceContainer.Resolve<IStateService>("stateService");
            _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
            _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
            _environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");
            _tokenService = ServiceContainer.Resolve<ITokenService>("tokenService");
            _authenticationService = ServiceContainer.Resolve<IAuthenticationService>("authenticationService");
            _apiService = ServiceContainer.Resolve<IApiService>("apiService");
            _databaseService = ServiceContainer.Resolve<IDatabase>("databaseService");
            _syncService = ServiceContainer.Resolve<ISyncService>("syncService");

            // The XAML resources are loaded first, and SetAppTheme then replaces the merged
            // dictionaries.
            InitializeComponent();

            SetAppTheme();

            // Init is async void, so the constructor goes on as soon as Init reaches its first
            // await that has not finished, and later exceptions from Init never reach the catch
            // below.
            Init();
        }
        catch (Exception ex)
        {
            // The null-conditional covers a failure that happens before the logger has been
            // resolved, for example while the broadcaster is being resolved.
            _loggerService?.WriteLog("Pelrevio.App.App()", ex);
            throw;
        }
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        try
        {
            // Check if we're launching for autofill and should show custom UI
            if (activationState != null
                && activationState.State.TryGetValue("SelectingPasswordForAutoSelect", out string value) && value == "true")
            {
                // The domain tags are copied into a new list before they go to the selection page.
                return new Window(new Controls.AutofillNavigationPage(
                    new Pages.AutofillSelectionPage(new List<string>(AppSettings.AutofillDomainTags))));
            }

            return new Window(new MainPage());
        }
        catch (Exception e)
        {
            // Any failure still yields a window with the normal MainPage.
            _loggerService.WriteLog("Pelrevio.App.CreateWindow()", e);
            return new Window(new MainPage());
        }
    }


    /// <summary>
    /// Maps each broadcast command to navigation or service calls. Unknown commands are ignored,
    /// and exceptions are logged but not rethrown because this is an async void handler.
    /// </summary>
    private async void ProcessBroadcastServiceMessage(Message message)
    {
        try
        {
            switch (message.Command)
            {
                case "UNLOCK":
                    await UnlockingAsync();
                    break;
                case "LOGIN":
                    // A page is pushed only when exactly one modal is on the main page's stack, so
                    // a second LOGIN message, which would see a count of 2, does not stack another
                    // dialog.
                    if (MainPage.Navigation.ModalStack.Count == 1)
                    {
                        await PushModalPage(new Pages.Auth.LoginDialog());
                    }

                    break;
                case "LOGOUT":
                    await Logout();
                    await PushModalPage(new Pages.Auth.LoginChoiceDialog());
                    break;
                case "LOGIN_CHOICE":
                    await PopAllModals();
                    await PushModalPage(new Pages.Auth.LoginChoiceDialog());
                    break;
                case "THEME_CHANGE":
                    SetAppTheme();
                    break;
                case "BRANDING_CHANGE":
                    SetCustomBranding(_apiService);
                    break;
                case "FACTORY_RESET":
                    // FactoryReset runs on the main thread with deleteAllData true, which cancels
                    // sync activity and resets the database; success is broadcast once it has
                    // finished, before the login choice dialog appears.
                    await MainThread.InvokeOnMainThreadAsync(() => FactoryReset(true));
                    // Sent only after FactoryReset has completed on the main thread.
                    _broadcasterService.Send("FACTORY_RESET_SUCCESS");
                    await PushModalPage(new Pages.Auth.LoginChoiceDialog());
                    break;
                case "LOGIN_SUCCESS":
                    // Only a LoginResults payload leads to the MFA dialog. Any other data, null
                    // included, skips MFA by broadcasting MFA_SUCCESS, which this handler then
                    // receives as a separate message.
                    if (message.Data is LoginResults loginResults)
                    {
                        await PushModalPage(new Pages.Auth.MFADialog(loginResults.MFAType));
                    }
                    else
                    {
                        _broadcasterService.Send("MFA_SUCCESS");
                    }

                    break;
                case "LOGIN_FAILURE":
                    // Login failure pops one modal. MFA_CANCEL pops two, so it also removes the
                    // page beneath the MFA dialog.
                    await PopModal(1);
                    break;
                case "LOGIN_CANCEL":
                    await PopAllModals();
                    await PushModalPage(new Pages.Auth.LoginChoiceDialog());
                    break;
                case "MFA_SUCCESS":
                    await PopAllModals();
                    await UnlockingAsync();
                    // SetupAndUpdate is async void and is not awaited; it queues its work and
                    // returns.
                    SetupAndUpdate();
                    break;
                case "MFA_CANCEL":
                    await PopModal(2);
                    break;
                case "SSO_DATACENTER":
                    if (MainPage.Navigation.ModalStack.Count == 1)
                    {
                        await PushModalPage(new Pages.Auth.SSODatacenterSelector());
                    }

                    break;
                case "SSO_LOGIN":
                    if (message.Data is Account account)
                    {
                        await PushModalPage(new Pages.Auth.SSOWebPage(account));
                    }

                    break;
                case "SSO_LOGIN_CANCEL":
                    await PopModal(1);
                    break;
                case "UNLOCK_SUCCESS":
                    await PopAllModals();
                    break;
                case "UNLOCK_FAILURE":
                    // A failed unlock adds the biometric unlock page on top of the current modals.
                    await PushModalPage(new Pages.Security.UnlockBiometrics());
                    break;
                case "NETWORK_CONNECTED":
                    SetupAndUpdate();
                    break;
                case "LOCK":
                    await _securityService.Lock();
                    break;
                case "SYNC_STARTED":
                    // Runs the unlock check on the main thread because it may push modal pages.
                    await MainThread.InvokeOnMainThreadAsync(() => UnlockingAsync());
                    break;
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.App.ProcessBroadcastServiceMessage()", ex);
        }
    }

    private async Task PopAllModals()
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Pops without animation until no modal is left in the newest window (the autofill
                // picker's while it is open); the null-conditional ends the loop when there is none.
                while (Windows.LastOrDefault()?.Page?.Navigation.ModalStack.Count > 0)
                {
                    // Last() is safe here because the loop condition has just found a page with at
                    // least one modal in the last window.
                    await Windows.Last().Page.Navigation.PopModalAsync(false);
                }
            });
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.App.PopAllModals()", ex);
            throw;
        }
    }

    /// <summary>
    /// Pops exactly modalWindowCount pages from MainPage's modal stack, without animation, one
    /// main-thread call at a time; with 2 the loop runs for i = 1 and i = 2. Exceptions go to the
    /// caller.
    /// </summary>
    private async Task PopModal(int modalWindowCount = 1)
    {
        for (var i = 1; i <= modalWindowCount; i++)
        {
            await MainThread.InvokeOnMainThreadAsync(async () => { await MainPage.Navigation.PopModalAsync(false); });
        }
    }

    /// <summary>
    /// MAUI navigation has to run on the main thread, so the push is sent there and awaited.
    /// </summary>
    private async Task PushModalPage(Page page)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await MainPage.Navigation.PushModalAsync(page, false);
        });
    }

    /// <summary>
    /// The database is copied and the app locked before it goes to the background, so the next
    /// resume meets a locked state. The result of IsAuthenticated is discarded.
    /// </summary>
    protected override async void OnSleep()
    {
        try
        {
            var deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction");

            await _authenticationService.IsAuthenticated();
            deviceAction.CopyDB();

            await _securityService.Lock();
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.App.OnSleep()", ex);
            throw;
        }
    }

    protected override async void OnResume()
    {
        // Forcing the challenge shows lock screens on resume even when SystemDialog is set.
        await UnlockingAsync(true);
    }

    private async Task UnlockingAsync(bool forceChallenge = false)
    {
        try
        {
            // if not authenticated, don't show unlock modals
            if (await _authenticationService.IsAuthenticated() == false)
            {
                return;
            }

            // if the app is locked, always show lock screens.
            var isLocked = await _securityService.IsLocked();

            // The only case that shows nothing is SystemDialog true, unlocked and not forced; for
            // example, SystemDialog true, isLocked false and forceChallenge false skip the block.
            if (!SystemDialog || isLocked || forceChallenge)
            {
                // Without a configured unlock method the user gets the selection page; otherwise
                // UnlockHelper decides from the device status what to show.
                if (await _securityService.NeedsSetup())
                {
                    await PushModalPage(new Pages.Security.UnlockSelection());
                }
                else
                {
                    var unlockHelper = new Utilities.UnlockHelper();
                    await unlockHelper.ProcessDeviceStatus();
                }
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.App.UnlockingAsync()", ex);
            throw;
        }
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The exception is logged and then thrown again, so it still ends the process as
        // unhandled.
        var ex = (Exception)e.ExceptionObject;

        _loggerService?.WriteLog("Pelrevio.App.CurrentDomain_UnhandledException()", ex);
        throw ex;
    }

    /// <summary>
    /// Startup sequence: reset or restore state, clear a stale autofill session, then choose
    /// between the unlock path and the login-choice path.
    /// </summary>
    private async void Init()
    {
        try
        {
            if (AppSettings.FirstRun)
            {
                // FactoryReset without deleteAllData also sets FirstRun to false, so later
                // launches take the _stateService.Init path.
                await FactoryReset();
            }
            else
            {
                await _stateService.Init();
            }

            // Clear any leftover autofill session flags from a previous crash
            if (AppSettings.AutofillSession)
            {
                ClearAutofill();
            }

            // Does the user have any saved accounts?
            var hasRememberMe = await _authenticationService.HasRememberMe();
            var isAuthenticated = false;

            if (hasRememberMe)
            {
                // Load the account for remember me.
                isAuthenticated = await _authenticationService.IsAuthenticated();

                if (isAuthenticated)
                {
                    // The order matters. Lock comes before UNLOCK is broadcast so that
                    // UnlockingAsync, reached through the handler, finds the app locked and shows
                    // the lock screens even while SystemDialog is set.
                    SetupAndUpdate();
                    await _securityService.Lock();
                    _broadcasterService.Send("UNLOCK");
                }
            }
            else
            {
                // Without a remembered account, any leftover session, security setup, autofill
                // data and sync work are cleared.
                await Logout();
            }

            // Written after the remember-me decision, so during that decision LastRanVersion still
            // holds the previous run's version.
            AppSettings.LastRanVersion = AppSettings.CurrentVersion;

            if (!isAuthenticated)
            {
                // Covers both the no-remember-me case and a remembered account that is not
                // authenticated. The handler pops all modals and shows the login choice dialog.
                _broadcasterService.Send("LOGIN_CHOICE");
            }
        }
        catch (Exception e)
        {
            _loggerService.WriteLog("Pelrevio.App.Init()", e);
            throw;
        }    
    }


    /// <summary>
    /// Applies organization branding. A failed fetch keeps whatever is already stored in
    /// AppSettings.OrganizationBranding, and any later failure is swallowed, so colours set before
    /// that failure stay in place.
    /// </summary>
    private static void SetCustomBranding(IApiService apiService)
    {
        try
        {
            // Get the branding data
            try
            {
                AppSettings.OrganizationBranding = apiService.GetOrganizationBranding();
            }
            catch (Exception)
            {
                //just keep using branding from last time, or existing settings in app.themes
            }

            // Ensure the logo is downloaded locally
            var organizationBranding = AppSettings.OrganizationBranding;

            // ActiveButtonPrimary and ColorSecondary both take Button_Primary, while ColorPrimary
            // takes Primary.
            Current.Resources["ActiveButtonPrimary"] = Color.FromArgb(organizationBranding.Button_Primary);
            Current.Resources["ColorPrimary"] = Color.FromArgb(organizationBranding.Primary);
            Current.Resources["ColorSecondary"] = Color.FromArgb(organizationBranding.Button_Primary);

            if (organizationBranding.Logo_Url != null)
            {
                var logoDataService = ServiceContainer.Resolve<Core.Services.DataService.LogoDataService>("logoDataService");
                // The logo is downloaded and its returned id stored. With no logo URL the id is
                // -1.
                AppSettings.LogoId = logoDataService.DownloadLogo(organizationBranding.Logo_Url);
            }
            else
            {
                AppSettings.LogoId = -1;
            }
        }
        catch (Exception)
        {
            //just swallow, things should be largely unaffected. 
        }
    }
    
    /// <summary>
    /// deleteAllData also cancels sync activity first; either way the database is reset, and
    /// accounts, tokens, security and settings are cleared.
    /// </summary>
    private async Task FactoryReset(bool deleteAllData = false)
    {
        try
        {
            if (deleteAllData)
            {
                _syncService.CancelAllActivities();
            }
            // With deleteAllData, sync activities are cancelled before the database reset.
            _databaseService.ResetDatabase();

            await _stateService.Reset();
            await _authenticationService.ClearAccounts();
            var deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction");
            deviceAction.ClearAutofillData();
            await _authenticationService.Logout();
            await _securityService.Reset();
            AppSettings.ResetSettings();
            // Cleared after ResetSettings, so the reset itself does not leave FirstRun set for the
            // next launch.
            AppSettings.FirstRun = false;
            AppSettings.AutofillPermitted = false;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.App.FactoryReset()", ex);
            throw;
        }
    }

    /// <summary>
    /// A remembered account gets a full authentication Reset, and otherwise a plain Logout.
    /// Autofill permission, security setup, autofill data and sync activity are cleared in both
    /// cases.
    /// </summary>
    private async Task Logout()
    {
        try
        {
            // Cleared before anything that can throw, so the flag is off even if a later step
            // fails.
            AppSettings.AutofillPermitted = false;
            if (await _authenticationService.HasRememberMe())
            {
                await _authenticationService.Reset();
            }
            else
            {
                await _authenticationService.Logout();
            }
            Console.WriteLine($"*** Logout.AppSettings.AutofillPermitted={AppSettings.AutofillPermitted}");
            await _securityService.Reset();
            var deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction");
            deviceAction.ClearAutofillData();
            //Stop the sync manager
            _syncService.CancelAllActivities();
        }
        catch (Exception e)
        {
            _loggerService.WriteLog("Pelrevio.App.Logout()", e);
            throw;
        }
    }

    /// <summary>
    /// Also called by Init when a previous autofill session was never closed.
    /// </summary>
    private static void ClearAutofill()
    {
        AppSettings.AutofillSession = false;
        AppSettings.AutofillDomain = "";
    }

    /// <summary>
    /// Queues a branding refresh and starts a token-expiration refresh on the thread pool without
    /// awaiting either. Errors from the token refresh are logged and not rethrown.
    /// </summary>
    private async void SetupAndUpdate()
    {
        //queue the logo sync job
        _syncService.RefreshBranding();

        // async job on thread pool
        _ = Task.Run(() =>
        {
            try
            {
                _authenticationService.RefreshTokenExpiration();
            }
            catch (Exception ex)
            {
                _loggerService.WriteLog("RefreshTokenExpiration", ex);
            }
        });
    }

    /// <summary>
    /// Always forces the light theme and rebuilds the merged dictionaries: Light, then Base, then a
    /// dictionary for Android or iOS only.
    /// </summary>
    private void SetAppTheme()
    {
        try
        {
            if (Current is not null)
            {
                Current.UserAppTheme = AppTheme.Light;
            }

            // Clearing first keeps a THEME_CHANGE from adding a second copy of each dictionary.
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(new Resources.Styles.Light());
            Resources.MergedDictionaries.Add(new Resources.Styles.Base());

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                Resources.MergedDictionaries.Add(new Resources.Styles.Android());
            }
            else if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                Resources.MergedDictionaries.Add(new Resources.Styles.iOS());
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Pelrevio.App.SetAppTheme()", ex);
            throw;
        }
    }
}
