/*
 * Code-behind for the settings page. The constructor resolves the services and fills the controls
 * with placeholder values. OnAppearing then loads the stored security option and pushes the
 * unlock-selection modal if security still needs setup. Changing the security picker locks the
 * app, requires an unlock, and then sets up the chosen option. `_selectingSecurityOption` holds
 * that choice while modals are open, so OnAppearing can show it when the page returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Maui.Biometric;
using Maui.Biometric.Abstractions;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.App.Pages.Security;
using Pelrevio.App.Utilities;
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Settings
{
    private readonly IStateService _stateService;
    private readonly ISecurityService _securityService;
    private readonly IBroadcasterService _broadcasterService;
    private readonly IDeviceAction _deviceAction;
    /// <summary>
    /// Computed once in the constructor; it decides whether the autofill button is shown.
    /// </summary>
    private readonly bool CanUseAutofillService;

    /// <summary>
    /// False until the first OnAppearing, so the picker assignments made in the constructor don't
    /// start the security-change flow. A factory reset sets it back to false.
    /// </summary>
    private bool _loadedSettings;
    /// <summary>
    /// Non-null only while a security change started from the picker is in progress. OnAppearing
    /// reads it and clears it when it runs before the change handler finishes.
    /// </summary>
    private SecurityOptions? _selectingSecurityOption;
    /// <summary>
    /// These entries are compared with `SecurityOptions.Description()` and parsed with
    /// `FromString()`. An option whose description isn't listed makes `Find` return null.
    /// </summary>
    private readonly List<string> _securityOptions = new List<string>
        { "None", "PIN", "Touch ID/Face ID" };

    public bool URLAlwaysCopyPassword
    {
        get => AppSettings.URLAlwaysCopyPassword;
        set => AppSettings.URLAlwaysCopyPassword = value;
    }

    public string VersionNumber => "Version " + AppSettings.CurrentVersion; 

    public Settings()
    {
        // Each service is resolved from ServiceContainer by its string key before
        // InitializeComponent.
        _stateService = ServiceContainer.Resolve<IStateService>("stateService");
        _securityService = ServiceContainer.Resolve<ISecurityService>("securityService");
        _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService");
        _deviceAction = ServiceContainer.Resolve<IDeviceAction>("deviceAction");

        CanUseAutofillService = _deviceAction.CanUseAutofill();

        InitializeComponent();

        // The page is its own binding source, so the XAML can bind VersionNumber and
        // URLAlwaysCopyPassword.
        BindingContext = this;

        pickerAdditionalSecurity.ItemsSource = _securityOptions;
        // Placeholder until OnAppearing reads the stored option.
        pickerAdditionalSecurity.SelectedItem = "None";
        pickerCredentialSortOption.SelectedItem = AppSettings.CredentialSortOption;
        btnTurnAutofillOn.IsVisible = CanUseAutofillService;

        versionLabel.Text = VersionNumber;
    }


    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Set before the picker is updated below. Those updates still reach the change handler,
        // which returns early because the new value equals the stored option.
        _loadedSettings = true;

        if (!_selectingSecurityOption.HasValue)
        {
            // if don't yet have an indicator that user changed security from picker...
            var currentSecurityOption = await _stateService.GetSecurityOption();

            // Unset has no picker entry, so it is shown as "None".
            if (currentSecurityOption == SecurityOptions.Unset)
                pickerAdditionalSecurity.SelectedItem = "None";
            else
                pickerAdditionalSecurity.SelectedItem = _securityOptions.Find(x => x.Equals(currentSecurityOption.Description()));
        }
        else
        {
            // The page is reappearing after a modal opened during a change, so it shows the option
            // being chosen rather than the stored one.
            pickerAdditionalSecurity.SelectedItem = _selectingSecurityOption.Value.Description();
            // PIN is set up by the PIN dialog once a PIN is entered, not before.
            if (_selectingSecurityOption != SecurityOptions.PIN)
                await _securityService.Setup(_selectingSecurityOption.Value);
            _selectingSecurityOption = null;
        }

        switchURLAlwaysCopyPassword.IsToggled = AppSettings.URLAlwaysCopyPassword;

        // The modal is pushed only when no other modal is open, so it is not stacked over an
        // unlock or PIN dialog.
        if (await _securityService.NeedsSetup() && Navigation.ModalStack.Count == 0)
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Navigation.PushModalAsync(new UnlockSelection());
            });
    }

    void BtnLogout_Clicked(object sender, EventArgs e)
    {
        // send a signal to everywhere to clear stuff 
        _broadcasterService.Send("LOGOUT");
    }

    async void BtnResetSettings_Clicked(object sender, EventArgs e)
    {
        if (await DisplayAlert("Reset Settings", "This will set your custom settings back to defaults and you will have to re-login and choose new authentication method.", "OK", "Cancel"))
        {
            // send a signal to everywhere to clear stuff 
            _broadcasterService.Send("FACTORY_RESET");
            // The picker handler now ignores changes until the next OnAppearing.
            // MainPage.DataLoaded is cleared at the same time.
            _loadedSettings = false;
            MainPage.DataLoaded = false;
        }
    }

    void PickerCredentialSortOption_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Nothing is written when the selection already equals the stored sort option.
        if (pickerCredentialSortOption.SelectedItem.ToString() == AppSettings.CredentialSortOption)
            return;

        AppSettings.CredentialSortOption = pickerCredentialSortOption.SelectedItem.ToString();
    }

    async void PickerAdditionalSecurity_SelectedIndexChanged(
        object sender,
        EventArgs e
    )
    {
        // Changes made before the page has appeared are ignored.
        if (_loadedSettings)
        {
            var selectedOption = pickerAdditionalSecurity.SelectedItem.ToString();

            var newSecurity = selectedOption.FromString();
            // The stored option is read first so the picker can be reverted if authorization fails
            // or biometrics are unavailable.
            var previousSecurityOption = await _stateService.GetSecurityOption();

            if (newSecurity == previousSecurityOption) 
                return;
            
            // Set before Lock and Unlock because they may show modals. OnAppearing, running on
            // return, uses this value instead of re-reading state.
            _selectingSecurityOption = newSecurity;

            // The app is locked and a fresh unlock is required as authorization for the change.
            await _securityService.Lock();
                
            var unlock = new UnlockHelper();
            if(await unlock.Unlock())
            {
                switch (newSecurity)
                {
                    case SecurityOptions.PIN:

                        var securityPage = new UnlockDialog();
                        // With IsAuthenticating false, the dialog is used to create a PIN rather
                        // than to check one.
                        securityPage.IsAuthenticating = false;

                        // An unlock page still open is closed by its UNLOCK_SUCCESS broadcast, which
                        // pops every modal; the PIN dialog is pushed once that has happened, so it
                        // ends up as the only modal shown.
                        while (Navigation.ModalStack.Count > 0)
                            await Task.Delay(Constants.UnlockDelayMs);

                        await Navigation.PushModalAsync(securityPage);
                        pickerAdditionalSecurity.SelectedItem = SecurityOptions.PIN.Description();
                        break;
                    case SecurityOptions.Biometric:
                        // Availability is checked at Strong strength. The calling code blocks on
                        // Wait until the result is known.
                        var biometricCheck = Task.Run(() => BiometricAuthentication.Current.IsAvailableAsync(AuthenticationStrength.Strong));
                        biometricCheck.Wait();

                        if (!biometricCheck.Result)
                        {
                            await DisplayAlert("Touch/Face ID not Available", "Touch/Face ID is not available on this device. Please select a different mode...", "OK");
                            // The picker goes back to the previous option. The handler then runs
                            // again, finds the option equals the stored one, and returns.
                            pickerAdditionalSecurity.SelectedItem = previousSecurityOption.Description();
                        }
                        else
                        {
                            await _securityService.Setup(SecurityOptions.Biometric);
                            pickerAdditionalSecurity.SelectedItem = SecurityOptions.Biometric.Description();
                        }
                        break;
                    // Any other choice, including "None", sets up SecurityOptions.None.
                    default:
                        await _securityService.Setup(SecurityOptions.None);
                        pickerAdditionalSecurity.SelectedItem = SecurityOptions.None.Description();
                        break;
                }
            }
            else
            {
                await DisplayAlert("Not Authorized", "Authorization is required to make this change.", "OK");
                pickerAdditionalSecurity.SelectedItem = previousSecurityOption.Description();
            }

            // Cleared so a later OnAppearing reads the stored option again.
            _selectingSecurityOption = null;
        }
    }

    void SwitchURLAlwaysCopyPasswordToggled(object sender, ToggledEventArgs e)
    {
        // The switch writes straight to AppSettings, which the URLAlwaysCopyPassword property also
        // wraps.
        AppSettings.URLAlwaysCopyPassword = switchURLAlwaysCopyPassword.IsToggled;
    }

    void BtnTurnAutofillOn_Clicked(object sender, EventArgs e)
    {
        ContentPage page;
        // iOS gets the iOS autofill page; every other platform gets the Android one.
        if(DeviceInfo.Platform == DevicePlatform.iOS)
            page = new iOSAutofillSettings();
        else
            page = new AndroidAutofillSettings();

        page.Title = "Autofill Settings";

        // Pushed onto the navigation stack rather than as a modal, and not awaited.
        Navigation.PushAsync(page);
    }
}
