/*
 * Runs a multi-factor step: it takes a typed code or starts a Duo push, checks it through the API
 * service, loads the vault database through the sync service, and tells the rest of the app the
 * result by broadcasting MFA_SUCCESS or MFA_CANCEL. The constructor chooses the visible controls
 * from the method string. The handlers share _checkingTFA to turn away overlapping attempts. They
 * also share _isAuthenticated, which each handler reads after its attempt, and which
 * LoadDatabaseData can clear again when the session has expired.
 */
using Pelrevio.Core;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Utilities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelrevio.App.Pages.Auth
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MFADialog : ContentPage
    {
        /// <summary>
        /// Set to true only after a successful challenge. Each handler reads it at the end to
        /// decide whether to broadcast MFA_SUCCESS.
        /// </summary>
        private bool _isAuthenticated = false;
        /// <summary>
        /// True while an attempt is running. A handler that finds it set returns without doing
        /// anything.
        /// </summary>
        private bool _checkingTFA;
        private readonly string _mfaMethod;
        private readonly IBroadcasterService _broadcasterService;
        private readonly ILogger _loggerService;
        private readonly IApiService _apiService;
        private readonly ISyncService _syncService;

        public long LogoId => AppSettings.LogoId;

        /// <summary>
        /// Reads the entry's text each time it is used, so it can be null or empty.
        /// </summary>
        public string MFACode => this.tbxMFACode.Text;

        public MFADialog(string mfaMethod)
        {

            InitializeComponent();

            _broadcasterService = ServiceContainer.Resolve<IBroadcasterService>("broadcasterService", false);
            _loggerService = ServiceContainer.Resolve<ILogger>("loggerService", false);
            _apiService = ServiceContainer.Resolve<IApiService>("apiService", false);
            _syncService = ServiceContainer.Resolve<ISyncService>("syncService", false);

            _mfaMethod = mfaMethod;
            // XAML bindings resolve against this page, for example LogoId.
            this.BindingContext = this;

            // "duo" shows only the Duo panel and hides the code entry and OK button. Any other
            // string shows the code entry and hides the passcode button.
            if (mfaMethod == "duo")
            {
                // A HeightRequest of -1 drops any fixed height, so the stack sizes to its content.
                stkDuo.HeightRequest = -1;
                stkDuo.IsVisible = true;
                stkCode.IsVisible = false;
                btnOK.IsVisible = false;
            }
            else
            {
                stkCode.HeightRequest = -1;
                stkDuo.IsVisible = false;
                btnPasscode.IsVisible = false;
            }

            tbxMFACode.Focused += OnFocusedEdit;
            tbxMFACode.Unfocused += OnUnfocusedEdit;
        }

        private async void BtnOK_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(MFACode))
            {
                await DisplayAlert("Empty Code", "Code provided cannot be empty", "OK");
                return;
            }

            await Navigation.PushModalAsync(new LoadingData());
            try
            {
                // This check runs after the loading modal was pushed, so that modal is popped
                // before returning and none is left behind.
                if (_checkingTFA)
                {
                    await Navigation.PopModalAsync();
                    return;
                }

                _checkingTFA = true;

                await HandleMFACode();
                // Keeps the loading modal on screen for another 600 ms after verification
                // finishes.
                await Task.Delay(600);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the modal below is still popped and
                // the flag is still reset.
                _loggerService.WriteLog("Failed to HandleMFACode", ex);
            }

            await Navigation.PopModalAsync();

            _checkingTFA = false;
            if (_isAuthenticated)
            {
                _broadcasterService.Send("MFA_SUCCESS");
            }
        }

        private async Task HandleMFACode()
        {
            // A height of 0 marks a collapsed code panel. The first call only expands it, so the
            // user must press again to submit. The constructor already sets -1 in the non-Duo
            // case, so that path goes straight on.
            if (stkCode.HeightRequest == 0)
            {
                stkCode.HeightRequest = -1;
                return;
            }

            if (string.IsNullOrEmpty(MFACode))
            {
                await DisplayAlert("Empty Code", "Code provided cannot be empty", "OK");
            }
            else
            {
                await ProcessMFACode();
            }
        }

        private async Task ProcessMFACode()
        {
            // Only the Success flag of the result is checked.
            var result = await _apiService.MFAChallenge(MFACode);
            if (result.Success)
            {
                _isAuthenticated = true;
                // Loading the database can set _isAuthenticated back to false.
                await LoadDatabaseData();
            }
            else
            {
                await DisplayAlert("Failed to Authenticate", "The code entered is not correct", "OK");
                // Clearing the text means another OK press hits the empty-code alert until a new
                // code is typed.
                tbxMFACode.Text = "";
            }
        }

        private async void BtnDuoPush_Clicked(object sender, EventArgs e)
        {
            // The list holds only the Duo button, so the disable and enable loops touch that
            // button alone.
            var lstbuttons = new List<Button>
			{
				btnDuoPush
			};
            if (_checkingTFA)
            {
                return;
            }

            lstbuttons.ForEach(btn =>
            {
                DisableButton(btn);
            });

            Pelrevio.Core.Models.Results result;
            try
            {
                // In the Duo path the challenge is sent without a code, and the result alone
                // decides success.
                result = await _apiService.MFAChallenge("");
            }
            catch (Exception ex)
            {
                // A failed request counts as a failed push, so the buttons come back.
                _loggerService.WriteLog("Failed to send the Duo push", ex);
                result = new Pelrevio.Core.Models.Results { Success = false };
            }
            if (result.Success)
            {
                _isAuthenticated = true;
                await Navigation.PushModalAsync(new LoadingData());
                await LoadDatabaseData();
            }
            else
            {
                lstbuttons.ForEach(btn =>
                {
                    EnableButton(btn);
                });

                await DisplayAlert("Duo Push Failed", "Try again or enter a passcode", "Ok");
            }

            // Cleared on every path, whether or not the push succeeded.
            _checkingTFA = false;
            if (_isAuthenticated)
            {
                _broadcasterService.Send("MFA_SUCCESS");
            }
        }

        private async Task LoadDatabaseData()
        {
            // If the database is already loaded, the method returns without syncing and leaves
            // _isAuthenticated as it is.
            if (_syncService.IsVaultDBLoaded)
            {
                return;
            }

            try
            {
                await _syncService.SyncDatabaseAsync();
            }
            catch (NetworkException)
            {
                // On a network failure _isAuthenticated stays true, so the caller still broadcasts
                // MFA_SUCCESS.
                await DisplayAlert("No Network", "Network not available.", "OK");
            }
            catch (SessionException)
            {
                // On an expired session the user is logged out here, so the caller must not
                // broadcast MFA_SUCCESS.
                _isAuthenticated = false;
                await DisplayAlert("Session Expired", "Please login again.", "OK");

                // Builds a helper from a freshly resolved authentication service together with
                // this page's API and sync services.
                var authHelper = new AuthenticationHelper(ServiceContainer.Resolve<IAuthenticationService>("authenticationService", false), _apiService, _syncService);
                await authHelper.Logout();
            }
            catch (Exception ex)
            {
                // Any other failure only shows an alert, and authentication stays true.
                await DisplayAlert("Failed update data", "Please try refresh again, or contact support.", "OK");
            }
        }

        private async void BtnBack_Clicked(object sender, EventArgs e)
        {
            // The page only broadcasts here and does not close itself.
            _broadcasterService.Send("MFA_CANCEL");
        }

        private void DisableButton(Button button)
        {
            // Disabled look: grey at half opacity. Only the Duo button also gets new text.
            button.IsEnabled = false;
            button.Opacity = .5;
            button.BackgroundColor = Colors.Gray;
            if (button.Equals(btnDuoPush)) button.Text = "Push Sent";
        }
        private void EnableButton(Button button)
        {
            button.IsEnabled = true;
            button.Opacity = 1;
            // Restores the ColorSecondary app resource, cast to Color. If that key is missing, a
            // fixed hex colour is used instead.
            if (Application.Current.Resources.TryGetValue("ColorSecondary", out object color))
            {
                Color secondaryColor = (Color)color;
                button.BackgroundColor = secondaryColor;
            }
            else
            {
                button.BackgroundColor = Color.FromArgb("#0079aa");
            }

            if (button.Equals(btnDuoPush)) button.Text = "Send Push";
            // Re-enabling also makes the code entry visible.
            tbxMFACode.IsVisible = true;
        }

        private async void BtnPasscode_Clicked(object sender, EventArgs e)
        {
            if (_checkingTFA)
            {
                return;
            }

            // In the Duo branch nothing is awaited, so the flag is cleared again at once.
            _checkingTFA = true;
            // Reveals and relabels the code entry, then swaps the passcode button for OK, so the
            // next submission goes through BtnOK_Clicked.
            if (_mfaMethod == "duo")
            {
                stkCode.IsVisible = true;
                stkCode.HeightRequest = -1;
                lblMFACode.Text = "Enter your DUO Code: ";
                lblMFACode.IsVisible = true;
                btnPasscode.IsVisible = false;
                btnOK.IsVisible = true;
            }
            else
            {
                // The non-Duo path verifies straight away, without the loading modal that the OK
                // handler pushes.
                await HandleMFACode();
            }

            _checkingTFA = false;
            if (_isAuthenticated)
            {
                _broadcasterService.Send("MFA_SUCCESS");
            }
        }

        private async void OnFocusedEdit(object sender, EventArgs e)
        {
            // On iOS only, moves the whole page content up 100 units over 50 ms.
            if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
                await Content.TranslateTo(0, -100, 50);
        }

        private async void OnUnfocusedEdit(object sender, EventArgs e)
        {
            // Moves the content back to its resting position with the same 50 ms timing.
            if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
                await Content.TranslateTo(0, 0, 50);
        }
    }
}
